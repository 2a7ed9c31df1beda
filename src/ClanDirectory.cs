using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalsaNex
{
    // The clan service, as the launcher uses it.
    //
    // Every call is one POST to <address><action>, where the address is Settings.ClanUrl or
    // DefaultUrl, with a JSON object: the action's fields, and "key" (the member key) once there
    // is one. The actions and their fields:
    //   list    {}                                  the clans, and the standing of the key
    //   create  {tag, name, discord, player, logo?}  logo is a PNG in base64
    //   join    {invite, player}
    //   leave   {}
    //   edit    {newInvite: true} | {discord} | {logo}  an empty logo removes it
    //   server  {address, remove?}                  address is "ip:port"
    //   kick    {member}   rank {member, moderator: bool}   lead {member}
    //   rename  {player}
    // The answer is a JSON object:
    //   a refusal        {"error": text, "notMember": bool}  (with any HTTP status)
    //   create and join  {"key": text, "clan": clan, "member": member}
    //   list             {"clans": [clan, ...], "clan": clan, "member": member}
    //   the others       {"clan": clan, "member": member}
    // where clan and member are null outside a clan. A clan holds ClanInfo's fields
    // {"id", "tag", "name", "discord", "logo", "leader", "members", "moderators", "servers"},
    // a member MyClan's {"name", "invite", "leader", "moderator", "verify"}.

    /// <summary>
    /// The clan service said no, or could not be asked. NotMember: the key is not a member's any more.
    /// </summary>
    public sealed class ClanException : Exception
    {
        public ClanException(string message, bool notMember) : base(message) { NotMember = notMember; }
        public bool NotMember { get; private set; }
    }

    /// <summary>
    /// The rules of clan names, tags and links, and the logo pictures.
    /// </summary>
    public static class Clans
    {
        /// <summary>A logo is a square of this many pixels a side.</summary>
        private const int LogoSize = 64;

        private static readonly Regex TagPattern = new Regex(@"^[A-Za-z0-9]{2,4}$");
        private static readonly Regex DiscordPattern = new Regex(
            @"^(?:https?://)?(?:www\.)?(?:discord\.gg|discord\.com/invite)/([A-Za-z0-9-]+)/?$", RegexOptions.IgnoreCase);

        /// <summary>The name without a leading "[tag]" and the space after it.</summary>
        public static string BaseName(string tag, string name)
        {
            string text = name ?? "";
            if (string.IsNullOrEmpty(tag) || !text.StartsWith("[" + tag + "]", StringComparison.OrdinalIgnoreCase)) return text;
            text = text.Substring(tag.Length + 2);
            return text.StartsWith(" ") ? text.Substring(1) : text;
        }

        /// <summary>
        /// The name to play under: "[TAG] name" in a clan, with the typed name or, when nothing
        /// is typed, the one the clan knows; outside a clan the typed name.
        /// </summary>
        public static string FullName(string tag, string typed, string registered)
        {
            if (string.IsNullOrEmpty(tag)) return (typed ?? "").Trim();
            string name = BaseName(tag, typed).Trim();
            if (name.Length == 0) name = BaseName(tag, registered).Trim();
            return name.Length == 0 ? "" : RegisteredGameName(tag, name);
        }

        /// <summary>
        /// The room the game's name leaves beside "[TAG] ". The game cuts whatever is longer, so a
        /// longer name the clan still knows gets no more.
        /// </summary>
        public static int MaxBaseName(string tag, string registered)
        {
            return string.IsNullOrEmpty(tag) ? Game.MaxNameLength : Game.MaxNameLength - tag.Length - 3;
        }

        /// <summary>A member's name as it shows in the game: "[TAG] name".</summary>
        public static string RegisteredGameName(string tag, string name)
        {
            return string.IsNullOrEmpty(tag) ? name ?? "" : "[" + tag + "] " + BaseName(tag, name);
        }

        /// <summary>2 to 4 letters or digits, the tags the game itself knows.</summary>
        public static bool ValidTag(string tag)
        {
            return tag != null && TagPattern.IsMatch(tag);
        }

        /// <summary>
        /// "" for blank text, null for text that is not a Discord invite, else the invite as
        /// "https://discord.gg/code".
        /// </summary>
        public static string Discord(string text)
        {
            string link = (text ?? "").Trim();
            if (link.Length == 0) return "";
            Match match = DiscordPattern.Match(link);
            return match.Success ? "https://discord.gg/" + match.Groups[1].Value : null;
        }

        /// <summary>Only an invite in the form Discord gives back is handed to the browser.</summary>
        public static bool SafeDiscord(string link)
        {
            return !string.IsNullOrEmpty(link) && Discord(link) == link;
        }

        /// <summary>False when the link is not safe or no browser opened.</summary>
        public static bool OpenDiscord(string link)
        {
            if (!SafeDiscord(link)) return false;
            try
            {
                Process.Start(link);
                return true;
            }
            catch (Win32Exception) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// The picture as a logo: the middle square, scaled to LogoSize, as PNG. Throws for a
        /// file that cannot be read or decoded.
        /// </summary>
        public static byte[] MakeLogo(string path)
        {
            BitmapSource picture;
            using (FileStream file = File.OpenRead(path))
                picture = BitmapDecoder.Create(file, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            // The shorter side fills the square, as the logos are shown.
            double scale = (double)LogoSize / Math.Min(picture.PixelWidth, picture.PixelHeight);
            BitmapSource scaled = new TransformedBitmap(picture, new ScaleTransform(scale, scale));
            int width = Math.Min(LogoSize, scaled.PixelWidth), height = Math.Min(LogoSize, scaled.PixelHeight);
            BitmapSource square = new CroppedBitmap(scaled, new Int32Rect((scaled.PixelWidth - width) / 2, (scaled.PixelHeight - height) / 2, width, height));
            PngBitmapEncoder png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(square));
            using (MemoryStream stream = new MemoryStream())
            {
                png.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>The picture in the PNG bytes, null for none or for bad data.</summary>
        public static BitmapSource Picture(byte[] png)
        {
            if (png == null || png.Length == 0) return null;
            try
            {
                using (MemoryStream stream = new MemoryStream(png))
                {
                    BitmapFrame picture = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    picture.Freeze();
                    return picture;
                }
            }
            catch (Exception error) when (error is IOException || error is NotSupportedException || error is FormatException
                || error is ArgumentException || error is InvalidOperationException || error is System.Runtime.InteropServices.ExternalException)
            {
                return null;
            }
        }

        /// <summary>The member key in a create or join answer, null when there is none.</summary>
        public static string KeyOf(Dictionary<string, object> answer)
        {
            object key;
            return answer != null && answer.TryGetValue("key", out key) && key is string && ((string)key).Length > 0 ? (string)key : null;
        }

        /// <summary>The words for a member arriving, null when the player is not a member.</summary>
        public static string ArrivalText(ClanInfo clan, string player)
        {
            if (clan == null || string.IsNullOrEmpty(player)) return null;
            // In the game a member shows as "[TAG] name"; the clan may know either form.
            string name = BaseName(clan.Tag, player);
            foreach (string member in clan.Members)
                if (BaseName(clan.Tag, member) == name) return RegisteredGameName(clan.Tag, name) + " joined your server.";
            return null;
        }
    }

    /// <summary>
    /// The clans from the clan service, and the user's own: its member key and standing are kept
    /// in clan.json beside the settings, so the tag is known before the first refresh.
    /// </summary>
    internal sealed class ClanDirectory
    {
        public const string DefaultUrl = "https://clans.example/clans/";

        /// <summary>The game's file that holds the clan, in the game folder.</summary>
        public const string GameFile = "clan.ini";

        /// <summary>Answers carry every clan's logo, so they may be long.</summary>
        private const int MaxAnswer = 16 * 1024 * 1024;

        private readonly Launcher launcher;
        private readonly Dictionary<string, Brush> logos = new Dictionary<string, Brush>(StringComparer.Ordinal);
        private List<ClanInfo> list = new List<ClanInfo>();
        private MyClan mine;
        private string key;
        private bool refreshing;

        /// <summary>Raised on the UI thread after Refresh, Use and Forget.</summary>
        public event Action Changed;

        public ClanDirectory(Launcher launcher)
        {
            this.launcher = launcher;
            try
            {
                if (File.Exists(StandingFile))
                {
                    Dictionary<string, object> kept = new JavaScriptSerializer { MaxJsonLength = MaxAnswer }
                        .DeserializeObject(File.ReadAllText(StandingFile, Encoding.UTF8)) as Dictionary<string, object>;
                    key = Clans.KeyOf(kept);
                    // A standing without its key can no longer be asked about.
                    mine = key == null ? null : ReadMine(kept);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        }

        private static string StandingFile
        {
            get { return Path.Combine(Reports.DataFolder, "clan.json"); }
        }

        public List<ClanInfo> List { get { return list; } }

        /// <summary>True after the first refresh, whether it worked or not.</summary>
        public bool Loaded { get; private set; }

        /// <summary>Why the last refresh failed; null after a good one.</summary>
        public string Error { get; private set; }

        public MyClan Mine { get { return mine; } }

        public string Tag { get { return mine == null ? null : mine.Clan.Tag; } }

        public void Refresh()
        {
            // One list request at a time, so an older answer never overwrites a newer one.
            if (refreshing) return;
            refreshing = true;
            string asked = key;
            Run("list", new Dictionary<string, object>(), delegate(Dictionary<string, object> answer)
            {
                refreshing = false;
                List<ClanInfo> clans = new List<ClanInfo>();
                object[] items = Value(answer, "clans") as object[];
                if (items != null)
                {
                    foreach (object item in items)
                    {
                        ClanInfo clan = ReadClan(item);
                        if (clan != null) clans.Add(clan);
                    }
                }
                list = clans;
                Loaded = true;
                Error = null;
                // Only an answer for the key still held speaks for the standing; a clan joined or
                // left meanwhile stays as it is.
                if (asked != null && asked == key)
                {
                    MyClan standing = ReadMine(answer);
                    if (standing != null) Keep(standing, answer); else Drop();
                }
                Raise();
            }, delegate(ClanException error)
            {
                refreshing = false;
                Loaded = true;
                Error = error.Message;
                if (error.NotMember && asked != null && asked == key) Forget();
                else Raise();
            });
        }

        /// <summary>The clan's logo, made once for each picture; null without one.</summary>
        public Brush Logo(ClanInfo clan)
        {
            if (clan == null || string.IsNullOrEmpty(clan.Logo)) return null;
            Brush brush;
            if (logos.TryGetValue(clan.Logo, out brush)) return brush;
            BitmapSource picture = null;
            try { picture = Clans.Picture(Convert.FromBase64String(clan.Logo)); }
            catch (FormatException) { }
            if (picture != null)
            {
                brush = new ImageBrush(picture) { Stretch = Stretch.UniformToFill };
                brush.Freeze();
            }
            // A logo that cannot be read is remembered as none, so it is not decoded again.
            logos[clan.Logo] = brush;
            return brush;
        }

        /// <summary>The clan whose servers hold the server's address, null for none.</summary>
        public ClanInfo ClanOf(ServerInfo server)
        {
            if (server == null) return null;
            foreach (ClanInfo clan in list)
            {
                foreach (IPEndPoint address in new[] { server.ListedAddress, server.JoinAddress, server.QueryAddress })
                    if (address != null && clan.Servers.Contains(address.ToString())) return clan;
            }
            return null;
        }

        /// <summary>
        /// Sends the action with the member key on the pool; answer or failed is called once,
        /// on the UI thread.
        /// </summary>
        public void Run(string action, Dictionary<string, object> args, Action<Dictionary<string, object>> answer, Action<ClanException> failed)
        {
            Dictionary<string, object> body = new Dictionary<string, object>(args);
            if (key != null) body["key"] = key;
            string url = (launcher.Settings.ClanUrl.Length > 0 ? launcher.Settings.ClanUrl : DefaultUrl) + action;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Dictionary<string, object> reply = null;
                ClanException problem = null;
                try { reply = Post(url, body); }
                catch (ClanException error) { problem = error; }
                launcher.OnUi(delegate
                {
                    if (problem != null) failed(problem); else answer(reply);
                });
            });
        }

        /// <summary>
        /// Takes the clan and the standing from an answer, and the key when one is given; throws
        /// when the answer holds no clan.
        /// </summary>
        public void Use(Dictionary<string, object> answer, string key)
        {
            MyClan standing = ReadMine(answer);
            if (standing == null) throw new ClanException("The clan service answered without your clan.", false);
            if (key != null) this.key = key;
            Keep(standing, answer);
            Raise();
        }

        /// <summary>
        /// Out of the clan: the key and the standing are gone, here and on disk, and the list is
        /// asked for again, since the clan lost a member or was deleted.
        /// </summary>
        public void Forget()
        {
            Drop();
            Raise();
            Refresh();
        }

        /// <summary>
        /// The clan's file in the game folder: [Clan] with Tag, Name and Player (the name the game
        /// shows); removed outside a clan.
        /// </summary>
        public void WriteGameFile()
        {
            if (!launcher.HasGame) return;
            string path = Path.Combine(launcher.GameFolder, GameFile);
            try
            {
                if (mine == null)
                {
                    if (File.Exists(path)) File.Delete(path);
                    return;
                }
                string text = "[Clan]\r\nTag=" + mine.Clan.Tag + "\r\nName=" + mine.Clan.Name
                    + "\r\nPlayer=" + Clans.RegisteredGameName(mine.Clan.Tag, mine.Name) + "\r\n";
                // An unchanged file is not written again.
                if (!File.Exists(path) || File.ReadAllText(path, GameSpy.Text) != text) File.WriteAllText(path, text, GameSpy.Text);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>The standing is the user's now, and kept for the next start.</summary>
        private void Keep(MyClan standing, Dictionary<string, object> answer)
        {
            mine = standing;
            // The list shows the clan as it is now, before the next refresh.
            int i = list.FindIndex(c => c.Id == standing.Clan.Id);
            if (i >= 0) list[i] = standing.Clan; else list.Add(standing.Clan);
            try
            {
                Directory.CreateDirectory(Reports.DataFolder);
                File.WriteAllText(StandingFile, new JavaScriptSerializer { MaxJsonLength = MaxAnswer }.Serialize(
                    new Dictionary<string, object> { { "key", key }, { "clan", answer["clan"] }, { "member", answer["member"] } }), Encoding.UTF8);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private void Drop()
        {
            key = null;
            mine = null;
            try { File.Delete(StandingFile); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private void Raise()
        {
            if (Changed != null) Changed();
        }

        /// <summary>One call to the service: its answer, or a ClanException for anything else.</summary>
        private static Dictionary<string, object> Post(string url, Dictionary<string, object> body)
        {
            if (!Market.AllowedUrl(url)) throw new ClanException("Only https addresses are used: " + url, false);
            Dictionary<string, object> answer;
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                request.UserAgent = "JalsaNex";
                byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                answer = Read(request.GetResponse());
            }
            catch (WebException error)
            {
                // A refusal may come with an error status; its own words win over the transport's.
                answer = Read(error.Response);
                if (answer == null || !answer.ContainsKey("error")) throw new ClanException(error.Message, false);
            }
            catch (Exception error) when (error is IOException || error is InvalidOperationException || error is NotSupportedException)
            {
                throw new ClanException(error.Message, false);
            }
            if (answer == null) throw new ClanException("The clan service gave an answer that cannot be read.", false);
            if (answer.ContainsKey("error")) throw new ClanException(Text(answer, "error"), Flag(answer, "notMember"));
            return answer;
        }

        /// <summary>The JSON object in a response, null for none or anything else.</summary>
        private static Dictionary<string, object> Read(WebResponse response)
        {
            if (response == null) return null;
            try
            {
                using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return new JavaScriptSerializer { MaxJsonLength = MaxAnswer }.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
            }
            catch (Exception error) when (error is IOException || error is WebException || error is ArgumentException || error is InvalidOperationException)
            {
                return null;
            }
        }

        private static ClanInfo ReadClan(object value)
        {
            Dictionary<string, object> o = value as Dictionary<string, object>;
            if (o == null) return null;
            return new ClanInfo
            {
                Id = Text(o, "id"), Tag = Text(o, "tag"), Name = Text(o, "name"), Discord = Text(o, "discord"),
                Logo = Text(o, "logo"), Leader = Text(o, "leader"), Members = Texts(o, "members"),
                Moderators = Texts(o, "moderators"), Servers = Texts(o, "servers")
            };
        }

        /// <summary>The standing in an answer, null when it holds no clan or no member.</summary>
        private static MyClan ReadMine(Dictionary<string, object> answer)
        {
            ClanInfo clan = ReadClan(Value(answer, "clan"));
            Dictionary<string, object> o = Value(answer, "member") as Dictionary<string, object>;
            if (clan == null || o == null) return null;
            return new MyClan
            {
                Clan = clan, Name = Text(o, "name"), Invite = Text(o, "invite"),
                Leader = Flag(o, "leader"), Moderator = Flag(o, "moderator"), Verify = Text(o, "verify")
            };
        }

        private static object Value(Dictionary<string, object> o, string name)
        {
            object value;
            return o != null && o.TryGetValue(name, out value) ? value : null;
        }

        private static bool Flag(Dictionary<string, object> o, string name)
        {
            object value = Value(o, name);
            return value is bool && (bool)value;
        }

        /// <summary>The field as text, "" when it is missing or null.</summary>
        private static string Text(Dictionary<string, object> o, string name)
        {
            object value = Value(o, name);
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static List<string> Texts(Dictionary<string, object> o, string name)
        {
            List<string> texts = new List<string>();
            object[] items = Value(o, name) as object[];
            if (items != null)
            {
                foreach (object item in items)
                    if (item != null) texts.Add(Convert.ToString(item, CultureInfo.InvariantCulture));
            }
            return texts;
        }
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
