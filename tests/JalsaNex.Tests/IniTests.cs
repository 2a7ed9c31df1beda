using System;
using System.IO;
using System.Text;
using Xunit;

namespace JalsaNex.Tests
{
    public class IniTests
    {
        [Fact]
        public void FrameLimitBeforeLaunch()
        {
            string game = Temp.Game("IGI2Patch.ini",
                "[NewFPSLimiterPatch]\r\nMaxRenderFPS = 0 ; 0 is no cap\r\n[RefreshRatePatch]\r\nFullScreenRefreshRate=75\r\nFullscreenVSyncMode=1\r\n");
            // As the launcher prepares a launch: the no-cap goes to the monitor rate, then the
            // rate the screen lacks is reset and taken by the cap.
            Assert.True(FrameLimit.Prepare(game, false));
            // The 0 in MaxRenderFPS becomes -1 and the comment after it stays.
            Assert.Contains("MaxRenderFPS = -1 ; 0 is no cap\r\n", Temp.Read(game, "IGI2Patch.ini"));
            // The monitor offers only 60 and 144 Hz, so the 75 Hz refresh rate is reset to 0,
            // v-sync turned off and the cap set to 75.
            Assert.Equal("75 FPS, v-sync off: the screen has no 75 Hz", FrameLimit.PrepareRefresh(game, new[] { 60, 144 }, false));
            Assert.Equal("[NewFPSLimiterPatch]\r\nMaxRenderFPS = 75 ; 0 is no cap\r\n[RefreshRatePatch]\r\nFullScreenRefreshRate=0\r\nFullscreenVSyncMode=0\r\n",
                Temp.Read(game, "IGI2Patch.ini"));
        }

        [Fact]
        public void RendererWritesModeAndVSync()
        {
            string game = Temp.Game(@"plugins\igi2_unified.ini", "[Renderer]\nMode=dx8\n\n[Water]\nBetaWater=1\n");
            // Sachal writes Mode=dx11.
            Assert.True(Renderer.WriteMode(game, Renderer.Kind.Sachal));
            Assert.True(Renderer.WriteVSyncDefault(game));
            // VSync is added only when missing, so the second call finds it and gives false.
            Assert.False(Renderer.WriteVSyncDefault(game));
            // The new key goes at the end of its section, before the blank line.
            Assert.Equal("[Renderer]\nMode=dx11\nVSync=1\n\n[Water]\nBetaWater=1\n", Temp.Read(game, @"plugins\igi2_unified.ini"));
        }

        [Fact]
        public void PanelPreparedInANewIni()
        {
            string game = Temp.Game(@"plugins\igi2_unified.dll", "");
            int port;
            string password;
            ServerSetup.PreparePanel(game, out port, out password);
            IniFile ini = IniFile.Load(ServerSetup.SeltavoIni(game));
            Assert.Equal(26180, port);
            // Section and key names match without regard to case.
            Assert.Equal(password, ini.Get("adminpanel", "password"));
            Assert.Equal("1", ini.Get("AdminPanel", "Enabled"));
            Assert.Equal("26180", ini.Get("AdminPanel", "Port"));
        }

        [Fact]
        public void ModIniDescribesTheMod()
        {
            string game = Temp.Game(@"mods\nightops\mod.ini",
                "; made for the launcher\n[Mod]\nName = Café – Nuit ; shown in the list\nAuthor=Zoë\nVersion=1.2\nDescription=One\\nTwo\n");
            ModInfo mod = Assert.Single(Mods.LoadMods(game));
            // Written as UTF-8 without a byte order mark, as Market.Install writes it.
            Assert.Equal("Café – Nuit", mod.Name);
            Assert.Equal("Zoë", mod.Author);
            Assert.Equal("1.2", mod.Version);
            // A written "\n" in the description becomes a real line break.
            Assert.Equal("One" + Environment.NewLine + "Two", mod.Description);
        }

        [Fact]
        public void LaterDuplicateWins()
        {
            string game = Temp.Game("a.ini", "[A]\nk=1\n[B]\nk=2\n[a]\nK=3\n");
            IniFile ini = IniFile.Load(Path.Combine(game, "a.ini"));
            // [a] and [A] are the same section; the later one answers.
            Assert.Equal("3", ini.Get("A", "k"));
            Assert.True(ini.Set("a", "k", "4"));
            // Setting the value it already has gives false, as does a section that is not there.
            Assert.False(ini.Set("a", "k", "4"));
            Assert.False(ini.Set("C", "k", "4"));
            ini.Save();
            // Only the later section changes, and its key keeps its case "K".
            Assert.Equal("[A]\nk=1\n[B]\nk=2\n[a]\nK=4\n", Temp.Read(game, "a.ini"));
        }

        [Fact]
        public void UntouchedLinesKeepTheirBytes()
        {
            Encoding text = Encoding.GetEncoding(1252);
            string path = Path.Combine(Temp.Folder(), "IGI2Patch.ini");
            File.WriteAllBytes(path, text.GetBytes("; Café  \r\n  [WidescreenPatch] ;x\r\n\tViewportFOVPercent =  90 ; Default 100.\r\nOther=à=b"));
            IniFile ini = IniFile.Load(path);
            IniEntry fov = Assert.Single(ini.Entries(), e => e.Key == "ViewportFOVPercent");
            // The default is read from the "Default 100." comment.
            Assert.Equal("100", fov.Default);
            // A value is everything after the first "=".
            Assert.Equal("à=b", ini.Get("widescreenpatch", "other"));
            Assert.True(ini.Set("WidescreenPatch", "ViewportFOVPercent", "120"));
            ini.Save();
            // Indents, spacing, comments, code page 1252 and the missing final newline all stay;
            // only the number changes.
            Assert.Equal(text.GetBytes("; Café  \r\n  [WidescreenPatch] ;x\r\n\tViewportFOVPercent =  120 ; Default 100.\r\nOther=à=b"), File.ReadAllBytes(path));
        }

        [Fact]
        public void SetOrAddAddsAMissingSection()
        {
            string path = Path.Combine(Temp.Folder(), "igi2_unified.ini");
            File.WriteAllText(path, "[FreeCam]\r\nEnabled=0");
            IniFile ini = IniFile.Load(path);
            ini.SetOrAdd("FreeCam", "Teleport", "1");
            ini.SetOrAdd("AdminPanel", "Port", "26180");
            ini.Save();
            // The key joins the end of its section. A new section follows one blank line, and the
            // file still ends without a newline.
            Assert.Equal("[FreeCam]\r\nEnabled=0\r\nTeleport=1\r\n\r\n[AdminPanel]\r\nPort=26180", File.ReadAllText(path));
        }
    }
}
