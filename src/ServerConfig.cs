/*
 * Reads the game's network config as Latin-1 text into a list of lines and remembers the file's
 * own line ending. Settings are lines of the form "lo key ...", and the map rotation is a run of
 * "lo activatemap N" lines. The readers scan these lines and take the first match. The setters
 * replace a setting's line where it exists, and otherwise insert it before the first map line.
 * Save writes the lines back through a temporary file. It then brings the admin panel's Rotation
 * entry in line with Order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace JalsaNex
{
    // The game's network configuration file, edited in place rather than translated, so that everything else in it,
    // comments included, stays as it was.
    public sealed class ServerConfig
    {
        public readonly string Path;
        readonly List<string> lines;
        readonly string newline;

        static readonly Regex SettingLine = new Regex(@"^\s*lo\s+(\w+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Accepts forms such as "lo activatemap 5" or "lo activatemap(5);".
        /// </summary>
        static readonly Regex MapLine = new Regex(@"^\s*lo\s+activatemap\s*\(?\s*(\d+)\s*\)?\s*;?\s*$", RegexOptions.IgnoreCase);
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        ServerConfig(string path, string text)
        {
            Path = path;
            // Uses CRLF when the text has one, or when it has no LF at all (an empty or one-line
            // file), so "a\nb" keeps "\n".
            newline = text.Contains("\r\n") || !text.Contains("\n") ? "\r\n" : "\n";
            // Drops the final line break so that Split yields no empty last line. Save adds it
            // back.
            if (text.EndsWith("\n"))
                text = text.Substring(0, text.Length - (text.EndsWith("\r\n") ? 2 : 1));
            // Empty text gives no lines rather than one empty line.
            lines = text.Length == 0 ? new List<string>() : new List<string>(text.Replace("\r\n", "\n").Split('\n'));
        }

        public static ServerConfig Load(string game)
        {
            string file = ServerSetup.ConfigPath(game);
            if (File.Exists(file))
                return new ServerConfig(file, File.ReadAllText(file, Latin1));

            // Without a session config of its own, the game folder's config is the starting point.
            string sample = System.IO.Path.Combine(game, "networkconfig.cfg");
            // The sample is read but Path stays the session file, so Save never writes over the
            // game folder's copy.
            return File.Exists(sample) ? new ServerConfig(file, File.ReadAllText(sample, Latin1)) : null;
        }

        public static ServerConfig Empty(string game)
        {
            return new ServerConfig(ServerSetup.ConfigPath(game), "// IGI2 NETWORK CONFIG FILE, written by the JalsaNex for its server.\r\n");
        }

        public bool Exists { get { return File.Exists(Path); } }

        // The active maps, in the order of their activatemap lines.
        public List<int> Order
        {
            get
            {
                List<int> found = new List<int>();
                foreach (string line in lines)
                {
                    Match match = MapLine.Match(line);
                    int map;
                    // NumberStyles.None rejects signs, and digits too long for an int fail
                    // TryParse, so that line is skipped. Repeats are dropped, so a map's first
                    // line decides its place.
                    if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out map) && !found.Contains(map))
                        found.Add(map);
                }
                return found;
            }
        }

        public HashSet<int> Active
        {
            get { return new HashSet<int>(Order); }
        }

        // Puts a map on or takes it off, a new one going after the last of the others.
        public void SetMap(int map, bool on)
        {
            int last = -1;
            for (int index = 0; index < lines.Count; index++)
            {
                Match match = MapLine.Match(lines[index]);
                if (!match.Success)
                    continue;
                int found = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                if (found == map)
                {
                    // Stepping back makes the line that shifts into this slot the next one
                    // checked, so every line for this map is removed.
                    lines.RemoveAt(index--);
                    continue;
                }
                // Records the last line of any other map, counted after the removals.
                last = index;
            }
            if (on)
                lines.Insert(last >= 0 ? last + 1 : lines.Count, "lo activatemap " + map.ToString(CultureInfo.InvariantCulture));
        }

        int Find(string key)
        {
            for (int index = 0; index < lines.Count; index++)
            {
                Match match = SettingLine.Match(lines[index]);
                // \w+ takes the whole word, so "svport" does not match a line for "svportx".
                if (match.Success && match.Groups[1].Value.Equals(key, StringComparison.OrdinalIgnoreCase))
                    return index;
            }
            return -1;
        }

        public string Text(string key)
        {
            int index = Find(key);
            if (index < 0)
                return null;
            string line = lines[index];
            int open = line.IndexOf('"');
            int close = open < 0 ? -1 : line.IndexOf('"', open + 1);
            // Returns the text between the first two quotes, so lo svname("My server"); gives My
            // server. Without a closing quote the result is null.
            return close > open ? line.Substring(open + 1, close - open - 1) : null;
        }

        public bool Number(string key, out int value)
        {
            value = 0;
            int index = Find(key);
            if (index < 0)
                return false;
            // Skips the "lo key" prefix and reads an optional parenthesis and a signed integer, so
            // "lo svport(26001);" gives 26001.
            Match match = Regex.Match(lines[index].Substring(SettingLine.Match(lines[index]).Length), @"^\s*\(?\s*(-?\d+)");
            return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        public void SetText(string key, string value)
        {
            // A quote would end the value early, so quotes are left out.
            Put(key, "lo " + key + "(\"" + value.Replace("\"", "") + "\");");
        }

        public void SetNumber(string key, int value)
        {
            Put(key, "lo " + key + " " + value.ToString(CultureInfo.InvariantCulture));
        }

        void Put(string key, string line)
        {
            int index = Find(key);
            if (index >= 0)
            {
                lines[index] = line;
                return;
            }
            // New settings go above the rotation, which keeps the activatemap lines together at
            // the end.
            int first = lines.FindIndex(delegate(string probe) { return MapLine.IsMatch(probe); });
            if (first >= 0)
                lines.Insert(first, line);
            else
                lines.Add(line);
        }

        // Written through a temporary file with the file's own line endings. Where the admin panel keeps its own copy of the
        // rotation, that copy is brought in line.
        public void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            string temp = Path + ".tmp";
            File.WriteAllText(temp, string.Join(newline, lines.ToArray()) + newline, Latin1);
            // File.Replace needs an existing target, so a first save moves the temporary file
            // instead.
            if (File.Exists(Path))
                File.Replace(temp, Path, null);
            else
                File.Move(temp, Path);

            // Climbs from the session file to the session folder, then to the game folder.
            string game = System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(Path));
            string panel = ServerSetup.SeltavoIni(game);
            if (!File.Exists(panel))
                return;
            IniFile ini = IniFile.Load(panel);
            string shown = ini.Get("AdminPanel", "Rotation");
            string rotation = string.Join(",", Order.ConvertAll(delegate(int map) { return map.ToString(CultureInfo.InvariantCulture); }).ToArray());
            // Only an existing Rotation entry that differs is rewritten. Order [3, 7] gives "3,7".
            if (shown != null && shown != rotation && ini.Set("AdminPanel", "Rotation", rotation))
                ini.Save();
        }
    }
}
