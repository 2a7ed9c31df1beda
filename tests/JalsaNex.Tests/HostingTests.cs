using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace JalsaNex.Tests
{
    public class HostingTests
    {
        // The config as saved, with the random console password masked.
        static string Saved(string game)
        {
            // The console password is 12 characters from the set the pattern lists, new on each
            // save, so it is masked before comparing.
            return Regex.Replace(File.ReadAllText(ServerSetup.ConfigPath(game)), "rconpass\\(\"[a-hjkmnp-zA-HJ-NP-Z2-9]{12}\"", "rconpass(*");
        }

        [Fact]
        public void ServerStartsFromTheSavedSettings()
        {
            const string sample = "// sample\r\nlo svname(\"IGI2 Server\");\r\nlo svport 26001\r\nlo maxplayers(8)\r\nlo rconpass(\"NOPASS\");\r\nlo activatemap 5\r\nlo activatemap 2\r\n";
            string game = Temp.Game("networkconfig.cfg", sample, @"plugins\igi2_unified.dll", "MZ\0/api/login\0");
            ServerSettings settings = ServerSetup.Load(game);
            // From the root sample the name comes back as "IGI 2 server" while maxplayers 8 is
            // taken.
            Assert.Equal("IGI 2 server", settings.Name);
            Assert.Equal(8, settings.MaxPlayers);
            settings.Name = "  Nex   \"Night\"  Ops ";
            settings.Password = "secret123";
            settings.Port = 26005;
            settings.MaxPlayers = 40;
            settings.Public = false;
            // The last argument becomes "svinterface 1"; -1 writes none.
            ServerSetup.Save(game, settings, 1);
            // Spaces are collapsed and quotes dropped from the name, the password is cut to 8, and
            // 40 players are held to 32. Existing lines keep their place, missing ones go before
            // the first activatemap, and the sample's rconpass is replaced.
            Assert.Equal("// sample\r\nlo svname(\"Nex Night Ops\");\r\nlo svport 26005\r\nlo maxplayers 32\r\nlo rconpass(*);\r\nlo svpassword(\"secret12\");\r\n" +
                "lo public 0\r\nlo svinterface 1\r\nlo activatemap 5\r\nlo activatemap 2\r\n", Saved(game));
            // The root sample is left as it was; the save goes to the session folder.
            Assert.Equal(sample, File.ReadAllText(Path.Combine(game, "networkconfig.cfg")));
            ServerSettings loaded = ServerSetup.Load(game);
            Assert.Equal("Nex Night Ops|secret12|26005|32|False", loaded.Name + "|" + loaded.Password + "|" + loaded.Port + "|" + loaded.MaxPlayers + "|" + loaded.Public);
            // The level is the first activatemap, 5 here.
            Assert.Equal("port26005 sessiondirSeltavoServer serverdedicated level5", ServerSetup.Arguments(game, loaded));
            // HasPanel is true here, with "/api/login" in the plugin's bytes.
            Assert.True(ServerSetup.HasPanel(game));

            Process me = Process.GetCurrentProcess();
            // The note holds a process id and start time, so Find only returns the process that
            // wrote it.
            ServerProcess.Remember(game, me);
            using (Process found = ServerProcess.Find(game))
                Assert.Equal(me.Id, found.Id);
            Assert.True(ServerProcess.IsRunning(game));
            ServerProcess.Forget(game);
            Assert.Null(ServerProcess.Find(game));
        }

        [Fact]
        public void LoadPrefersTheSessionConfigAndKeepsValuesInRange()
        {
            string game = Temp.Game("networkconfig.cfg", "lo svname(\"Sample\");\r\n",
                @"SeltavoServer\networkconfig.cfg", "lo svname(\"Mine\");\nlo svpassword(\"123456789\");\nlo svport 70000\nlo maxplayers(1)\nlo public 0\n");
            ServerSettings settings = ServerSetup.Load(game);
            // The session config wins over the root one. The password is cut to 8, port 70000
            // falls back to 26001 and 1 player is raised to 2.
            Assert.Equal("Mine|12345678|26001|2|False", settings.Name + "|" + settings.Password + "|" + settings.Port + "|" + settings.MaxPlayers + "|" + settings.Public);
            string bare = Temp.Game();
            // With no config: port 26001 and level 3.
            Assert.Equal("port26001 sessiondirSeltavoServer serverdedicated level3", ServerSetup.Arguments(bare, ServerSetup.Load(bare)));
        }

        [Fact]
        public void SaveFillsWhatTheServerCannotDoWithout()
        {
            string fresh = Temp.Game();
            // A name with nothing left after cleaning takes the default.
            ServerSetup.Save(fresh, new ServerSettings { Name = " \"\\\u00e9\t" }, -1);
            Assert.EndsWith("\r\nlo svname(\"IGI 2 server\");\r\nlo svpassword(\"\");\r\nlo svport 26001\r\nlo maxplayers 16\r\nlo public 1\r\n" +
                "lo rconpass(*);\r\nlo activatemap 3\r\n", Saved(fresh));

            string game = Temp.Game(@"SeltavoServer\networkconfig.cfg", "lo rconpass(\"longenough\");\nlo svinterface 2\nlo activatemap 7\n");
            ServerSetup.Save(game, new ServerSettings(), -1);
            // An rconpass long enough is kept, and the lines added use the file's own "\n".
            Assert.Equal("lo rconpass(\"longenough\");\nlo svinterface 2\nlo svname(\"IGI 2 server\");\nlo svpassword(\"\");\nlo svport 26001\n" +
                "lo maxplayers 16\nlo public 1\nlo activatemap 7\n", Saved(game));
            // Cut to 40 characters, then the trailing space trimmed.
            Assert.Equal(new string('x', 39), ServerSetup.CleanName(new string('x', 39) + " yy"));
        }

        [Fact]
        public void PanelKeepsAGoodSetupAndMendsABadOne()
        {
            string game = Temp.Game(@"plugins\igi2_unified.ini", "[AdminPanel]\r\nPort=abc\r\nPassword=short\r\nEnabled=0\r\n",
                @"plugins\igi2_unified.dll", "another build");
            string ini = ServerSetup.SeltavoIni(game);
            // The plugin's bytes lack what HasPanel looks for, so it is false.
            Assert.False(ServerSetup.HasPanel(game));
            int port;
            string password;
            ServerSetup.PreparePanel(game, out port, out password);
            // A port that is not a number is not rewritten, yet 26180 is used. The short password
            // is replaced by 14 characters and the panel is enabled.
            Assert.Equal(26180, port);
            Assert.Matches("^[a-hjkmnp-zA-HJ-NP-Z2-9]{14}$", password);
            Assert.Equal("[AdminPanel]\r\nPort=abc\r\nPassword=" + password + "\r\nEnabled=1\r\n", File.ReadAllText(ini));

            File.WriteAllText(ini, "[AdminPanel]\r\nPort=27000\r\nPassword=longenough\r\nEnabled=1\r\n");
            DateTime old = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(ini, old);
            ServerSetup.PreparePanel(game, out port, out password);
            Assert.Equal("27000 longenough", port + " " + password);
            // A good setup is not rewritten, so even its write time stays.
            Assert.Equal(old, File.GetLastWriteTimeUtc(ini));
        }

        [Fact]
        public void ANoteIsBelievedOnlyForItsOwnProcess()
        {
            Process me = Process.GetCurrentProcess();
            long started = me.StartTime.ToUniversalTime().Ticks;
            // Each note fails: start time off by one tick, an id not running, no time, an extra
            // field, an id not a number.
            foreach (string note in new[] { me.Id + " " + (started + 1), "2147483600 " + started, me.Id + "", me.Id + " " + started + " 1", "x " + started })
                Assert.Null(ServerProcess.Find(Temp.Game(@"SeltavoServer\launcher.pid", note)));
            string game = Temp.Game();
            Assert.Null(ServerProcess.Find(game));
            Assert.Null(ServerProcess.Find(null));
            ServerProcess.Forget(game);
            Assert.False(ServerProcess.IsRunning(game));
        }

        [Fact]
        public void BansGoToTheBanUrlAndItsOwnErrorComesBack()
        {
            string seen = null;
            using (Loopback server = new Loopback(c =>
            {
                seen = c.Request.Url.AbsolutePath + " " + Loopback.Body(c.Request);
                // Only hash "ab" succeeds; "ef" gets a 200 that is not JSON; anything else gets
                // the service's 409 error.
                if (seen.Contains("\"hash\":\"ab\"")) Loopback.Send(c, 200, "{\"ok\":true}");
                else if (seen.Contains("\"hash\":\"ef\"")) Loopback.Send(c, 200, "<html>Signed out</html>");
                else Loopback.Send(c, 409, "{\"error\":\"That player is already banned.\"}");
            }))
            {
                Assert.Null(SeltavoBans.Add(server.Address, "t", "ab", "Banned on Ours"));
                Assert.Equal("/api/add {\"token\":\"t\",\"hash\":\"ab\",\"reason\":\"Banned on Ours\"}", seen);
                Assert.Equal("That player is already banned.", SeltavoBans.Remove(server.Address, "t", "cd"));
                Assert.Equal("/api/remove {\"token\":\"t\",\"hash\":\"cd\"}", seen);
                // A reply that is not the service's JSON is no success.
                Assert.Equal("unexpected reply", SeltavoBans.Add(server.Address, "t", "ef", "x"));
            }
        }
    }
}
