using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace JalsaNex
{
    // A map's loading screen out of the art's loadingscreen.res, which holds every map's picture as a tagged iff
    // chunk: NAME holds "LOCAL:menusystem/loading24.jpg", the body that follows it is the jpg. A custom map might
    // rather ship its own loading.jpg in its folder.
    public static class MapArt
    {
        // The base game's multiplayer maps by their loading screen number.
        private static readonly Dictionary<string, int> Numbers = new Dictionary<string, int>
        {
            { "redstone", 1 }, { "forestraid", 2 }, { "sandstorm", 3 }, { "timberland", 4 },
            { "chinesetemple", 5 }
        };

        /// <summary>
        /// Guards Cache, Lists and the archive index; the pictures are loaded on pool threads while
        /// the UI thread may ask for them too.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by game, number, folder and width, so one map at two widths is two entries; a null
        /// value records a picture that could not be had.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> Cache = new Dictionary<string, BitmapSource>();

        // The last archive indexed, and its index.
        private static string indexedArchive;
        private static Dictionary<string, long[]> archiveIndex;

        /// <summary>
        /// Lowercase letters and digits only: "Forest Raid" and "forest_raid" both become
        /// "forestraid". A null name gives "", which Load turns away.
        /// </summary>
        public static string Key(string mapName)
        {
            var sb = new StringBuilder();
            foreach (char c in (mapName ?? "").ToLowerInvariant()) if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        public static BitmapSource Load(string game, string mapName, int width)
        {
            string key = Key(mapName);
            if (game == null || key.Length == 0) return null;

            // A multiplayer mission of that name first, then a base game map by its number, then a folder of that name.
            foreach (MissionInfo mission in MissionsOf(game))
                if (mission.Multiplayer && (Key(mission.Name) == key || mission.FolderName == key)) return LoadMission(game, mission.Id, mission.Folder, width);

            int number;
            if (Numbers.TryGetValue(key, out number))
                return LoadMission(game, number, "MISSIONS\\multiplayer\\" + key, width);

            string multi = Path.Combine(game, "MISSIONS\\multiplayer");
            if (Directory.Exists(multi))
                foreach (string folder in Directory.GetDirectories(multi))
                    if (Key(Path.GetFileName(folder)) == key) return LoadMission(game, -1, folder.Substring(game.TrimEnd('\\').Length + 1), width);

            return null;
        }

        private static List<MissionInfo> MissionsOf(string game)
        {
            lock (Gate)
            {
                List<MissionInfo> missions;
                if (!Lists.TryGetValue(game, out missions))
                {
                    missions = Missions.Load(game);
                    Lists[game] = missions;
                }
                return missions;
            }
        }
        private static readonly Dictionary<string, List<MissionInfo>> Lists = new Dictionary<string, List<MissionInfo>>(StringComparer.OrdinalIgnoreCase);

        // number < 0: the map is not a base game mission, so no picture number is known: take the loading.jpg in its
        // folder and, for a custom map that ships none, nothing at all.
        public static BitmapSource LoadMission(string game, int number, string folder, int width)
        {
            // The number, the folder and the width all go into the key, so a custom map with
            // number -1 is told apart by its folder.
            string key = game + "|#" + number.ToString(CultureInfo.InvariantCulture) + "|" + folder + "@" + width.ToString(CultureInfo.InvariantCulture);
            lock (Gate)
            {
                BitmapSource cached;
                // The lock is let go while the file is read and decoded, so two threads may load
                // the same key at once; the last one to finish wins, with the same result.
                if (Cache.TryGetValue(key, out cached)) return cached;
            }

            BitmapSource image = null;
            try
            {
                // The number is padded to two digits: map 3 looks for
                // "LOCAL:menusystem/loading03.jpg".
                byte[] jpg = number < 0 ? null : FromArchive(Path.Combine(game, "MENUSYSTEM\\loadingscreen.res"), "LOCAL:menusystem/loading" + number.ToString("00", CultureInfo.InvariantCulture) + ".jpg");
                string file = Path.Combine(Path.Combine(game, folder), "loading.jpg");
                // The folder's loading.jpg is only read when the archive has nothing, so a base
                // game picture always comes first.
                if (jpg == null && File.Exists(file)) jpg = File.ReadAllBytes(file);
                if (jpg != null) image = Decode(jpg, width);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (NotSupportedException) { }
            catch (FileFormatException) { }
            // Stored after a failure as well, so a broken map is not read again on every redraw.
            lock (Gate) Cache[key] = image;   // a missing picture is not retried
            return image;
        }

        private static BitmapSource Decode(byte[] data, int width)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = new MemoryStream(data);
            // Decoding at the shown width keeps the memory a picture takes small; the height
            // follows the picture's own shape.
            bitmap.DecodePixelWidth = width;
            // OnLoad reads the whole stream during EndInit, so the MemoryStream is no longer
            // needed after this method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            // Frozen so that a picture made on a pool thread can be used on the UI thread.
            bitmap.Freeze();
            return bitmap;
        }

        // Only the wanted body is read; the index of the last archive is kept.
        private static byte[] FromArchive(string path, string name)
        {
            if (!File.Exists(path)) return null;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new BinaryReader(stream))
            {
                Dictionary<string, long[]> index;
                lock (Gate)
                {
                    // Only one archive's index is kept, so switching between game folders indexes
                    // each again; this archive's is taken under the lock, before another can replace it.
                    if (indexedArchive != path)
                    {
                        archiveIndex = Index(reader);
                        indexedArchive = path;
                    }
                    index = archiveIndex;
                }
                long[] chunk;
                // A body over 64 MB is not read; that limit also keeps the int cast below in
                // range.
                if (index == null || !index.TryGetValue(name.ToLowerInvariant(), out chunk) || chunk[1] > 64 * 1024 * 1024) return null;
                stream.Position = chunk[0];
                return reader.ReadBytes((int)chunk[1]);
            }
        }

        // name -> [body offset, body size], read along the chunks: a map's picture sits right after its NAME.
        private static Dictionary<string, long[]> Index(BinaryReader reader)
        {
            var found = new Dictionary<string, long[]>();
            Stream stream = reader.BaseStream;
            // 36 bytes is the least a file can hold with the ILFF tag, the IRES tag at 16 and one
            // chunk header at 20.
            if (stream.Length < 36 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "ILFF") return found;
            stream.Position = 16;
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "IRES") return found;

            long position = 20;
            string name = null;
            // The count limit stops a loop that would never end on a chunk chain that points back
            // on itself.
            for (int count = 0; count < 100000 && position + 16 <= stream.Length; ++count)
            {
                stream.Position = position;
                string type = Encoding.ASCII.GetString(reader.ReadBytes(4));
                uint length = reader.ReadUInt32();
                reader.ReadUInt32();
                uint next = reader.ReadUInt32();
                // A chunk whose body runs past the end of the file ends the index, and everything
                // found before it is kept.
                if (position + 16 + length > stream.Length) break;
                if (type == "NAME")
                {
                    // The NAME is read for at most 512 bytes and cut at its first zero byte.
                    byte[] bytes = reader.ReadBytes((int)Math.Min(length, 512));
                    int end = Array.IndexOf(bytes, (byte)0);
                    name = Encoding.ASCII.GetString(bytes, 0, end < 0 ? bytes.Length : end).ToLowerInvariant();
                }
                else if (type == "BODY" && name != null)
                {
                    // Only a BODY that comes after a NAME is taken; the name is then cleared, so a
                    // second BODY is not filed under the same name.
                    found[name] = new long[] { position + 16, length };
                    name = null;
                }
                // A next of 0 marks the last chunk; without this check the loop would read the
                // same chunk until the count limit.
                if (next == 0) break;
                position += next;
            }
            return found;
        }
    }
}
