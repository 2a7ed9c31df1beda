using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace JalsaNex
{
    /// <summary>
    /// The names config.qvm's GOInRemap calls use for keys ("KEY_W", "KEY_LEFT_SHIFT",
    /// "MOUSE_BUTTON_1", "MOUSE_WHEEL_UP"), the words shown for them and for the actions, and the
    /// screen's display modes.
    /// </summary>
    public static class KeyNames
    {
        static readonly Dictionary<Key, string> Keys = new Dictionary<Key, string>
        {
            { Key.Space, "KEY_SPACE" }, { Key.Return, "KEY_RETURN" }, { Key.Tab, "KEY_TAB" }, { Key.Back, "KEY_BACKSPACE" },
            { Key.CapsLock, "KEY_CAPITAL" }, { Key.LeftShift, "KEY_LEFT_SHIFT" }, { Key.RightShift, "KEY_RIGHT_SHIFT" },
            { Key.LeftCtrl, "KEY_LEFT_CTRL" }, { Key.RightCtrl, "KEY_RIGHT_CTRL" }, { Key.LeftAlt, "KEY_LEFT_ALT" }, { Key.RightAlt, "KEY_RIGHT_ALT" },
            { Key.Up, "KEY_UP" }, { Key.Down, "KEY_DOWN" }, { Key.Left, "KEY_LEFT" }, { Key.Right, "KEY_RIGHT" },
            { Key.Insert, "KEY_INSERT" }, { Key.Delete, "KEY_DELETE" }, { Key.Home, "KEY_HOME" }, { Key.End, "KEY_END" },
            { Key.PageUp, "KEY_PAGEUP" }, { Key.PageDown, "KEY_PAGEDOWN" },
            { Key.Add, "KEY_ADD" }, { Key.Subtract, "KEY_SUBTRACT" }, { Key.Multiply, "KEY_MULTIPLY" }, { Key.Divide, "KEY_DIVIDE" },
            { Key.Decimal, "KEY_DECIMAL" }, { Key.Separator, "KEY_SEPARATOR" },
            { Key.OemTilde, "KEY_GRAVE" }, { Key.OemMinus, "KEY_MINUS" }, { Key.OemPlus, "KEY_EQUALS" },
            { Key.OemOpenBrackets, "KEY_LEFT_BRACKET" }, { Key.OemCloseBrackets, "KEY_RIGHT_BRACKET" }, { Key.OemPipe, "KEY_BACKSLASH" },
            { Key.OemSemicolon, "KEY_SEMICOLON" }, { Key.OemQuotes, "KEY_APOSTROPHE" }, { Key.OemComma, "KEY_COMMA" },
            { Key.OemPeriod, "KEY_PERIOD" }, { Key.OemQuestion, "KEY_SLASH" }, { Key.Oem102, "KEY_ANGLE" }
        };

        // The words for the names that "Left Shift"-style spelling does not make readable.
        static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            { "KEY_RETURN", "Enter" }, { "KEY_NUMPADENTER", "Numpad Enter" }, { "KEY_CAPITAL", "Caps Lock" },
            { "KEY_PAGEUP", "Page Up" }, { "KEY_PAGEDOWN", "Page Down" }, { "KEY_ADD", "Numpad +" }, { "KEY_SUBTRACT", "Numpad -" },
            { "KEY_MULTIPLY", "Numpad *" }, { "KEY_DIVIDE", "Numpad /" }, { "KEY_DECIMAL", "Numpad ." }, { "KEY_SEPARATOR", "Numpad ," },
            { "KEY_GRAVE", "`" }, { "KEY_MINUS", "-" }, { "KEY_EQUALS", "=" }, { "KEY_LEFT_BRACKET", "[" }, { "KEY_RIGHT_BRACKET", "]" },
            { "KEY_BACKSLASH", "\\" }, { "KEY_SEMICOLON", ";" }, { "KEY_APOSTROPHE", "'" }, { "KEY_COMMA", "," }, { "KEY_PERIOD", "." },
            { "KEY_SLASH", "/" }, { "KEY_ANGLE", "< >" },
            { "MOUSE_BUTTON_1", "Left mouse" }, { "MOUSE_BUTTON_2", "Right mouse" }, { "MOUSE_BUTTON_3", "Middle mouse" },
            { "MOUSE_WHEEL_UP", "Wheel up" }, { "MOUSE_WHEEL_DOWN", "Wheel down" }
        };

        static KeyNames()
        {
            for (int i = 0; i < 26; i++) Keys[Key.A + i] = "KEY_" + (char)('A' + i);
            for (int i = 0; i < 10; i++)
            {
                Keys[Key.D0 + i] = "KEY_" + i.ToString(CultureInfo.InvariantCulture);
                Keys[Key.NumPad0 + i] = "KEY_NUMPAD" + i.ToString(CultureInfo.InvariantCulture);
            }
            for (int i = 0; i < 12; i++) Keys[Key.F1 + i] = "KEY_F" + (i + 1).ToString(CultureInfo.InvariantCulture);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            public short SpecVersion, DriverVersion, Size, DriverExtra;
            public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
            public short Color, Duplex, YResolution, TTOption, Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
            public short LogPixels;
            public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
            public int IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool EnumDisplaySettings(string device, int mode, ref DevMode devMode);

        // Every mode of the main screen that Windows lists; empty where user32 is missing (Mono).
        static List<DevMode> Modes()
        {
            List<DevMode> modes = new List<DevMode>();
            DevMode mode = new DevMode { Size = (short)Marshal.SizeOf(typeof(DevMode)) };
            try
            {
                for (int i = 0; EnumDisplaySettings(null, i, ref mode); i++) modes.Add(mode);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            return modes;
        }

        /// <summary>The full-screen sizes as "1024x768", smallest first.</summary>
        public static List<string> ScreenModes()
        {
            List<DevMode> modes = Modes();
            modes.Sort((a, b) => a.PelsWidth != b.PelsWidth ? a.PelsWidth.CompareTo(b.PelsWidth) : a.PelsHeight.CompareTo(b.PelsHeight));
            List<string> names = new List<string>();
            foreach (DevMode mode in modes)
            {
                string name = mode.PelsWidth.ToString(CultureInfo.InvariantCulture) + "x" + mode.PelsHeight.ToString(CultureInfo.InvariantCulture);
                if (!names.Contains(name)) names.Add(name);
            }
            return names;
        }

        /// <summary>The refresh rates the screen offers, in Hz, slowest first.</summary>
        public static IList<int> RefreshRates()
        {
            List<int> rates = new List<int>();
            // 0 and 1 stand for the hardware's default rate, not a rate.
            foreach (DevMode mode in Modes())
                if (mode.DisplayFrequency > 1 && !rates.Contains(mode.DisplayFrequency)) rates.Add(mode.DisplayFrequency);
            rates.Sort();
            return rates;
        }

        /// <summary>An action's words: "MoveForwards" gives "Move forwards", "WeaponCategory3" "Weapon category 3".</summary>
        public static string Action(string action)
        {
            string[] words = Regex.Replace(action, "(?<=[a-z])(?=[A-Z0-9])|(?<=[A-Z])(?=[A-Z][a-z])|(?<=[A-Za-z])(?=[0-9])", " ").Split(' ');
            // Capitalised words after the first are lowered; all-capital ones such as "IGI" stay.
            for (int i = 1; i < words.Length; i++)
                if (words[i].Length > 1 && words[i].Substring(1).ToLowerInvariant() == words[i].Substring(1)) words[i] = words[i].ToLowerInvariant();
            return string.Join(" ", words);
        }

        /// <summary>A key's words: "KEY_LEFT_SHIFT" gives "Left Shift", "KEY_NUMPAD4" "Numpad 4", "MOUSE_BUTTON_5" "Mouse 5".</summary>
        public static string Display(string key)
        {
            string label;
            if (Labels.TryGetValue(key, out label)) return label;
            if (key.StartsWith("MOUSE_BUTTON_")) return "Mouse " + key.Substring("MOUSE_BUTTON_".Length);
            string name = key.StartsWith("KEY_") ? key.Substring(4) : key;
            if (name.StartsWith("NUMPAD")) return "Numpad " + name.Substring(6);
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.Replace('_', ' ').ToLowerInvariant());
        }

        /// <summary>The game's name for a key, or null when IGI 2 has none. The keypad Enter
        /// arrives as Return and is told apart by the caller.</summary>
        public static string FromKey(Key key, bool keypadEnter)
        {
            if (key == Key.Return && keypadEnter) return "KEY_NUMPADENTER";
            string name;
            return Keys.TryGetValue(key, out name) ? name : null;
        }

        /// <summary>The game's name for a mouse button: DirectInput counts left, right, middle,
        /// then the two side buttons.</summary>
        public static string FromMouse(MouseButton button)
        {
            switch (button)
            {
                case MouseButton.Right: return "MOUSE_BUTTON_2";
                case MouseButton.Middle: return "MOUSE_BUTTON_3";
                case MouseButton.XButton1: return "MOUSE_BUTTON_4";
                case MouseButton.XButton2: return "MOUSE_BUTTON_5";
            }
            return "MOUSE_BUTTON_1";
        }
    }
}
