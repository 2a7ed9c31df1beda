using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace JalsaNex {
    public sealed class RelayException : Exception {
        public RelayException(string message) : base(message) { }
    }

    // Connecting to a game through a relay (HOST.md "Join a game through a relay", HOWTO.md "Play
    // through a relay"). We register with the relay under a token of our own and are given a
    // public port; the relay forwards everything that comes to that port to us, and each player
    // gets a local socket of its own that talks to the game server.
    public sealed class RelayTunnel : IDisposable {
        public readonly IPEndPoint Relay;
        public uint Session { get; private set; }
        public int PublicPort { get; private set; }
        /// <summary>What the relay saw us as.</summary>
        public IPEndPoint SeenAs { get; private set; }
        public string Refused { get; private set; }

        // A token rather than our address, so that NAT rebinding - the VPN that reconnects, the
        // router that reboots - simply carries on instead of leaving the game connecting to a
        // port nobody holds any more.
        private readonly byte[] token = new byte[16];
        private const int Version = 1;
        private const int HelloMs = 5000;
        private const int PeerIdleMs = 120000;
        public const int DefaultControlPort = 26990;

        private readonly object gate = new object();
        private readonly Dictionary<long, Peer> peers = new Dictionary<long, Peer>();
        private readonly Dictionary<int, Peer> byLocalPort = new Dictionary<int, Peer>();
        private readonly HashSet<string> banned = new HashSet<string>();
        private readonly ManualResetEvent opened = new ManualResetEvent(false);
        private readonly Dictionary<uint, ManualResetEvent> probes =
            new Dictionary<uint, ManualResetEvent>();
        private readonly Dictionary<uint, bool> probeResults = new Dictionary<uint, bool>();
        private readonly IPEndPoint server;
        private readonly int gamePort;
        private readonly bool listed;
        private readonly string master;
        private readonly Socket tunnel;
        private volatile bool stopping;
        // how many packets went each way
        public long PacketsIn, PacketsOut;

        private RelayTunnel(IPEndPoint relay, IPEndPoint server, int gamePort,
                            bool listed, string master) {
            Relay = relay; this.server = server; this.gamePort = gamePort;
            this.listed = listed; this.master = master ?? "";
            // A fresh random token per tunnel identifies us to the relay across address changes.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(token);

            tunnel = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            tunnel.Bind(new IPEndPoint(IPAddress.Any, 0));
            IgnoreConnectionResets(tunnel);
        }

        /// <summary>Opens the tunnel and waits for the relay to answer. Throws RelayException on
        /// no answer inside the time limit, or on an explicit refusal.</summary>
        public static RelayTunnel Open(IPEndPoint relay, IPEndPoint server, int gamePort,
                                       bool listed, string master, int timeoutMs) {
            RelayTunnel t = new RelayTunnel(relay, server, gamePort, listed, master);
            t.Start();
            // PublicPort zero after the event means the relay refused rather than answered; the
            // refusal text is read before Dispose.
            if (!t.opened.WaitOne(timeoutMs) || t.PublicPort == 0) {
                string why = t.Refused;
                t.Dispose();
                throw new RelayException(why ?? "The relay at " + relay + " did not answer.");
            }
            return t;
        }

        private void Start() {
            StartThread(Read, "relay tunnel");
            StartThread(Pump, "relay players");
            StartThread(delegate() {
                // keep registering; re-registering is how NAT rebinding is survived. Until the
                // relay has answered, it is asked four times as often.
                while (!stopping) {
                    Hello();
                    // Sleeps in steps so Dispose is noticed within one step; the 25 ms steps
                    // before the first answer make the 5000 ms loop repeat every 1.25 s instead.
                    for (int s = 0; s < HelloMs && !stopping; s += 100)
                        System.Threading.Thread.Sleep(opened.WaitOne(0) ? 100 : 25);
                }
            }, "relay hello");
        }

        private static void StartThread(ThreadStart body, string name) {
            System.Threading.Thread t = new System.Threading.Thread(body);
            t.IsBackground = true; t.Name = name; t.Start();
        }

        private void Hello() {
            byte[] masterBytes = Encoding.ASCII.GetBytes(master);
            // Layout: 'H', version, token (2-17), list flag (18), game port big-endian (19-20),
            // then the master address in ASCII from 21.
            byte[] pkt = new byte[21 + masterBytes.Length];
            pkt[0] = (byte)'H'; pkt[1] = Version;
            Buffer.BlockCopy(token, 0, pkt, 2, 16);
            pkt[18] = (byte)(listed ? 1 : 0);
            pkt[19] = (byte)(gamePort >> 8); pkt[20] = (byte)gamePort;
            Buffer.BlockCopy(masterBytes, 0, pkt, 21, masterBytes.Length);
            Send(pkt);
        }

        private void Send(byte[] data) {
            try { tunnel.SendTo(data, Relay); }
            catch (SocketException) { } catch (ObjectDisposedException) { }
        }

        /// <summary>False once the relay has gone quiet for a while: the answer we have is then
        /// no longer worth showing as current.</summary>
        public bool Alive { get { return (DateTime.UtcNow - lastAnswer).TotalMilliseconds < 15000; } }
        private DateTime lastAnswer = DateTime.UtcNow;

        public int Players { get { lock (gate) return peers.Count; } }

        // ---- from the relay to the game ----

        private void Read() {
            byte[] b = new byte[65536];
            while (!stopping) {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try { n = tunnel.ReceiveFrom(b, ref from); }
                catch (SocketException) { continue; } catch (ObjectDisposedException) { break; }
                // Only datagrams from the configured relay endpoint are read; anything else on the
                // socket is dropped.
                if (n < 1 || !((IPEndPoint)from).Equals(Relay)) continue;

                // An answer counts only if it is at least 29 bytes and echoes our 16-byte token at
                // offset 1; layout is token 1-16, session 17-20, public port 21-22, seen address
                // 23-26, seen port 27-28.
                if (b[0] == 'A' && n >= 29 && SameToken(b, 1)) {
                    lastAnswer = DateTime.UtcNow;
                    Session = Read32(b, 17); PublicPort = Read16(b, 21);
                    SeenAs = new IPEndPoint(new IPAddress(new[] { b[23], b[24], b[25], b[26] }),
                                            Read16(b, 27));
                    opened.Set();
                } else if (b[0] == 'E' && n >= 17 && SameToken(b, 1)) {
                    Refused = "The relay refused: " + Encoding.ASCII.GetString(b, 17, n - 17) + ".";
                    opened.Set();
                } else if (b[0] == 'D' && n >= 7 && PublicPort != 0) {
                    Deliver(b, n);
                } else if (b[0] == 'R' && n >= 6) {
                    uint txn = Read32(b, 1);
                    lock (gate) {
                        ManualResetEvent e;
                        if (probes.TryGetValue(txn, out e)) {
                            // A result is kept only while a Probe is still waiting for that
                            // transaction; late answers are discarded.
                            probeResults[txn] = b[5] == 1;
                            e.Set();
                        }
                    }
                }
            }
        }

        private void Deliver(byte[] buffer, int n) {
            IPAddress address = new IPAddress(new[] { buffer[1], buffer[2], buffer[3], buffer[4] });
            int port = Read16(buffer, 5);
            // Banned addresses are compared as strings, matching how Ban stores them under the lock.
            lock (gate) if (banned.Contains(address.ToString())) return;

            // The key packs the player's address above its 16-bit port, so one address with two
            // ports gives two peers, each with its own local socket.
            long key = ((long)Read32(buffer, 1) << 16) | (uint)port;
            Peer peer;
            lock (gate) {
                if (!peers.TryGetValue(key, out peer)) {
                    Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    // Binding to the server's address with port zero gives each player a distinct
                    // local port, which is how replies from the game are matched back to that
                    // player in byLocalPort.
                    s.Bind(new IPEndPoint(server.Address, 0));
                    IgnoreConnectionResets(s);
                    peer = new Peer { Address = new IPEndPoint(address, port), Local = s };
                    peers[key] = peer;
                    byLocalPort[((IPEndPoint)s.LocalEndPoint).Port] = peer;
                }
                peer.Last = DateTime.UtcNow;
            }
            try {
                peer.Local.SendTo(buffer, 7, n - 7, SocketFlags.None, server);
                Interlocked.Increment(ref PacketsIn);
            } catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        // ---- from the game to the relay ----

        private void Pump() {
            byte[] b = new byte[65536];
            while (!stopping) {
                List<Socket> socks = new List<Socket>();
                // Collects the sockets under the lock, then selects outside it so Deliver is not
                // held up for the select's 100 ms.
                lock (gate) {          // drop the silent ones, and do it in here rather than
                                       // alongside somebody's SendTo
                    DateTime now = DateTime.UtcNow;
                    // Iterates a copy because Drop removes from peers during the loop.
                    foreach (KeyValuePair<long, Peer> pair in new List<KeyValuePair<long, Peer>>(peers))
                        if ((now - pair.Value.Last).TotalMilliseconds > PeerIdleMs) Drop(pair.Key, pair.Value);
                    foreach (Peer peer in peers.Values) socks.Add(peer.Local);
                }
                // Select throws on an empty list, so with no players it just waits briefly and
                // looks again.
                if (socks.Count == 0) { System.Threading.Thread.Sleep(20); continue; }
                try { Socket.Select(socks, null, null, 100000); }
                catch (SocketException) { continue; } catch (ObjectDisposedException) { continue; }

                foreach (Socket s in socks) {
                    Peer peer;
                    int n;
                    try {
                        // The peer is looked up by local port after select, since Drop may have
                        // closed and removed it meanwhile; a closed socket then throws and is
                        // skipped.
                        lock (gate) byLocalPort.TryGetValue(((IPEndPoint)s.LocalEndPoint).Port, out peer);
                        if (peer == null) continue;       // it left while we were selecting
                        n = s.Receive(b);
                    }
                    catch (SocketException) { continue; } catch (ObjectDisposedException) { continue; }

                    // Every reply is copied and rewritten, so a query answer advertises the
                    // relay's public port rather than the local game port.
                    byte[] datagram = RewriteHostPort(b, n, gamePort, PublicPort);
                    // Outgoing layout is 'D', session (1-4), player address (5-8), player port
                    // (9-10), then the payload from 11.
                    byte[] pkt = new byte[11 + datagram.Length];
                    pkt[0] = (byte)'D';
                    Write32(pkt, 1, Session);
                    Buffer.BlockCopy(peer.Address.Address.GetAddressBytes(), 0, pkt, 5, 4);
                    pkt[9] = (byte)(peer.Address.Port >> 8); pkt[10] = (byte)peer.Address.Port;
                    Buffer.BlockCopy(datagram, 0, pkt, 11, datagram.Length);
                    Send(pkt);
                    Interlocked.Increment(ref PacketsOut);
                }
            }
        }

        private void Drop(long key, Peer peer) {
            peers.Remove(key);
            // LocalEndPoint can throw once the socket is closed, so the map entry may then be left
            // behind.
            try { byLocalPort.Remove(((IPEndPoint)peer.Local.LocalEndPoint).Port); }
            catch (ObjectDisposedException) { }
            peer.Local.Close();
        }

        /// <summary>The game reports which port it is on in its query answers, so the port the
        /// relay assigned is put there instead; otherwise a player would be sent to the port the
        /// game listens on locally rather than the relay's public one.</summary>
        public static byte[] RewriteHostPort(byte[] buffer, int length, int gamePort, int publicPort) {
            // Only query answers start with a backslash; anything else, or equal ports, is passed
            // through as a copy of exactly length bytes.
            if (length < 1 || buffer[0] != '\\' || gamePort == publicPort) {   // '\' is 92
                byte[] same = new byte[length]; Buffer.BlockCopy(buffer, 0, same, 0, length);
                return same;
            }
            string text = GameSpy.Text.GetString(buffer, 0, length);
            string field = @"\hostport\" + gamePort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            int at = text.IndexOf(field, StringComparison.Ordinal);
            // The match must end the text or be followed by a backslash, so a game port of 2699
            // does not match inside "\hostport\26990".
            if (at >= 0 && (at + field.Length == text.Length || text[at + field.Length] == '\\'))
                text = text.Substring(0, at) + @"\hostport\"
                     + publicPort.ToString(System.Globalization.CultureInfo.InvariantCulture)
                     + text.Substring(at + field.Length);
            return GameSpy.Text.GetBytes(text);
        }

        public IPEndPoint PlayerAt(int localPort) {
            Peer peer;
            lock (gate) return byLocalPort.TryGetValue(localPort, out peer) ? peer.Address : null;
        }

        public void Ban(IPAddress address) {
            lock (gate) {
                banned.Add(address.ToString());
                foreach (KeyValuePair<long, Peer> pair in new List<KeyValuePair<long, Peer>>(peers))
                    if (pair.Value.Address.Address.Equals(address)) Drop(pair.Key, pair.Value);
            }
        }

        /// <summary>Is one port on this machine being handed out? Asked of the relay because
        /// our own side has nothing to tell us with - the packets are carried away whether or
        /// not anyone is listening. Null on no answer.</summary>
        public bool? Probe(int port, int timeoutMs) {
            byte[] txn = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(txn);
            // A random transaction id lets several probes run at once and pairs each answer with
            // its caller.
            uint key = Read32(txn, 0);
            ManualResetEvent wait = new ManualResetEvent(false);
            lock (gate) probes[key] = wait;
            byte[] pkt = new byte[11];
            pkt[0] = (byte)'P'; Write32(pkt, 1, Session);
            Buffer.BlockCopy(txn, 0, pkt, 5, 4);
            pkt[9] = (byte)(port >> 8); pkt[10] = (byte)port;
            Send(pkt);
            bool heard = wait.WaitOne(timeoutMs);
            // The wait entry is always removed, so an answer arriving after the timeout finds no
            // entry and is dropped.
            lock (gate) {
                probes.Remove(key);
                // Out of probes, Read can no longer set it.
                wait.Close();
                bool answer;
                if (heard && probeResults.TryGetValue(key, out answer)) {
                    probeResults.Remove(key);
                    return answer;
                }
                return null;
            }
        }

        private bool SameToken(byte[] buffer, int offset) {
            for (int i = 0; i < 16; i++) if (buffer[offset + i] != token[i]) return false;
            return true;
        }

        private static int Read16(byte[] b, int at) { return (b[at] << 8) | b[at + 1]; }
        private static uint Read32(byte[] b, int at) {
            return (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);
        }
        private static void Write32(byte[] b, int at, uint value) {
            b[at] = (byte)(value >> 24); b[at + 1] = (byte)(value >> 16);
            b[at + 2] = (byte)(value >> 8); b[at + 3] = (byte)value;
        }

        /// <summary>Windows reports "port unreachable" as a receive error; without this a packet
        /// refused at one player ends the tunnel for all of them.</summary>
        private static void IgnoreConnectionResets(Socket socket) {
            try {
                byte[] input = new byte[4];        // SIO_UDP_CONNRESET, false
                // The input of four zero bytes switches the behaviour off.
                socket.IOControl(GameSpy.SioUdpConnReset, input, null);
            } catch (SocketException) { }
        }

        public void Dispose() {
            // Setting stopping first lets the loops leave rather than retry when the closed
            // sockets throw.
            stopping = true;
            tunnel.Close();
            lock (gate) {
                foreach (Peer peer in peers.Values) peer.Local.Close();
                peers.Clear(); byLocalPort.Clear();
            }
        }

        private sealed class Peer {
            public IPEndPoint Address;
            public Socket Local;
            public DateTime Last;
        }

        /// <summary>Accepts "203.0.113.10", or an address with its port - what the Relays page
        /// shows. A missing port is the default control port.</summary>
        public static IPEndPoint ParseRelay(string text) {
            text = (text ?? "").Trim();
            if (text.Length == 0) return null;
            if (text.IndexOf(':') < 0)
                text = text + ":" + DefaultControlPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return Game.ParseAddress(text);
        }
    }
}
