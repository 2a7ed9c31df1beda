using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace JalsaNex.Tests
{
    public class GameConfigTests
    {
        /// <summary>A config.qvm holding the given GOInRemap bindings, each action, device and key.</summary>
        static GameConfig Config(params string[] remaps)
        {
            byte[] empty = new byte[65];
            Encoding.ASCII.GetBytes("LOOP").CopyTo(empty, 0);
            BitConverter.GetBytes(64).CopyTo(empty, 44);
            BitConverter.GetBytes(1).CopyTo(empty, 48);
            GameConfig config = GameConfig.Parse(empty);
            config.NameArgument(GameConfig.Remap);
            for (int i = 0; i + 2 < remaps.Length; i += 3)
            {
                GameConfig.Call call = new GameConfig.Call { Function = GameConfig.Remap };
                for (int j = 0; j < 3; j++) call.Arguments.Add(config.NameArgument(remaps[i + j]));
                config.Calls.Add(call);
            }
            return GameConfig.Parse(config.Save());
        }

        [Fact]
        public void BindReplacesTheFirstCallOfTheFile()
        {
            GameConfig config = Config("FIRE", "INPUTPORT_DEVICE_MOUSE", "MOUSE_BUTTON_0", "JUMP", "INPUTPORT_DEVICE_KEYBOARD", "KEY_SPACE");
            config.Bind("FIRE", new[] { "KEY_F" });
            List<KeyValuePair<string, List<string>>> bindings = GameConfig.Parse(config.Save()).Bindings();
            Assert.Equal("FIRE", bindings[0].Key);
            Assert.Equal(new[] { "KEY_F" }, bindings[0].Value);
            Assert.Equal(new[] { "KEY_SPACE" }, bindings[1].Value);
        }

        [Fact]
        public void BindRefusesAFileWithoutBindings()
        {
            Assert.Throws<System.IO.InvalidDataException>(() => Config().Bind("FIRE", new[] { "KEY_F" }));
        }
    }
}
