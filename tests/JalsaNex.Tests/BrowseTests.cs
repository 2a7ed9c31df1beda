/*
 * Tests the server-browser path from end to end. The list request goes to a master run in-process
 * on a loopback TCP port, the binary list it returns is parsed, split status replies are rebuilt
 * with PendingReply, ServerInfo.FromStatus applies its rules, and the master address is read from
 * IGI2Patch.ini. Master serves exactly one client on a background thread and returns its port
 * before that client connects. Entries builds the list records from address strings, so the list
 * tests can state their input as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace JalsaNex.Tests
{
    public class BrowseTests
    {
        // A master on loopback: sends the challenge, reads the request and hands it to serve.
        static int Master(Action<NetworkStream, string> serve)
        {
            // Port 0 lets the system choose a free port, which is read back and returned once the
            // thread has started.
            TcpListener master = new TcpListener(IPAddress.Loopback, 0);
            master.Start();
            new Thread(delegate ()
            {
                using (TcpClient client = master.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    // The challenge goes out in two writes, AB and then CDEF. The expected request
                    // validates ABCDEF, so the client has to join both pieces and not stop at the
                    // first read.
                    Send(stream, @"\basic\\secure\AB");
                    Send(stream, "CDEF");
                    string request = "";
                    byte[] buffer = new byte[512];
                    // The validate block already ends in \final\, so the loop also waits for
                    // \list\ to know that both blocks have arrived.
                    while (request.IndexOf(@"\list\", StringComparison.Ordinal) < 0 || !request.EndsWith(@"\final\"))
                    {
                        int read = stream.Read(buffer, 0, buffer.Length);
                        // If the client closes, reading stops and serve gets whatever part of the
                        // request was read.
                        if (read <= 0) break;
                        request += Encoding.ASCII.GetString(buffer, 0, read);
                    }
                    serve(stream, request);
                }
                // Only one client is ever accepted, then the listener closes.
                master.Stop();
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)master.LocalEndpoint).Port;
        }

        static void Send(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        // Six bytes an entry: the address, then the port high byte first.
        static byte[] Entries(params string[] servers)
        {
            List<byte> bytes = new List<byte>();
            foreach (string server in servers)
            {
                IPEndPoint end = Game.ParseAddress(server);
                bytes.AddRange(end.Address.GetAddressBytes());
                // Example: port 26001 is 0x6591, so it is written as the bytes 101 and 145.
                bytes.Add((byte)(end.Port >> 8));
                bytes.Add((byte)end.Port);
            }
            return bytes.ToArray();
        }

        [Fact]
        public void MasterListAnswersTheChallengeAndKeepsPublicServers()
        {
            string request = null;
            int port = Master(delegate (NetworkStream stream, string asked)
            {
                request = asked;
                byte[] list = Entries("203.0.113.5:26001", "192.168.1.2:26001", "203.0.113.5:26001", "198.51.100.7:26005");
                stream.Write(list, 0, list.Length);
                Send(stream, @"\final\");
                // Held open: the list has to end at its marker, not when the master closes.
                stream.Read(new byte[1], 0, 1);
            });
            List<IPEndPoint> servers = GameSpy.RequestServerList("127.0.0.1", port, 5000);
            Assert.Equal(new[] { "203.0.113.5:26001", "198.51.100.7:26005" }, servers.ConvertAll(s => s.ToString()));
            // The request is two \final\-terminated blocks: the validate answer first, then the
            // list request.
            Assert.Equal(@"\gamename\projectigi2r\validate\" + GameSpy.Validate("ABCDEF", GameSpy.GameKey) + @"\final\\list\cmp\gamename\projectigi2r\final\", request);
            Assert.Matches("^[A-Za-z0-9+/]{8}$", GameSpy.Validate("ABCDEF", GameSpy.GameKey));
        }

        [Fact]
        public void MasterThatSendsNoListIsAnError()
        {
            // The master reads the request and sends nothing, so the client has to report a
            // refusal and not return an empty list.
            int port = Master(delegate (NetworkStream stream, string asked) { });
            Exception error = Assert.Throws<InvalidDataException>(() => GameSpy.RequestServerList("127.0.0.1", port, 5000));
            Assert.Contains("refused the list request", error.Message);
        }

        [Fact]
        public void ListDropsPrivateAndEmptyEntriesAndEndsAtTheMarker()
        {
            // The first eleven entries sit inside ranges the list must drop: 0/8, multicast, 255,
            // 10/8, loopback, link-local, both ends of 172.16-31, 192.168 and both ends of
            // 100.64-127. The last six sit just outside those ranges and must survive.
            List<byte> data = new List<byte>(Entries("0.1.2.3:1", "224.0.0.1:1", "255.1.1.1:1", "10.1.1.1:1", "127.0.0.1:1",
                "169.254.1.1:1", "172.16.0.1:1", "172.31.0.1:1", "192.168.0.1:1", "100.64.0.1:1", "100.127.0.1:1",
                "169.253.1.1:1", "172.15.0.1:1", "172.32.0.1:1", "100.63.0.1:1", "100.128.0.1:1", "223.1.1.1:1"));
            // An entry with port 0 counts as empty and is dropped.
            data.AddRange(new byte[] { 192, 0, 2, 1, 0, 0 });
            data.AddRange(Encoding.ASCII.GetBytes(@"\final\"));
            // Neither this entry after the marker nor the five-byte tail may appear in the result.
            data.AddRange(Entries("192.0.2.9:1"));
            data.AddRange(new byte[] { 192, 0, 2, 4, 0 });
            List<IPEndPoint> servers = GameSpy.ParseServerList(data.ToArray(), data.Count);
            Assert.Equal(new[] { "169.253.1.1:1", "172.15.0.1:1", "172.32.0.1:1", "100.63.0.1:1", "100.128.0.1:1", "223.1.1.1:1" },
                servers.ConvertAll(s => s.ToString()));
        }

        [Fact]
        public void StatusSplitInTwoGivesTheServer()
        {
            PendingReply reply = new PendingReply(100);
            // Part 2 carries \final\ and arrives first, so the reply keeps waiting until part 1
            // arrives.
            Assert.Equal(PendingReply.Result.Waiting, reply.Add(
                @"\mapname\Timber\player_1\Kim\frags_1\3\player_0\Neo\frags_0\7\queryid\5.2\final\", 130));
            Assert.Equal(PendingReply.Result.Complete, reply.Add(
                @"\gamename\projectigi2r\hostname\ Nex \hostport\26005\gamever\1.3\numplayers\2\maxplayers\16\password\1\queryid\5.1", 160));
            ServerInfo info = ServerInfo.FromStatus(new IPEndPoint(IPAddress.Loopback, 26006), reply.Pairs(), reply.Ping);
            Assert.Equal("Nex", info.Name);
            Assert.Equal("Timber", info.Map);
            // The join address takes the sender's IP with hostport 26005, while the query address
            // keeps the port the reply came from.
            Assert.Equal("127.0.0.1:26005", info.JoinAddress.ToString());
            Assert.Equal(26006, info.QueryAddress.Port);
            Assert.Equal(30, info.Ping);
            Assert.True(info.Password && Game.IsVersion13(info.Version) && info.NumPlayers == 2 && info.MaxPlayers == 16);
            // Neo comes before Kim, although Kim came first in the packet.
            Assert.Equal("Neo, Kim", info.PlayerNames(5));
        }

        [Fact]
        public void ContradictoryPartsSpoilTheReply()
        {
            // A query id with no part number, part 0, or 33 is each refused outright, while a
            // reply with no queryid that ends in \final\ is complete on its own.
            Assert.Equal(PendingReply.Result.Invalid, new PendingReply(0).Add(@"\queryid\5", 0));
            Assert.Equal(PendingReply.Result.Invalid, new PendingReply(0).Add(@"\queryid\5.0", 0));
            Assert.Equal(PendingReply.Result.Invalid, new PendingReply(0).Add(@"\queryid\5.33", 0));
            Assert.Equal(PendingReply.Result.Complete, new PendingReply(0).Add(@"\hostname\a\final\", 0));

            PendingReply other = new PendingReply(0);
            other.Add(@"\queryid\5.1", 0);
            // A second part with another query id, 6 instead of 5, spoils the reply.
            Assert.Equal(PendingReply.Result.Invalid, other.Add(@"\queryid\6.2\final\", 0));

            PendingReply twice = new PendingReply(0);
            twice.Add(@"\queryid\5.2\final\", 0);
            // Once part 2 is marked final, any part 3 contradicts it, with or without its own
            // \final\.
            Assert.Equal(PendingReply.Result.Invalid, twice.Add(@"\queryid\5.3\final\", 0));
            Assert.Equal(PendingReply.Result.Invalid, twice.Add(@"\queryid\5.3", 0));

            PendingReply early = new PendingReply(0);
            early.Add(@"\queryid\5.3", 0);
            // Part 3 was already seen, so a final part 2 is a contradiction.
            Assert.Equal(PendingReply.Result.Invalid, early.Add(@"\queryid\5.2\final\", 0));

            PendingReply repeated = new PendingReply(0);
            repeated.Add(@"\a\1\queryid\5.2\final\", 0);
            // The same part sent again leaves the reply waiting instead of spoiling it.
            Assert.Equal(PendingReply.Result.Waiting, repeated.Add(@"\a\2\queryid\5.2\final\", 0));
            Assert.Equal(PendingReply.Result.Complete, repeated.Add(@"\queryid\5.1", 0));
            Assert.Equal(4, repeated.Pairs().Count);
        }

        [Fact]
        public void StatusRulesDecideWhatCounts()
        {
            IPEndPoint from = new IPEndPoint(IPAddress.Loopback, 26006);
            Assert.Null(ServerInfo.FromStatus(from, GameSpy.ParsePairs(@"\gamename\other\hostname\a"), 0));
            Assert.Null(ServerInfo.FromStatus(from, GameSpy.ParsePairs(@"\gamename\projectigi2r\hostname\"), 0));
            // Names match case-insensitively and the first value wins, so hostname gives "a", not
            // "b". Port 70000 falls back to the query port, and numplayers "x" gives 0. player_-1
            // stays a rule, not a player. frags_0 has no player_0, so it adds no player. Bob has
            // team_1 and gets team 2, while Ann has no team and gets -1. The trailing NULs are
            // ignored.
            ServerInfo info = ServerInfo.FromStatus(from, GameSpy.ParsePairs(@"\GameName\projectigi2r\hostname\a\HOSTNAME\b\hostport\70000" +
                @"\numplayers\x\player_-1\rule\player_2\Ann\frags_2\4\deaths_2\1\frags_0\9\player_1\Bob\frags_1\4\deaths_1\0\team_1\2" + "\0\0"), 0);
            Assert.Equal("a", info.Name);
            Assert.Equal(26006, info.JoinAddress.Port);
            Assert.Equal(0, info.NumPlayers);
            Assert.Equal("rule", info.Rule("player_-1"));
            Assert.Equal(new[] { "Bob", "Ann" }, info.Players.ConvertAll(p => p.Name));
            Assert.Equal(new[] { 2, -1 }, info.Players.ConvertAll(p => p.Team));
        }

        [Fact]
        public void MasterComesFromTheMultiplayerPatchSection()
        {
            string host;
            int port;
            // With no game folder, the default master host and port are used.
            Game.MasterServer(null, out host, out port);
            Assert.Equal(Game.DefaultMaster + ":" + Game.DefaultMasterPort, host + ":" + port);
            // Only the multiplayerpatch section counts: its header matches despite case and
            // spaces, keys match in any case, and "; ours" is stripped. The later 70000, +5 and
            // empty name do not replace master.test:28910, and the port in [Next] is ignored.
            string game = Temp.Game("IGI2Patch.ini", "[Other]\r\nGSMSListRequestHostName=wrong\r\n[ multiplayerpatch ]\r\n" +
                "gsmslistrequesthostname = master.test ; ours\r\nGSMSListRequestHostPort=28910\r\nGSMSListRequestHostPort=70000\r\n" +
                "GSMSListRequestHostPort=+5\r\nGSMSListRequestHostName=\r\n=x\r\n[Next]\r\nGSMSListRequestHostPort=1\r\n");
            Game.MasterServer(game, out host, out port);
            Assert.Equal("master.test:28910", host + ":" + port);
        }
    }
}
