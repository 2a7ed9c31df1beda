/*
 * Reads a JSON mod list fetched over https, checks each entry and keeps only those it accepts,
 * then downloads, verifies, installs and removes those mods in the game's mods folder. Parse turns
 * the list text from FetchList into MarketMod objects and reports rejected entries by name.
 * Download streams a pinned file to a temporary path, and Install unpacks it, or a matching zip
 * found by FindDownloads, into a staging folder before swapping it in. A market.ini record written
 * into each installed folder marks it as market-installed; InstalledVersion, Install and Remove
 * all depend on that record existing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace JalsaNex
{
    // The list is fetched over https and pins exact downloads: sha256 and size.
    // A Nexus mod in it is matched against zips in the Downloads folder.

    public static class Market
    {
        public const string DefaultUrl = "https://neonixmods.example/launcher/mods.json";
        public const string RecordFile = "market.ini";

        /// <summary>
        /// Caps the list fetch at 2 MiB and the JSON length the serializer will accept; a pinned
        /// download may not exceed 4 GiB.
        /// </summary>
        const int MaxListBytes = 2 * 1024 * 1024;
        const long MaxDownloadBytes = 4L * 1024 * 1024 * 1024;
        /// <summary>
        /// Ids become folder and file names, so they must start with a lower-case letter or digit
        /// and may be at most 64 characters long.
        /// </summary>
        static readonly Regex IdPattern = new Regex(@"^[a-z0-9][a-z0-9._-]{0,63}$");
        static readonly Regex Sha256Pattern = new Regex(@"^[0-9a-fA-F]{64}$");
        /// <summary>
        /// Matches names like "Cool Mod-1234-1-2-0-1700000000 (1).zip": name "Cool Mod", mod 1234,
        /// version "1-2-0", a 9 to 11 digit timestamp, and an optional copy number.
        /// </summary>
        static readonly Regex NexusName = new Regex(
            @"^(?<name>.+?)-(?<mod>\d+)-(?<version>\d+(?:-\d+)*)-(?<time>\d{9,11})(?: \(\d+\))?\.zip$",
            RegexOptions.IgnoreCase);

        public static string DataFolder
        {
            // The folder the app keeps under local application data; Picture caches images in a
            // subfolder here.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalsaNex"); }
        }

        /// <summary>
        /// Accepts any absolute https link, and plain http only for a loopback host such as a local
        /// test server; null, relative or malformed text returns false.
        /// </summary>
        public static bool AllowedUrl(string text)
        {
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri)) return false;
            return uri.Scheme == Uri.UriSchemeHttps
                || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
        }

        /// <summary>
        /// Throws MarketException when the root is not an object holding "mods", or when "format"
        /// is above 1. Entries that are not objects are dropped silently. Every other rejected
        /// entry adds one "name: reason" line to skipped, and the returned list keeps the order of
        /// the accepted entries.
        /// </summary>
        public static List<MarketMod> Parse(string json, List<string> skipped)
        {
            var mods = new List<MarketMod>();
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaxListBytes };
            var root = serializer.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null || !root.ContainsKey("mods"))
                throw new MarketException("This is not a Seltavo mod list.");
            object format;
            // A missing "format" is treated as version 1; only a larger number is refused.
            if (root.TryGetValue("format", out format) && Convert.ToInt32(format, CultureInfo.InvariantCulture) > 1)
                throw new MarketException("The mod list needs a newer launcher (neonixmods.example).");
            var entries = root["mods"] as System.Collections.IEnumerable;
            if (entries == null) throw new MarketException("This is not a Seltavo mod list.");

            var seen = new HashSet<string>();
            foreach (object value in entries)
            {
                var entry = value as Dictionary<string, object>;
                if (entry == null) continue;
                var mod = new MarketMod
                {
                    Id = Text(entry, "id"), Name = Text(entry, "name"), Author = Text(entry, "author"),
                    Version = Text(entry, "version"), Category = Text(entry, "category"),
                    Summary = Text(entry, "summary"), Description = Text(entry, "description"),
                    Image = Text(entry, "image"), Page = Text(entry, "page"),
                };
                var download = Value(entry, "download") as Dictionary<string, object>;
                if (download != null)
                {
                    mod.Download = Text(download, "url");
                    // Lower-cased here so the final hash comparison in Download, which also
                    // produces lower-case hex, is case-blind.
                    mod.Sha256 = Text(download, "sha256").ToLowerInvariant();
                    // NumberStyles.None takes only plain digits; a sign, a fraction or a failed
                    // parse leaves Size at 0, which Problem then rejects as an invalid size.
                    long.TryParse(Text(download, "size"), NumberStyles.None, CultureInfo.InvariantCulture, out mod.Size);
                }
                var requires = Value(entry, "requires") as Dictionary<string, object>;
                if (requires != null) mod.RequiresSeltavo = Text(requires, "seltavo");
                var nexus = Value(entry, "nexus") as Dictionary<string, object>;
                if (nexus != null)
                {
                    int.TryParse(Text(nexus, "mod"), NumberStyles.None, CultureInfo.InvariantCulture, out mod.NexusMod);
                    mod.NexusFile = Text(nexus, "file");
                }

                var conflicts = Value(entry, "conflicts") as System.Collections.IEnumerable;
                // A string is itself enumerable as characters, so it is excluded to stop a single
                // string from being read letter by letter.
                if (conflicts != null && !(conflicts is string))
                    foreach (object conflict in conflicts)
                    {
                        // Conflict paths are later joined onto the game folder, so rooted paths
                        // and any containing ".." are dropped to keep them inside it.
                        string item = Convert.ToString(conflict, CultureInfo.InvariantCulture).Replace('/', '\\').Trim();
                        if (item.Length > 0 && !Path.IsPathRooted(item) && item.IndexOf("..", StringComparison.Ordinal) < 0)
                            mod.Conflicts.Add(item);
                    }
                string problem = Problem(mod, download != null);
                // The duplicate check runs only on otherwise valid entries, so the first valid
                // entry with an id wins and later ones are reported.
                if (problem == null && !seen.Add(mod.Id)) problem = "the id is used twice";
                if (problem != null)
                {
                    skipped.Add((mod.Name.Length > 0 ? mod.Name : mod.Id.Length > 0 ? mod.Id : "an entry") + ": " + problem);
                    continue;
                }
                // Image and Page are cleared only after validation, because Problem accepts a
                // page-only entry when its Page link is allowed.
                if (!AllowedUrl(mod.Image)) mod.Image = "";
                if (!AllowedUrl(mod.Page)) mod.Page = "";
                mods.Add(mod);
            }
            return mods;
        }

        /// <summary>
        /// Returns the first failing rule as a readable reason, or null. An entry without a
        /// download passes only if it has an allowed page or is marked as coming from downloads; a
        /// download entry needs an https link, a 64-digit hex hash, a size between 1 byte and 4
        /// GiB, and a version.
        /// </summary>
        static string Problem(MarketMod mod, bool hasDownload)
        {
            if (!IdPattern.IsMatch(mod.Id)) return "the id must be lower case letters, digits, dots, dashes or underscores";
            if (mod.Name.Length == 0) return "no name";
            if (mod.FromDownloads && hasDownload) return "it has both a download and a Nexus file";
            if (!hasDownload) return AllowedUrl(mod.Page) || mod.FromDownloads ? null : "neither a download nor a page";
            if (!AllowedUrl(mod.Download)) return "the download must be an https link";
            if (!Sha256Pattern.IsMatch(mod.Sha256)) return "the download has no valid sha256";
            if (mod.Size <= 0 || mod.Size > MaxDownloadBytes) return "the download has no valid size";
            if (mod.Version.Length == 0) return "no version";
            return null;
        }

        static object Value(Dictionary<string, object> entry, string key)
        {
            object value;
            return entry.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// A missing or null key yields "", so callers can test Length without null checks. Numbers
        /// are converted with the invariant culture.
        /// </summary>
        static string Text(Dictionary<string, object> entry, string key)
        {
            object value = Value(entry, key);
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        static HttpWebRequest Request(string url, int timeoutMs)
        {
            // The OR adds TLS 1.2 to the protocols already enabled instead of replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            if (!AllowedUrl(url)) throw new MarketException("Only https links are used: " + url);
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "JalsaNex/" + typeof(Market).Assembly.GetName().Version;
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return request;
        }

        /// <summary>
        /// The whole body is held in memory; the size check runs after each 16 KiB chunk, so
        /// reading stops as soon as the body exceeds maxBytes.
        /// </summary>
        public static byte[] Fetch(string url, int maxBytes, int timeoutMs)
        {
            using (var response = (HttpWebResponse)Request(url, timeoutMs).GetResponse())
            {
                // Redirects are followed by the request, so the final address is checked again to
                // refuse a hop to plain http.
                if (!AllowedUrl(response.ResponseUri.AbsoluteUri))
                    throw new MarketException("The link led to a plain http address.");
                using (var stream = response.GetResponseStream())
                using (var buffer = new MemoryStream())
                {
                    var chunk = new byte[16384];
                    int read;
                    while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        buffer.Write(chunk, 0, read);
                        if (buffer.Length > maxBytes) throw new MarketException("The file is larger than expected.");
                    }
                    return buffer.ToArray();
                }
            }
        }

        public static string FetchList(string url)
        {
            byte[] data = Fetch(url, MaxListBytes, 15000);
            // Skips a UTF-8 byte order mark, which the JSON parser would otherwise see as a stray
            // character.
            int offset = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
            return Encoding.UTF8.GetString(data, offset, data.Length - offset);
        }

        public static byte[] Picture(string url)
        {
            string folder = Path.Combine(DataFolder, "Cache");
            // The cache file name is the first 32 hex characters of the SHA-256 of the URL, so the
            // same link always maps to the same file.
            string path = Path.Combine(folder, Hash(Encoding.UTF8.GetBytes(url)).Substring(0, 32) + ".img");
            if (File.Exists(path)) return File.ReadAllBytes(path);
            byte[] data = Fetch(url, 8 * 1024 * 1024, 20000);
            // A failed cache write is ignored; the fetched bytes are still returned.
            try { Directory.CreateDirectory(folder); File.WriteAllBytes(path, data); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return data;
        }

        static string Hash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Writes to "&lt;id&gt;.zip.part" while hashing, and renames it to "&lt;id&gt;.zip" only
        /// after the size and SHA-256 both match the list. The finally block removes the part file
        /// on any failure; after a successful move it no longer exists. WebException is rewrapped
        /// as MarketException, while other exceptions pass through unchanged.
        /// </summary>
        public static string Download(MarketMod mod, string folder, Action<long, long> progress)
        {
            if (!mod.CanInstall) throw new MarketException(mod.Name + " has no download.");
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, mod.Id + ".zip");
            string temp = target + ".part";
            try
            {
                using (var response = (HttpWebResponse)Request(mod.Download, 30000).GetResponse())
                {
                    if (!AllowedUrl(response.ResponseUri.AbsoluteUri))
                        throw new MarketException("The download led to a plain http address.");
                    // ContentLength is -1 when the server sends no length, so this early check
                    // runs only when a length is given.
                    if (response.ContentLength > 0 && response.ContentLength != mod.Size)
                        throw new MarketException("The server offers " + Size(response.ContentLength) + ", the list says " + Size(mod.Size) + ".");
                    using (var stream = response.GetResponseStream())
                    using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write))
                    using (SHA256 sha = SHA256.Create())
                    {
                        var chunk = new byte[65536];
                        long total = 0; int lastReport = Environment.TickCount;
                        int read;
                        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                        {
                            total += read;
                            // Stops as soon as the stream runs past the pinned size instead of
                            // writing the extra bytes to disk.
                            if (total > mod.Size) throw new MarketException("The download is larger than the list says.");
                            output.Write(chunk, 0, read);
                            sha.TransformBlock(chunk, 0, read, null, 0);
                            // Reports at most about every 100 ms; int subtraction still gives the
                            // right gap after TickCount wraps around.
                            if (Environment.TickCount - lastReport >= 100)
                            {
                                lastReport = Environment.TickCount;
                                progress(total, mod.Size);
                            }
                        }
                        sha.TransformFinalBlock(chunk, 0, 0);
                        // A final report is sent after the loop, so the caller always sees the end
                        // total.
                        progress(total, mod.Size);
                        if (total != mod.Size)
                            throw new MarketException("The download stopped at " + Size(total) + " of " + Size(mod.Size) + ".");
                        string hash = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                        if (hash != mod.Sha256)
                            throw new MarketException("The download failed its SHA-256 check. Nothing was installed.");
                    }
                }
                if (File.Exists(target)) File.Delete(target);
                File.Move(temp, target);
                return target;
            }
            catch (WebException error) { throw new MarketException("Could not download " + mod.Name + ": " + error.Message); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Formats with binary units: 1536 gives "2 KB", 5 MiB gives "5.0 MB", 20 MiB gives "20
        /// MB". Values under 10 MiB keep one decimal.
        /// </summary>
        public static string Size(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";
            if (bytes < 1024L * 1024 * 1024)
                return (bytes / (1024.0 * 1024)).ToString(bytes < 10L * 1024 * 1024 ? "0.0" : "0", CultureInfo.InvariantCulture) + " MB";
            return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }

        /// <summary>
        /// Splits on dots, dashes and spaces and compares the leading number of each part, treating
        /// missing parts as 0. "1.10" against "1.9" compares 10 with 9 and returns 1, and "1.2"
        /// equals "1.2.0". Text after the digits, as in "2b", counts as 2.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            string[] left = (a ?? "").Split('.', '-', ' ');
            string[] right = (b ?? "").Split('.', '-', ' ');
            for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
            {
                int x = i < left.Length ? Leading(left[i]) : 0;
                int y = i < right.Length ? Leading(right[i]) : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        static int Leading(string part)
        {
            int value = 0;
            foreach (char c in part)
            {
                // Once the value passes 100000000 the digits stop, so one more step stays below
                // int.MaxValue and cannot overflow.
                if (c < '0' || c > '9' || value > 100000000) break;
                value = value * 10 + (c - '0');
            }
            return value;
        }

        // --- installing, updating, removing ---

        static string Folder(string game, string id) { return Path.Combine(Mods.ModsRoot(game), id); }

        /// <summary>
        /// Returns null when the folder has no market record, which callers treat as "not installed
        /// from the market". A record without a Version key returns "".
        /// </summary>
        public static string InstalledVersion(string game, string id)
        {
            string record = Path.Combine(Folder(game, id), RecordFile);
            if (!File.Exists(record)) return null;
            foreach (IniEntry entry in IniFile.Load(record).Entries())
                if (entry.Key.Equals("Version", StringComparison.OrdinalIgnoreCase)) return entry.Value;
            return "";
        }

        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] Guid id,
            uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// Asks the shell for the known folder path named by the GUID; a non-zero result falls back
        /// to Downloads under the user profile. The returned buffer is freed with CoTaskMemFree
        /// after it is copied into a string.
        /// </summary>
        public static string DownloadsFolder()
        {
            IntPtr raw;
            if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out raw) != 0)
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            try { return System.Runtime.InteropServices.Marshal.PtrToStringUni(raw); }
            finally { System.Runtime.InteropServices.Marshal.FreeCoTaskMem(raw); }
        }

        /// <summary>
        /// Returns the version from a file name only when the Nexus mod number matches and the name
        /// equals the entry's Nexus file name or continues it after a space. For "Cool
        /// Mod-1234-1-2-0-1700000000.zip" this gives "1.2.0".
        /// </summary>
        public static string NexusVersion(MarketMod mod, string fileName)
        {
            Match match = NexusName.Match(fileName);
            if (!match.Success || !mod.FromDownloads
                || match.Groups["mod"].Value != mod.NexusMod.ToString(CultureInfo.InvariantCulture)) return null;
            string name = match.Groups["name"].Value.Trim();
            if (!name.Equals(mod.NexusFile, StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith(mod.NexusFile + " ", StringComparison.OrdinalIgnoreCase)) return null;
            return match.Groups["version"].Value.Replace('-', '.');
        }

        public static List<LocalDownload> FindDownloads(MarketMod mod, string folder)
        {
            var found = new List<LocalDownload>();
            if (!mod.FromDownloads || string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return found;
            foreach (string path in Directory.GetFiles(folder, "*.zip"))
            {
                string version = NexusVersion(mod, Path.GetFileName(path));
                if (version == null) continue;
                var info = new FileInfo(path);
                found.Add(new LocalDownload { Path = path, Version = version, Size = info.Length, Time = info.LastWriteTime });
            }
            // Puts the highest version first; among equal versions, the most recently written file
            // comes first.
            found.Sort((a, b) => CompareVersions(a.Version, b.Version) != 0
                ? -CompareVersions(a.Version, b.Version) : b.Time.CompareTo(a.Time));
            return found;
        }

        // A zip that is still being written, or was abandoned, cannot be opened
        // alone or has no readable central directory.
        public static bool Complete(string zip)
        {
            try
            {
                // Opening with FileShare.None fails while another process still holds the file
                // open.
                using (new FileStream(zip, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                using (ZipFile.OpenRead(zip)) { return true; }
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (InvalidDataException) { return false; }
        }

        /// <summary>
        /// Returns the listed relative paths that exist as files under the game folder.
        /// </summary>
        public static List<string> Conflicts(string game, MarketMod mod)
        {
            var present = new List<string>();
            foreach (string path in mod.Conflicts)
                if (File.Exists(Path.Combine(game, path))) present.Add(path);
            return present;
        }

        /// <summary>
        /// Newlines are replaced so a value cannot start a new line in the ini files written below.
        /// </summary>
        static string OneLine(string text) { return (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }

        public static void Install(string game, MarketMod mod, string zip)
        {
            Install(game, mod, zip, mod.Version, mod.Download, mod.Sha256, null);
        }

        /// <summary>
        /// Throws before touching any files if the game is running, the zip cannot be read, or the
        /// drive lacks the unpacked size plus 256 MiB. For a 1 GiB unpack it asks for 1.25 GiB. The
        /// zip is unpacked into "_incoming_&lt;id&gt;" and moved over the live folder only after
        /// the old copy is turned off and deleted.
        /// </summary>
        public static void Install(string game, MarketMod mod, string zip, string version, string source, string sha256, Action<string, long, long> progress)
        {
            Mods.RefuseWhileRunning(game);
            long needed = 0;
            try
            {
                using (ZipArchive readback = ZipFile.OpenRead(zip))
                    foreach (ZipArchiveEntry entry in readback.Entries) needed += entry.Length;
            }
            catch (InvalidDataException)
            {
                throw new MarketException(Path.GetFileName(zip) + " is incomplete. Wait for the download to finish.");
            }
            long space = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(game))).AvailableFreeSpace;
            if (space < needed + 256L * 1024 * 1024)
                throw new MarketException(mod.Name + " needs " + Size(needed + 256L * 1024 * 1024) + " free on the game's drive; it has " + Size(space) + ".");

            string live = Folder(game, mod.Id);
            string incoming = Path.Combine(Mods.ModsRoot(game), "_incoming_" + mod.Id);
            // A folder with this id but no market record is not overwritten or deleted.
            if (Directory.Exists(live) && InstalledVersion(game, mod.Id) == null)
                throw new ModException("mods\\" + mod.Id + " exists but was not installed from the market.");
            if (Directory.Exists(incoming)) Directory.Delete(incoming, true);
            Mods.ExtractZip(game, zip, incoming, progress != null ? new Action<long, long>(delegate(long done, long total) { progress("Unpacking", done, total); }) : null);
            // A mod.ini is generated only when the zip does not provide one; the market record is
            // always written.
            if (!File.Exists(Path.Combine(incoming, "mod.ini")))
                File.WriteAllLines(Path.Combine(incoming, "mod.ini"), new[]
                {
                    "[Mod]", "Name=" + OneLine(mod.Name), "Author=" + OneLine(mod.Author),
                    "Version=" + OneLine(version),
                    "Description=" + OneLine(mod.Summary.Length > 0 ? mod.Summary : mod.Description),
                }, new UTF8Encoding(false));
            File.WriteAllLines(Path.Combine(incoming, RecordFile), new[]
            {
                "[Market]", "Id=" + mod.Id, "Version=" + OneLine(version), "Sha256=" + sha256,
                "Source=" + OneLine(source), "Installed=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            }, new UTF8Encoding(false));

            bool wasEnabled = true; ModInfo old = Find(game, mod.Id);
            if (old != null) { wasEnabled = old.Enabled; if (old.Enabled) Mods.Disable(game, old); Directory.Delete(live, true); }
            Directory.Move(incoming, live);
            // A new install, or one that replaces an enabled copy, is turned on; an update to a
            // mod that was switched off stays off.
            if (!wasEnabled) return;
            try { Mods.Enable(game, Find(game, mod.Id), progress != null
                ? new Action<int, int>(delegate(int done, int total) { progress("Putting files in place", done, total); }) : null); }
            catch (ModException error) { throw new ModException(mod.Name + " is installed but stays off. " + error.Message); }
        }

        /// <summary>
        /// Only folders carrying a market record may be deleted; the mod is switched off first if
        /// it is enabled.
        /// </summary>
        public static void Remove(string game, string id)
        {
            if (InstalledVersion(game, id) == null)
                throw new ModException(id + " was not installed from the Market. Switch it off under Installed.");
            ModInfo mod = Find(game, id);
            if (mod != null && mod.Enabled) Mods.Disable(game, mod);
            Directory.Delete(Folder(game, id), true);
        }

        static ModInfo Find(string game, string id)
        {
            // Matches ids without regard to case, and returns null when no loaded mod has the id.
            return Mods.LoadMods(game).Find(delegate(ModInfo m) { return m.Id.Equals(id, StringComparison.OrdinalIgnoreCase); });
        }
    }

    /// <summary>
    /// A display row for a market entry. Only Art raises PropertyChanged, so an image loaded after
    /// the row is shown can appear; the other properties send no change notification.
    /// </summary>
    public sealed class MarketRow : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public MarketMod Mod { get; set; }
        public string Name { get; set; }
        public string Sub { get; set; }
        public string Summary { get; set; }
        public string Badge { get; set; }
        public System.Windows.Visibility BadgeVisibility { get; set; }
        System.Windows.Media.Brush art;
        public System.Windows.Media.Brush Art
        {
            get { return art; }
            set { art = value; if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("Art")); }
        }
    }
}
