/*
 * Installs and removes mods and turns plugins on and off inside a game folder. Each folder under
 * mods\ is a mod; LoadMods lists it with its files, and Kinds, MapFolders and MissionFolders sort
 * those files by where they land. Enable writes a tab-separated record in mods\_state\<id>.txt,
 * moves every game file it would overwrite into mods\_state\<id>\, then links or copies the mod's
 * files in; Undo reads that record back to restore originals, delete added files and remove empty
 * folders it made. Owners gathers every record, so Enable refuses overlapping mods and
 * SetPluginEnabled leaves mod-installed plugins alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace JalsaNex
{
    public static class Mods
    {
        /// <summary>Holds the installer's record of each enabled mod: a .txt named after the mod and a folder with the files it replaced.</summary>
        private const string StateFolder = "_state";
        /// <summary>Where plugins that are off are kept, in a folder below plugins\.</summary>
        private const string DisabledFolder = "_disabled";

        /// <summary>The kinds a mod's files are sorted by.</summary>
        public const string KindMap = "Maps";
        public const string KindSingleplayer = "Singleplayer";
        public const string KindMultiplayer = "Multiplayer";
        public const string KindPlugin = "Plugins";
        public const string KindOther = "Game files";

        /// <summary>Files in a mod's top folder that describe the mod and are not copied into the game.</summary>
        static readonly string[] ModDocuments = { "mod.ini", Market.RecordFile, "readme.txt", "readme.md", "preview.jpg", "preview.png" };
        /// <summary>The order the kinds are listed in.</summary>
        public static readonly string[] KindOrder = { KindMap, KindSingleplayer, KindMultiplayer, KindPlugin, KindOther };

        /// <summary>
        /// Captures the version after the word unified, so unified 1.2.3: loading gives 1.2.3; the
        /// version must start and end with a digit.
        /// </summary>
        static readonly Regex SeltavoVersionPattern = new Regex(@"IGI 2 unified ([0-9][0-9.]*[0-9]): loading");

        #region Mods

        /// <summary>
        /// One line of a mod's record, written as Kind, a tab, Path and, when set, a tab and the
        /// word replaced. Kind is file for each mod file and dir for each folder Enable had to
        /// create; Path is relative to the game folder.
        /// </summary>
        struct StateLine
        {
            public string Kind;
            public string Path;
            /// <summary>The file was already in the game, so it was moved aside. Taken out of the record, it is still there.</summary>
            public bool Replaced;
        }

        /// <summary>What to call the kinds of files a mod brings, in the order the list shows them.</summary>
        public static List<string> Kinds(ModInfo mod)
        {
            // Each file adds one kind, chosen by the first rule that fits its lower-case path with
            // backslashes.
            HashSet<string> kinds = new HashSet<string>();
            foreach (string file in mod.Files)
            {
                string path = file.Replace('/', '\\').ToLowerInvariant();
                string name = Path.GetFileName(path);

                // A mission.qvm anywhere below missions\multiplayer\ marks a map; the test comes
                // before the general multiplayer rule so such files are not counted as shared
                // multiplayer changes.
                if (path.StartsWith(@"missions\multiplayer\") && name == "mission.qvm")
                {
                    kinds.Add(KindMap);
                }
                else if (path.StartsWith(@"missions\location"))
                {
                    // The prefix has no trailing backslash, so it covers missions\location0 and
                    // any other folder whose name starts with location.
                    kinds.Add(KindSingleplayer);
                }
                else if (path.StartsWith(@"missions\multiplayer\"))
                {
                    kinds.Add(KindMultiplayer);
                }
                else if (path.StartsWith(@"plugins\") || path.IndexOf('\\') < 0)
                {
                    // Files at the game's top level or under plugins\ count as plugins when they
                    // end in .dll or .asi and as game files otherwise.
                    if (path.EndsWith(".dll") || path.EndsWith(".asi")) { kinds.Add(KindPlugin); continue; }
                    kinds.Add(KindOther);
                }
                else
                {
                    kinds.Add(KindOther);
                }
            }

            // A map mod whose multiplayer files all sit in its own map folders lists only Maps,
            // not Multiplayer as well.
            if (kinds.Contains(KindMap) && !ChangesSharedMultiplayer(mod)) { kinds.Remove(KindMultiplayer); }

            List<string> ordered = new List<string>();
            // Walking KindOrder fixes the result's order whatever order the files came in.
            foreach (string kind in KindOrder)
            {
                if (kinds.Contains(kind)) { ordered.Add(kind); }
            }
            return ordered;
        }

        /// <summary>True when the mod changes anything other than map files in the shared multiplayer folder.</summary>
        static bool ChangesSharedMultiplayer(ModInfo mod)
        {
            // Map folders come back lower case, like the paths compared against them. With files
            // missions\multiplayer\mp1\mission.qvm and missions\multiplayer\mp1\a.dat every path
            // is inside mp1, so the result is false.
            HashSet<string> folders = new HashSet<string>(MapFolders(mod));
            foreach (string file in mod.Files)
            {
                string path = file.Replace('/', '\\').ToLowerInvariant();
                if (path.StartsWith(@"missions\multiplayer\"))
                {
                    string[] parts = path.Split('\\');
                    // A file directly in the folder counts, and so does one inside a named folder,
                    // such as missions\multiplayer\x\a.dat, unless that folder is one of the
                    // mod's own maps.
                    if (parts.Length == 3 || !folders.Contains(@"missions\multiplayer\" + parts[2])) { return true; }
                }
            }
            return false;
        }

        /// <summary>The mission folders a mod adds below missions\, other than missions\common.</summary>
        public static HashSet<string> MissionFolders(ModInfo mod)
        {
            // Needs a file at least one level inside the mission folder:
            // missions\location0\level5\x.qvm yields missions\location0\level5, while a file in
            // missions\location0\common\ or one such as missions\location0\a.txt yields nothing.
            HashSet<string> folders = new HashSet<string>();
            foreach (string file in mod.Files)
            {
                string[] parts = file.Replace('/', '\\').ToLowerInvariant().Split('\\');
                if (parts.Length > 3 && parts[0] == "missions" && parts[2] != "common")
                {
                    folders.Add(parts[0] + '\\' + parts[1] + '\\' + parts[2]);
                }
            }
            return folders;
        }

        /// <summary>The map folders a mod carries.</summary>
        public static List<string> MapFolders(ModInfo mod)
        {
            // Only a mission.qvm exactly one folder below missions\multiplayer counts, so
            // missions\multiplayer\mp1\mission.qvm gives missions\multiplayer\mp1 and deeper
            // copies give nothing.
            List<string> folders = new List<string>();
            foreach (string file in mod.Files)
            {
                string[] parts = file.Replace('/', '\\').ToLowerInvariant().Split('\\');
                if (parts.Length == 4 && parts[0] == "missions" && parts[1] == "multiplayer" && parts[3] == "mission.qvm")
                {
                    folders.Add(parts[0] + '\\' + parts[1] + '\\' + parts[2]);
                }
            }
            return folders;
        }

        public static string ModsRoot(string game)
        {
            return Path.Combine(game, "mods");
        }

        static string StateRoot(string game)
        {
            return Path.Combine(ModsRoot(game), StateFolder);
        }

        /// <summary>
        /// The record's presence alone marks a mod as on: LoadMods, Enable and Disable all test
        /// File.Exists on this path.
        /// </summary>
        static string StateFile(string game, string id)
        {
            return Path.Combine(StateRoot(game), id + ".txt");
        }

        public static List<ModInfo> LoadMods(string game)
        {
            List<ModInfo> list = new List<ModInfo>();
            string root = ModsRoot(game);
            if (!Directory.Exists(root)) { return list; }

            foreach (string folder in Directory.GetDirectories(root))
            {
                string folderName = Path.GetFileName(folder);
                // Skips the _state folder and any other name starting with _ or a dot; Import
                // refuses such names, so they never become mods.
                if (folderName.StartsWith("_") || folderName.StartsWith(".")) { continue; }

                ModInfo mod = new ModInfo();
                // The folder name is the id, which names the mod's record, and the display name
                // until mod.ini gives another.
                mod.Id = folderName;
                mod.Folder = folder;
                mod.Name = folderName;
                ReadDescription(mod);
                mod.Files = ModFiles(folder);
                mod.Enabled = File.Exists(StateFile(game, folderName));
                list.Add(mod);
            }

            // Sorted by display name in the current culture, ignoring case.
            list.Sort((a, b) => String.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            return list;
        }

        /// <summary>Fills a mod's name, author, version and description from mod.ini or readme.txt.</summary>
        static void ReadDescription(ModInfo mod)
        {
            string ini = Path.Combine(mod.Folder, "mod.ini");
            if (File.Exists(ini))
            {
                // Empty values are skipped so they keep the folder-name default; a key given twice
                // ends with its last value.
                foreach (IniEntry line in IniFile.Load(ini).Entries())
                {
                    string value = line.Value.Trim();
                    if (value.Length == 0) { continue; }
                    switch (line.Key.ToLowerInvariant())
                    {
                        case "name": mod.Name = value; break;
                        case "author": mod.Author = value; break;
                        case "version": mod.Version = value; break;
                        // A literal backslash followed by n in the ini value becomes a line break.
                        case "description": mod.Description = value.Replace("\\n", Environment.NewLine); break;
                    }
                }
            }

            string readme = Path.Combine(mod.Folder, "readme.txt");
            // readme.txt is read only when mod.ini gave no description, and text longer than 4000
            // characters is cut to 4000 plus an ellipsis.
            if (mod.Description.Length == 0 && File.Exists(readme))
            {
                string text = File.ReadAllText(readme, GameSpy.Text);
                mod.Description = text.Length > 4000 ? text.Substring(0, 4000) + "..." : text;
            }
        }

        static List<string> ModFiles(string folder)
        {
            List<string> files = new List<string>();
            // Length of the folder plus one separator: for C:\G\mods\m the trim is 12, so
            // C:\G\mods\m\plugins\a.dll becomes plugins\a.dll.
            int trim = folder.TrimEnd('\\').Length + 1;
            foreach (string path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                string relative = path.Substring(trim);
                // The readme and mod.ini belong to the launcher, not to the game.
                if (relative.IndexOf('\\') >= 0 || Array.IndexOf(ModDocuments, relative.ToLowerInvariant()) < 0)
                {
                    // Only top-level files are compared with ModDocuments; a readme.txt inside a
                    // subfolder is still installed.
                    files.Add(relative);
                }
            }
            // Ordinal case-insensitive order gives Enable a stable order to record and copy files
            // in.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        /// <summary>Refuses to touch the game files while IGI 2 or one of its servers is up.</summary>
        public static void RefuseWhileRunning(string game)
        {
            // Enable, Disable and SetPluginEnabled call this before touching anything, so the
            // exception stops them with no file changed.
            if (Game.IsRunning()) { throw new ModException("Close IGI 2 first."); }
            if (ServerProcess.IsRunning(game)) { throw new ModException("Stop your server first (Servers, My server)."); }
        }

        /// <summary>Every game file an enabled mod has put there, mapped to the mod's id.</summary>
        static Dictionary<string, string> Owners(string game)
        {
            // Keys compare without case, as Windows paths do. Only file lines count, and a path
            // listed in two records maps to the record read last.
            Dictionary<string, string> owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string root = StateRoot(game);
            if (!Directory.Exists(root)) { return owners; }
            foreach (string state in Directory.GetFiles(root, "*.txt"))
            {
                string id = Path.GetFileNameWithoutExtension(state);
                foreach (StateLine line in ReadState(state))
                {
                    if (line.Kind == "file") { owners[line.Path] = id; }
                }
            }
            return owners;
        }

        static List<StateLine> ReadState(string path)
        {
            List<StateLine> lines = new List<StateLine>();
            // Lines with fewer than two tab-separated fields are skipped, and a third field other
            // than replaced reads as not replaced.
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                string[] parts = line.Split('\t');
                if (parts.Length < 2) { continue; }
                StateLine entry = new StateLine();
                entry.Kind = parts[0];
                entry.Path = parts[1];
                entry.Replaced = parts.Length > 2 && parts[2] == "replaced";
                // Dropping rooted, drive-qualified and dot-segment paths keeps every path that
                // Undo joins to the game folder below it.
                if (SafeRelative(entry.Path)) { lines.Add(entry); }
            }
            return lines;
        }

        static void WriteState(string path, List<StateLine> lines)
        {
            List<string> text = new List<string>();
            foreach (StateLine line in lines)
            {
                text.Add(line.Kind + "\t" + line.Path + (line.Replaced ? "\treplaced" : ""));
            }
            // Creates mods\_state on first use; the text is UTF-8 without a byte order mark, which
            // ReadState reads back as UTF-8.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, text.ToArray(), new UTF8Encoding(false));
        }

        static bool SafeRelative(string path)
        {
            // Rejects empty, rooted and colon-bearing paths and any . or .. segment, checking both
            // slash kinds: plugins\a.dll passes, plugins\..\a.dll and C:a.dll do not.
            if (path.Length == 0 || Path.IsPathRooted(path) || path.IndexOf(':') >= 0) { return false; }
            foreach (string part in path.Split('\\', '/'))
            {
                if (part == ".." || part == ".") { return false; }
            }
            return true;
        }

        /// <summary>Copy the mod's files into the game folder, keeping whatever they overwrite.</summary>
        public static void Enable(string game, ModInfo mod)
        {
            Enable(game, mod, null);
        }

        /// <param name="progress">Called with the files copied so far and the number in the mod.</param>
        public static void Enable(string game, ModInfo mod, Action<int, int> progress)
        {
            // Steps run in a fixed order: refuse while running, check for overlaps with other
            // mods, write the record, move originals aside, then link or copy; each failure after
            // the record exists is rolled back.
            RefuseWhileRunning(game);
            // A record already there means the mod is on, so a second Enable does nothing.
            if (File.Exists(StateFile(game, mod.Id))) { return; }
            if (mod.Files.Count == 0) { throw new ModException(mod.Name + " has no files to install."); }

            // One file cannot be moved out of the game twice. The earlier mod would then be
            // unable to put back what it found.
            SortedDictionary<string, List<string>> taken = new SortedDictionary<string, List<string>>();
            Dictionary<string, string> owners = Owners(game);
            foreach (string file in mod.Files)
            {
                // Such a file would land under the game's mods folder, where LoadMods would list
                // its folders as mods of their own.
                if (file.StartsWith(@"mods\", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ModException(mod.Name + " contains a mods folder of its own. Put its files directly in " + mod.Folder + ".");
                }
                string owner;
                // This mod has no record yet, so any owner found is another enabled mod.
                if (owners.TryGetValue(file, out owner))
                {
                    if (!taken.ContainsKey(owner)) { taken[owner] = new List<string>(); }
                    taken[owner].Add(file);
                }
            }
            // Nothing has changed yet; the message names each owning mod in sorted order with a
            // count and one example file.
            if (taken.Count > 0)
            {
                StringBuilder why = new StringBuilder();
                foreach (KeyValuePair<string, List<string>> one in taken)
                {
                    why.AppendLine("The mod " + one.Key + " already changes " + one.Value.Count + (one.Value.Count == 1 ? " file" : " files") + " of " + mod.Name + ", for example:");
                    why.AppendLine("    " + one.Value[0]);
                }
                why.Append("Turn that mod off first.");
                throw new ModException(why.ToString());
            }

            // Originals go here under the same relative path, so plugins\a.dll is kept as
            // mods\_state\<id>\plugins\a.dll.
            string saved = Path.Combine(StateRoot(game), mod.Id);
            List<StateLine> changes = new List<StateLine>();
            List<string> folders = new List<string>();
            foreach (string file in mod.Files)
            {
                string target = Path.Combine(game, file);
                // Walks up the parents of each file, so maps\a\b.dat gives maps\a and then maps,
                // and notes each one the game folder lacks; GetDirectoryName of maps is empty,
                // which ends the walk.
                for (string folder = Path.GetDirectoryName(file); !String.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
                {
                    if (!Directory.Exists(Path.Combine(game, folder)) && !folders.Contains(folder)) { folders.Add(folder); }
                }
                StateLine change = new StateLine();
                change.Kind = "file";
                change.Path = file;
                // Decided before anything moves, so it records what the game had before this mod.
                change.Replaced = File.Exists(target);
                changes.Add(change);
            }
            // Sorting by length puts every parent before its children, as a parent's path is
            // always shorter; Undo walks the record backwards and so removes children first.
            folders.Sort(delegate(string a, string b) { return a.Length.CompareTo(b.Length); });
            foreach (string folder in folders)
            {
                StateLine change = new StateLine(); change.Kind = "dir"; change.Path = folder;
                changes.Add(change);
            }

            // Originals already moved aside, which the rollback below moves back.
            List<StateLine> done = new List<StateLine>();
            try
            {
                // The record is written first, so a copy that dies part way through can still be put back.
                WriteState(StateFile(game, mod.Id), changes);
                foreach (StateLine change in changes)
                {
                    if (!change.Replaced) { continue; }
                    string move = Path.Combine(saved, change.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(move));
                    // File.Move fails when the destination exists, so a saved copy left over from
                    // an earlier run is dropped first.
                    if (File.Exists(move)) { File.Delete(move); }
                    File.Move(Path.Combine(game, change.Path), move);
                    done.Add(change);
                }
            }
            catch (Exception error)
            {
                // Only file system errors are rolled back here; anything else passes through as it
                // is.
                if (!(error is IOException) && !(error is UnauthorizedAccessException)) { throw; }
                List<StateLine> kept = new List<StateLine>();
                foreach (StateLine change in done)
                {
                    // A failed move back is kept in the list instead of stopping the loop, so
                    // every other original is still tried.
                    try { File.Move(Path.Combine(saved, change.Path), Path.Combine(game, change.Path)); }
                    catch (IOException) { kept.Add(change); }
                    catch (UnauthorizedAccessException) { kept.Add(change); }
                }
                // An original that could not go back stays saved, and the record keeps it for Disable.
                if (kept.Count > 0) { WriteState(StateFile(game, mod.Id), kept); }
                else
                {
                    // Everything went back, so the mod is left fully off with no record or saved
                    // folder.
                    TryDelete(StateFile(game, mod.Id));
                    TryDeleteFolder(saved);
                }
                throw new ModException("Could not keep the original files: " + error.Message);
            }

            try
            {
                int total = mod.Files.Count;
                int copied = 0;
                foreach (StateLine change in changes)
                {
                    // Only file lines are copied; dir lines only tell Undo which folders to
                    // remove.
                    if (change.Kind != "file") { continue; }
                    string target = Path.Combine(game, change.Path);
                    string source = Path.Combine(mod.Folder, change.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // CreateHardLink fails when the name exists, so anything at the target is
                    // removed first; replaced originals were already moved away.
                    if (File.Exists(target)) { File.Delete(target); }
                    // A hard link shares the mod's file data without copying, so the game file and
                    // the mod's file are one file while the mod is on. Linking fails across
                    // volumes, among other cases, and the file is then copied instead.
                    if (!CreateHardLink(target, source, IntPtr.Zero)) { File.Copy(source, target, true); }
                    // Counts files only, so it ends at mod.Files.Count, the number of file lines.
                    if (progress != null) { progress(++copied, total); }
                }
            }
            catch (Exception error)
            {
                if (!(error is IOException) && !(error is UnauthorizedAccessException)) { throw; }
                // Leave the game as it was rather than part of the mod and part of what was there.
                Undo(game, mod.Id);
                throw new ModException("Could not install " + mod.Name + ", nothing was changed: " + error.Message);
            }
        }

        /// <summary>Put back the files the mod replaced and remove the ones it added.</summary>
        public static void Disable(string game, ModInfo mod)
        {
            RefuseWhileRunning(game);
            // A mod with no record is already off.
            if (!File.Exists(StateFile(game, mod.Id))) { return; }

            // Undo returns one line per file it could not restore, with the reason in brackets.
            List<string> left = Undo(game, mod.Id);
            if (left.Count > 0)
            {
                throw new ModException(mod.Name + " is off, but some files could not be put back:" + Environment.NewLine + String.Join(Environment.NewLine, left.ToArray()));
            }
        }

        /// <summary>Puts a mod's files back the way they were, the record is kept unless that worked.</summary>
        static List<string> Undo(string game, string id)
        {
            List<string> left = new List<string>();
            string record = StateFile(game, id);
            string saved = Path.Combine(StateRoot(game), id);
            // ReadState has already dropped paths that could leave the game folder.
            List<StateLine> changes = ReadState(record);

            foreach (StateLine change in changes)
            {
                if (change.Kind != "file") { continue; }
                string target = Path.Combine(game, change.Path);
                try
                {
                    // A replaced file gets its original moved back over the mod's copy; an added
                    // file is just deleted.
                    if (change.Replaced)
                    {
                        string original = Path.Combine(saved, change.Path);
                        if (File.Exists(original))
                        {
                            if (File.Exists(target)) { File.Delete(target); }
                            File.Move(original, target);
                        }
                        else { left.Add(change.Path + " (its original is missing)"); }
                    }
                    else if (File.Exists(target)) { File.Delete(target); }
                }
                catch (IOException error) { left.Add(change.Path + " (" + error.Message + ")"); }
                catch (UnauthorizedAccessException error) { left.Add(change.Path + " (" + error.Message + ")"); }
            }
            // Folders the mod created, children first. Only when they are left empty.
            for (int i = changes.Count - 1; i >= 0; i--)
            {
                string folder = Path.Combine(game, changes[i].Path);
                // Folders that still hold anything, such as files another mod or the game put
                // there, are kept.
                if (changes[i].Kind == "dir" && Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0)
                {
                    TryDeleteFolder(folder);
                }
            }
            // The saved originals and the record go only when nothing was left; otherwise both
            // stay so the mod still shows as on and the rest can be tried again.
            if (left.Count == 0)
            {
                TryDeleteFolder(saved);
                TryDelete(record);
            }
            return left;
        }

        /// <summary>Copies a folder or a .zip into the mods folder, or a .dll into the plugins that are off. Returns the name it was given.</summary>
        public static string Import(string game, string source)
        {
            // A plugin DLL lands in plugins\_disabled, so it starts off; a file of the same name
            // in plugins\ or plugins\_disabled refuses the import.
            if (source.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && File.Exists(source))
            {
                string disabled = Path.Combine(Path.Combine(game, "plugins"), DisabledFolder);
                string disabledPath = Path.Combine(disabled, Path.GetFileName(source));
                if (File.Exists(disabledPath) || File.Exists(Path.Combine(Path.Combine(game, "plugins"), Path.GetFileName(source)))) { throw new ModException("A plugin named " + Path.GetFileName(source) + " is already there."); }
                Directory.CreateDirectory(disabled);
                File.Copy(source, disabledPath);
                return Path.GetFileNameWithoutExtension(source);
            }

            // TrimEnd lets a folder path end in a separator: C:\x\MyMod\ and MyMod.zip both give
            // the name MyMod.
            string name = Path.GetFileNameWithoutExtension(source.TrimEnd('\\'));
            string target = Path.Combine(ModsRoot(game), name);
            // LoadMods hides names that start with _ or a dot, so such a mod could never be
            // listed.
            if (name.StartsWith("_") || name.StartsWith(".")) { throw new ModException("Mod names cannot start with _ or a dot."); }
            if (Directory.Exists(target)) { throw new ModException("A mod named " + name + " is already in the mods folder."); }

            if (Directory.Exists(source))
            {
                // Folders are copied as they are, without the top-folder stripping that zips get.
                CopyFolder(source, target);
                return name;
            }
            if (!source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || !File.Exists(source))
            {
                throw new ModException("Add a .zip, a folder or a plugin .dll.");
            }
            ExtractZip(game, source, target);
            return name;
        }

        public static void ExtractZip(string game, string source, string folder)
        {
            ExtractZip(game, source, folder, null);
        }

        /// <param name="progress">Called with the bytes copied so far and the total of the mod's files.</param>
        public static void ExtractZip(string game, string source, string folder, Action<long, long> progress)
        {
            using (ZipArchive zip = ZipFile.OpenRead(source))
            {
                // Many mods are zipped with their own folder inside.
                string top = CommonTopFolder(game, zip);
                // The trailing separator stops a sibling such as mods\ab from passing the prefix
                // test for mods\a.
                string root = Path.GetFullPath(folder) + "\\";
                long total = 0;
                foreach (ZipArchiveEntry entry in zip.Entries) { total += entry.Length; }
                long copied = 0;
                try
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string file = entry.FullName.Replace('/', '\\');
                        // With top MyMod\, MyMod\maps\x.dat becomes maps\x.dat and the MyMod\
                        // entry itself becomes empty.
                        if (top != null) { file = file.Substring(top.Length); }
                        // Empty names and folder entries, which end in a separator, create
                        // nothing.
                        if (file.Length == 0 || file.EndsWith("\\")) { continue; }

                        string output = Path.GetFullPath(Path.Combine(folder, file));
                        // Both checks must pass: SafeRelative on the name, and the full output
                        // path still inside the target folder.
                        if (!SafeRelative(file) || !output.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new ModException(Path.GetFileName(source) + " has a file that points outside its folder: " + entry.FullName);
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        entry.ExtractToFile(output);
                        copied += entry.Length;
                        if (progress != null) { progress(copied, total); }
                    }
                }
                catch
                {
                    // Any failure removes the whole target folder, so no half-extracted mod is
                    // left in mods\.
                    TryDeleteFolder(folder);
                    throw;
                }
            }
            // A zip with no files never creates the folder, which is how an empty one is detected.
            if (!Directory.Exists(folder)) { throw new ModException(Path.GetFileName(source) + " is empty."); }
        }

        /// <summary>If everything in the zip sits in one folder that is not part of the game, that is the mod's own folder.</summary>
        static string CommonTopFolder(string game, ZipArchive zip)
        {
            string top = null;
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                string file = entry.FullName.Replace('/', '\\');
                int slash = file.IndexOf('\\');
                // A file at the zip's top level, or a name starting with a separator, means there
                // is no common folder; an empty name is ignored.
                if (slash <= 0)
                {
                    if (file.Length == 0) { continue; }
                    return null;
                }
                // Keeps the trailing separator, so ExtractZip's Substring drops it along with the
                // folder name.
                string part = file.Substring(0, slash + 1);
                if (top == null) { top = part; }
                else if (!top.Equals(part, StringComparison.OrdinalIgnoreCase)) { return null; }
            }
            // A folder the game already has belongs to the mod's files, not around them.
            if (top == null || Directory.Exists(Path.Combine(game, top.TrimEnd('\\')))) { return null; }
            return top;
        }

        static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                // The target folder is new, as Import checks it does not exist, so copying without
                // overwrite meets no existing file.
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
            foreach (string folder in Directory.GetDirectories(source))
            {
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
            }
        }

        #endregion

        #region Plugins

        /// <summary>The plugins in the plugins folder, and those that are off, whether renamed or moved below it.</summary>
        public static List<PluginInfo> LoadPlugins(string game)
        {
            List<PluginInfo> list = new List<PluginInfo>();
            string folder = Path.Combine(game, "plugins");
            if (!Directory.Exists(folder)) { return list; }

            // A plugin is on as plugins\name.dll, or off as plugins\name.dll.disabled or
            // plugins\_disabled\name.dll; other files here are ignored.
            foreach (string file in Directory.GetFiles(folder))
            {
                if (file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(Plugin(file, Path.GetFileName(file), true));
                }
                else if (file.EndsWith(".dll.disabled", StringComparison.OrdinalIgnoreCase))
                {
                    // Strips the 9 characters of .disabled, so a.dll.disabled is listed as a.dll
                    // while its Path keeps the full name.
                    list.Add(Plugin(file, Path.GetFileName(file).Substring(0, Path.GetFileName(file).Length - 9), false));
                }
            }
            string disabledFolder = Path.Combine(folder, DisabledFolder);
            if (Directory.Exists(disabledFolder))
            {
                foreach (string file in Directory.GetFiles(disabledFolder, "*.dll"))
                {
                    // A three-letter extension pattern also matches longer extensions that begin
                    // with it, so the EndsWith test keeps only names that end in .dll.
                    if (file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) { list.Add(Plugin(file, Path.GetFileName(file), false)); }
                }
            }
            list.Sort((a, b) =>
            {
                // Plugins that are on come first, then each group is ordered by name without case.
                if (a.Enabled != b.Enabled) { return b.Enabled.CompareTo(a.Enabled); }
                return String.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        static PluginInfo Plugin(string path, string fileName, bool enabled)
        {
            PluginInfo info = new PluginInfo();
            info.Path = path;
            info.FileName = fileName;
            info.Enabled = enabled;

            // The file name's prefix picks how version and note are found; the same prefixes drive
            // the clashes in SetPluginEnabled.
            string lower = fileName.ToLowerInvariant();
            if (lower.StartsWith("igi2_unified"))
            {
                info.Version = SeltavoVersion(path);
                info.Note = "Seltavo patch";
            }
            else if (lower.StartsWith("nxpeditor"))
            {
                info.Note = "Old stand-alone editor plugin";
            }
            else
            {
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
                // A file version written as 1, 0, 2, 0 becomes 1.0.2.0.
                info.Version = (version.FileVersion ?? "").Replace(", ", ".");
                info.Note = version.FileDescription ?? "";
            }
            return info;
        }

        /// <summary>Reads the patch's version from the text of its loading line inside the DLL.</summary>
        public static string SeltavoVersion(string dll)
        {
            try
            {
                // Decodes the whole file with code page 28591 so the regex can search the text
                // inside it; no match or a read failure gives an empty version.
                string text = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(dll));
                Match match = SeltavoVersionPattern.Match(text);
                return match.Success ? match.Groups[1].Value : "";
            }
            catch (IOException) { return ""; }
        }

        static bool IsSeltavo(string fileName)
        {
            return fileName.StartsWith("igi2_unified", StringComparison.OrdinalIgnoreCase);
        }

        static bool IsOldEditorPlugin(string fileName)
        {
            return fileName.StartsWith("nxpeditor", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only one patch DLL can be on, and the patch and the old editor plugin cannot be on together.
        /// </summary>
        public static void SetPluginEnabled(string game, PluginInfo plugin, bool enabled)
        {
            RefuseWhileRunning(game);
            // Asking for the state it already has does nothing.
            if (plugin.Enabled == enabled) { return; }
            string owner;
            // A plugin recorded by an enabled mod is left to that mod, whose Disable puts back or
            // removes it.
            if (Owners(game).TryGetValue(@"plugins\" + plugin.FileName, out owner)) { throw new ModException(plugin.FileName + " was installed by the mod " + owner + ". Turn that mod off instead."); }
            string folder = Path.Combine(game, "plugins");
            if (enabled)
            {
                // Only plugins that are on are checked: two igi2_unified DLLs clash, as do an
                // igi2_unified DLL and an nxpeditor DLL, in either order.
                foreach (PluginInfo other in LoadPlugins(game))
                {
                    if (!other.Enabled) { continue; }
                    if (IsSeltavo(plugin.FileName) && IsSeltavo(other.FileName)) { throw new ModException("Only one Seltavo patch DLL can be on. Turn off " + other.FileName + " first."); }
                    if (IsSeltavo(plugin.FileName) && IsOldEditorPlugin(other.FileName) || IsOldEditorPlugin(plugin.FileName) && IsSeltavo(other.FileName)) { throw new ModException(plugin.FileName + " and " + other.FileName + " break each other. The Seltavo patch already has the editor tools."); }
                }
                // Turning on always moves the file to plugins\ under its .dll name, whether it was
                // off in _disabled or renamed with .disabled.
                string target = Path.Combine(folder, plugin.FileName);
                if (File.Exists(target)) { throw new ModException("There is already a plugin named " + plugin.FileName + " that is on."); }
                File.Move(plugin.Path, target);
            }
            else
            {
                string disabled = Path.Combine(folder, DisabledFolder);
                string target = Path.Combine(disabled, plugin.FileName);
                // If _disabled already holds that name, the plugin is renamed in place instead, so
                // plugins\a.dll becomes plugins\a.dll.disabled.
                if (File.Exists(target)) { target = plugin.Path + ".disabled"; }
                if (File.Exists(target)) { throw new ModException("Could not turn off " + plugin.FileName + ": " + target + " is in the way."); }
                Directory.CreateDirectory(disabled);
                File.Move(plugin.Path, target);
            }
        }

        #endregion

        #region Files

        /// <summary>
        /// The Win32 call takes the new name first and the existing file second, with a null
        /// security pointer; it returns false instead of throwing, for example when the name exists
        /// or the files are on different volumes.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateHardLink(string newFile, string existingFile, IntPtr security);

        /// <summary>
        /// Swallows file errors so cleanup inside a catch cannot replace the error the caller is
        /// about to report.
        /// </summary>
        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) { File.Delete(path); } }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        static void TryDeleteFolder(string path)
        {
            try { if (Directory.Exists(path)) { Directory.Delete(path, true); } }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        #endregion
    }

    /// <summary>The patch's free camera setting in its ini file.</summary>
    public sealed class FreeCamOption
    {
        /// <summary>igi2_unified.ini is [FreeCam] Enabled and Teleport.</summary>
        public const string Ini = @"plugins\igi2_unified.ini";

        /// <summary>
        /// A missing ini means off; on needs both Enabled and Teleport equal to 1.
        /// </summary>
        public static bool IsOn(string game)
        {
            string path = Path.Combine(game, Ini);
            if (!File.Exists(path)) { return false; }
            IniFile ini = IniFile.Load(path);
            return ini.Get("FreeCam", "Enabled") == "1" && ini.Get("FreeCam", "Teleport") == "1";
        }

        /// <summary>
        /// Writes both keys to the same value, which is what IsOn needs to read the setting back.
        /// </summary>
        public static void Set(string game, bool on)
        {
            IniFile ini = IniFile.Load(Path.Combine(game, Ini));
            ini.SetOrAdd("FreeCam", "Enabled", on ? "1" : "0");
            ini.SetOrAdd("FreeCam", "Teleport", on ? "1" : "0");
            ini.Save();
        }
    }
}
