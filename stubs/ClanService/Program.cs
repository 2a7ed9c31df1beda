/*
 * Runs one HTTP loop on a loopback prefix and handles one call at a time: the request path, with
 * its slashes trimmed, names the action, and the body must be a JSON object, which Answer
 * dispatches. A member is known by a random key that is minted on create or join and mapped to the
 * member's name in Clan.Keys. Calls to list work without a key, member actions need one, and only
 * the leader may edit, set servers, kick, rank or hand over the lead. After each successful
 * change, clans.json is rewritten whole. A Refusal becomes a JSON answer with its status, its
 * error text and the notMember flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ClanService
{
    // A stand-in for the clan service, for trying the Clans page; it is not the real service. It
    // answers the protocol written at the top of src/ClanDirectory.cs on a loopback address, and
    // keeps its clans in clans.json beside this program.
    //
    // Build it with "dotnet build stubs/ClanService" and start it with the address and the port to
    // listen on: "ClanService.exe localhost 8790" on Windows, "mono ClanService.exe localhost 8790"
    // under Mono (the program is in stubs/ClanService/bin/Debug/net48). Then point the launcher at it
    // with "ClanUrl": "http://localhost:8790/" in settings.json, the same address and port.

    /// <summary>A clan as clans.json keeps it: ClanInfo's fields, the invite, the verification word and the members' keys.</summary>
    public sealed class Clan
    {
        public string Id = "";
        public string Tag = "";
        public string Name = "";
        public string Discord = "";
        public string Logo = "";
        public string Leader = "";
        /// <summary>In the order they joined, so the first is the next leader.</summary>
        public List<string> Members = new List<string>();
        public List<string> Moderators = new List<string>();
        public List<string> Servers = new List<string>();
        public string Invite = "";
        public string Verify = "";
        /// <summary>Member key to member name.</summary>
        public Dictionary<string, string> Keys = new Dictionary<string, string>();
    }

    /// <summary>A refusal: the "error" text, its HTTP status and whether the key is no member's.</summary>
    public sealed class Refusal : Exception
    {
        public Refusal(string message) : this(400, message, false) { }
        public Refusal(int status, string message, bool notMember) : base(message) { Status = status; NotMember = notMember; }
        public int Status { get; private set; }
        public bool NotMember { get; private set; }
    }

    public static class Program
    {
        /// <summary>The longest name the game shows, "[TAG] " included (Game.MaxNameLength).</summary>
        private const int MaxNameLength = 20;

        private static readonly Regex TagPattern = new Regex(@"^[A-Za-z0-9]{2,4}$");
        private static readonly Regex DiscordPattern = new Regex(
            @"^(?:https?://)?(?:www\.)?(?:discord\.gg|discord\.com/invite)/([A-Za-z0-9-]+)/?$", RegexOptions.IgnoreCase);
        private static readonly string[] MemberActions = { "leave", "rename", "edit", "server", "kick", "rank", "lead" };
        private static readonly string StoreFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "clans.json");
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        private static List<Clan> clans;

        public static int Main(string[] args)
        {
            IPAddress ip;
            int port;
            if (args.Length != 2 || !(args[0] == "localhost" || IPAddress.TryParse(args[0], out ip) && IPAddress.IsLoopback(ip))
                || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("Usage: ClanService <loopback address: localhost, 127.0.0.1 or ::1> <port>");
                return 2;
            }
            clans = File.Exists(StoreFile) ? Json.Deserialize<List<Clan>>(File.ReadAllText(StoreFile, Encoding.UTF8)) : new List<Clan>();
            string prefix = "http://" + (args[0].Contains(":") ? "[" + args[0] + "]" : args[0]) + ":" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Clan service stand-in at " + prefix + ", clans kept in " + StoreFile);
            // One call at a time, so the clans need no lock.
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status = 200;
                Dictionary<string, object> answer;
                try
                {
                    answer = Answer(context.Request.Url.AbsolutePath.Trim('/'), Body(context.Request));
                }
                catch (Refusal refusal)
                {
                    status = refusal.Status;
                    answer = new Dictionary<string, object> { { "error", refusal.Message }, { "notMember", refusal.NotMember } };
                }
                try
                {
                    byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(answer));
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
                catch (HttpListenerException) { }
                catch (IOException) { }
            }
        }

        private static Dictionary<string, object> Body(HttpListenerRequest request)
        {
            try
            {
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    Dictionary<string, object> body = Json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                    if (body != null) return body;
                }
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            throw new Refusal("The call is not a JSON object.");
        }

        private static Dictionary<string, object> Answer(string action, Dictionary<string, object> body)
        {
            string key = Text(body, "key");
            Clan clan = key.Length == 0 ? null : clans.Find(c => c.Keys.ContainsKey(key));
            string me = clan == null ? null : clan.Keys[key];
            if (action == "list")
            {
                Dictionary<string, object> list = Standing(clan, me);
                list["clans"] = clans.ConvertAll(Public);
                return list;
            }
            if (action == "create" || action == "join")
            {
                if (clan != null) throw new Refusal("You are already in [" + clan.Tag + "] " + clan.Name + ". Leave it first.");
                key = Guid.NewGuid().ToString("N");
                clan = action == "create" ? Create(body) : Join(body);
                me = clan.Members[clan.Members.Count - 1];
                clan.Keys[key] = me;
                Save();
                Dictionary<string, object> joined = Standing(clan, me);
                joined["key"] = key;
                return joined;
            }
            if (Array.IndexOf(MemberActions, action) < 0) throw new Refusal(404, "The clan service has no action \"" + action + "\".", false);
            if (clan == null) throw new Refusal(403, "You are not in a clan.", true);
            if (action == "leave")
            {
                Remove(clan, me);
                // The last member takes the clan along; a leaving leader is followed by the member who joined first.
                if (clan.Members.Count == 0) clans.Remove(clan);
                else if (clan.Leader == me) Lead(clan, clan.Members[0]);
                clan = null;
            }
            else if (action == "rename")
            {
                string name = Player(body, clan, me);
                Rename(clan.Members, me, name);
                Rename(clan.Moderators, me, name);
                if (clan.Leader == me) clan.Leader = name;
                clan.Keys[key] = name;
                me = name;
            }
            else if (clan.Leader != me) throw new Refusal(403, "Only the leader of [" + clan.Tag + "] can do that.", false);
            else if (action == "edit") Edit(clan, body);
            else if (action == "server") Server(clan, Text(body, "address"), Flag(body, "remove"));
            else
            {
                string member = Text(body, "member");
                if (!clan.Members.Contains(member)) throw new Refusal(member + " is not in the clan.");
                if (member == me) throw new Refusal("That is you.");
                if (action == "kick") Remove(clan, member);
                else if (action == "lead") { Lead(clan, member); clan.Moderators.Add(me); }
                else if (!Flag(body, "moderator")) clan.Moderators.Remove(member);
                else if (!clan.Moderators.Contains(member)) clan.Moderators.Add(member);
            }
            Save();
            return Standing(clan, me);
        }

        private static Clan Create(Dictionary<string, object> body)
        {
            string tag = Text(body, "tag"), name = Text(body, "name").Trim(), discord = Discord(Text(body, "discord"));
            if (!TagPattern.IsMatch(tag)) throw new Refusal("A clan tag is 2 to 4 letters or digits, like NX.");
            // Tags that differ in case are different clans, as the Clans page lists them.
            if (clans.Exists(c => c.Tag == tag)) throw new Refusal("The tag " + tag + " is taken.");
            if (name.Length < 3) throw new Refusal("The name needs at least 3 characters.");
            if (discord == null) throw new Refusal("Use a Discord invite, like discord.gg/abc123.");
            Clan clan = new Clan
            {
                Id = Guid.NewGuid().ToString("N"), Tag = tag, Name = name, Discord = discord, Logo = Logo(Text(body, "logo")),
                Invite = NewInvite(tag), Verify = "jn" + Guid.NewGuid().ToString("N").Substring(0, 6)
            };
            clan.Leader = Player(body, clan, null);
            clan.Members.Add(clan.Leader);
            clans.Add(clan);
            return clan;
        }

        private static Clan Join(Dictionary<string, object> body)
        {
            string invite = Text(body, "invite").Trim();
            Clan clan = invite.Length == 0 ? null : clans.Find(c => c.Invite == invite);
            if (clan == null) throw new Refusal("That invite code does not work. Ask the clan's leader for a new one.");
            clan.Members.Add(Player(body, clan, null));
            return clan;
        }

        private static void Edit(Clan clan, Dictionary<string, object> body)
        {
            if (Flag(body, "newInvite")) clan.Invite = NewInvite(clan.Tag);
            else if (body.ContainsKey("discord"))
            {
                string discord = Discord(Text(body, "discord"));
                if (discord == null) throw new Refusal("Use a Discord invite, like discord.gg/abc123.");
                clan.Discord = discord;
            }
            else if (body.ContainsKey("logo")) clan.Logo = Logo(Text(body, "logo"));
            else throw new Refusal("Nothing to change.");
        }

        private static void Server(Clan clan, string address, bool remove)
        {
            if (remove)
            {
                if (!clan.Servers.Remove(address)) throw new Refusal(address + " is not a clan server.");
                return;
            }
            int colon = address.LastIndexOf(':'), port;
            if (colon <= 0 || !int.TryParse(address.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port <= 0 || port > 65535)
                throw new Refusal("A server address looks like 1.2.3.4:26001.");
            if (clans.Exists(c => c.Servers.Contains(address))) throw new Refusal(address + " is already a clan server.");
            clan.Servers.Add(address);
        }

        /// <summary>The player's name from the call, as sent, refused when the game has no room for it or the clan has it.</summary>
        private static string Player(Dictionary<string, object> body, Clan clan, string me)
        {
            string name = Text(body, "player");
            int room = MaxNameLength - clan.Tag.Length - 3;
            if (name.Trim().Length == 0) throw new Refusal("Type your player name at the bottom first.");
            if (name.Length > room) throw new Refusal("Shorten your player name to " + room + " characters to leave room for the clan tag and space.");
            if (name != me && clan.Members.Contains(name)) throw new Refusal("[" + clan.Tag + "] already has a member called " + name + ".");
            return name;
        }

        /// <summary>The member hands over: the new leader is no moderator.</summary>
        private static void Lead(Clan clan, string member)
        {
            clan.Leader = member;
            clan.Moderators.Remove(member);
        }

        private static void Remove(Clan clan, string member)
        {
            clan.Members.Remove(member);
            clan.Moderators.Remove(member);
            foreach (string key in new List<string>(clan.Keys.Keys))
                if (clan.Keys[key] == member) clan.Keys.Remove(key);
        }

        private static void Rename(List<string> names, string from, string to)
        {
            int i = names.IndexOf(from);
            if (i >= 0) names[i] = to;
        }

        private static string NewInvite(string tag)
        {
            return tag + "-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        }

        /// <summary>"" for blank text, null for text that is not a Discord invite, else "https://discord.gg/code".</summary>
        private static string Discord(string text)
        {
            string link = text.Trim();
            if (link.Length == 0) return "";
            Match match = DiscordPattern.Match(link);
            return match.Success ? "https://discord.gg/" + match.Groups[1].Value : null;
        }

        /// <summary>The logo as sent, "" for none; refused unless it is a PNG in base64.</summary>
        private static string Logo(string text)
        {
            if (text.Length == 0) return "";
            byte[] png = null;
            try { png = Convert.FromBase64String(text); }
            catch (FormatException) { }
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (png == null || png.Length < signature.Length) throw new Refusal("The logo is not a PNG picture.");
            for (int i = 0; i < signature.Length; i++)
                if (png[i] != signature[i]) throw new Refusal("The logo is not a PNG picture.");
            return text;
        }

        /// <summary>The clan and the member's standing in it, both null outside a clan.</summary>
        private static Dictionary<string, object> Standing(Clan clan, string me)
        {
            Dictionary<string, object> member = clan == null ? null : new Dictionary<string, object>
            {
                { "name", me }, { "invite", clan.Invite }, { "leader", clan.Leader == me },
                { "moderator", clan.Moderators.Contains(me) }, { "verify", clan.Verify }
            };
            return new Dictionary<string, object> { { "clan", clan == null ? null : Public(clan) }, { "member", member } };
        }

        /// <summary>What everyone sees of a clan: no invite, verification word or keys.</summary>
        private static object Public(Clan clan)
        {
            return new Dictionary<string, object>
            {
                { "id", clan.Id }, { "tag", clan.Tag }, { "name", clan.Name }, { "discord", clan.Discord }, { "logo", clan.Logo },
                { "leader", clan.Leader }, { "members", clan.Members }, { "moderators", clan.Moderators }, { "servers", clan.Servers }
            };
        }

        private static void Save()
        {
            File.WriteAllText(StoreFile, Json.Serialize(clans), Encoding.UTF8);
        }

        /// <summary>The field as text, "" when it is missing or null.</summary>
        private static string Text(Dictionary<string, object> o, string name)
        {
            object value;
            return o.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        private static bool Flag(Dictionary<string, object> o, string name)
        {
            object value;
            return o.TryGetValue(name, out value) && value is bool && (bool)value;
        }
    }
}
