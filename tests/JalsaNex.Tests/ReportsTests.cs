/*
 * Checks that Reports picks the files a report would hold, strips passwords and the user and
 * computer names from text, and posts a zip and shortens the answer; each test works in temp
 * folders from Temp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace JalsaNex.Tests
{
    public class ReportsTests
    {
        [Fact]
        public void CandidatesAreTheGameFilesFoundAndTheLaunchersErrors()
        {
            Reports.LogLauncherError(new InvalidOperationException("Boom"));
            string game = Temp.Game("igi2.RPT", "crash", @"SeltavoServer\networkconfig.cfg", "", @"plugins\igi2_unified.log", "");
            List<ReportFile> files = Reports.Candidates(game);
            // The order is Candidates' own, not the order the files were written, with the
            // launcher's error log last.
            Assert.Equal(new[] { "igi2.RPT", @"plugins\igi2_unified.log", @"SeltavoServer\networkconfig.cfg", "launcher-errors.log" },
                files.ConvertAll(f => f.Name));
            // 5 is the length of the text crash.
            Assert.Equal(5, files[0].Size);
            Assert.Contains("System.InvalidOperationException: Boom", File.ReadAllText(files[3].Source));
            // A folder with no game files still yields the error log written above.
            Assert.Equal(new[] { "launcher-errors.log" }, Reports.Candidates(Temp.Folder()).ConvertAll(f => f.Name));
        }

        [Fact]
        public void PasswordsAndTheUserAreRedacted()
        {
            string user = Environment.UserName, computer = Environment.MachineName;
            // A password value is cut up to the semicolon or line end, an empty one stays empty,
            // and the user name goes only as a whole folder name, not inside the user name
            // followed by x.
            Assert.Equal("AdminPassword = <removed>; kept\r\nServerPass=<removed>\r\nRconPassword=\r\nName=Neo\r\n"
                + "lo SetPassword(\"<removed>\")\r\nC:\\Users\\<user>\\igi2\r\nC:\\Users\\" + user + "x\r\n"
                // A name of one or two letters is left, or every short word would go.
                + "on " + (computer.Length > 2 ? "<computer>" : computer),
                Reports.Redact("AdminPassword = hunter2 ; kept\r\nServerPass=abc\r\nRconPassword=\r\nName=Neo\r\n"
                + "lo SetPassword(\"abc\")\r\nC:\\Users\\" + user + "\\igi2\r\nC:\\Users\\" + user + "x\r\non " + computer));
        }

        [Fact]
        public void AReportIsPostedAndTheAnswerKeptShort()
        {
            string zip = Path.Combine(Temp.Folder(), "report.zip");
            File.WriteAllText(zip, "PK");
            string got = null;
            using (Loopback server = new Loopback(c =>
            {
                got = c.Request.HttpMethod + " " + c.Request.ContentType + " " + Loopback.Body(c.Request);
                // The answer is trimmed of surrounding whitespace and cut to 200 characters, so
                // 250 sevens become 200.
                Loopback.Send(c, 200, " " + new string('7', 250) + "\n");
            }))
                Assert.Equal(new string('7', 200), Reports.Send(zip, server.Address));
            Assert.Equal("POST application/zip PK", got);
        }
    }
}
