using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalsaNex
{
    // SKELETON: to be written for real (see ../shared/gaps.md).
    public static class StartMenu
    {
        public static string Folder { get { throw new NotImplementedException(); } }
        public static bool Ensure(string folder, string exe) { throw new NotImplementedException(); }
    }
}
