using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalsaNex
{
    // SKELETON: to be written for real (see ../shared/gaps.md).
    public static class KeyNames
    {
        public static List<string> ScreenModes() { throw new NotImplementedException(); }
        public static IList<int> RefreshRates() { throw new NotImplementedException(); }
        public static string Action(string action) { throw new NotImplementedException(); }
        public static string Display(string key) { throw new NotImplementedException(); }
        public static string FromKey(Key key, bool keypadEnter) { throw new NotImplementedException(); }
        public static string FromMouse(MouseButton button) { throw new NotImplementedException(); }
    }
}
