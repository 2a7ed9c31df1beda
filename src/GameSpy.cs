using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace JalsaNex
{
    /// <summary>
    /// The GameSpy query protocol the game speaks: the master server's list over TCP, and each server's status
    /// over UDP on its own port. Bytes on the wire, so sizes are plain numbers rather than something a library needs.
    /// </summary>
    public static class GameSpy
    {
        public const string GameName = "projectigi2r";
        public const string GameKey = "YOUR_GAME_KEY";

        /// <summary>
        /// Answers the master server's challenge, then reads the list of servers up to "\final\".
        /// </summary>
        public static List<IPEndPoint> RequestServerList(string host, int port, int timeoutMs)
        {
            // Only IPv4: the master list carries four byte addresses.
            using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
            {
                IAsyncResult connecting = client.BeginConnect(host, port, null, null);
                // Connect is waited on with the timeout, since a plain connect could block far
                // longer.
                if (!connecting.AsyncWaitHandle.WaitOne(timeoutMs)) throw new TimeoutException("no answer from " + host + ":" + port);
                client.EndConnect(connecting);
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = timeoutMs;
                stream.WriteTimeout = timeoutMs;

                string challenge = ReadChallenge(stream);
                string request = @"\gamename\" + GameName + @"\validate\" + Validate(challenge, GameKey) + @"\final\" +
                                 @"\list\cmp\gamename\" + GameName + @"\final\";
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);

                byte[] list = new byte[MaxListBytes];
                int length = 0;
                // Reading stops at the "\final\" marker, when the server closes, or once the
                // buffer is full.
                while (length < list.Length && !EndsWithFinal(list, length))
                {
                    int read = stream.Read(list, length, list.Length - length);
                    if (read <= 0) break;
                    length += read;
                }
                // An empty answer means the server took the request but sent no list.
                if (length == 0) throw new InvalidDataException(host + " refused the list request");
                return ParseServerList(list, length);
            }
        }

        static string ReadChallenge(NetworkStream stream)
        {
            byte[] buffer = new byte[512];
            int length = 0;
            while (length < buffer.Length)
            {
                int read = stream.Read(buffer, length, buffer.Length - length);
                if (read <= 0) break;
                length += read;
                string text = Encoding.ASCII.GetString(buffer, 0, length);
                int at = text.IndexOf(@"\secure\", StringComparison.Ordinal);
                // The challenge is the six characters after "\secure\"; reading continues until
                // all six have arrived.
                if (at >= 0 && text.Length >= at + 8 + 6) return text.Substring(at + 8, 6);
            }
            throw new InvalidDataException("the master server sent no challenge");
        }

        /// <summary>
        /// The validated answer the master server will take as an encrypted request.
        /// </summary>
        public static string Validate(string challenge, string key)
        {
            // The key schedules a 256 byte permutation, then each challenge byte is mixed with the
            // stream drawn from it.
            byte[] state = new byte[256];
            for (int i = 0; i < 256; i++) state[i] = (byte)i;
            int a = 0;
            for (int i = 0; i < 256; i++)
            {
                a = (a + state[i] + key[i % key.Length]) & 0xFF;
                byte t = state[a]; state[a] = state[i]; state[i] = t;
            }

            byte[] input = Encoding.ASCII.GetBytes(challenge);
            // The output is padded up to a multiple of three so that Base64 gives no '=' padding;
            // six challenge bytes give eight characters.
            byte[] output = new byte[(input.Length + 2) / 3 * 3];
            int b = 0;
            a = 0;
            for (int i = 0; i < input.Length; i++)
            {
                // Each step also adds the challenge byte itself, so the stream depends on the
                // input.
                a = (a + input[i] + 1) & 0xFF;
                byte s = state[a];
                b = (b + s) & 0xFF;
                byte t = state[b]; state[b] = s; state[a] = t;
                output[i] = (byte)(input[i] ^ state[(s + t) & 0xFF]);
            }
            return Convert.ToBase64String(output);
        }

        static bool IsFinal(byte[] data, int at, int length)
        {
            if (length - at < final.Length) return false;
            for (int i = 0; i < final.Length; i++)
                if (data[at + i] != final[i]) return false;
            return true;
        }

        static bool EndsWithFinal(byte[] data, int length)
        {
            // The list is whole six byte entries followed by "\final\", so the marker counts only
            // where it starts on an entry boundary.
            return length >= final.Length && (length - final.Length) % 6 == 0 && IsFinal(data, length - final.Length, length);
        }

        /// <summary>
        /// Six bytes per address, four of IP and two of port, cut off where the master list says so. A port of
        /// zero marks the padding at the end, not a server.
        /// </summary>
        public static List<IPEndPoint> ParseServerList(byte[] data, int length)
        {
            List<IPEndPoint> servers = new List<IPEndPoint>();
            HashSet<long> seen = new HashSet<long>();
            for (int at = 0; at + 6 <= length && servers.Count < MaxServers; at += 6)
            {
                if (IsFinal(data, at, length)) break;
                // The port is big-endian, high byte first.
                int port = (data[at + 4] << 8) | data[at + 5];
                if (port == 0 || !IsPublicAddress(data[at], data[at + 1])) continue;

                // IP and port in one number, so the same server listed twice is queried once.
                long key = ((long)BitConverter.ToUInt32(data, at) << 16) | (uint)port;
                if (!seen.Add(key)) continue;
                byte[] ip = { data[at], data[at + 1], data[at + 2], data[at + 3] };
                servers.Add(new IPEndPoint(new IPAddress(ip), port));
            }
            return servers;
        }

        /// <summary>
        /// Nothing a game server could sit behind, and nothing the list holds that a query from us should be made to
        /// reach.
        /// </summary>
        static bool IsPublicAddress(byte a, byte b)
        {
            // Only the first two bytes of the address are needed to tell these ranges apart.
            if (a == 0 || a >= 224) return false;           //  zero, multicast, reserved
            if (a == 10 || a == 127) return false;          //  private, loopback
            if (a == 169 && b == 254) return false;         //  link local
            if (a == 172 && b >= 16 && b <= 31) return false;
            if (a == 192 && b == 168) return false;
            if (a == 100 && b >= 64 && b <= 127) return false;  //  shared address space, carrier NAT
            return true;
        }

        /// <summary>
        /// Asks the server list first, and asks again whoever has not answered: a packet the server
        /// dropped is lost, and there is nothing to retransmit.
        /// </summary>
        public static void QueryServers(IList<IPEndPoint> servers, int timeoutMs, Action<ServerInfo> answered)
        {
            HashSet<IPEndPoint> missing = new HashSet<IPEndPoint>(servers);
            // Whoever answers in the first round is struck off, and only the rest get a second
            // round.
            QueryRound(servers, timeoutMs, delegate(ServerInfo info) { missing.Remove(info.QueryAddress); answered(info); });
            if (missing.Count > 0) QueryRound(new List<IPEndPoint>(missing), timeoutMs, answered);
        }

        static void QueryRound(IList<IPEndPoint> servers, int timeoutMs, Action<ServerInfo> answered)
        {
            byte[] status = Encoding.ASCII.GetBytes(@"\status\");
            // Big enough for a status datagram; larger datagrams are cut off and fail to parse.
            byte[] buffer = new byte[MaxServers];
            Dictionary<IPEndPoint, PendingReply> pending = new Dictionary<IPEndPoint, PendingReply>();
            Stopwatch clock = Stopwatch.StartNew();
            int next = 0;

            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                //  A port nobody listens on answers with Port unreachable, and that lands on this socket as a
                //  ConnectionReset in the middle of the next ReceiveFrom, losing a reply that was already here.
                socket.IOControl(SioUdpConnReset, new byte[4], null);

                while (next < servers.Count || pending.Count > 0)
                {
                    // At most 32 queries wait at once, so replies are not dropped by a flooded
                    // socket.
                    while (next < servers.Count && pending.Count < MaxInFlight)
                    {
                        IPEndPoint server = servers[next++];
                        // A server listed twice is asked once per round.
                        if (pending.ContainsKey(server)) continue;
                        try
                        {
                            socket.SendTo(status, server);
                            pending.Add(server, new PendingReply(clock.ElapsedMilliseconds));
                        }
                        catch (SocketException)
                        {
                            //  Not sent; the server is left out of this round.
                        }
                    }

                    // The poll times out at 20 ms so that new sends and timeouts are still handled
                    // when nothing arrives.
                    if (socket.Poll(PollMicroseconds, SelectMode.SelectRead))
                    {
                        IPEndPoint server;
                        int length;
                        try
                        {
                            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                            length = socket.ReceiveFrom(buffer, ref from);
                            server = (IPEndPoint)from;
                        }
                        catch (SocketException)
                        {
                            //  Left over from an earlier port.
                            continue;
                        }

                        PendingReply reply;
                        // Replies from anyone not asked are ignored.
                        if (pending.TryGetValue(server, out reply))
                        {
                            switch (reply.Add(Text.GetString(buffer, 0, length), clock.ElapsedMilliseconds))
                            {
                                case PendingReply.Result.Complete:
                                    pending.Remove(server);
                                    ServerInfo info = ServerInfo.FromStatus(server, reply.Pairs(), reply.Ping);
                                    if (info != null) answered(info);
                                    break;
                                case PendingReply.Result.Invalid:
                                    pending.Remove(server);     //  nothing usable is coming back
                                    break;
                            }
                        }
                    }

                    // A server silent longer than the timeout since its query is given up for this
                    // round.
                    long now = clock.ElapsedMilliseconds;
                    List<IPEndPoint> lost = new List<IPEndPoint>();
                    foreach (KeyValuePair<IPEndPoint, PendingReply> waiting in pending)
                        if (now - waiting.Value.Sent > timeoutMs) lost.Add(waiting.Key);
                    foreach (IPEndPoint s in lost) pending.Remove(s);
                }
            }
        }

        //////////////////////////////////////////////////////////////////////////////
        //  A status reply is "\key\value" pairs, up to "\final\".

        public static List<KeyValuePair<string, string>> ParsePairs(string packet)
        {
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
            // The text before the first backslash is empty and skipped; a key with no value at the
            // end is dropped.
            string[] fields = packet.TrimEnd('\0').Split('\\');
            for (int i = 1; i + 1 < fields.Length; i += 2)
                pairs.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            return pairs;
        }

        /// <summary>
        /// Status text is read as Windows-1252.
        /// </summary>
        public static readonly Encoding Text = Encoding.GetEncoding(1252);

        const string final = @"\final\";

        /// <summary>
        /// Stops the master list and the status queries growing without limit if a server goes on about it.
        /// </summary>
        public const int MaxServers = 2048;

        /// <summary>
        /// Turns off the Windows reporting of Port unreachable on a UDP socket.
        /// </summary>
        internal const int SioUdpConnReset = unchecked((int)0x9800000C);
        const int PollMicroseconds = 20000;         //  20 ms
        const int MaxInFlight = 32;
        const int MaxListBytes = 256 * 1024;        //  the most of the master list that is read
    }
}
