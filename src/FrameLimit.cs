using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace JalsaNex
{
    // The FPS cap lives in IGI2Patch.ini's [NewFPSLimiterPatch] MaxRenderFPS: a number in Hz,
    // 0 for no cap, -1 for the monitor rate.
    public static class FrameLimit
    {
        public const string File = "IGI2Patch.ini", Section = "NewFPSLimiterPatch", Key = "MaxRenderFPS";
        public const string MonitorRate = "-1", Unlimited = "0";
        const string ZoomFixMarker = "scope/binocular zoom 60 native steps";
        public const string RefreshSection = "RefreshRatePatch", RefreshKey = "FullScreenRefreshRate", VSyncKey = "FullscreenVSyncMode";

        // Telling marker of the fix DLL's scope/binocular re-layout. A DLL without the marker
        // is treated as unfixed.
        public static bool ZoomFixed(string game)
        {
            try
            {
                string path = Path.Combine(game, "plugins\\igi2_unified.dll");
                if (!System.IO.File.Exists(path)) return false;
                byte[] file = System.IO.File.ReadAllBytes(path), mark =
                    Encoding.ASCII.GetBytes(ZoomFixMarker);
                // A plain byte scan over the whole file; the marker is ASCII, so the comparison is
                // byte for byte.
                for (int i = 0; i + mark.Length <= file.Length; i++)
                {
                    int j = 0;
                    while (j < mark.Length && file[i + j] == mark[j]) j++;
                    if (j == mark.Length) return true;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return false;
        }

        // The video refresh rate lives in [RefreshRatePatch] FullScreenRefreshRate, 0 for the
        // current desktop rate:
        //   - a fixed rate the screen does not offer is reset to 0, the cap takes that rate
        //     (unless no cap was chosen) and v-sync goes off;
        //   - a cap above the fastest screen rate, or an allowed no-cap, means v-sync off.
        // Quiet without the plugin files or a readable ini. Returns what was done, for the
        // launch line, or null when nothing was.
        public static string PrepareRefresh(string game, IList<int> screenRates, bool unlimitedChosen)
        {
            string path = Path.Combine(game, File);
            try
            {
                if (screenRates == null || screenRates.Count == 0 || !System.IO.File.Exists(path)) return null;
                IniFile ini = IniFile.Load(path);
                string rate = ini.Get(RefreshSection, RefreshKey);
                int wanted;
                // Only a positive rate missing from the screen's list is reset; 0 and unparsable
                // values fall through to the cap check.
                if (rate != null && int.TryParse(rate.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out wanted)
                    && wanted > 0 && !screenRates.Contains(wanted))
                {
                    ini.Set(RefreshSection, RefreshKey, "0");
                    string value = ini.Get(Section, Key);
                    // A no-cap stays untouched only behind the zoom fix; otherwise the cap takes
                    // the wanted rate the screen lacks.
                    bool fix = value != null && value.Trim() == Unlimited && ZoomFixed(game); // no-cap relaxes only behind the fix
                    bool capped = !unlimitedChosen && !fix;
                    if (capped) ini.Set(Section, Key, wanted.ToString(CultureInfo.InvariantCulture));
                    SetVSyncOff(ini);
                    ini.Save();
                    // For example, a wanted 75 on a 60/144 screen gives "75 FPS, v-sync off: the
                    // screen has no 75 Hz", or "unlimited FPS, ..." when the cap was left alone.
                    return (capped ? wanted.ToString(CultureInfo.InvariantCulture) : "unlimited") + " FPS, v-sync off: the screen has no " + wanted.ToString(CultureInfo.InvariantCulture) + " Hz";
                }
                string capText = ini.Get(Section, Key);
                int cap, top = 0;
                bool relaxed = false;
                // For example, rates 60, 75 and 144 give top 144, so a cap of 165 turns v-sync
                // off.
                foreach (int r in screenRates) top = Math.Max(top, r);
                // The assignment inside the condition records which branch matched, so the message
                // can tell no-cap from a cap above the screen.
                if (capText != null && int.TryParse(capText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out cap)
                    && ((relaxed = cap == 0 && (unlimitedChosen || ZoomFixed(game))) // relaxable only behind the zoom fix
                        || cap > top)
                    && SetVSyncOff(ini))
                {
                    ini.Save();
                    return relaxed ? "unlimited FPS, v-sync off" : cap.ToString(CultureInfo.InvariantCulture) + " FPS, v-sync off";
                }
                return null;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        // Turns the ini's v-sync request off in place; true when it was on.
        static bool SetVSyncOff(IniFile ini)
        {
            string vsync = ini.Get(RefreshSection, VSyncKey);
            // The Set result is returned, so a missing or already-off key reports false and the
            // caller leaves the file unwritten.
            return vsync != null && vsync.Trim() != "0" && ini.Set(RefreshSection, VSyncKey, "0");
        }

        // Relaxes a manually chosen "no cap" to the monitor rate when the zoom fix is missing.
        // False when the cap was left alone; quiet without the IGI 2 plugin ini.
        public static bool Prepare(string game, bool unlimitedChosen)
        {
            // A no-cap picked by the user, or one the fix allows, is never replaced with the
            // monitor rate.
            if (unlimitedChosen || ZoomFixed(game)) return false;
            string path = Path.Combine(game, File);
            try
            {
                if (!System.IO.File.Exists(path)) return false;
                IniFile ini = IniFile.Load(path);
                string value = ini.Get(Section, Key);
                if (value == null || value.Trim() != Unlimited) return false;
                // A Set that reports no change leaves the file unwritten.
                if (!ini.Set(Section, Key, MonitorRate)) return false;
                ini.Save();
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
