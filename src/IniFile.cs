using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalsaNex
{
    // SKELETON: to be written for real (see ../shared/gaps.md).
    public sealed class IniEntry
    {
        public string Section = "";
        public string Key = "";
        public string Value = "";
        public string Description = "";
        public string Default;
    }

    public sealed class IniFile
    {
        public static IniFile Load(string path) { throw new NotImplementedException(); }
        public static IniFile Create(string path) { throw new NotImplementedException(); }
        public IEnumerable<IniEntry> Entries() { throw new NotImplementedException(); }
        public string Get(string section, string key) { throw new NotImplementedException(); }
        public bool Set(string section, string key, string value) { throw new NotImplementedException(); }
        public void SetOrAdd(string section, string key, string value) { throw new NotImplementedException(); }
        public void Save() { throw new NotImplementedException(); }
    }
}
