using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalsaNex
{
    // SKELETON: to be written for real (see ../shared/gaps.md).
    internal sealed class HostView
    {
        public HostView(Launcher launcher, ClanDirectory clans) { }
        public FrameworkElement Root { get { throw new NotImplementedException(); } }
        public void Activate() { }
        public void GameFolderChanged() { }
    }
}
