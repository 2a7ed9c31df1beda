using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalsaNex
{
    // SKELETON: to be written for real (see ../shared/gaps.md).
    public static class Updater
    {
        public sealed class Result
        {
            public long Serial;
            public List<string> Done = new List<string>();
            public string Waiting;
        }
        public static string LauncherExe { get { throw new NotImplementedException(); } }
        public static Result Run(string url, long seenSerial, string game, string launcherExe, string key) { throw new NotImplementedException(); }
    }

    public static class Integrity
    {
        public static void StartCheck(string url, long serial, string game, Action<string> status, Action<Action> post) { throw new NotImplementedException(); }
    }
}
