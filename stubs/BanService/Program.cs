using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace BanService
{
    // A stand-in for the global ban list service, for trying My server's "Ban everywhere"; it is
    // not the real service. It answers the two calls of src/SeltavoBans.cs on a loopback address,
    // for the owner's token only, and keeps the bans with their reasons in bans.json beside this
    // program.
    //
    // Build it with "dotnet build stubs/BanService" and start it with the address and the port to
    // listen on and the owner's token: "BanService.exe localhost 8791 <token>" on Windows,
    // "mono BanService.exe localhost 8791 <token>" under Mono (the program is in
    // stubs/BanService/bin/Debug/net48). Then point the launcher at it with
    // "BanUrl": "http://localhost:8791/" in settings.json, and type the token on My server.

    /// <summary>A refusal: the "error" text and its HTTP status.</summary>
    public sealed class Refusal : Exception
    {
        public Refusal(int status, string message) : base(message) { Status = status; }
        public int Status { get; private set; }
    }

    public static class Program
    {
        private static readonly string StoreFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bans.json");
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>Hardware hash to reason.</summary>
        private static Dictionary<string, string> bans;
        private static string owner;

        public static int Main(string[] args)
        {
            IPAddress ip;
            int port;
            if (args.Length != 3 || !(args[0] == "localhost" || IPAddress.TryParse(args[0], out ip) && IPAddress.IsLoopback(ip))
                || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port <= 0 || port > 65535
                || args[2].Length == 0)
            {
                Console.Error.WriteLine("Usage: BanService <loopback address: localhost, 127.0.0.1 or ::1> <port> <owner's token>");
                return 2;
            }
            owner = args[2];
            bans = File.Exists(StoreFile) ? Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(StoreFile, Encoding.UTF8)) : new Dictionary<string, string>();
            string prefix = "http://" + (args[0].Contains(":") ? "[" + args[0] + "]" : args[0]) + ":" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Ban list stand-in at " + prefix + ", bans kept in " + StoreFile);
            // One call at a time, so the bans need no lock.
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status = 200;
                Dictionary<string, object> answer;
                try
                {
                    Answer(context.Request.Url.AbsolutePath.Trim('/'), Body(context.Request));
                    answer = new Dictionary<string, object> { { "ok", true } };
                }
                catch (Refusal refusal)
                {
                    status = refusal.Status;
                    answer = new Dictionary<string, object> { { "error", refusal.Message } };
                }
                try
                {
                    byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(answer));
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
                catch (HttpListenerException) { }
                catch (IOException) { }
            }
        }

        private static Dictionary<string, object> Body(HttpListenerRequest request)
        {
            try
            {
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    Dictionary<string, object> body = Json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                    if (body != null) return body;
                }
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            throw new Refusal(400, "The call is not a JSON object.");
        }

        private static void Answer(string action, Dictionary<string, object> body)
        {
            if (action != "api/add" && action != "api/remove") throw new Refusal(404, "No such call: " + action);
            if (Text(body, "token") != owner) throw new Refusal(403, "Wrong token.");
            string hash = Text(body, "hash").Trim();
            if (hash.Length == 0) throw new Refusal(400, "No hardware id was given.");
            if (action == "api/add")
            {
                if (bans.ContainsKey(hash)) throw new Refusal(409, "That player is already banned.");
                bans[hash] = Text(body, "reason");
            }
            else if (!bans.Remove(hash)) throw new Refusal(404, "That player is not banned.");
            File.WriteAllText(StoreFile, Json.Serialize(bans), Encoding.UTF8);
        }

        /// <summary>The field as text, "" when it is missing or null.</summary>
        private static string Text(Dictionary<string, object> o, string name)
        {
            object value;
            return o.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }
    }
}
