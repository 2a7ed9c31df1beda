/*
 * Helpers around an IGI 2 install folder. They recognise the folder by igi2.exe and tell whether
 * the game is running from its named mutex. They read the master server from IGI2Patch.ini, and
 * read or rewrite the player name in networkconfig.cfg. They also build the join command line,
 * start programs from the folder, and resolve an address text to an IPv4 endpoint. Names and
 * passwords go through Clean before they reach a file or an argument, and both files are read with
 * the GameSpy.Text encoding.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace JalsaNex
{
    public static class Game
    {
        public const string ExeName = "igi2.exe";
        public const string DefaultMaster = "master.exsurge.net";
        public const int DefaultMasterPort = 28900, DefaultServerPort = 26001;

        public const int MaxNameLength = 20, MaxPasswordLength = 8;

        public static bool IsGameFolder(string folder)
        {
            return !string.IsNullOrEmpty(folder) && System.IO.File.Exists(Path.Combine(folder, ExeName));
        }

        // The game's startup mutex: held from launch until exit.
        public static bool IsRunning()
        {
            System.Threading.Mutex mutex;
            try
            {
                // A mutex that cannot be opened for lack of rights still exists, so that case
                // counts as running.
                if (!System.Threading.Mutex.TryOpenExisting("InnerloopGameMUTEX", out mutex)) return false;
            }
            catch (UnauthorizedAccessException) { return true; }
            // Only the mutex's existence matters, so the handle is released at once.
            mutex.Dispose();
            return true;
        }

        // The master pair from the MultiplayerPatch section of IGI2Patch.ini
        // (GSMSListRequestHostName, GSMSListRequestHostPort); falls back to the defaults.
        public static void MasterServer(string folder, out string host, out int port)
        {
            host = DefaultMaster; port = DefaultMasterPort;
            string path = folder == null ? null : Path.Combine(folder, "IGI2Patch.ini");
            if (path == null || !System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path, GameSpy.Text))
            {
                // Everything after the first ';' is dropped as a comment, even inside a value.
                string line = raw; int i = line.IndexOf(';');
                if (i >= 0) line = line.Substring(0, i);
                line = line.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                // Lines without a key before '=' are skipped, as are keys outside the
                // MultiplayerPatch section; matching ignores case.
                if (eq <= 0 || !section.Equals("MultiplayerPatch", StringComparison.OrdinalIgnoreCase)) continue;
                string key = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                // A later line overrides an earlier one. An empty host keeps the default. The port
                // must be plain digits in 1..65535, so "28910" is taken while "-1" or "70000" keep
                // 28900.
                if (key.Equals("GSMSListRequestHostName", StringComparison.OrdinalIgnoreCase) && v.Length > 0) host = v;
                else if (key.Equals("GSMSListRequestHostPort", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(v, System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out int p) && p > 0 && p <= 65535) port = p;
            }
        }

        // The name from networkconfig.cfg, without the clan tag the game inserts itself.
        public static string ConfiguredName(string folder)
        {
            string path = folder == null ? null : Path.Combine(folder, "networkconfig.cfg");
            if (path == null || !System.IO.File.Exists(path)) return "";
            // Matches a line like lo playername("Name") and captures the text between the quotes;
            // the first such line wins.
            Regex nameLine = new Regex(@"^\s*lo\s+playername\s*\(\s*""([^""]*)""", RegexOptions.IgnoreCase);
            foreach (string line in System.IO.File.ReadAllLines(path, GameSpy.Text))
            {
                Match m = nameLine.Match(line);
                if (m.Success) return CleanName(m.Groups[1].Value);
            }
            return "";
        }

        public static string CleanName(string text)
        {
            // For example "[AB]Sniper" becomes "Sniper". A tag longer than four characters is not
            // removed, but its brackets are still stripped by the next line.
            string t = Regex.Replace((text ?? "").Trim(), @"^\[[A-Za-z0-9]{2,4}\]", ""); // clan tag the game inserts
            return Clean(t.Replace("[", "").Replace("]", ""), MaxNameLength);
        }

        // Rewrites every line the game reads the name from - networkconfig.cfg may hold more
        // than one - keeping the rest of each line as-is.
        public static bool SetConfiguredName(string folder, string name)
        {
            // An empty cleaned name returns false without touching the file.
            string value = Clean(name, MaxNameLength), path = Path.Combine(folder, "networkconfig.cfg");
            if (value.Length == 0 || !System.IO.File.Exists(path)) return false;
            // Group 1 is everything up to the opening quote, group 2 the old name, group 3 the
            // closing quote and the rest of the line.
            Regex apply = new Regex(@"^(\s*lo\s+playername\s*\(\s*"")([^""]*)("".*)$", RegexOptions.IgnoreCase);
            string text = System.IO.File.ReadAllText(path, GameSpy.Text);
            // The file's own line ending is kept: CRLF when any CRLF is present, otherwise LF.
            string newline = text.Contains("\r\n") ? "\r\n" : "\n";
            string[] lines = text.Split(new[] { newline }, StringSplitOptions.None);
            bool found = false, changed = false;
            for (int i = 0; i < lines.Length; i++)
            {
                Match m = apply.Match(lines[i]);
                if (!m.Success) continue;
                found = true;
                // Lines that already hold the name are left alone, so an unchanged file is never
                // rewritten.
                if (m.Groups[2].Value == value) continue;
                lines[i] = m.Groups[1].Value + value + m.Groups[3].Value;
                changed = true;
            }
            if (!found)
            {
                // When no name line exists, one is appended. A separating newline is added first
                // only if the text is non-empty and does not already end with one.
                text = text + (text.Length == 0 || text.EndsWith(newline) ? "" : newline) + "lo playername(\"" + value + "\");" + newline;
                changed = true;
            }
            else text = string.Join(newline, lines);
            if (changed) System.IO.File.WriteAllText(path, text, GameSpy.Text);
            return changed;
        }

        // Strips quotes and control characters, trims, cuts to maxLength at the end (no spaces).
        // Shared by the game's name and password argv fields and the networkconfig.cfg writer.
        public static string Clean(string text, int maxLength)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in text ?? "")
            {
                // Drops every character below 32, including tab and newline, and the double quote,
                // which would end the quoted argument early.
                if (c < 32 || c == '"') continue; // control characters, '"' breaks the quoting
                sb.Append(c);
            }
            string s = sb.ToString().Trim();
            if (s.Length <= maxLength) return s;
            // For example Clean("  abc def  ", 4) trims to "abc def", cuts it to "abc " and
            // returns "abc".
            return s.Substring(0, maxLength).TrimEnd();
        }

        public static bool IsVersion13(string version)
        {
            // Only an exact "1.3" after trimming counts; "1.30" does not.
            return (version ?? "").Trim() == "1.3";
        }

        public static string JoinArguments(IPEndPoint server, string player, string password, bool windowed, bool server13 = false)
        {
            System.Collections.Generic.List<string> args = new System.Collections.Generic.List<string>();
            if (windowed) args.Add("Window");
            args.Add("IP" + server.Address);
            args.Add("Port" + server.Port.ToString(CultureInfo.InvariantCulture));
            args.Add("Level3");
            args.Add("Player\"" + Clean(player, MaxNameLength) + "\"");
            string pw = Clean(password, MaxPasswordLength);
            if (pw.Length > 0) args.Add("Password\"" + pw + "\"");
            if (server13) args.Add("Nx13Server");
            return string.Join(" ", args.ToArray());
        }

        public static Process Start(string folder, string program, string arguments)
        {
            // The program runs with the game folder as its working directory.
            return Process.Start(new ProcessStartInfo(Path.Combine(folder, program), arguments) { WorkingDirectory = folder, UseShellExecute = true });
        }

        // The executable's "major.minor" file version, or "" when it has none.
        public static string ExeVersion(string folder)
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(Path.Combine(folder, ExeName));
            // A 0.0 version is treated as missing; a file version of 1.3.x gives "1.3".
            if (info.FileMajorPart != 0 || info.FileMinorPart != 0) return info.FileMajorPart.ToString(CultureInfo.InvariantCulture) + "." + info.FileMinorPart.ToString(CultureInfo.InvariantCulture);
            return "";
        }

        public static string ShortPath(string path, int max)
        {
            // For example "C:\Games\IGI 2\bin\igi2.exe" with max 20 becomes "C:\...\bin\igi2.exe".
            // Paths with fewer than four parts come back unchanged, and the result can still
            // exceed max.
            if (path == null || path.Length <= max) return path;
            string[] p = path.Split(new[] { '\\' });
            if (p.Length < 4) return path;
            return p[0] + "\\...\\" + p[p.Length - 2] + "\\" + p[p.Length - 1];
        }

        // tools\igi2ed.exe first, then igi2ed.exe beside the game.
        public static string EditorProgram(string folder)
        {
            // Returns a path relative to the folder, ready for Start, or null when neither copy
            // exists.
            if (System.IO.File.Exists(Path.Combine(folder, "tools\\igi2ed.exe"))) return "tools\\igi2ed.exe";
            if (System.IO.File.Exists(Path.Combine(folder, "igi2ed.exe"))) return "igi2ed.exe";
            return null;
        }

        // First IPv4 result; host port, else 26001.
        public static IPEndPoint ParseAddress(string text)
        {
            text = (text ?? "").Trim();
            int port = DefaultServerPort;
            int colon = text.LastIndexOf(':');
            if (colon >= 0)
            {
                if (!int.TryParse(text.Substring(colon + 1), System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out port) || port <= 0 || port > 65535) return null;
                text = text.Substring(0, colon).Trim();
            }
            if (text.Length == 0) return null;
            IPAddress ip;
            if (IPAddress.TryParse(text, out ip))
            {
                // An IPv6 literal is rejected rather than used.
                if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return null;
                return new IPEndPoint(ip, port);
            }
            try
            {
                // A DNS lookup blocks the caller. A name that does not resolve, or resolves to no
                // IPv4 address, returns null.
                foreach (IPAddress a in Dns.GetHostAddresses(text))
                    if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) return new IPEndPoint(a, port);
            }
            catch (System.Net.Sockets.SocketException) { }
            return null;
        }
    }
}
