/*
 * Sets the expected behaviour of a game's mod and plugin folders. Mods sit under mods\<name>, and
 * a record in mods\_state\<id>.txt, holding tab-separated "file" lines, marks a mod as on and
 * claims the files it put into the game. Plugins are DLLs under plugins, and off ones sit in
 * plugins\_disabled or carry a .disabled suffix. The tests cover listing, kinds, turning plugins
 * on and off, importing, the free camera ini and the refusals of Enable, Import and
 * SetPluginEnabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace JalsaNex.Tests
{
    public class ModsTests
    {
        static PluginInfo Plugin(string game, string name, bool on)
        {
            // Matches on file name and state together, so the same name both on and off can be
            // told apart.
            return Mods.LoadPlugins(game).Find(p => p.FileName == name && p.Enabled == on);
        }

        static string Refusal(Action action)
        {
            return Assert.Throws<ModException>(action).Message;
        }

        [Fact]
        public void ModsAreListedWithoutRecordsOrTheirOwnDocuments()
        {
            // zeta has a record, so it is on; _state and .hidden must not be listed as mods.
            string game = Temp.Game(
                @"mods\zeta\readme.txt", "Read me",
                @"mods\zeta\missions\multiplayer\sand\mission.qvm", "",
                @"mods\zeta\docs\readme.txt", "",
                @"mods\alpha\plugins\a.dll", "",
                @"mods\_state\zeta.txt", "file\tmissions\\multiplayer\\sand\\mission.qvm\n",
                @"mods\.hidden\x.dat", "");
            List<ModInfo> mods = Mods.LoadMods(game);
            // Mods are sorted by name.
            Assert.Equal(new[] { "alpha", "zeta" }, mods.ConvertAll(m => m.Name));
            Assert.False(mods[0].Enabled);
            Assert.True(mods[1].Enabled);
            // The description comes from readme.txt at the top of the mod's folder.
            Assert.Equal("Read me", mods[1].Description);
            // The files are listed with this system's separator.
            Assert.Equal(new[] { @"docs\readme.txt", @"missions\multiplayer\sand\mission.qvm" }, mods[1].Files.ConvertAll(f => f.Replace('/', '\\')));
            Assert.Equal(new[] { Mods.KindPlugin }, Mods.Kinds(mods[0]));
            // A plugin DLL gives KindPlugin; a file under missions\multiplayer\<map> gives KindMap
            // and the docs file KindOther.
            Assert.Equal(new[] { Mods.KindMap, Mods.KindOther }, Mods.Kinds(mods[1]));
        }

        [Fact]
        public void AMapModThatChangesSharedFilesIsMultiplayerToo()
        {
            ModInfo mod = new ModInfo { Files = { @"missions\multiplayer\sand\mission.qvm", @"missions\multiplayer\sand\x.dat" } };
            Assert.Equal(new[] { Mods.KindMap }, Mods.Kinds(mod));
            mod.Files.Add(@"missions\multiplayer\common\x.dat");
            // A file in missions\multiplayer\common adds KindMultiplayer next to KindMap.
            Assert.Equal(new[] { Mods.KindMap, Mods.KindMultiplayer }, Mods.Kinds(mod));
        }

        [Fact]
        public void PluginsAreListedOnFirstWithThePatchVersion()
        {
            string game = Temp.Game(
                @"plugins\igi2_unified.dll", "MZ IGI 2 unified 1.4.2: loading",
                @"plugins\b.dll.disabled", "",
                @"plugins\_disabled\c.dll", "",
                @"plugins\nxpeditor.dll", "",
                @"plugins\a.dll", "",
                @"plugins\notes.txt", "");
            List<PluginInfo> plugins = Mods.LoadPlugins(game);
            // Plugins that are on come first, sorted, then off ones from both places, shown
            // without .disabled; notes.txt is no plugin.
            Assert.Equal(new[] { "a.dll", "igi2_unified.dll", "nxpeditor.dll", "b.dll", "c.dll" }, plugins.ConvertAll(p => p.FileName));
            Assert.Equal(new[] { true, true, true, false, false }, plugins.ConvertAll(p => p.Enabled));
            // The version is read from the text inside the DLL, and each note goes with a known
            // file name.
            Assert.Equal("1.4.2 Seltavo patch", plugins[1].Version + " " + plugins[1].Note);
            Assert.Equal("Old stand-alone editor plugin", plugins[2].Note);
        }

        [Fact]
        public void APluginTurnedOffGoesBelowPluginsAndComesBack()
        {
            string game = Temp.Game(@"plugins\a.dll", "a");
            // Turning off moves the file into _disabled; turning on moves it back with its
            // content, and the plugin is listed once.
            Mods.SetPluginEnabled(game, Plugin(game, "a.dll", true), false);
            Assert.True(File.Exists(Path.Combine(game, @"plugins\_disabled\a.dll")));
            Mods.SetPluginEnabled(game, Plugin(game, "a.dll", false), true);
            Assert.Equal("a", File.ReadAllText(Path.Combine(game, @"plugins\a.dll")));
            Assert.Single(Mods.LoadPlugins(game));
        }

        [Fact]
        public void PluginsThatClashAreRefused()
        {
            string game = Temp.Game(
                @"plugins\igi2_unified.dll", "",
                @"plugins\_disabled\igi2_unified_old.dll", "",
                @"plugins\_disabled\nxpeditor.dll", "",
                @"plugins\m.dll", "",
                @"mods\_state\maps.txt", "file\tplugins\\M.dll\n",
                @"plugins\x.dll", "",
                @"plugins\_disabled\x.dll", "");
            // Turning on a second patch DLL is refused while one is on.
            Assert.StartsWith("Only one Seltavo patch DLL", Refusal(() => Mods.SetPluginEnabled(game, Plugin(game, "igi2_unified_old.dll", false), true)));
            // A plugin known to clash with one that is on is refused.
            Assert.Contains("break each other", Refusal(() => Mods.SetPluginEnabled(game, Plugin(game, "nxpeditor.dll", false), true)));
            // The record claims plugins\M.dll, so m.dll cannot be turned off: the claim is matched
            // without case.
            Assert.Contains("installed by the mod maps", Refusal(() => Mods.SetPluginEnabled(game, Plugin(game, "m.dll", true), false)));
            // Turning on is refused when plugins already holds the same name.
            Assert.Contains("already a plugin named x.dll", Refusal(() => Mods.SetPluginEnabled(game, Plugin(game, "x.dll", false), true)));
            // _disabled already holds the name, so the one that is on is renamed in place.
            Mods.SetPluginEnabled(game, Plugin(game, "x.dll", true), false);
            // The .disabled suffix is used when _disabled is taken.
            Assert.True(File.Exists(Path.Combine(game, @"plugins\x.dll.disabled")));
        }

        [Fact]
        public void FreeCameraIsOnOnlyWithBothKeys()
        {
            // Enabled=1 alone does not count as on.
            string game = Temp.Game(FreeCamOption.Ini, "[FreeCam]\r\nEnabled=1\r\n");
            Assert.False(FreeCamOption.IsOn(game));
            FreeCamOption.Set(game, true);
            Assert.True(FreeCamOption.IsOn(game));
            FreeCamOption.Set(game, false);
            // Turning off keeps the section and writes both keys as 0.
            Assert.Equal("[FreeCam]\r\nEnabled=0\r\nTeleport=0\r\n", File.ReadAllText(Path.Combine(game, FreeCamOption.Ini)));
            // A game without the ini counts as off.
            Assert.False(FreeCamOption.IsOn(Temp.Game()));
        }

        [Fact]
        public void AFolderIsImportedAsAModAndADllAsAPluginThatIsOff()
        {
            string game = Temp.Game();
            string source = Temp.Game(@"night\missions\a.dat", "a", "extra.dll", "");
            // A folder is imported under its own name as a mod, and a DLL under its name without
            // .dll as a plugin that is off.
            Assert.Equal("night", Mods.Import(game, Path.Combine(source, "night")));
            Assert.Equal("extra", Mods.Import(game, Path.Combine(source, "extra.dll")));
            Assert.Equal("night", Assert.Single(Mods.LoadMods(game)).Id);
            Assert.False(Assert.Single(Mods.LoadPlugins(game)).Enabled);
        }

        [Fact]
        public void ImportRefusesNamesInUseHiddenNamesAndOtherFiles()
        {
            string game = Temp.Game(@"mods\night\a.dat", "", @"plugins\_disabled\extra.dll", "");
            string source = Temp.Game(@"night\a.dat", "", @"_night\a.dat", "", "extra.dll", "", "notes.txt", "");
            // Refused: a mod name already in mods, a name starting with _, a DLL already present
            // even as an off plugin, and any other kind of file.
            Assert.Contains("already in the mods folder", Refusal(() => Mods.Import(game, Path.Combine(source, "night"))));
            Assert.Contains("cannot start with _", Refusal(() => Mods.Import(game, Path.Combine(source, "_night"))));
            Assert.Contains("already there", Refusal(() => Mods.Import(game, Path.Combine(source, "extra.dll"))));
            Assert.Equal("Add a .zip, a folder or a plugin .dll.", Refusal(() => Mods.Import(game, Path.Combine(source, "notes.txt"))));
        }

        [Fact]
        public void EnableRefusesWhatItCouldNotPutBack()
        {
            // The maps record claims missions\a.dat.
            string game = Temp.Game(@"mods\_state\maps.txt", "file\tmissions\\a.dat\n");
            // Refused: a mod with no files, one carrying a mods folder of its own, and one whose
            // file matches a claimed one ignoring case, with the count of shared files in the
            // message.
            Assert.Contains("has no files", Refusal(() => Mods.Enable(game, new ModInfo { Id = "empty", Name = "Empty" })));
            Assert.Contains("a mods folder of its own", Refusal(() => Mods.Enable(game, new ModInfo { Id = "nest", Files = { @"mods\x.dat" } })));
            Assert.StartsWith("The mod maps already changes 1 file of Clash", Refusal(() => Mods.Enable(game, new ModInfo { Id = "clash", Name = "Clash", Files = { @"MISSIONS\A.DAT" } })));
            // A mod with a record is on already: nothing is done.
            Mods.Enable(game, new ModInfo { Id = "maps", Files = { @"missions\b.dat" } });
            // No record is written for the mod that was already on.
            Assert.Equal(new[] { "maps.txt" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(game, @"mods\_state")), Path.GetFileName));
        }
    }
}
