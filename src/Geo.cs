/*
 * Finds the country an IP address is hosted in by asking two lookup services in turn, and keeps
 * the answers in a dictionary loaded once from a text file and rewritten whole after each new
 * answer. Cached answers younger than 30 days are returned without a request; a failed lookup
 * returns an empty string and is not cached, so it is tried again next time. Flags and country
 * names are then looked up from the two-letter code. Gate guards the cache, but the network
 * requests run outside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace JalsaNex
{
    /// <summary>
    /// Which country each server is hosted in, for flags alongside the servers. Answers are cached on disk for
    /// 30 days.
    /// </summary>
    public static class Geo
    {
        /// <summary>
        /// Null until Load first runs; keyed by the address's text form.
        /// </summary>
        static Dictionary<string, KeyValuePair<string, DateTime>> known;    //  address -> country, and the day it was asked

        static string CacheFile { get { return Path.Combine(Market.DataFolder, "Cache", "countries.txt"); } }

        /// <summary>
        /// The two-letter country code of the address, or "" if no lookup service answered.
        /// </summary>
        public static string Country(IPAddress address)
        {
            string text = address.ToString();
            lock (Gate)
            {
                Load();
                KeyValuePair<string, DateTime> cached;
                // An entry 30 days old or older falls through to a fresh lookup and is replaced.
                if (known.TryGetValue(text, out cached) && (DateTime.UtcNow - cached.Value).TotalDays < 30) return cached.Key;
            }

            string code = Ask("https://api.country.is/" + text);
            if (code.Length == 0) code = Ask("https://ipwho.is/" + text + "?fields=country_code");
            // The second service is asked only when the first gives no code.
            if (code.Length == 0) return "";

            lock (Gate)
            {
                known[text] = new KeyValuePair<string, DateTime>(code, DateTime.UtcNow);
                Save();
            }
            return code;
        }

        public static string CodeFrom(string reply)
        {
            // Finds the first "country" or "country_code" field holding two letters and
            // upper-cases it, so a reply of {"country":"de"} gives "DE"; no match or a null reply
            // gives "".
            Match match = CodePattern.Match(reply ?? "");
            return match.Success ? match.Groups[1].Value.ToUpperInvariant() : "";
        }

        static string Ask(string url)
        {
            // Network, fetch and I/O errors all count as no answer.
            try { return CodeFrom(Encoding.UTF8.GetString(Market.Fetch(url, 4 * 1024, 8000))); }
            catch (WebException) { return ""; }
            catch (MarketException) { return ""; }
            catch (IOException) { return ""; }
        }

        public static byte[] Flag(string code) { return Market.Picture("https://flagsapi.com/" + code + "/flat/64.png"); }

        public static string CountryName(string code)
        {
            // An unknown code makes RegionInfo throw, and the code itself is shown instead.
            try { return new RegionInfo(code).EnglishName; }
            catch (ArgumentException) { return code; }
        }

        static void Load()
        {
            // Loads only once; later calls use the dictionary in memory.
            if (known != null) return;
            known = new Dictionary<string, KeyValuePair<string, DateTime>>();
            try
            {
                if (!File.Exists(CacheFile)) return;
                foreach (string line in File.ReadAllLines(CacheFile, Encoding.ASCII))
                {
                    // Each line is "address code yyyy-MM-dd"; lines of any other shape are
                    // skipped.
                    string[] fields = line.Split(' ');
                    DateTime when;
                    if (fields.Length == 3 && fields[1].Length == 2 &&
                        DateTime.TryParseExact(fields[2], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out when))
                        known[fields[0]] = new KeyValuePair<string, DateTime>(fields[1], when);
                }
            }
            catch (IOException) { }
        }

        static void Save()
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, KeyValuePair<string, DateTime>> entry in known)
                lines.Add(entry.Key + " " + entry.Value.Key + " " + entry.Value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            try
            {
                // A cache that cannot be written is ignored, and the answer is still returned.
                Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
                File.WriteAllLines(CacheFile, lines.ToArray(), Encoding.ASCII);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        static readonly object Gate = new object();
        static readonly Regex CodePattern = new Regex(@"""(?:country|country_code)""\s*:\s*""([A-Za-z]{2})""");
    }
}
