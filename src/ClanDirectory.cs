using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalsaNex
{
    // SKELETON: to be written for real (see ../shared/gaps.md).
    public sealed class ClanException : Exception
    {
        public ClanException(string message, bool notMember) : base(message) { NotMember = notMember; }
        public bool NotMember { get; private set; }
    }

    public static class Clans
    {
        public static string BaseName(string tag, string name) { throw new NotImplementedException(); }
        public static string FullName(string tag, string typed, string registered) { throw new NotImplementedException(); }
        public static int MaxBaseName(string tag, string registered) { throw new NotImplementedException(); }
        public static string RegisteredGameName(string tag, string name) { throw new NotImplementedException(); }
        public static bool ValidTag(string tag) { throw new NotImplementedException(); }
        public static string Discord(string text) { throw new NotImplementedException(); }
        public static bool SafeDiscord(string link) { throw new NotImplementedException(); }
        public static bool OpenDiscord(string link) { throw new NotImplementedException(); }
        public static byte[] MakeLogo(string path) { throw new NotImplementedException(); }
        public static BitmapSource Picture(byte[] png) { throw new NotImplementedException(); }
        public static string KeyOf(Dictionary<string, object> answer) { throw new NotImplementedException(); }
        public static string ArrivalText(ClanInfo clan, string player) { throw new NotImplementedException(); }
    }

    internal sealed class ClanDirectory
    {
        public ClanDirectory(Launcher launcher) { }
        public event Action Changed;
        public void Refresh() { throw new NotImplementedException(); }
        public List<ClanInfo> List { get { throw new NotImplementedException(); } }
        public bool Loaded { get { throw new NotImplementedException(); } }
        public string Error { get { throw new NotImplementedException(); } }
        public MyClan Mine { get { throw new NotImplementedException(); } }
        public string Tag { get { throw new NotImplementedException(); } }
        public Brush Logo(ClanInfo clan) { throw new NotImplementedException(); }
        public ClanInfo ClanOf(ServerInfo server) { throw new NotImplementedException(); }
        public void Run(string action, Dictionary<string, object> args, Action<Dictionary<string, object>> answer, Action<ClanException> failed) { throw new NotImplementedException(); }
        public void Use(Dictionary<string, object> answer, string key) { throw new NotImplementedException(); }
        public void Forget() { throw new NotImplementedException(); }
        public void WriteGameFile() { throw new NotImplementedException(); }
    }

    public sealed class ClanRow
    {
        public ClanInfo Clan { get; set; }
        public string Tag { get; set; }
        public string TagText { get; set; }
        public string Name { get; set; }
        public string Sub { get; set; }
        public string MembersTip { get; set; }
        public Brush Logo { get; set; }
        public string Discord { get; set; }
        public Visibility DiscordVisibility { get; set; }
    }

    public sealed class MemberRow
    {
        public string Name { get; set; }
        public string TagText { get; set; }
        public string Bare { get; set; }
        public string Note { get; set; }
        public Visibility ActionsVisibility { get; set; }
        public string RankTag { get; set; }
        public string RankTip { get; set; }
        public double RankOpacity { get; set; }
        public string LeadTag { get; set; }
        public string RemoveTag { get; set; }
    }
}
