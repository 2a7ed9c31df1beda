/*
 * Talks to a game server's web panel over plain HTTP. Each call is a fresh request, and Json reads
 * its JSON answer into dictionaries that become typed objects such as PanelState and ConsoleLine.
 * Login has to succeed first: it stores the token from the session cookie, and Send adds that
 * token to every later request until Logout or a 401 answer clears it. HTTP errors, lost
 * connections and unreadable JSON all reach callers as a PanelException whose message can be shown
 * as is. Missing or mistyped JSON fields fall back to defaults instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace JalsaNex
{
    /// <summary>
    /// Carries a message ready to show; Send and Json turn transport and parsing failures into it.
    /// </summary>
    public sealed class PanelException : Exception
    {
        public PanelException(string message) : base(message) { }
    }

    /// <summary>
    /// The server's web panel: an HTTP request and a JSON answer.
    /// </summary>
    public sealed class PanelClient
    {
        public const int DefaultPort = 26180;

        public readonly string Host;
        public readonly int Port;

        /// <summary>
        /// Applied both to connecting and to each read or write, so a stalled answer fails after
        /// about this long instead of hanging.
        /// </summary>
        public int TimeoutMs = 4000;

        /// <summary>
        /// Token from the panel's cookie, or null when logged out; Login sets it, and Logout or a
        /// 401 answer clears it.
        /// </summary>
        private string session;

        public PanelClient(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public bool LoggedIn => session != null;

        /// <summary>
        /// Formatted invariantly so the URL is the same under any culture.
        /// </summary>
        public string Address => Host + ':' + Port.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Exchanges the password for a session.
        /// </summary>
        public void Login(string password)
        {
            string cookie;
            // A null password is sent as empty; escaping keeps characters such as & or = inside
            // the field.
            Dictionary<string, object> data = Json.Object(Send("POST", "/api/login", "password=" + Uri.EscapeDataString(password ?? ""), out cookie));
            // A missing ok field counts as a refusal.
            if (!Json.Bool(data, "ok"))
                throw new PanelException(Json.Text(data, "msg", "The panel refused the password."));
            // A session comes only from a well-formed cookie, so an ok answer with a malformed
            // cookie still fails here.
            if (cookie == null)
                throw new PanelException("The panel gave no session.");
            session = cookie;
        }

        public PanelState State()
        {
            // One GET of the state; an unreadable answer surfaces as PanelException from
            // Json.Object.
            return PanelState.Parse(Get("/api/state"));
        }

        /// <summary>GET that hands the page back unread.</summary>
        public string Get(string path)
        {
            string ignored;
            // Any cookie set by this answer is dropped; only Login keeps one.
            return Send("GET", path, null, out ignored);
        }

        public List<ConsoleLine> Console(int since, out int last)
        {
            string ignored;
            Dictionary<string, object> data = Json.Object(Send("GET", "/api/console?since=" + since.ToString(CultureInfo.InvariantCulture), null, out ignored));
            // Falls back to since when seq is absent, so passing last back on the next call never
            // moves backwards.
            last = Json.Int(data, "seq", since);
            List<ConsoleLine> lines = new List<ConsoleLine>();
            // Entries in l that are not objects are skipped by Json.Objects.
            foreach (Dictionary<string, object> row in Json.Objects(data, "l"))
                lines.Add(new ConsoleLine { Number = Json.Int(row, "n", 0), Kind = Json.Text(row, "k", ""), Text = Json.Text(row, "m", "") });
            return lines;
        }

        /// <summary>
        /// One command as form fields in name, value pairs, e.g. kick=1&amp;player=17.
        /// </summary>
        public void Command(params string[] fields)
        {
            // Checked before any request, so a half pair never reaches the panel.
            if (fields.Length % 2 != 0) throw new ArgumentException("fields come in name, value pairs");
            StringBuilder body = new StringBuilder();
            for (int i = 0; i + 1 < fields.Length; i += 2)
            {
                if (body.Length > 0) body.Append('&');
                // Names go in as given and only values are escaped, e.g. a value of a b becomes
                // a%20b.
                body.Append(fields[i]).Append('=').Append(Uri.EscapeDataString(fields[i + 1] ?? ""));
            }
            string ignored;
            Dictionary<string, object> data = Json.Object(Send("POST", "/api/cmd", body.ToString(), out ignored));
            if (!Json.Bool(data, "ok"))
                throw new PanelException(Json.Text(data, "msg", "The panel did not take the command."));
        }

        public void Logout()
        {
            if (session == null) return;
            // A failed logout is ignored; the local session is dropped either way.
            try { string ignored; Send("POST", "/api/logout", "", out ignored); }
            catch (PanelException) { }
            session = null;
        }

        /// <summary>
        /// One question and its answer, without keep-alive; the answer is read to the
        /// end of the stream.
        /// </summary>
        private string Send(string method, string path, string body, out string cookie)
        {
            cookie = null;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + Address + path);
            request.Method = method;
            // No proxy means a direct connection and no time spent on proxy detection.
            request.Proxy = null;
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = TimeoutMs;
            // Each call opens and closes its own connection.
            request.KeepAlive = false;
            // Sends a POST body at once instead of first waiting for a 100 Continue reply.
            request.ServicePoint.Expect100Continue = false;
            request.UserAgent = "JalsaNex";
            if (session != null)
                request.Headers[HttpRequestHeader.Cookie] = "nxs=" + session;
            try
            {
                // GET passes null and sends no body; Logout passes an empty string, which still
                // posts with length 0.
                if (body != null)
                {
                    byte[] writing = Encoding.UTF8.GetBytes(body);
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = writing.Length;
                    using (Stream stream = request.GetRequestStream()) stream.Write(writing, 0, writing.Length);
                }
                using (HttpWebResponse reply = (HttpWebResponse)request.GetResponse())
                {
                    // Read from every successful answer, but only Login keeps it.
                    cookie = SessionCookie(reply.Headers["Set-Cookie"]);
                    using (StreamReader reader = new StreamReader(reply.GetResponseStream(), Encoding.UTF8))
                        return reader.ReadToEnd();
                }
            }
            catch (WebException failure)
            {
                // A response here means the panel answered with an error status; without one,
                // nothing answered.
                HttpWebResponse answer = failure.Response as HttpWebResponse;
                if (answer != null)
                {
                    int code = (int)answer.StatusCode;
                    // Closed before throwing so the connection is released.
                    answer.Close();
                    // A 401 also clears the session, so LoggedIn turns false and the caller can
                    // ask for the password again.
                    if (code == 401) { session = null; throw new PanelException("The panel asks to log in again."); }
                    if (code == 429) throw new PanelException("Too many wrong passwords. Wait a minute.");
                    if (code == 503) throw new PanelException("The server is still starting.");
                    throw new PanelException("The panel answered " + code + ".");
                }
                throw new PanelException("No answer from the panel at " + Address + ".");
            }
            catch (IOException)
            {
                // A connection that drops while reading or writing the body also counts as no
                // answer.
                throw new PanelException("No answer from the panel at " + Address + ".");
            }
        }

        /// <summary>"nxs=&lt;token&gt;; Path=/" becomes the session to send back.</summary>
        private static string SessionCookie(string header)
        {
            if (string.IsNullOrEmpty(header)) return null;
            // Finds the first nxs= anywhere in the header, which may carry several cookies.
            int at = header.IndexOf("nxs=", StringComparison.Ordinal);
            if (at < 0) return null;
            at += 4;
            // Counts the hex digits after the name, and the token must be exactly 32 of them: 32
            // digits followed by ; Path=/ give the token, while 31 or 33 give null.
            int end = at;
            while (end < header.Length && Uri.IsHexDigit(header[end])) end++;
            return end - at == 32 ? header.Substring(at, 32) : null;
        }
    }

    public sealed class ConsoleLine
    {
        public int Number;
        public string Kind;
        public string Text;
    }

    /// <summary>
    /// One entry of the players array; Team is -1 when the panel sends none.
    /// </summary>
    public sealed class PanelPlayer
    {
        public int Id;
        public string Name;
        public int Team;
        public int Ping;
        public int Kills;
        public int Deaths;
        public int Money;
        public bool Alive;
        public bool Muted;
        public string Address;
        public int Strikes;
        public string Hwid = "";
        public string HwFull = "";
        public bool HwBanned;
        public bool Vpn;
    }

    public sealed class PanelMap
    {
        public int Id;
        public string Name;
        public string Folder;
        public bool Active;
    }

    public sealed class PanelChat
    {
        public int Team;
        public string Name;
        public string Text;
    }

    public sealed class PanelBan
    {
        public string Address;
        public string Name;
        public string Reason;
        /// <summary>
        /// Raw number from the panel, clamped to the int range by Json.Int.
        /// </summary>
        public long Until;
    }

    /// <summary>
    /// The server's state, read in one request.
    /// </summary>
    public sealed class PanelState
    {
        public readonly List<PanelPlayer> Players = new List<PanelPlayer>();
        public readonly List<PanelMap> Rotation = new List<PanelMap>();
        public readonly List<PanelChat> Chat = new List<PanelChat>();
        public readonly List<string> Events = new List<string>();
        public readonly List<PanelBan> Bans = new List<PanelBan>();
        /// <summary>The server's settings, ints only.</summary>
        public readonly Dictionary<string, int> Settings = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Map and uptime are read from the server object and the rest from the root; any missing
        /// field stays 0 or false.
        /// </summary>
        public int Map;
        /// <summary>
        /// Read through Json.Int, so it never exceeds int.MaxValue even though the field is a long.
        /// </summary>
        public long Uptime;
        public int NextMap;
        public int MaxPlayers;
        public bool FreeSpawns;
        public bool UnlimitedMoney;
        public bool AllGuns;
        public bool PersistentAccessories;
        public bool BlockVpn;
        public bool ReqSeltavo;
        public bool VpnReady;
        public int VpnRanges;
        public int HwGlobal;

        public static PanelState Parse(string json)
        {
            // Throws PanelException unless the text is a JSON object; every section after that is
            // optional.
            Dictionary<string, object> root = Json.Object(json);
            PanelState state = new PanelState();
            // Child returns an empty dictionary when server is missing or not an object, so the
            // reads below take their fallbacks.
            Dictionary<string, object> server = Json.Child(root, "server");
            state.Map = Json.Int(server, "map", 0);
            state.Uptime = Json.Int(server, "uptime", 0);
            state.NextMap = Json.Int(root, "next", 0);
            state.FreeSpawns = Json.Bool(root, "free");
            state.UnlimitedMoney = Json.Bool(root, "unlimited");
            state.AllGuns = Json.Bool(root, "allguns");
            state.PersistentAccessories = Json.Bool(root, "persist");
            state.BlockVpn = Json.Bool(root, "blockvpn");
            state.ReqSeltavo = Json.Bool(root, "reqneonix");
            state.VpnReady = Json.Bool(root, "vpnready");
            state.VpnRanges = Json.Int(root, "vpnranges", 0);
            state.HwGlobal = Json.Int(root, "hwglobal", 0);

            // Each array is read in the panel's order, and entries that are not objects are
            // skipped.
            foreach (Dictionary<string, object> row in Json.Objects(root, "players"))
                state.Players.Add(new PanelPlayer
                {
                    Id = Json.Int(row, "id", 0),
                    Name = Json.Text(row, "name", ""),
                    Team = Json.Int(row, "team", -1),
                    Ping = Json.Int(row, "ping", 0),
                    Kills = Json.Int(row, "kills", 0),
                    Deaths = Json.Int(row, "deaths", 0),
                    Money = Json.Int(row, "money", 0),
                    Alive = Json.Bool(row, "alive"),
                    Muted = Json.Bool(row, "muted"),
                    Address = Json.Text(row, "ip", ""),
                    Strikes = Json.Int(row, "strikes", 0),
                    Hwid = Json.Text(row, "hwid", ""),
                    HwFull = Json.Text(row, "hwfull", ""),
                    HwBanned = Json.Bool(row, "hwbanned"),
                    Vpn = Json.Bool(row, "vpn")
                });
            foreach (Dictionary<string, object> row in Json.Objects(root, "rotation"))
                state.Rotation.Add(new PanelMap
                {
                    Id = Json.Int(row, "id", 0),
                    Name = Json.Text(row, "name", ""),
                    Folder = Json.Text(row, "folder", ""),
                    Active = Json.Bool(row, "active")
                });
            foreach (Dictionary<string, object> row in Json.Objects(root, "chat"))
                state.Chat.Add(new PanelChat { Team = Json.Int(row, "team", -1), Name = Json.Text(row, "name", ""), Text = Json.Text(row, "text", "") });
            foreach (Dictionary<string, object> row in Json.Objects(root, "log"))
                state.Events.Add(Json.Text(row, "m", ""));
            foreach (Dictionary<string, object> row in Json.Objects(root, "bans"))
                state.Bans.Add(new PanelBan { Address = Json.Text(row, "ip", ""), Name = Json.Text(row, "name", ""), Reason = Json.Text(row, "reason", ""), Until = Json.Int(row, "until", 0) });
            Dictionary<string, object> settings = Json.Child(root, "settings");
            foreach (KeyValuePair<string, object> pair in settings)
                if (pair.Value is int) state.Settings[pair.Key] = (int)pair.Value;
            int configured;
            // Matched case-insensitively through the dictionary's comparer; 0 when the setting is
            // absent.
            state.MaxPlayers = state.Settings.TryGetValue("maxplayers", out configured) ? configured : 0;
            return state;
        }
    }

    /// <summary>
    /// Just enough JSON, read with .NET's own serializer over a generic view: objects as
    /// string dictionaries, arrays as enumerables, numbers as int/long/decimal, strings,
    /// bool and null.
    /// </summary>
    internal static class Json
    {
        public static Dictionary<string, object> Object(string text)
        {
            try
            {
                // Allows answers up to 8 MiB; a longer one fails and is reported the same way as
                // bad JSON.
                JavaScriptSerializer reader = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
                // An answer whose top level is an array or a plain value is not a dictionary, so
                // it is rejected too.
                Dictionary<string, object> root = reader.DeserializeObject(text) as Dictionary<string, object>;
                if (root != null) return root;
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            throw new PanelException("The panel's answer could not be read.");
        }

        public static Dictionary<string, object> Child(Dictionary<string, object> parent, string key)
        {
            object value;
            // A missing, null or non-object value yields a fresh empty dictionary, never null.
            Dictionary<string, object> child = parent.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
            return child ?? new Dictionary<string, object>();
        }

        public static IEnumerable<Dictionary<string, object>> Objects(Dictionary<string, object> parent, string key)
        {
            object value;
            // Strings are enumerable too, so they are excluded explicitly; a missing key yields
            // nothing.
            if (!parent.TryGetValue(key, out value) || !(value is System.Collections.IEnumerable) || value is string)
                yield break;
            foreach (object item in (System.Collections.IEnumerable)value)
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                if (row != null) yield return row;
            }
        }

        public static int Int(Dictionary<string, object> parent, string key, int fallback)
        {
            object value;
            if (!parent.TryGetValue(key, out value) || value == null) return fallback;
            if (value is int) return (int)value;
            // Out-of-range numbers clamp instead of overflowing, e.g. 3000000000 gives 2147483647.
            if (value is long) return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, (long)value));
            // Decimals are clamped, then truncated toward zero, e.g. 2.9 gives 2 and -2.9 gives
            // -2.
            if (value is decimal) return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, (decimal)value));
            // Strings, bools, objects and arrays give the fallback.
            return fallback;
        }

        public static bool Bool(Dictionary<string, object> parent, string key)
        {
            object value;
            if (!parent.TryGetValue(key, out value) || value == null) return false;
            if (value is bool) return (bool)value;
            // A non-bool value counts as true when it is numeric and non-zero; a string such as
            // "true" reads as false.
            return Int(parent, key, 0) != 0;
        }

        public static string Text(Dictionary<string, object> parent, string key, string fallback)
        {
            object value;
            // Only a real string counts; a number or null gives the fallback.
            return parent.TryGetValue(key, out value) && value is string ? (string)value : fallback;
        }
    }
}
