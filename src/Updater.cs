using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace JalsaNex
{
    // The update protocol. The update address is a folder ("/" is added when it
    // does not end in one) that holds:
    //   manifest.txt  ASCII lines. The first is the serial, a whole number that
    //                 only grows. Each line after it is one file:
    //                     <SHA-256, 64 hex digits> <size in bytes> <place>
    //                 where place is "launcher" for the launcher itself, or a path
    //                 in the game folder with forward slashes ("d3d8.dll",
    //                 "missions/location0/level1/objects.qvm"). Blank lines are
    //                 skipped.
    //   manifest.sig  the ECDSA P-256 signature (SHA-256, r then s, 64 bytes) of
    //                 the bytes of manifest.txt exactly as served, made with the
    //                 key that MainWindow passes.
    //   each file     at the address plus its place; the launcher as
    //                 "JalsaNex.exe".
    // A manifest that is not signed with the key is refused, and so is one whose
    // serial is below the one already seen. A file is put in place only when its
    // SHA-256 differs from the manifest's, and only after its download has the
    // manifest's size and SHA-256.
    public static class Updater
    {
        public sealed class Result
        {
            public long Serial;
            public List<string> Done = new List<string>();
            public string Waiting;                   // null, or what waits and for what
        }

        // One line of the manifest. Place is null for the launcher.
        sealed class Entry
        {
            public string Sha256;
            public int Size;
            public string Place;
        }

        sealed class Manifest
        {
            public long Serial;
            public List<Entry> Files = new List<Entry>();
        }

        public static string LauncherExe
        {
            get
            {
                // A host that is not the launcher (a test runner) has no entry assembly, so the
                // process's own file is used then.
                Assembly entry = Assembly.GetEntryAssembly();
                return entry != null ? entry.Location : Process.GetCurrentProcess().MainModule.FileName;
            }
        }

        // Blocking. Throws only the exception types MainWindow catches.
        public static Result Run(string url, long seenSerial, string game, string launcherExe, string key)
        {
            string root = Root(url);
            byte[] text = Fetch(root + "manifest.txt", 1024 * 1024);
            Verify(text, Fetch(root + "manifest.sig", 1024), key);
            Manifest manifest = Parse(text);
            if (manifest.Serial < seenSerial)
                throw new InvalidDataException("The update " + manifest.Serial + " is older than " + seenSerial + ", which is already in place.");
            Result result = new Result { Serial = manifest.Serial };
            List<string> waiting = new List<string>();
            foreach (Entry e in manifest.Files)
            {
                // Game files are skipped when there is no game folder.
                if (e.Place != null && game == null) continue;
                string target = e.Place == null ? launcherExe : Path.Combine(game, e.Place.Replace('/', '\\'));
                if (File.Exists(target) && GraphicsFix.Sha256(File.ReadAllBytes(target)) == e.Sha256) continue;
                string name = e.Place ?? Path.GetFileName(launcherExe);
                if (e.Place != null && Game.IsRunning()) { waiting.Add(name); continue; }
                byte[] data = Fetch(root + (e.Place ?? "JalsaNex.exe"), e.Size);
                if (data.Length != e.Size || GraphicsFix.Sha256(data) != e.Sha256)
                    throw new InvalidDataException("The download of " + name + " is not the file the update lists.");
                // Written beside the target and then moved in, so a failed write never leaves a
                // half file in place.
                string temp = target + ".new";
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(temp, data);
                if (e.Place == null)
                {
                    // The running launcher cannot be written over, but it can be renamed; the new
                    // one runs from the next start.
                    string old = target + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(target, old);
                    try { File.Move(temp, target); }
                    catch (IOException) { File.Move(old, target); throw; }
                }
                else
                {
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(temp, target);
                }
                result.Done.Add(name);
            }
            if (waiting.Count > 0) result.Waiting = "Update waits for IGI 2 to close: " + string.Join(", ", waiting.ToArray()) + ".";
            return result;
        }

        static string Root(string url)
        {
            return url.EndsWith("/") ? url : url + "/";
        }

        // Market's fetch, with its refusals turned into a type the callers catch.
        static byte[] Fetch(string url, int maxBytes)
        {
            try { return Market.Fetch(url, maxBytes, 30000); }
            catch (MarketException e) { throw new InvalidDataException(e.Message); }
        }

        // The key is a CNG ECC public key blob in base64. Anything that goes wrong in the check
        // (Mono has no CNG) refuses the manifest, as one that is not signed.
        static void Verify(byte[] text, byte[] signature, string key)
        {
            bool good;
            try
            {
                using (CngKey k = CngKey.Import(Convert.FromBase64String(key), CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng dsa = new ECDsaCng(k))
                    good = dsa.VerifyData(text, signature, HashAlgorithmName.SHA256);
            }
            catch (Exception e)
            {
                throw new CryptographicException("The update could not be checked as signed, so it is refused (" + e.Message + ").", e);
            }
            if (!good) throw new CryptographicException("The update is not signed with the launcher's key.");
        }

        static Manifest Parse(byte[] text)
        {
            Manifest m = new Manifest();
            bool first = true;
            foreach (string raw in Encoding.ASCII.GetString(text).Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (first)
                {
                    if (!long.TryParse(line, NumberStyles.None, CultureInfo.InvariantCulture, out m.Serial))
                        throw new InvalidDataException("The update has no serial.");
                    first = false;
                    continue;
                }
                string[] parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                Entry e = new Entry();
                if (parts.Length != 3 || parts[0].Length != 64 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out e.Size))
                    throw new InvalidDataException("The update has a bad line: " + line);
                e.Sha256 = parts[0].ToLowerInvariant();
                // A place stays inside the game folder.
                string place = parts[2].Trim();
                if (place.StartsWith("/") || place.IndexOf(':') >= 0 || place.IndexOf('\\') >= 0
                    || Array.IndexOf(place.Split('/'), "..") >= 0)
                    throw new InvalidDataException("The update names a place outside the game folder: " + place);
                e.Place = place == "launcher" ? null : place;
                m.Files.Add(e);
            }
            if (first) throw new InvalidDataException("The update has no serial.");
            return m;
        }

        // The manifest at the address, for Integrity. It is only compared with the game folder,
        // nothing is put in place from it, and no key is passed for it, so it is read unchecked.
        internal static bool Files(string url, long serial, out Dictionary<string, string> files)
        {
            files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Manifest m = Parse(Fetch(Root(url) + "manifest.txt", 1024 * 1024));
            if (m.Serial != serial) return false;
            foreach (Entry e in m.Files)
                if (e.Place != null) files[e.Place] = e.Sha256;
            return true;
        }
    }

    // Tells whether the game files the last update put in place are still as it put them.
    public static class Integrity
    {
        public static void StartCheck(string url, long serial, string game, Action<string> status, Action<Action> post)
        {
            if (game == null) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<string> changed = new List<string>();
                try
                {
                    Dictionary<string, string> files;
                    // Only the manifest of the serial in place says what that update put in.
                    if (!Updater.Files(url, serial, out files)) return;
                    foreach (KeyValuePair<string, string> f in files)
                    {
                        string path = Path.Combine(game, f.Key.Replace('/', '\\'));
                        if (!File.Exists(path) || GraphicsFix.Sha256(File.ReadAllBytes(path)) != f.Value) changed.Add(f.Key);
                    }
                }
                catch (Exception e) when (e is WebException || e is IOException
                    || e is UnauthorizedAccessException || e is CryptographicException
                    || e is InvalidDataException || e is FormatException
                    || e is InvalidOperationException || e is ArgumentException) { return; }
                if (changed.Count > 0)
                    post(() => status("Changed since the update: " + string.Join(", ", changed.ToArray()) + "."));
            });
        }
    }
}
