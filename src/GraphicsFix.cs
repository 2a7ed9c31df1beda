using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace JalsaNex
{
    // Makes IGI 2 run on graphics that do not have D3D8. The fix puts in
    // dgVoodoo 2, a DLL that sits in the game folder and draws D3D8 on
    // DirectX 11. The release is downloaded from GitHub, checked against the
    // hashes written here, and kept in the launcher's own cache.
    public static class GraphicsFix
    {
        // One release of dgVoodoo. It is not a constant, so it can be swapped
        // for another copy of the same release.
        public sealed class Release
        {
            public string Name;                      // what it is
            public string ZipUrl;
            public long ZipSize;
            public string ZipSha256;
            public string DllEntry;                  // which file in the zip is d3d8.dll
            public string DllSha256;                 // the file that goes in the game folder and is remembered
            public string ConfEntry;
        }
        public static readonly Release Official = new Release {
            Name = "dgVoodoo 2.87.3",
            ZipUrl = "https://github.com/dege-diosg/dgVoodoo2/releases/download/v2.87.3/dgVoodoo2_87_3.zip",
            ZipSize = 9082391,
            ZipSha256 = "6fb954bed55bf70e948c5045a663a9df31ea206faf105e327bafe46c318f867f",
            DllEntry = "MS/x86/D3D8.dll",
            DllSha256 = "2fe0314195d0caf2c72c5496352c4235858b0f104a3a2b0d88832f15f76faf57",
            ConfEntry = "dgVoodoo.conf",
        };
        /// <summary>
        /// Download, Cached, Apply and Describe all read this field when they run, so a swap must
        /// be made before they run and put back after.
        /// </summary>
        public static Release Use = Official;               // the only place later code reads it, so tests can change it and put it back
        public static string CacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalsaNex", "Graphics");

        /// <summary>
        /// The cache folder is named after the release, so each release has its own folder. For
        /// example "dgVoodoo 2.87.3" becomes "dgVoodoo-2.87.3".
        /// </summary>
        static string CacheFolder { get { return Path.Combine(CacheRoot, Use.Name.Replace(' ', '-')); } }

        static readonly object Gate = new object();
        static bool downloading;

        /// <summary>
        /// This is true only when both files are in the cache and the dll still has the release
        /// hash. A changed or half-written dll counts as not cached.
        /// </summary>
        public static bool Cached
        {
            get
            {
                string dll = Path.Combine(CacheFolder, "d3d8.dll");
                return File.Exists(dll) && File.Exists(Path.Combine(CacheFolder, "dgVoodoo.conf"))
                    && Sha256(File.ReadAllBytes(dll)) == Use.DllSha256;
            }
        }

        // Gets it in hand, ready to be put in. Blocking. Returns why not, or
        // null when it is now in hand. Only one download runs at a time.
        public static string Download()
        {
            // The flag is checked and set under the lock, so a second caller gets an answer at
            // once and does not wait. The finally block clears the flag on every exit path.
            lock (Gate)
            {
                if (downloading) return "already downloading";
                downloading = true;
            }
            try
            {
                if (Cached) return null;
                Uri url = new Uri(Use.ZipUrl);
                // Only https is accepted, but a loopback address may use plain http.
                if (url.Scheme != "https" && !url.IsLoopback) return "not https";
                byte[] zip;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;
                req.UserAgent = "JalsaNex";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream net = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = net.Read(buf, 0, buf.Length)) > 0)
                    {
                        ms.Write(buf, 0, n);
                        // The download stops as soon as it grows past the size of the release, so
                        // a long or endless answer never fills memory.
                        if (ms.Length > Use.ZipSize) return "the download is bigger than the release";
                    }
                    zip = ms.ToArray();
                }
                // Both the size and the hash must match, so the zip is taken apart only when it is
                // the exact release.
                if (zip.Length != Use.ZipSize || Sha256(zip) != Use.ZipSha256) return "the download is not the release it should be";
                byte[] dll = null, conf = null;
                using (ZipArchive archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                    foreach (ZipArchiveEntry e in archive.Entries)
                    {
                        // Some zips store paths with backslashes, so they are turned into forward
                        // slashes before the names are compared.
                        string name = e.FullName.Replace('\\', '/');
                        if (name.Equals(Use.DllEntry, StringComparison.OrdinalIgnoreCase)) dll = Read(e);
                        else if (name.Equals(Use.ConfEntry, StringComparison.OrdinalIgnoreCase)) conf = Read(e);
                    }
                // The dll is checked against its own hash as well, because this hash is the one
                // later runs use to tell the launcher's file from another copy.
                if (dll == null || conf == null || Sha256(dll) != Use.DllSha256) return "the release does not have the expected D3D8.dll";
                // The files are written to a side folder first and then moved in place. A crash
                // partway leaves a .tmp folder and not a cache folder with half its files.
                string staging = CacheFolder + ".tmp";
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                Directory.CreateDirectory(staging);
                File.WriteAllBytes(Path.Combine(staging, "d3d8.dll"), dll);
                File.WriteAllBytes(Path.Combine(staging, "dgVoodoo.conf"), conf);
                if (Directory.Exists(CacheFolder)) Directory.Delete(CacheFolder, true);
                Directory.Move(staging, CacheFolder);
                return null;
            }
            catch (WebException e) { return e.Message; }
            catch (IOException e) { return e.Message; }
            catch (InvalidDataException e) { return e.Message; }
            catch (UnauthorizedAccessException e) { return e.Message; }
            finally { lock (Gate) downloading = false; }
        }

        static byte[] Read(ZipArchiveEntry entry)
        {
            using (Stream s = entry.Open())
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        // What was put in, so that the next run can tell. Which files it is and the hash
        // of each one as the launcher wrote it. If either is not there and the same again,
        // it was not put in by the launcher, and it is allowed to be.
        static string StateFile(string game) { return Path.Combine(Path.Combine(game, "JalsaNex"), "graphics.txt"); }

        static Dictionary<string, string> State(string game)
        {
            Dictionary<string, string> s = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string f = StateFile(game);
            if (!File.Exists(f)) return s;
            foreach (string line in File.ReadAllLines(f))
            {
                // A line must have exactly two parts, a name and a hash, or it is skipped. A
                // missing or empty state file gives an empty map, so nothing counts as ours.
                string[] kv = line.Trim().Split(' ');
                if (kv.Length == 2) s[kv[0]] = kv[1];
            }
            return s;
        }

        static bool Unchanged(string game, string name, Dictionary<string, string> state)
        {
            string p = Path.Combine(game, name);
            string h;
            // A file counts as unchanged only if it is listed and its bytes still hash to the
            // value the launcher wrote.
            return state.TryGetValue(name, out h) && File.Exists(p) && Sha256(File.ReadAllBytes(p)) == h;
        }

        public enum Kind { None, Ours, Other }

        // Ours: this release, and not changed by anything. Other: there, but not ours,
        // and it is left alone. None: not there at all.
        public static Kind Current(string game)
        {
            if (!File.Exists(Path.Combine(game, "d3d8.dll"))) return Kind.None;
            return Unchanged(game, "d3d8.dll", State(game)) ? Kind.Ours : Kind.Other;
        }

        public static string Describe(string game)
        {
            switch (Current(game))
            {
                case Kind.Ours: return "In place: " + Use.Name + ", DirectX 11.";
                case Kind.Other: return "This game folder has its own d3d8.dll. It is left alone.";
            }
            // The size in this text is written by hand and does not follow Use.ZipSize.
            return Cached ? "Ready. Put in when IGI 2 starts." : "Downloads once (9 MB), put in when IGI 2 starts.";
        }

        // Put it in, if it is not there and comes from here. Returns whether it
        // is in place, and says why it is not.
        public static bool Apply(string game, out string note)
        {
            note = null;
            try
            {
                Kind k = Current(game);
                if (k == Kind.Other) { note = "own d3d8.dll kept"; return false; }
                if (k == Kind.Ours) return true;
                // This point is reached only when the folder has no d3d8.dll.
                if (!Cached) { note = "graphics fix not downloaded yet"; return false; }
                Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                byte[] dll = File.ReadAllBytes(Path.Combine(CacheFolder, "d3d8.dll"));
                File.WriteAllBytes(Path.Combine(game, "d3d8.dll"), dll);
                files["d3d8.dll"] = Sha256(dll);
                string conf = Path.Combine(game, "dgVoodoo.conf");
                // A conf that is already in the folder is kept and is not listed in the state, so
                // Remove never deletes it.
                if (!File.Exists(conf))
                {
                    byte[] data = Quiet(File.ReadAllBytes(Path.Combine(CacheFolder, "dgVoodoo.conf")));
                    File.WriteAllBytes(conf, data);
                    files["dgVoodoo.conf"] = Sha256(data);
                }
                // The state file is written only after the files are written. If a write fails,
                // nothing is recorded, and on the next run the dll counts as Other.
                Directory.CreateDirectory(Path.GetDirectoryName(StateFile(game)));
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> kv in files) lines.Add(kv.Key + " " + kv.Value);
                File.WriteAllLines(StateFile(game), lines.ToArray());
                return true;
            }
            catch (IOException e) { note = "graphics fix not put in: " + e.Message; return false; }
            catch (UnauthorizedAccessException e) { note = "graphics fix not put in: " + e.Message; return false; }
        }

        // The conf as the launcher puts it in: only the dgVoodooWatermark line
        // changes, and it is set to false.
        public static byte[] Quiet(byte[] conf)
        {
            // Code page 28591 maps each byte to one character and back, so every byte the pattern
            // does not touch comes out the same.
            string t = Encoding.GetEncoding(28591).GetString(conf);
            // The m flag makes ^ match at the start of each line. For example "  dgVoodooWatermark
            // = true" becomes "  dgVoodooWatermark = false". Every line that matches is changed.
            t = System.Text.RegularExpressions.Regex.Replace(t, @"(?m)^(\s*dgVoodooWatermark\s*=\s*)\S+", "${1}false");
            return Encoding.GetEncoding(28591).GetBytes(t);
        }

        public static void Remove(string game)
        {
            Dictionary<string, string> state = State(game);
            // A file is deleted only when it is listed and its hash is unchanged. Files the user
            // changed, or files that were there before, are left alone.
            foreach (string n in new[] { "d3d8.dll", "dgVoodoo.conf" })
                if (Unchanged(game, n, state)) File.Delete(Path.Combine(game, n));
            // The state file is deleted even when a file was kept, so a kept file then counts as
            // Other.
            if (File.Exists(StateFile(game))) File.Delete(StateFile(game));
        }

        public static string Sha256(byte[] data)
        {
            using (SHA256 h = SHA256.Create())
            {
                StringBuilder sb = new StringBuilder();
                // The hash is written as lowercase hex, so it compares equal to the lowercase
                // hashes in Release.
                foreach (byte b in h.ComputeHash(data)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
