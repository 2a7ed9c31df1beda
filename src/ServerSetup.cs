using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace JalsaNex
{
    // What a dedicated server needs on disk before it can start: its name, the password and the player limit, the map
    // rotation, and the account the admin panel logs in with. The config is kept in the game's own format and edited in place.
    public static class ServerSetup
    {
        public const string SessionName = "SeltavoServer";
        public const int MinPlayers = 2;
        public const int MaxPlayers = 32;

        public static string SessionFolder(string game)
        {
            return Path.Combine(game, SessionName);
        }

        public static string ConfigPath(string game)
        {
            return Path.Combine(SessionFolder(game), "networkconfig.cfg");
        }

        public static ServerSettings Load(string game)
        {
            ServerSettings settings = new ServerSettings();
            ServerConfig config = ServerConfig.Load(game);
            if (config == null)
                return settings;

            string name = config.Text("svname");
            // "IGI2 Server" is treated as the game's own default and not shown as the player's
            // choice.
            if (!string.IsNullOrEmpty(name) && name != "IGI2 Server")
                settings.Name = CleanName(name);

            // The password is kept to at most 8 characters.
            settings.Password = Game.Clean(config.Text("svpassword") ?? "", Game.MaxPasswordLength);

            int value;
            if (config.Number("svport", out value) && value > 0 && value <= 65535)
                settings.Port = value;
            if (config.Number("maxplayers", out value))
                settings.MaxPlayers = Math.Max(MinPlayers, Math.Min(MaxPlayers, value));
            if (config.Number("public", out value))
                settings.Public = value != 0;
            return settings;
        }

        // Writes the settings on top of whatever the file already holds, keeping the rotation and anything else in it. A fresh
        // file gets one map, because a server with nothing to play starts and then does nothing.
        public static void Save(string game, ServerSettings settings, int adapter)
        {
            ServerConfig config = ServerConfig.Load(game) ?? ServerConfig.Empty(game);
            // A name that cleans down to nothing falls back to the default title.
            config.SetText("svname", CleanName(settings.Name).Length > 0 ? CleanName(settings.Name) : "IGI 2 server");
            config.SetText("svpassword", Game.Clean(settings.Password, Game.MaxPasswordLength));
            config.SetNumber("svport", settings.Port);
            config.SetNumber("maxplayers", Math.Max(MinPlayers, Math.Min(MaxPlayers, settings.MaxPlayers)));
            config.SetNumber("public", settings.Public ? 1 : 0);

            // A negative adapter leaves any svinterface line as it was.
            if (adapter >= 0)
                config.SetNumber("svinterface", adapter);

            // A missing, default or short console password is replaced by a random one.
            string rcon = config.Text("rconpass");
            // Any console password under 8 characters counts as too short, so "NOPASS" and an
            // empty one are replaced too.
            if (string.IsNullOrEmpty(rcon) || rcon.Equals("NOPASS", StringComparison.OrdinalIgnoreCase) || rcon.Length < 8)
                config.SetText("rconpass", RandomPassword(12));

            // Without any active map, map 3 is switched on.
            if (config.Active.Count == 0)
                config.SetMap(3, true);

            config.Save();
        }

        // The title without quotes, backslashes, control and non-ASCII characters, and held to 40 characters.
        public static string CleanName(string name)
        {
            StringBuilder kept = new StringBuilder();
            foreach (char letter in name ?? "")
                if (letter >= ' ' && letter != '"' && letter != '\\' && letter < 127)
                    kept.Append(letter);
            // Runs of spaces become one and the ends are trimmed before the 40-character limit, so
            // the cut never leaves a trailing space.
            string collapsed = Regex.Replace(kept.ToString(), " {2,}", " ").Trim();
            return collapsed.Length <= ServerSettings.MaxNameLength ? collapsed : collapsed.Substring(0, ServerSettings.MaxNameLength).TrimEnd();
        }

        // The command line the launcher hands to igi2.exe, starting on the first map of the rotation.
        public static string Arguments(string game, ServerSettings settings)
        {
            ServerConfig config = ServerConfig.Load(game);
            List<int> order = config == null ? new List<int>() : config.Order;
            // With no rotation the server starts on map 3, the same map Save switches on for a
            // fresh file.
            int first = order.Count > 0 ? order[0] : 3;
            // An example result is "port26001 sessiondirSeltavoServer serverdedicated level3".
            return "port" + settings.Port.ToString(CultureInfo.InvariantCulture) + " sessiondir" + SessionName + " serverdedicated level" + first.ToString(CultureInfo.InvariantCulture);
        }

        public static string SeltavoIni(string game)
        {
            return Path.Combine(game, "plugins\\igi2_unified.ini");
        }

        // Whether the plugin carries the panel at all rather than another build of it.
        public static bool HasPanel(string game)
        {
            string dll = Path.Combine(game, "plugins\\igi2_unified.dll");
            if (!File.Exists(dll))
                return false;
            byte[] bytes = File.ReadAllBytes(dll);
            byte[] needle = Encoding.ASCII.GetBytes("/api/login");
            // A plain byte search for the panel's login route in the plugin file, read whole into
            // memory.
            for (int index = 0; index + needle.Length <= bytes.Length; index++)
            {
                int matched = 0;
                while (matched < needle.Length && bytes[index + matched] == needle[matched])
                    matched++;
                if (matched == needle.Length)
                    return true;
            }
            return false;
        }

        // Gives the panel a port and a password if it has none and switches it on.
        public static void PreparePanel(string game, out int port, out string password)
        {
            string path = SeltavoIni(game);
            IniFile ini = File.Exists(path) ? IniFile.Load(path) : IniFile.Create(path);

            // 26180 is used when the ini has no port or one that is not a number from 1 to 65535.
            port = PanelClient.DefaultPort;
            int value;
            string existing = ini.Get("AdminPanel", "Port");
            if (existing != null && int.TryParse(existing, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value > 0 && value <= 65535)
                port = value;

            password = ini.Get("AdminPanel", "Password") ?? "";

            bool changed = false;
            // Passwords under 8 characters are replaced by a random 14-character one.
            if (password.Length < 8)
            {
                password = RandomPassword(14);
                ini.SetOrAdd("AdminPanel", "Password", password);
                changed = true;
            }
            if (ini.Get("AdminPanel", "Enabled") != "1")
            {
                ini.SetOrAdd("AdminPanel", "Enabled", "1");
                changed = true;
            }
            // Only a missing port line is added; an unreadable one is left alone and 26180 is
            // returned without being written.
            if (ini.Get("AdminPanel", "Port") == null)
            {
                ini.SetOrAdd("AdminPanel", "Port", port.ToString(CultureInfo.InvariantCulture));
                changed = true;
            }
            // The ini is written only when something changed, so an already prepared file is left
            // untouched.
            if (changed)
                ini.Save();
        }

        public static string RandomPassword(int length)
        {
            byte[] bytes = new byte[length];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
                generator.GetBytes(bytes);

            // Letters and digits that are easy to confuse, such as 0, O, 1, l and I, are left out;
            // 54 symbols in all.
            const string letters = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            StringBuilder text = new StringBuilder();
            foreach (byte element in bytes)
                text.Append(letters[element % letters.Length]);
            return text.ToString();
        }

        // The position of the internet adapter's address in the game's own list of addresses, with that address, or -1 when
        // there is no such adapter or the game does not list it.
        public static int AdapterIndex(out IPAddress address)
        {
            address = null;
            List<IPAddress> order = GameAddresses();
            IPAddress best = InternetAddress();
            if (best == null)
                return -1;
            // -1 when the game does not list the internet adapter's address, even though the
            // adapter exists.
            int index = order.FindIndex(delegate(IPAddress candidate) { return candidate.Equals(best); });
            if (index >= 0)
                address = best;
            return index;
        }

        // The IPv4 address of the first adapter that is up, is not a loopback and has a gateway. null when there is none.
        public static IPAddress InternetAddress()
        {
            IPAddress address = null;
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                IPInterfaceProperties properties = adapter.GetIPProperties();
                bool routed = false;
                foreach (GatewayIPAddressInformation gateway in properties.GatewayAddresses)
                    if (gateway.Address.AddressFamily == AddressFamily.InterNetwork && !gateway.Address.Equals(IPAddress.Any))
                        routed = true;
                if (!routed)
                    continue;
                foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        address = unicast.Address;
                        break;
                    }
                if (address != null)
                    break;
            }
            return address;
        }

        // Every IPv4 address of the machine, in the order gethostbyname lists them.
        public static List<IPAddress> GameAddresses()
        {
            List<IPAddress> order = new List<IPAddress>();
            // 408 bytes is enough for the WSADATA structure on both 32- and 64-bit machines.
            byte[] startup = new byte[408];
            // Version 2.2. Every successful start is paired with the WSACleanup in finally.
            if (WSAStartup(0x0202, startup) != 0)
                return order;
            try
            {
                StringBuilder name = new StringBuilder(256);
                if (gethostname(name, name.Capacity) != 0)
                    return order;

                IntPtr host = gethostbyname(name.ToString());
                if (host == IntPtr.Zero)
                    return order;

                // hostent: name and aliases, then the address type and length, then the address table, at offset 12 on a
                // 32-bit machine and 24 on a 64-bit one, where the table is aligned to eight bytes.
                int tableOffset = IntPtr.Size * 2 + 4;
                if (IntPtr.Size == 8)
                    tableOffset = 24;

                short family = Marshal.ReadInt16(host, IntPtr.Size * 2);
                short length = Marshal.ReadInt16(host, IntPtr.Size * 2 + 2);
                // Family 2 is AF_INET with four-byte addresses; anything else gives an empty list.
                if (family != 2 || length != 4)
                    return order;                           // IPv4 only.

                IntPtr table = Marshal.ReadIntPtr(host, tableOffset);
                // The table ends with a null pointer; at most 64 entries are read.
                for (int index = 0; index < 64; index++)
                {
                    IntPtr pointer = Marshal.ReadIntPtr(table, index * IntPtr.Size);
                    if (pointer == IntPtr.Zero)
                        break;
                    byte[] bytes = new byte[4];
                    Marshal.Copy(pointer, bytes, 0, 4);
                    order.Add(new IPAddress(bytes));
                }
            }
            finally
            {
                WSACleanup();
            }
            return order;
        }

        [DllImport("ws2_32.dll")]
        static extern int WSAStartup(short version, byte[] data);

        [DllImport("ws2_32.dll")]
        static extern int WSACleanup();

        [DllImport("ws2_32.dll", CharSet = CharSet.Ansi)]
        static extern int gethostname(StringBuilder name, int length);

        [DllImport("ws2_32.dll", CharSet = CharSet.Ansi)]
        static extern IntPtr gethostbyname(string name);

        // The address and port the game last logged as bound for its session, or null when it has not logged one.
        public static IPEndPoint BoundAddress(string game)
        {
            string log = Path.Combine(SessionFolder(game), "Multiplayer.log");
            if (!File.Exists(log))
                return null;

            string text;
            try
            {
                // The game may hold the log open for writing, so it is opened with sharing for
                // read, write and delete.
                using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream, Encoding.GetEncoding(28591)))
                    text = reader.ReadToEnd();
            }
            catch (IOException)
            {
                return null;
            }

            MatchCollection found = Regex.Matches(text, @"Bound to \[(\d+\.\d+\.\d+\.\d+):(\d+)\]");
            if (found.Count == 0)
                return null;

            // The last match is taken, being the most recent bind in the log.
            Match last = found[found.Count - 1];
            return new IPEndPoint(IPAddress.Parse(last.Groups[1].Value), int.Parse(last.Groups[2].Value, CultureInfo.InvariantCulture));
        }
    }
}
