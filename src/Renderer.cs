/*
 * Turns the launcher's renderer setting into a Kind and back, and gives each kind a display name.
 * It also looks for a marker byte string in the wrapper DLL to tell whether that copy has the DX11
 * path, and writes the Mode and VSync keys of the wrapper's ini through IniFile's Load, Get,
 * SetOrAdd and Save.
 */
using System;
using System.IO;
using System.Text;

namespace JalsaNex {
    /// <summary>Which graphics path the game runs through.</summary>
    public static class Renderer {
        public enum Kind { Sachal = 0, Voodoo = 1, Direct3D8 = 2 }

        public const string Ini = @"plugins\igi2_unified.ini";
        public const string Section = "Renderer";
        private const string Dll = @"plugins\igi2_unified.dll";
        private const string Marker = "seltavo_d3d11";

        /// <summary>
        /// Case is ignored, so "DX11" gives Sachal. Null or unknown text falls back on graphicsFix:
        /// "" with true gives Voodoo, with false Direct3D8.
        /// </summary>
        public static Kind Of(string setting, bool graphicsFix) {
            switch ((setting ?? "").ToLowerInvariant()) {
                case "dx11": return Kind.Sachal;
                case "dgvoodoo": return Kind.Voodoo;
                case "dx8": return Kind.Direct3D8;
            }
            return graphicsFix ? Kind.Voodoo : Kind.Direct3D8;
        }

        /// <summary>
        /// Direct3D8 and any value outside the enum give "dx8", so Of(Setting(k), x) returns k for
        /// each of the three kinds.
        /// </summary>
        public static string Setting(Kind kind) {
            switch (kind) {
                case Kind.Voodoo: return "dgvoodoo";
                case Kind.Sachal: return "dx11";
            }
            return "dx8";
        }

        /// <summary>Whether the wrapper in the game folder carries the DX11 path.</summary>
        public static bool Supported(string game) {
            string dll = Path.Combine(game, Dll);
            try {
                if (!File.Exists(dll)) return false;
                byte[] bytes = File.ReadAllBytes(dll);
                byte[] marker = Encoding.ASCII.GetBytes(Marker);
                // A plain byte search over the whole file read into memory; the bound i +
                // marker.Length <= bytes.Length keeps bytes[i + j] inside the array.
                for (int i = 0; i + marker.Length <= bytes.Length; i++) {
                    int j = 0;
                    while (j < marker.Length && bytes[i + j] == marker[j]) j++;
                    if (j == marker.Length) return true;
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // A DLL that cannot be read counts as lacking the path.
            return false;
        }

        /// <summary>Puts the wrapper's mode key in line with the chosen renderer. False when
        /// there is no config or it already says so.</summary>
        public static bool WriteMode(string game, Kind kind) {
            string path = Path.Combine(game, Ini);
            if (!File.Exists(path)) return false;
            IniFile ini = IniFile.Load(path);
            // The wrapper only tells dx11 from dx8, so Voodoo and Direct3D8 both write "dx8".
            string mode = kind == Kind.Sachal ? "dx11" : "dx8";
            string current = ini.Get(Section, "Mode");
            // Trimmed and case-blind, so " DX11 " already counts as set, and the file is left
            // unwritten.
            if (current != null && current.Trim().Equals(mode, StringComparison.OrdinalIgnoreCase))
                return false;
            ini.SetOrAdd(Section, "Mode", mode);
            ini.Save();
            return true;
        }

        /// <summary>Turns VSync on where the config does not say either way.</summary>
        public static bool WriteVSyncDefault(string game) {
            string path = Path.Combine(game, Ini);
            if (!File.Exists(path)) return false;
            IniFile ini = IniFile.Load(path);
            // Any VSync value already there, "0" included, is kept; only a missing key gets "1".
            if (ini.Get(Section, "VSync") != null) return false;
            ini.SetOrAdd(Section, "VSync", "1");
            ini.Save();
            return true;
        }

        public static string Name(Kind kind) {
            switch (kind) {
                case Kind.Voodoo: return "dgVoodoo 2";
                case Kind.Sachal: return "Sachal's DX11";
            }
            return "Direct3D 8";
        }
    }
}
