using System;
using System.IO;

namespace JalsaNex {
    /// <summary>The engine's crash report (HOWTO.md "Read an engine log" / "See exactly where
    /// the game died"), or what else tells of a crash when there is none.</summary>
    public sealed class CrashInfo {
        public DateTime Time;
        public string ReportPath;
        public string Summary { get {
            return Where.Length > 0 ? Code + " at " + Where : Code;
        } }

        private static readonly System.Text.RegularExpressions.Regex CodeLine =
            new System.Text.RegularExpressions.Regex(@"^Exception code:\s*([0-9A-Fa-f]{8})[ \t]*(\S*)",
                System.Text.RegularExpressions.RegexOptions.Multiline);
        private static readonly System.Text.RegularExpressions.Regex FaultLine =
            new System.Text.RegularExpressions.Regex(@"^Fault address:\s*([0-9A-Fa-f]{8})",
                System.Text.RegularExpressions.RegexOptions.Multiline);
        private static readonly System.Text.RegularExpressions.Regex ModuleLine =
            new System.Text.RegularExpressions.Regex(@"^([0-9A-Fa-f]{8})h\s+(\d+)\s+(\S+)",
                System.Text.RegularExpressions.RegexOptions.Multiline);

        public static CrashInfo FromReport(string path) {
            CrashInfo c = new CrashInfo();
            c.ReportPath = path;
            c.Time = File.GetLastWriteTime(path);
            string text = File.ReadAllText(path, GameSpy.Text);
            System.Text.RegularExpressions.Match m = CodeLine.Match(text);
            // The name after the code is preferred; e.g. "Exception code: C0000005
            // ACCESS_VIOLATION" gives "ACCESS_VIOLATION", and no code line gives "Crash".
            c.Code = m.Success ? (m.Groups[2].Value.Length > 0 ? m.Groups[2].Value : m.Groups[1].Value) : "Crash";
            m = FaultLine.Match(text);
            if (m.Success) {
                uint address = uint.Parse(m.Groups[1].Value, System.Globalization.NumberStyles.HexNumber);
                c.Where = m.Groups[1].Value;
                foreach (System.Text.RegularExpressions.Match mod in ModuleLine.Matches(text)) {
                    uint bas = uint.Parse(mod.Groups[1].Value, System.Globalization.NumberStyles.HexNumber);
                    ulong size = ulong.Parse(mod.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                    // Size is ulong so base plus size cannot wrap; e.g. fault 0040123A in a module
                    // at 00400000 gives "module+0x123A".
                    if (address >= bas && address < bas + size) {
                        c.Where = mod.Groups[3].Value + "+0x"
                            + (address - bas).ToString("X", System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    }
                }
            }
            return c;
        }

        public string Code = "", Where = "";

        /// <summary>What to say when the game stopped with a nonzero code. The report is
        /// preferred - it carries the exception detail - but a fresh dump or a code of
        /// 0xC0000000 and above are named too. Anything else is not called a crash.</summary>
        public static CrashInfo AfterExit(string game, DateTime started, int processId, int exitCode) {
            string rpt = Path.Combine(game, "igi2.RPT");
            // A report counts as this run's only if written no earlier than two seconds before the
            // start, allowing for clock and timestamp slack.
            if (File.Exists(rpt) && File.GetLastWriteTime(rpt) >= started.AddSeconds(-2))
                return FromReport(rpt);
            CrashInfo c = new CrashInfo();
            c.Time = DateTime.Now;
            string dump = Path.Combine(Reports.CrashDumpFolder, Game.ExeName + "." + processId + ".dmp");
            if (File.Exists(dump)) c.Code = "Crash (Windows saved a crash dump)";
            else if ((uint)exitCode >= 0xC0000000u) c.Code = "Crashed with 0x"
                + ((uint)exitCode).ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
            else return null;
            return c;
        }
    }
}
