/*
 * Drives PanelClient against a Loopback server that plays the server's web panel. Login posts the
 * form-encoded password and keeps the nxs cookie from Set-Cookie, which later requests must send;
 * State, Console, Command and Logout then turn the panel's JSON and status codes into objects or
 * PanelException messages.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Xunit;

namespace JalsaNex.Tests
{
    public class PanelTests
    {
        const string Token = "0123456789abcdef0123456789abcdef";

        /// <summary>
        /// One entry in every list, so each field mapping can be checked in a single line.
        /// </summary>
        const string State = "{\"server\":{\"map\":3},\"next\":4,\"settings\":{\"maxplayers\":16}," +
            "\"players\":[{\"id\":17,\"name\":\"[NX] Neo\",\"team\":1,\"ping\":45,\"kills\":7,\"deaths\":2,\"ip\":\"127.0.0.2:5000\",\"hwid\":\"ab12\",\"hwbanned\":1}]," +
            "\"rotation\":[{\"id\":3,\"name\":\"Timberland\"}],\"chat\":[{\"team\":0,\"name\":\"Neo\",\"text\":\"gg\"}]," +
            "\"log\":[{\"m\":\"Neo joined\"}],\"bans\":[{\"ip\":\"127.0.0.9\",\"name\":\"Smith\",\"reason\":\"cheat\",\"until\":1900000000}]}";

        [Fact]
        public void PanelGivesStateAndConsoleAndTakesAKick()
        {
            List<string> asked = new List<string>();
            using (Loopback panel = new Loopback(context =>
            {
                string path = context.Request.Url.PathAndQuery, body = Loopback.Body(context.Request);
                // Each request is logged as its path and query, a space and its body, for the
                // check at the end.
                asked.Add(path + " " + body);
                if (path == "/api/login")
                {
                    context.Response.AppendHeader("Set-Cookie", "nxs=" + Token + "; Path=/");
                    // "a&b" must arrive form-encoded as a%26b, or the panel says ok false.
                    Loopback.Send(context, 200, body == "password=a%26b" ? "{\"ok\":true}" : "{\"ok\":false}");
                }
                else if (context.Request.Headers["Cookie"] != "nxs=" + Token) Loopback.Send(context, 401, "");
                else if (path == "/api/state") Loopback.Send(context, 200, State);
                else if (path == "/api/console?since=4") Loopback.Send(context, 200, "{\"seq\":6,\"l\":[{\"n\":5,\"k\":\"chat\",\"m\":\"hi\"},{\"n\":6,\"k\":\"sys\",\"m\":\"map\"}]}");
                else Loopback.Send(context, 200, "{\"ok\":true}");
            }))
            {
                PanelClient client = new PanelClient("127.0.0.1", new Uri(panel.Address).Port);
                client.Login("a&b");
                PanelState state = client.State();
                PanelPlayer p = state.Players[0];
                // hwbanned 1 becomes True.
                Assert.Equal("17 [NX] Neo 1 45 7 2 127.0.0.2:5000 ab12 True", string.Join(" ", p.Id, p.Name, p.Team, p.Ping, p.Kills, p.Deaths, p.Address, p.Hwid, p.HwBanned));
                // Events come from the "m" field of each log entry.
                Assert.Equal("3 4 16 Timberland gg Neo joined", string.Join(" ", state.Map, state.NextMap, state.MaxPlayers, state.Rotation[0].Name, state.Chat[0].Text, state.Events[0]));
                PanelBan ban = state.Bans[0];
                Assert.Equal("127.0.0.9 Smith cheat 1900000000", string.Join(" ", ban.Address, ban.Name, ban.Reason, ban.Until));

                int last;
                // The number passed is the last line seen; the panel's seq comes back through
                // last.
                List<ConsoleLine> lines = client.Console(4, out last);
                Assert.Equal(6, last);
                Assert.Equal("5 chat hi, 6 sys map", string.Join(", ", lines.ConvertAll(l => l.Number + " " + l.Kind + " " + l.Text)));

                // Arguments are taken in name and value pairs and posted to /api/cmd as a form
                // body.
                client.Command("kick", "1", "player", "17");
                client.Logout();
                Assert.False(client.LoggedIn);
                // Entries 3 and 4 follow login, state and console in the log.
                Assert.Equal(new[] { "/api/cmd kick=1&player=17", "/api/logout " }, asked.GetRange(3, 2));
            }
        }

        [Fact]
        public void A401ClearsTheSessionAndOtherRefusalsComeBackAsText()
        {
            int status = 200;
            string cookie = null;
            using (Loopback panel = new Loopback(context =>
            {
                // Keeps the cookie of the latest request only.
                cookie = context.Request.Headers["Cookie"];
                context.Response.AppendHeader("Set-Cookie", "nxs=" + Token);
                Loopback.Send(context, status, "{\"ok\":true}");
            }))
            {
                PanelClient client = new PanelClient("127.0.0.1", new Uri(panel.Address).Port);
                client.Login("pw");
                status = 401;
                // A 401 gives this message and forgets the session.
                Assert.Equal("The panel asks to log in again.", Assert.Throws<PanelException>(() => client.State()).Message);
                Assert.False(client.LoggedIn);

                status = 503;
                int last;
                // A 503 has its own message, and this request, the first after the 401, carries no
                // cookie.
                Assert.Equal("The server is still starting.", Assert.Throws<PanelException>(() => client.Console(0, out last)).Message);
                Assert.Null(cookie);

                status = 429;
                // A 429 at login has its own message, and the client stays logged out.
                Assert.Equal("Too many wrong passwords. Wait a minute.", Assert.Throws<PanelException>(() => client.Login("pw")).Message);
                Assert.False(client.LoggedIn);
            }
        }
    }
}
