using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace JalsaNex
{
    /// <summary>The ban list service and its JSON API.</summary>
    public static class SeltavoBans
    {
        public const string DefaultUrl = "https://bans.example/bans/";

        /// <summary>null when it worked, otherwise the error to show. url is Settings.BanUrl: empty means DefaultUrl.</summary>
        public static string Add(string url, string token, string hash, string reason)
        {
            return Post(url, "api/add", new Dictionary<string, object> { { "token", token }, { "hash", hash }, { "reason", reason } });
        }

        public static string Remove(string url, string token, string hash)
        {
            return Post(url, "api/remove", new Dictionary<string, object> { { "token", token }, { "hash", hash } });
        }

        /// <summary>
        /// Returns null on success, else text to show; it never throws. Error responses still have
        /// their JSON body read, so the service's own error text is preferred over the transport
        /// message.
        /// </summary>
        static string Post(string url, string path, Dictionary<string, object> body)
        {
            url = (url.Length > 0 ? url : DefaultUrl) + path;
            // The owner's token goes only to https, or http on this machine.
            if (!Market.AllowedUrl(url)) return "Only https addresses are used: " + url;
            try
            {
                // Adds TLS 1.2 to the enabled protocols without removing any, because the
                // framework may not offer it by default.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                // Timeout is in milliseconds: 12 seconds.
                request.Timeout = 12000;
                request.UserAgent = "JalsaNex";
                var data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                request.ContentLength = data.Length;
                using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                using (var response = (HttpWebResponse)request.GetResponse()) return Result(response.GetResponseStream(), "unexpected reply");
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    var answer = Result(response.GetResponseStream(), ex.Message);
                    if (answer != null) return answer;
                }
                return ex.Message;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Reads {"ok":true} as success, returns "error" when present, otherwise "refused". A body
        /// that will not parse gives unreadable: "unexpected reply" on success, the exception
        /// message on the error path.
        /// </summary>
        static string Result(Stream body, string unreadable)
        {
            try
            {
                using (var reader = new StreamReader(body))
                {
                    var json = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                    if (json == null) return "unexpected reply";
                    if (json.ContainsKey("ok") && Convert.ToBoolean(json["ok"])) return null;
                    return json.ContainsKey("error") ? Convert.ToString(json["error"]) : "refused";
                }
            }
            catch { return unreadable; }
        }
    }
}
