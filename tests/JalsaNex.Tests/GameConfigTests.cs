using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace JalsaNex.Tests
{
    public class GameConfigTests
    {
        /// <summary>A config.qvm holding the given GOInRemap bindings, each action, device and key.</summary>
        static GameConfig Config(params string[] remaps)
        {
            // Offset 44 holds where the code starts and 48 its length, as
            // ParseRefusesABrokenScript reads them: one byte of code at 64, the last of the 65.
            byte[] empty = new byte[65];
            Encoding.ASCII.GetBytes("LOOP").CopyTo(empty, 0);
            BitConverter.GetBytes(64).CopyTo(empty, 44);
            BitConverter.GetBytes(1).CopyTo(empty, 48);
            GameConfig config = GameConfig.Parse(empty);
            // The function name goes through NameArgument like the argument names before calls
            // that use it are saved.
            config.NameArgument(GameConfig.Remap);
            // Names are taken three at a time; a trailing group of fewer than three is dropped.
            for (int i = 0; i + 2 < remaps.Length; i += 3)
            {
                GameConfig.Call call = new GameConfig.Call { Function = GameConfig.Remap };
                for (int j = 0; j < 3; j++) call.Arguments.Add(config.NameArgument(remaps[i + j]));
                config.Calls.Add(call);
            }
            // The round trip through Save and Parse means each test starts from bytes as they
            // would be on disk.
            return GameConfig.Parse(config.Save());
        }

        [Fact]
        public void BindReplacesTheFirstCallOfTheFile()
        {
            GameConfig config = Config("FIRE", "INPUTPORT_DEVICE_MOUSE", "MOUSE_BUTTON_0", "JUMP", "INPUTPORT_DEVICE_KEYBOARD", "KEY_SPACE");
            // Rebinding FIRE rewrites its call in place, so it stays first and JUMP keeps
            // KEY_SPACE.
            config.Bind("FIRE", new[] { "KEY_F" });
            List<KeyValuePair<string, List<string>>> bindings = GameConfig.Parse(config.Save()).Bindings();
            Assert.Equal("FIRE", bindings[0].Key);
            Assert.Equal(new[] { "KEY_F" }, bindings[0].Value);
            Assert.Equal(new[] { "KEY_SPACE" }, bindings[1].Value);
        }

        [Fact]
        public void BindRefusesAFileWithoutBindings()
        {
            // With no GOInRemap call there is nowhere to bind, so Bind throws.
            Assert.Throws<System.IO.InvalidDataException>(() => Config().Bind("FIRE", new[] { "KEY_F" }));
        }

        [Fact]
        public void ScreenSizeIsSavedWithTheRestKept()
        {
            GameConfig config = Config("FIRE", "INPUTPORT_DEVICE_MOUSE", "MOUSE_BUTTON_0");
            GameConfig.Call display = new GameConfig.Call { Function = "GOGfxDisp" };
            display.Arguments.Add(GameConfig.NumberArgument(640));
            display.Arguments.Add(GameConfig.NumberArgument(480));
            config.NameArgument(display.Function);
            config.Calls.Insert(0, display);
            byte[] data = config.Save();
            string path = GameConfig.PathOf(Temp.Game());
            File.WriteAllBytes(path, data);
            // Bytes after the script must survive the load and save.
            using (FileStream file = File.Open(path, FileMode.Append)) file.Write(new byte[] { 1, 2, 3 }, 0, 3);
            // As the options page saves a resolution and Home reads it back.
            config = GameConfig.Load(path);
            // The function name is matched without regard to case. An argument index past the
            // call's arguments, or a function not in the file, gives false.
            Assert.True(config.SetNumber("gogfxdisp", 0, 1024));
            Assert.True(config.SetNumber("GOGfxDisp", 1, 768));
            Assert.False(config.SetNumber("GOGfxDisp", 2, 1));
            Assert.False(config.SetNumber("GOGfxMode", 0, 1));
            data = config.Save();
            // The script's tail ends as before and the three appended bytes follow untouched.
            Assert.Equal(new byte[] { 24, 0, 1, 2, 3 }, new ArraySegment<byte>(data, data.Length - 5, 5));
            config = GameConfig.Parse(data);
            Assert.Equal("1024", config.Option("GOGfxDisp", 0));
            Assert.Equal("768", config.Option("GOGfxDisp", 1));
            Assert.Equal("MOUSE_BUTTON_0", config.Bindings()[0].Value[0]);
        }

        [Fact]
        public void NumbersTakeTheShortestForm()
        {
            GameConfig config = Config();
            Assert.Equal(new byte[] { 21, 0 }, GameConfig.NumberArgument(0));
            Assert.Equal(new byte[] { 22, 0 }, GameConfig.NumberArgument(1));
            Assert.Equal(new byte[] { 9, 255, 0 }, GameConfig.NumberArgument(255));
            Assert.Equal(new byte[] { 10, 44, 1, 0 }, GameConfig.NumberArgument(300));
            Assert.Equal("-300", config.Read(GameConfig.NumberArgument(-300)));
            // 40000 is out of range and throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => GameConfig.NumberArgument(40000));
        }

        [Fact]
        public void ParseRefusesABrokenScript()
        {
            byte[] good = Config("FIRE", "INPUTPORT_DEVICE_MOUSE", "MOUSE_BUTTON_0").Save();
            int code = BitConverter.ToInt32(good, 44), end = code + BitConverter.ToInt32(good, 48);
            Action<int, string> broken = (at, why) =>
            {
                byte[] d = (byte[])good.Clone();
                // Flipping one bit at each spot must trip the check named, so each check is
                // reached on its own.
                d[at] ^= 0x40;
                Assert.StartsWith(why, Assert.Throws<InvalidDataException>(() => GameConfig.Parse(d)).Message);
            };
            broken(0, "not a game script");
            broken(48, "code past the end");
            broken(code + 2, "unknown statement");
            broken(code + 7, "bad argument offsets");
            broken(code + 19, "no argument block");
            broken(end - 2, "statement not closed");
            broken(end - 1, "code does not end");
        }

        [Fact]
        public void BindTakesTheKeyFromAnotherActionAndFollowsTheLastBinding()
        {
            GameConfig config = Config("FIRE", "INPUTPORT_DEVICE_MOUSE", "MOUSE_BUTTON_0", "JUMP", "INPUTPORT_DEVICE_KEYBOARD", "KEY_SPACE");
            config.NameArgument("GOGfxDisp");
            config.Calls.Add(new GameConfig.Call { Function = "GOGfxDisp" });
            // JUMP loses its only key to CROUCH and drops out. CROUCH's two keys follow the last
            // binding as calls 1 and 2, the second with the mouse device, and GOGfxDisp stays
            // after them.
            config.Bind("CROUCH", new[] { "KEY_SPACE", "MOUSE_BUTTON_1" });
            config = GameConfig.Parse(config.Save());
            List<KeyValuePair<string, List<string>>> bindings = config.Bindings();
            Assert.Equal(new[] { "FIRE", "CROUCH" }, bindings.ConvertAll(b => b.Key));
            Assert.Equal(new[] { "KEY_SPACE", "MOUSE_BUTTON_1" }, bindings[1].Value);
            Assert.Equal("INPUTPORT_DEVICE_MOUSE", config.Read(config.Calls[2].Arguments[1]));
            Assert.Equal("GOGfxDisp", config.Calls[3].Function);
        }
    }
}
