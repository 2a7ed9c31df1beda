using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace JalsaNex
{
    /// <summary>
    /// A clan: its tag, name, links, leader, members, moderators and servers.
    /// </summary>
    public sealed class ClanInfo
    {
        public string Id = "";
        public string Tag = "";
        public string Name = "";
        public string Discord = "";
        public string Logo = "";
        public string Leader = "";
        public List<string> Members = new List<string>();
        public List<string> Moderators = new List<string>();
        public List<string> Servers = new List<string>();
    }

    /// <summary>
    /// One clan's standing for the user: its name, invite, role and verification code.
    /// </summary>
    public sealed class MyClan
    {
        public ClanInfo Clan;
        public string Name = "";
        public string Invite = "";
        public bool Leader;
        public bool Moderator;
        public string Verify = "";
    }

    /// <summary>
    /// Who of the clan arrived on a server, decided from one poll to the next.
    ///
    /// Someone already playing at the first poll is not news; so the first poll only
    /// remembers. Someone who comes back within ten minutes of being announced is not
    /// told twice. Everything else is announced once.
    /// </summary>
    public sealed class ClanArrivals
    {
        /// <summary>
        /// Ten minutes after an announcement, the same player returning is announced again.
        /// </summary>
        private static readonly TimeSpan Quiet = TimeSpan.FromMinutes(10);

        private readonly HashSet<string> present = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> announced = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private bool primed;

        /// <summary>Forget everything, for a fresh look at a server.</summary>
        public void Reset()
        {
            present.Clear();
            announced.Clear();
            primed = false;
        }

        public List<string> Update(ClanInfo clan, IEnumerable<string> players, DateTime now)
        {
            List<string> toTell = new List<string>();
            // Empty names are ignored, and names compare case-sensitively.
            HashSet<string> nowPresent = new HashSet<string>(players.Where(p => !string.IsNullOrEmpty(p)), StringComparer.Ordinal);
            if (primed)
            {
                foreach (string name in nowPresent)
                {
                    if (present.Contains(name)) continue;
                    string words = Clans.ArrivalText(clan, name);
                    // Someone ArrivalText gives no words for, such as a player outside the clan,
                    // is skipped but still counted as present.
                    if (words == null) continue;
                    DateTime last;
                    // A quick rejoin is still recorded as present, so the next poll does not see
                    // it as new either.
                    if (announced.TryGetValue(name, out last) && now - last < Quiet) continue;
                    announced[name] = now;
                    toTell.Add(words);
                }
            }
            // The first call only primes, so it returns nothing and treats everyone already there
            // as not new.
            primed = true;
            present.Clear();
            // Whoever left this poll drops out here, so coming back later counts as arriving.
            present.UnionWith(nowPresent);
            return toTell;
        }
    }
}
