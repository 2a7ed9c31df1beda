/*
 * Collects a game folder's logs and settings plus the launcher's own error log, removes passwords,
 * the Windows user name and the computer name from their text, and packs them with a generated
 * summary into a timestamped zip that can be saved or posted to a URL. ReportsView drives this
 * from the window. Activate lists candidate files through Reports.Candidates. Make hands the
 * ticked ones to Reports.Build on a background thread, and to Reports.Send when sending, then
 * shows the outcome back on the UI thread. ServerInfo and PlayerInfo turn the key/value pairs of a
 * server status reply into one server entry with its rules and a sorted player list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace JalsaNex
{
    /// <summary>Turns what happened on a crash into one file a player can send to us.</summary>
    public static class Reports
    {
        /// <summary>
        /// Root of everything this class writes: the launcher log and the Reports folder both sit
        /// under the local application data folder.
        /// </summary>
        public static string DataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalsaNex"); }
        }

        /// <summary>
        /// Where Build puts each zip; the Open button in ReportsView creates it before opening it,
        /// so it exists even before the first report.
        /// </summary>
        public static string ReportFolder
        {
            get { return Path.Combine(DataFolder, "Reports"); }
        }

        public static string LauncherErrorLog
        {
            get { return Path.Combine(DataFolder, "launcher-errors.log"); }
        }

        /// <summary>Windows writes these when a game stops on its own.</summary>
        public static string CrashDumpFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps"); }
        }

        /// <summary>Keeps what the launcher did wrong. It must never itself be the thing that fails.</summary>
        public static void LogLauncherError(Exception error)
        {
            try
            {
                // The folder may not exist yet on a first run, and AppendAllText does not create
                // folders.
                Directory.CreateDirectory(DataFolder);
                // Each entry is a timestamp with invariant digits, two spaces, the exception's
                // full ToString including its stack trace, and a blank line between entries; UTF-8
                // here is what ReadForReport expects when it reads this file back.
                File.AppendAllText(LauncherErrorLog,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + error + Environment.NewLine + Environment.NewLine, Encoding.UTF8);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>Everything the game, a mod and we ourselves left behind.</summary>
        public static List<ReportFile> Candidates(string game)
        {
            // The order of the Add calls below is the order of the rows the player sees, and the
            // launcher log always comes last.
            List<ReportFile> found = new List<ReportFile>();
            // Game files are only looked for when Game.IsGameFolder accepts the folder;
            // ReportsView passes null when no game is set.
            if (Game.IsGameFolder(game))
            {
                Add(found, game, "igi2.RPT", "the game's crash report");
                Add(found, game, "plugins\\igi2_unified.log", "Seltavo patch log, last start");
                Add(found, game, "plugins\\igi2_unified.prev.log", "Seltavo patch log, the start before");
                Add(found, game, "Multiplayer.log", "multiplayer log");
                Add(found, game, "warninglog.txt", "game warnings");
                Add(found, game, "editor.log", "level editor log");
                Add(found, game, "plugins\\nxpeditor.log", "editor tools log");
                Add(found, game, "IGI2Patch.ini", "patch settings");
                // The notes promise that passwords are removed; that happens later, when Build
                // runs every included file through Redact, not here.
                Add(found, game, "plugins\\igi2_unified.ini", "Seltavo settings, passwords removed");
                Add(found, game, "networkconfig.cfg", "multiplayer settings, passwords removed");
                Add(found, game, "SeltavoServer\\Multiplayer.log", "your server's log, passwords removed");
                Add(found, game, "SeltavoServer\\networkconfig.cfg", "your server's settings, passwords removed");
            }
            // The launcher's own log is offered whether or not a game folder is set, as long as at
            // least one error has been logged.
            if (File.Exists(LauncherErrorLog))
            {
                ReportFile f = new ReportFile();
                f.Name = "launcher-errors.log";
                f.Source = LauncherErrorLog;
                f.Note = "errors of this launcher";
                f.Size = new FileInfo(LauncherErrorLog).Length;
                found.Add(f);
            }
            return found;
        }

        /// <summary>
        /// Adds a row only for files that exist right now; Name keeps the relative path with
        /// backslashes, which Build turns into zip folder names.
        /// </summary>
        private static void Add(List<ReportFile> files, string game, string relative, string note)
        {
            string source = Path.Combine(game, relative);
            if (!File.Exists(source)) return;
            ReportFile f = new ReportFile();
            f.Name = relative;
            f.Source = source;
            f.Note = note;
            f.Size = new FileInfo(source).Length;
            files.Add(f);
        }

        // A login or a server password, recognised either by a name at the start of a line in a .cfg / .ini,
        // or by the same name inside a script command.
        private static readonly Regex Setting = new Regex(@"^(\s*([A-Za-z0-9_.]+)\s*=[ \t]*)([^;\r\n]*)", RegexOptions.Multiline);
        /// <summary>
        /// Matches the quoted argument of a command whose name contains "pass" after "lo " or
        /// "eval:", keeping the text up to the opening quote in group 1 and the closing quote in
        /// group 2, so only what is between the quotes is replaced.
        /// </summary>
        private static readonly Regex SecretCommand = new Regex(@"((?:lo\s+|eval:\s*)\w*pass\w*\s*\(\s*"")[^""]*("")", RegexOptions.IgnoreCase);
        /// <summary>
        /// Any key that contains one of these words, ignoring case, counts as a secret; IsSecret
        /// also accepts keys that end in "pass".
        /// </summary>
        private static readonly string[] SecretWords = new[] { "password", "passwd", "secret", "token", "webhook", "apikey", "api_key" };

        /// <summary>
        /// Example: "ServerPass" ends with "pass" and "AdminPassword" contains "password", so both
        /// are secrets, while "Passenger" matches neither test and is kept.
        /// </summary>
        private static bool IsSecret(string key)
        {
            key = key.ToLowerInvariant();
            foreach (string word in SecretWords) if (key.Contains(word)) return true;
            return key.EndsWith("pass");
        }

        /// <summary>The passwords and this computer's name must not leave it, in any file of the report.</summary>
        public static string Redact(string text)
        {
            // Only the value after '=' is replaced, up to a ';' or the end of the line, so
            // "AdminPassword = abc" becomes "AdminPassword = <removed>"; the key and spacing stay
            // so the file still reads as a setting, and empty values are left alone so the reader
            // can see none was set.
            text = Setting.Replace(text, delegate(Match m)
            {
                return IsSecret(m.Groups[2].Value) && m.Groups[3].Value.Trim().Length > 0
                    ? m.Groups[1].Value + "<removed>" : m.Value;
            });
            // For example lo setpass("abc") becomes lo setpass("<removed>"), since $1 and $2 put
            // the command text and the closing quote back.
            text = SecretCommand.Replace(text, "$1<removed>$2");
            string user = Environment.UserName;
            if (user.Length > 0)
            {
                // The lookahead only accepts a slash, a quote, whitespace or the end after the
                // name, so "C:\Users\player1\Documents" becomes "C:\Users\<user>\Documents" but a
                // different account whose name merely starts with the same letters is left intact.
                text = Regex.Replace(text, @"(Users[\\/]+)" + Regex.Escape(user) + @"(?=[\\/""\s]|$)", "$1<user>", RegexOptions.IgnoreCase);
            }
            string computer = Environment.MachineName;
            // Names of two characters or fewer are skipped, because whole-word matching of such
            // short strings would blank out ordinary words in the logs.
            if (computer.Length > 2)
            {
                text = Regex.Replace(text, @"\b" + Regex.Escape(computer) + @"\b", "<computer>", RegexOptions.IgnoreCase);
            }
            return text;
        }

        /// <summary>
        /// 2 MB is the most of any one file that goes into a report; larger files keep only their
        /// end.
        /// </summary>
        private const int MaxFileBytes = 2 * 1024 * 1024;

        /// <summary>The end of the file, when a log has outgrown what should be sent.</summary>
        private static string ReadForReport(string path)
        {
            // ReadWrite and Delete sharing let the file be read while the game or launcher still
            // has it open for writing.
            using (FileStream read = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Example: a 5 MB log gives skipped = 3 MB, so only the last 2 MB are read; a file
                // under 2 MB gives 0 and is read whole.
                long skipped = Math.Max(0, read.Length - MaxFileBytes);
                read.Seek(skipped, SeekOrigin.Begin);
                byte[] bytes = new byte[read.Length - skipped];
                int total = 0, got;
                while (total < bytes.Length && (got = read.Read(bytes, total, bytes.Length - total)) > 0) total += got;
                // The launcher's own error log is UTF-8 with a byte order mark; the game's files
                // are Windows-1252.
                bool own = string.Equals(Path.GetFullPath(path), Path.GetFullPath(LauncherErrorLog), StringComparison.OrdinalIgnoreCase);
                string text = own ? Encoding.UTF8.GetString(bytes, 0, total).TrimStart('\uFEFF') : GameSpy.Text.GetString(bytes, 0, total);
                // The note at the top tells the reader that the text does not start at the
                // beginning of the file, and how many bytes are missing.
                return skipped > 0 ? "[first " + skipped + " bytes left out]" + Environment.NewLine + text : text;
            }
        }

        /// <summary>Writes the zip and returns its path.</summary>
        public static string Build(string game, IEnumerable<ReportFile> files, string description, string contact, CrashInfo crash)
        {
            // The zip name carries the time to the second, such as
            // seltavo-report-20240131-142500.zip, so successive reports sit side by side in the
            // folder.
            Directory.CreateDirectory(ReportFolder);
            string zip = Path.Combine(ReportFolder, "seltavo-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                List<string> names = new List<string>();
                foreach (ReportFile f in files)
                {
                    // Rows the player unticked are skipped, and so are files that vanished between
                    // listing and building.
                    if (!f.Include || !File.Exists(f.Source)) continue;
                    // Every file is redacted as text before it goes into the zip, so no file's raw
                    // bytes reach the report.
                    string text = Redact(ReadForReport(f.Source));
                    ZipArchiveEntry entry = archive.CreateEntry(f.Name.Replace('\\', '/'));
                    // Entries are written as UTF-8 without a byte order mark, whatever encoding
                    // the source file had.
                    using (StreamWriter writer = new StreamWriter(entry.Open(), new UTF8Encoding(false))) writer.Write(text);
                    names.Add(f.Name);
                }
                // The summary is written last because it lists the names of the files actually
                // added in the loop above.
                ZipArchiveEntry summary = archive.CreateEntry("report.txt");
                using (StreamWriter writer = new StreamWriter(summary.Open(), new UTF8Encoding(false)))
                {
                    // The summary is redacted too, since the game path, the description and the
                    // contact can hold the user or computer name.
                    writer.Write(Redact(Summary(game, description, contact, crash, names)));
                }
            }
            return zip;
        }

        /// <summary>
        /// Builds the plain-text report.txt: header, the player's words, the crash line, game files
        /// with versions and hashes, plugins and mods, crash dumps, computer details and the list
        /// of included files.
        /// </summary>
        public static string Summary(string game, string description, string contact, CrashInfo crash, List<string> included)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("JalsaNex report");
            text.AppendLine("Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
            text.AppendLine("Launcher: " + typeof(Reports).Assembly.GetName().Version);
            text.AppendLine();
            text.AppendLine("What happened, in the player's words:");
            // An empty description is written as "(nothing written)" so the reader can tell it was
            // left blank and not lost.
            text.AppendLine(string.IsNullOrEmpty(description) ? "(nothing written)" : description.Trim());
            if (!string.IsNullOrEmpty(contact)) text.AppendLine("Contact: " + contact.Trim());
            text.AppendLine();
            // The crash line appears only when ReportsView found or was given a crash.
            if (crash != null)
            {
                text.AppendLine("Crash: " + crash.Summary + ", " + crash.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }
            text.AppendLine("Game");
            if (Game.IsGameFolder(game))
            {
                text.AppendLine("  igi2.exe        " + FileLine(Path.Combine(game, Game.ExeName)));
                text.AppendLine("  IGI2Patch.dll   " + FileLine(Path.Combine(game, "IGI2Patch.dll")));
                text.AppendLine("  d3d8.dll        " + FileLine(Path.Combine(game, "d3d8.dll")));
                text.AppendLine("  humanplayer.qvm " + FileLine(Path.Combine(game, "HUMANPLAYER\\humanplayer.qvm")));
                text.AppendLine("  weapon.qvm      " + FileLine(Path.Combine(game, "WEAPONS\\weapon.qvm")));
                // Each plugin line shows on or off, its file name, its version when it has one,
                // and the MD5 of its file.
                foreach (PluginInfo p in Mods.LoadPlugins(game))
                {
                    text.AppendLine("  plugin " + (p.Enabled ? "on   " : "off  ") + p.FileName + (p.Version.Length > 0 ? " " + p.Version : "") + "  md5 " + Md5(p.Path));
                }
                foreach (ModInfo m in Mods.LoadMods(game))
                {
                    text.AppendLine("  mod " + (m.Enabled ? "on   " : "off  ") + m.Name + (m.Version.Length > 0 ? " " + m.Version : "") + " (" + m.Files.Count + " files)");
                }
            }
            else
            {
                text.AppendLine("  game folder not set");
            }
            if (Directory.Exists(CrashDumpFolder))
            {
                // Dumps are only named with their size and time, never packed. Example: a
                // 52,428,800-byte dump shows as 50 MB, since the shift by 20 divides by 1,048,576
                // and drops the remainder.
                foreach (string dump in Directory.GetFiles(CrashDumpFolder, "igi2*.dmp"))
                {
                    FileInfo info = new FileInfo(dump);
                    text.AppendLine("  Windows crash dump, not included: " + info.Name + ", " + (info.Length >> 20) + " MB, " + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                }
            }
            text.AppendLine();
            text.AppendLine("Computer");
            text.AppendLine("  Windows   " + WindowsName() + (Environment.Is64BitOperatingSystem ? ", 64-bit" : ", 32-bit"));
            // Only the first processor's name is read; the thread count comes from
            // Environment.ProcessorCount.
            text.AppendLine("  Processor " + Registry(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString").Trim() + ", " + Environment.ProcessorCount + " threads");
            text.AppendLine("  Memory    " + (MemoryBytes() >> 20) + " MB");
            foreach (string card in GraphicsCards())
            {
                text.AppendLine("  Graphics  " + card);
            }
            text.AppendLine("  Screen    " + GetSystemMetrics(0) + "x" + GetSystemMetrics(1));
            text.AppendLine();
            // The names are the ones Build really added, which can be fewer than the rows the
            // player ticked.
            text.AppendLine("Files in this report: " + (included.Count == 0 ? "none" : string.Join(", ", included.ToArray())));
            return text.ToString();
        }

        private static string FileLine(string path)
        {
            if (!File.Exists(path)) return "missing";
            FileInfo info = new FileInfo(path);
            string version = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion;
            return (string.IsNullOrEmpty(version) ? "" : version.Replace(", ", ".") + ", ") + info.Length + " bytes, md5 " + Md5(path);
        }

        /// <summary>
        /// Returns the hash as 32 lowercase hex digits with the dashes of BitConverter removed,
        /// hashing the file as a stream rather than loading it whole.
        /// </summary>
        public static string Md5(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Reads a value under HKEY_LOCAL_MACHINE as a string; a missing key, a missing value or a
        /// denied key all give an empty string, so callers can append or Trim the result without
        /// null checks.
        /// </summary>
        private static string Registry(string key, string value)
        {
            try
            {
                using (RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key))
                {
                    return k == null ? "" : Convert.ToString(k.GetValue(value), CultureInfo.InvariantCulture);
                }
            }
            catch (System.Security.SecurityException) { return ""; }
        }

        private static string WindowsName()
        {
            string name = Registry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            string build = Registry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");
            string release = Registry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
            int number;
            // When the build number is 22000 or higher, "Windows 10" in the product name is shown
            // as "Windows 11"; an unreadable build leaves the name unchanged.
            if (int.TryParse(build, out number) && number >= 22000) name = name.Replace("Windows 10", "Windows 11");
            // Trim drops the spaces left at the ends when the name or release is empty.
            return (name + " " + release + " (build " + build + ")").Trim();
        }

        /// <summary>
        /// Field order and sizes must match what GlobalMemoryStatusEx fills in, because the struct
        /// is passed to it by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MemoryStatus
        {
            public uint Length, Load;
            public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

        private static ulong MemoryBytes()
        {
            MemoryStatus status = new MemoryStatus();
            // The call checks that Length holds the structure's size before filling it; without
            // this it fails and MemoryBytes reports 0.
            status.Length = (uint)Marshal.SizeOf(typeof(MemoryStatus));
            // Total physical memory in bytes, or 0 when the call fails, which Summary shows as 0
            // MB.
            return GlobalMemoryStatusEx(ref status) ? status.TotalPhys : 0;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetSystemMetrics(int index);

        /// <summary>
        /// Lists each numbered subkey of the given device class key that has a DriverDesc, as
        /// "name, driver version"; identical lines are listed once, so several entries with the
        /// same adapter and driver give a single line.
        /// </summary>
        private static List<string> GraphicsCards()
        {
            List<string> cards = new List<string>();
            try
            {
                using (RegistryKey display = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (display == null) return cards;
                    foreach (string sub in display.GetSubKeyNames())
                    {
                        RegistryKey key;
                        // A subkey the process may not open is skipped on its own, so one denied
                        // entry does not hide the other cards.
                        try { key = display.OpenSubKey(sub); }
                        catch (System.Security.SecurityException) { continue; }
                        using (key)
                        {
                            if (key == null) continue;
                            string name = Convert.ToString(key.GetValue("DriverDesc"), CultureInfo.InvariantCulture);
                            string version = Convert.ToString(key.GetValue("DriverVersion"), CultureInfo.InvariantCulture);
                            if (!string.IsNullOrEmpty(name) && !cards.Contains(name + ", driver " + version))
                            {
                                cards.Add(name + ", driver " + version);
                            }
                        }
                    }
                }
            }
            catch (System.Security.SecurityException) { }
            return cards;
        }

        /// <summary>Posts the zip and returns the server's answer, at most 200 characters of it.</summary>
        public static string Send(string zipPath, string url)
        {
            // The OR adds TLS 1.2 to the protocols already allowed, leaving the others in place.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // The whole zip is read into memory so ContentLength can be set before the body is
            // written.
            byte[] body = File.ReadAllBytes(zipPath);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/zip";
            request.UserAgent = "JalsaNex/" + typeof(Reports).Assembly.GetName().Version;
            request.Timeout = 60000;
            request.ContentLength = body.Length;
            // Failures to connect or an error status from the server surface as exceptions to the
            // caller; Make catches them and keeps the saved zip.
            using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                string answer = reader.ReadToEnd().Trim();
                // The answer is shown to the player in a status line, so it is trimmed and cut to
                // 200 characters.
                return answer.Length > 200 ? answer.Substring(0, 200) : answer;
            }
        }
    }

    /// <summary>One row of the file list.</summary>
    public sealed class ReportFileRow
    {
        /// <summary>
        /// The candidate this row stands for; Make copies the row's Include back onto it before
        /// building.
        /// </summary>
        public ReportFile File { get; set; }
        public string Name { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// Size is already formatted text for display, made by FormatSize.
        /// </summary>
        public string Size { get; set; }
        public bool Include { get; set; }
    }

    internal sealed class ReportsView
    {
        /// <summary>
        /// The loaded ReportsView.xaml tree; the controls below are looked up by name in it once,
        /// in the constructor.
        /// </summary>
        public readonly FrameworkElement Root;
        private readonly Launcher launcher;
        private readonly TextBox descriptionBox, contactBox;
        private readonly ListBox fileList;
        private readonly Button saveButton, sendButton;
        private readonly List<ReportFileRow> rows = new List<ReportFileRow>();
        /// <summary>
        /// The crash shown and sent with the report; once set it stays until the view is discarded,
        /// so later Activate calls do not read igi2.RPT again.
        /// </summary>
        private CrashInfo crash;
        /// <summary>
        /// True while a background build or send runs; UpdateButtons disables both buttons
        /// meanwhile so a second report cannot start.
        /// </summary>
        private bool busy;

        public ReportsView(Launcher launcher)
        {
            this.launcher = launcher;
            Root = Xaml.Load<FrameworkElement>("ReportsView.xaml");
            descriptionBox = Xaml.Find<TextBox>(Root, "DescriptionBox");
            contactBox = Xaml.Find<TextBox>(Root, "ContactBox");
            fileList = Xaml.Find<ListBox>(Root, "FileList");
            saveButton = Xaml.Find<Button>(Root, "SaveButton");
            sendButton = Xaml.Find<Button>(Root, "SendButton");
            saveButton.Click += delegate { Make(false); };
            sendButton.Click += delegate { Make(true); };
            Xaml.Find<Button>(Root, "OpenButton").Click += delegate
            {
                Directory.CreateDirectory(Reports.ReportFolder);
                System.Diagnostics.Process.Start(Reports.ReportFolder);
            };
            // The contact is remembered between sessions through the launcher's settings, so the
            // player need not type it each time.
            contactBox.Text = launcher.Settings.Contact;
        }

        public void SaveSettings()
        {
            launcher.Settings.Contact = contactBox.Text.Trim();
        }

        /// <summary>
        /// Called with a crash already in hand; it refreshes the view and puts the cursor in the
        /// description box so the player can start typing.
        /// </summary>
        public void Prepare(CrashInfo crash)
        {
            this.crash = crash;
            Activate();
            descriptionBox.Focus();
        }

        public void Activate()
        {
            // Without a given crash, the game's own crash report in the game folder is read, if
            // one exists.
            if (crash == null && launcher.HasGame)
            {
                string report = Path.Combine(launcher.GameFolder, "igi2.RPT");
                if (File.Exists(report)) crash = CrashInfo.FromReport(report);
            }
            Xaml.Find<TextBlock>(Root, "CrashTitle").Text = crash == null ? "No crash report" : "Last crash: " + crash.Summary;
            Xaml.Find<TextBlock>(Root, "CrashText").Text = crash == null
                ? "The game wrote no crash report. You can still report other problems."
                : crash.Time.ToString("dddd d MMMM yyyy, HH:mm", CultureInfo.CurrentCulture);
            Xaml.Find<TextBlock>(Root, "CrashGlyph").Text = crash == null ? "\uE73E" : "\uE7BA";

            // Names the player unticked are remembered so a refresh keeps them unticked, while new
            // files start ticked.
            HashSet<string> unticked = new HashSet<string>();
            foreach (ReportFileRow r in rows) if (!r.Include) unticked.Add(r.Name);
            rows.Clear();
            foreach (ReportFile f in Reports.Candidates(launcher.HasGame ? launcher.GameFolder : null))
            {
                rows.Add(new ReportFileRow { File = f, Name = f.Name, Note = f.Note, Size = FormatSize(f.Size), Include = !unticked.Contains(f.Name) });
            }
            // The list is the same object after a refresh, so the source is cleared first to make
            // the ListBox rebuild its rows.
            fileList.ItemsSource = null;
            fileList.ItemsSource = rows;
            UpdateButtons();
        }

        /// <summary>
        /// Example: 512 gives "512 B", 1,536 gives "1 KB" since the shift drops the remainder, and
        /// 3,145,728 gives "3.0 MB" with the current culture's decimal sign.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1 << 10)
            {
                return bytes >= 1 << 20
                    ? (bytes / 1048576.0).ToString("0.0", CultureInfo.CurrentCulture) + " MB"
                    : (bytes >> 10) + " KB";
            }
            return bytes + " B";
        }

        private string Url
        {
            get { return launcher.Settings.ReportUrl.Trim(); }
        }

        private void UpdateButtons()
        {
            saveButton.IsEnabled = !busy;
            // Sending needs a report URL in the settings; with none, the tooltip points the player
            // to saving and posting the zip by hand.
            sendButton.IsEnabled = !busy && Url.Length > 0;
            sendButton.ToolTip = Url.Length > 0
                ? null
                : "Sending is off in this build. Save the report and post the .zip on the Seltavo Discord.";
        }

        private void Make(bool send)
        {
            // The ticks are copied onto the ReportFile objects here on the UI thread, so the
            // background thread never reads the bound rows.
            List<ReportFile> files = new List<ReportFile>();
            foreach (ReportFileRow r in rows)
            {
                r.File.Include = r.Include;
                files.Add(r.File);
            }
            // Only sending asks for confirmation when the description is empty; saving goes ahead
            // without asking.
            if (send && descriptionBox.Text.Trim().Length == 0 && !Dialog.Ask(launcher.Owner, "Send without words?",
                "You have not written what happened. Send anyway?")) return;
            // The contact is saved before the work starts, so it is kept even if building fails.
            SaveSettings();
            launcher.Settings.Save();
            busy = true;
            UpdateButtons();
            launcher.Status(send ? "Sending the report..." : "Making the report...");
            string game = launcher.HasGame ? launcher.GameFolder : null;
            // Text, crash and URL are read into locals now because the WPF controls may only be
            // touched on the UI thread, and the thread below runs off it.
            string description = descriptionBox.Text, contact = contactBox.Text;
            CrashInfo about = crash;
            string url = Url;
            new System.Threading.Thread(delegate()
            {
                string result;
                string zip = null;
                // done is set only after the zip was made and, when sending, sent; any exception
                // leaves it false and shows an error dialog.
                bool done = false;
                try
                {
                    zip = Reports.Build(game, files, description, contact, about);
                    if (send)
                    {
                        string answer = Reports.Send(zip, url);
                        result = "Report sent" + (answer.Length > 0 ? ", number " + answer : "") + ". Thank you.";
                    }
                    else
                    {
                        result = "Report saved: " + zip;
                    }
                    done = true;
                }
                catch (Exception error)
                {
                    Reports.LogLauncherError(error);
                    // A null zip means Build itself failed; otherwise the zip exists and only Send
                    // failed, so the message tells the player where to find it.
                    result = zip == null
                        ? "Could not make the report: " + error.Message
                        : "Could not send the report: " + error.Message + "\n\nIt is saved in the reports folder to post by hand.";
                }
                // Everything that touches the controls or the busy flag runs back on the UI thread
                // through OnUi.
                launcher.OnUi(delegate
                {
                    busy = false;
                    UpdateButtons();
                    // The status bar shows the message on one line, so the blank line between its
                    // sentences becomes a space.
                    launcher.Status(result.Replace("\n\n", " "));
                    if (!done) launcher.Error("Report", result);
                    else if (send) descriptionBox.Clear();
                    else System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + zip + "\"");
                });
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>One player as a server reports it.</summary>
    public sealed class PlayerInfo
    {
        public string Name = "";
        /// <summary>
        /// -1 marks a player whose team was missing or not a number.
        /// </summary>
        public int Team = -1;
        public int Frags, Deaths, Ping;
    }

    /// <summary>A server as its status reply describes it.</summary>
    public sealed class ServerInfo
    {
        public string Name = "";
        public string Map = "";
        public string Mode = "";
        public string Version = "";
        /// <summary>
        /// The endpoint the status reply came from; JoinAddress and NoAnswer build on it.
        /// </summary>
        public IPEndPoint QueryAddress;

        /// <summary>The address to join: the query address with the server's host port, if it gave a valid one.</summary>
        public IPEndPoint JoinAddress;
        public int Ping;
        public bool Offline;

        public IPEndPoint ListedAddress;

        public int NumPlayers, MaxPlayers;
        public bool Password;
        /// <summary>
        /// Keys are matched without regard to case, so "HostName" and "hostname" name the same
        /// rule.
        /// </summary>
        public readonly Dictionary<string, string> Rules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<PlayerInfo> Players = new List<PlayerInfo>();

        public string Rule(string key)
        {
            string value;
            return Rules.TryGetValue(key, out value) ? value : "";
        }

        public string TeamName(int team)
        {
            // A team's name comes from the rule team_t plus its number, such as team_t0 for team
            // 0; without that rule the number itself is shown, and a negative team shows nothing.
            string name = Rule("team_t" + team);
            return name.Length > 0 ? name : (team < 0 ? "" : team.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns null when no one is on the server. Example: five players with max 3 gives "a, b,
        /// c and 2 more".
        /// </summary>
        public string PlayerNames(int max)
        {
            if (Players.Count == 0) return null;
            List<string> names = new List<string>();
            foreach (PlayerInfo p in Players)
            {
                if (names.Count == max) break;
                names.Add(p.Name);
            }
            string shown = string.Join(", ", names.ToArray());
            return Players.Count > names.Count ? shown + " and " + (Players.Count - names.Count) + " more" : shown;
        }

        /// <summary>A server that did not answer still goes in the list.</summary>
        public static ServerInfo NoAnswer(IPEndPoint address)
        {
            // A server that did not answer is named by its address and given the largest int as
            // its ping, and its join address is the query address.
            return new ServerInfo { QueryAddress = address, JoinAddress = address, Offline = true, Ping = int.MaxValue, Name = address.ToString(), Mode = "no answer" };
        }

        /// <summary>
        /// Returns null when the reply is not for this game or has no host name. Keys such as
        /// "player_3" or "frags_3" fill the player with index 3, and all other keys become rules.
        /// </summary>
        public static ServerInfo FromStatus(IPEndPoint from, List<KeyValuePair<string, string>> pairs, int ping)
        {
            ServerInfo info = new ServerInfo();
            SortedDictionary<int, PlayerInfo> players = new SortedDictionary<int, PlayerInfo>();
            foreach (KeyValuePair<string, string> pair in pairs)
            {
                int index;
                string field = SplitPlayerKey(pair.Key, out index);
                if (field == null)
                {
                    // The first value of a repeated rule key wins, with case ignored.
                    if (!info.Rules.ContainsKey(pair.Key)) info.Rules.Add(pair.Key, pair.Value);
                    continue;
                }
                PlayerInfo player;
                if (!players.TryGetValue(index, out player))
                {
                    // At most 256 distinct player indexes are kept; fields for further new indexes
                    // are ignored, while fields for already known ones are still applied.
                    if (players.Count >= 256) continue;
                    player = new PlayerInfo();
                    players.Add(index, player);
                }
                switch (field)
                {
                    case "player": player.Name = pair.Value; break;
                    case "team": player.Team = Number(pair.Value, -1); break;
                    case "frags": player.Frags = Number(pair.Value, 0); break;
                    case "deaths": player.Deaths = Number(pair.Value, 0); break;
                    case "ping": player.Ping = Number(pair.Value, 0); break;
                }
            }
            if (info.Rule("gamename") != GameSpy.GameName || info.Rule("hostname").Length == 0) return null;
            info.QueryAddress = from;
            // Example: hostport "26001" makes the join address the sender's IP on port 26001; a
            // missing, zero, negative or above-65535 value falls back to the port the reply came
            // from.
            int joinPort = Number(info.Rule("hostport"), 0);
            info.JoinAddress = new IPEndPoint(from.Address, joinPort > 0 && joinPort <= 65535 ? joinPort : from.Port);
            info.Ping = ping;
            info.Name = info.Rule("hostname").Trim();
            info.Map = info.Rule("mapname");
            info.Mode = info.Rule("gametype");
            info.Version = info.Rule("gamever");
            info.NumPlayers = Number(info.Rule("numplayers"), 0);
            info.MaxPlayers = Number(info.Rule("maxplayers"), 0);
            // Only the exact value "1" marks the server as password protected.
            info.Password = info.Rule("password") == "1";
            foreach (PlayerInfo player in players.Values)
            {
                // Index slots that got fields but never a name are dropped.
                if (player.Name.Length > 0) info.Players.Add(player);
            }
            // Players are ordered by frags, most first; equal frags put the player with fewer
            // deaths first.
            info.Players.Sort(delegate(PlayerInfo a, PlayerInfo b)
            {
                return a.Frags != b.Frags ? b.Frags.CompareTo(a.Frags) : a.Deaths.CompareTo(b.Deaths);
            });
            return info;
        }

        /// <summary>
        /// Splits at the last underscore and accepts only the five player field names, in any case,
        /// followed by plain digits. Example: "Frags_12" gives "frags" and 12, while "player_" or
        /// "player_-1" are not player keys and become rules.
        /// </summary>
        private static string SplitPlayerKey(string key, out int index)
        {
            index = -1;
            int bar = key.LastIndexOf('_');
            if (bar <= 0) return null;
            string field = key.Substring(0, bar).ToLowerInvariant();
            if (field != "player" && field != "team" && field != "frags" && field != "deaths" && field != "ping") return null;
            if (!int.TryParse(key.Substring(bar + 1), NumberStyles.None, CultureInfo.InvariantCulture, out index)) return null;
            return field;
        }

        /// <summary>
        /// Parses a signed whole number with invariant digits, returning the fallback for empty,
        /// malformed or out-of-range text.
        /// </summary>
        private static int Number(string text, int fallback)
        {
            int n;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : fallback;
        }
    }
}
