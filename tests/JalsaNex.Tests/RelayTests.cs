/*
 * Runs a fake relay on a loopback UDP socket in a background thread and drives RelayTunnel against
 * it. Serve answers hellos and probes itself and puts every other datagram in heard, where the
 * test waits for what the tunnel forwards. hello and tunnel keep the last hello and its sender, so
 * FromPlayer can address the tunnel and probes can be checked. Serve must run before Open, and
 * disposing relay makes Receive throw, which ends the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace JalsaNex.Tests
{
    public class RelayTests
    {
        /// <summary>
        /// Port 0 lets the system pick a free port.
        /// </summary>
        readonly UdpClient relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// A blocking collection, so the test can wait with a timeout for a datagram the server
        /// thread has not received yet.
        /// </summary>
        readonly BlockingCollection<byte[]> heard = new BlockingCollection<byte[]>();
        byte[] hello;
        IPEndPoint tunnel;

        /// <summary>A relay on loopback: answers hellos with session 7 and public port 40000 (or
        /// refuses them), answers probes of the game port, and keeps everything else in heard.</summary>
        void Serve(bool refuse)
        {
            new Thread(delegate ()
            {
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] p;
                    try { p = relay.Receive(ref from); }
                    catch (Exception) { return; }
                    byte[] answer;
                    // A hello gets A or E, then its own bytes 2 to 17 echoed, then either the text
                    // full or the session as four big-endian bytes, public port 40000 as two, and
                    // the hello sender's address and port.
                    if (p[0] == 'H')
                    {
                        hello = p; tunnel = from;
                        byte[] seen = from.Address.GetAddressBytes();
                        answer = refuse ? new byte[] { (byte)'E' } : new byte[] { (byte)'A' };
                        answer = Join(answer, Sub(p, 2, 16), refuse ? Encoding.ASCII.GetBytes("full") :
                            new byte[] { 0, 0, 0, 7, 40000 >> 8, 40000 & 255, seen[0], seen[1], seen[2], seen[3], (byte)(from.Port >> 8), (byte)from.Port });
                    }
                    else if (p[0] == 'P') answer = Join(new byte[] { (byte)'R' }, Sub(p, 5, 4), new byte[] { (byte)(p[4] == 7 && p[9] == hello[19] && p[10] == hello[20] ? 1 : 0) });
                    else { heard.Add(p); continue; }
                    // A probe's reply echoes its bytes 5 to 8 and ends in 1 only when byte 4 is 7
                    // and bytes 9 and 10 equal the game port held in the hello's bytes 19 and 20.
                    relay.Send(answer, answer.Length, from);
                }
            }) { IsBackground = true }.Start();
        }

        static byte[] Sub(byte[] b, int at, int length)
        {
            byte[] part = new byte[length];
            // Throws if at plus length runs past the end of b.
            Buffer.BlockCopy(b, at, part, 0, length);
            return part;
        }

        static byte[] Join(params byte[][] parts)
        {
            byte[] all = new byte[0];
            foreach (byte[] part in parts)
            {
                // Grows the array by each part and copies that part into the new tail; with no
                // parts the result is empty.
                Array.Resize(ref all, all.Length + part.Length);
                Buffer.BlockCopy(part, 0, all, all.Length - part.Length, part.Length);
            }
            return all;
        }

        /// <summary>A player's datagram as the relay hands it to the tunnel.</summary>
        void FromPlayer(string address, string text)
        {
            // D, the player's four IPv4 bytes, port 5000 big-endian, then the text, sent to the
            // endpoint the last hello came from.
            byte[] p = Join(new byte[] { (byte)'D' }, IPAddress.Parse(address).GetAddressBytes(), new byte[] { 5000 >> 8, 5000 & 255 }, Encoding.ASCII.GetBytes(text));
            relay.Send(p, p.Length, tunnel);
        }

        [Fact]
        public void RelayCarriesPlayersBothWays()
        {
            Serve(false);
            int relayPort = ((IPEndPoint)relay.Client.LocalEndPoint).Port;
            // Surrounding spaces are trimmed, and a relay given without a port gets the default
            // control port.
            Assert.Equal(RelayTunnel.DefaultControlPort, RelayTunnel.ParseRelay(" 127.0.0.1 ").Port);
            using (relay)
            using (UdpClient game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                game.Client.ReceiveTimeout = 2000;
                IPEndPoint server = (IPEndPoint)game.Client.LocalEndPoint, player = null;
                RelayTunnel t = RelayTunnel.Open(RelayTunnel.ParseRelay("127.0.0.1:" + relayPort), server, server.Port, true, "127.0.0.1:28900", 2000);
                // From offset 18 the hello carries a byte 1, the game port big-endian and the text
                // passed to Open.
                Assert.Equal(Join(new byte[] { 1, (byte)(server.Port >> 8), (byte)server.Port }, Encoding.ASCII.GetBytes("127.0.0.1:28900")), Sub(hello, 18, hello.Length - 18));
                Assert.Equal(40000, t.PublicPort);
                Assert.Equal(tunnel, t.SeenAs);
                Assert.True(t.Alive);

                FromPlayer("127.0.0.2", "\\status\\");
                Assert.Equal("\\status\\", Encoding.ASCII.GetString(game.Receive(ref player)));
                // The game sees each player as a local port of the tunnel's, and PlayerAt maps
                // that port back to the player's address.
                Assert.Equal(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 5000), t.PlayerAt(player.Port));
                byte[] reply = Encoding.ASCII.GetBytes("\\hostport\\" + server.Port + "\\x\\1");
                game.Send(reply, reply.Length, player);
                byte[] back;
                Assert.True(heard.TryTake(out back, 2000));
                // Going out, the session 0,0,0,7 follows D, and the hostport value is rewritten
                // from the game port to public port 40000.
                Assert.Equal(Join(new byte[] { (byte)'D', 0, 0, 0, 7, 127, 0, 0, 2, 5000 >> 8, 5000 & 255 }, Encoding.ASCII.GetBytes("\\hostport\\40000\\x\\1")), back);
                // The counters can change on another thread, so the test polls them for up to two
                // seconds.
                Assert.True(SpinWait.SpinUntil(() => t.PacketsIn == 1 && t.PacketsOut == 1, 2000));
                Assert.Equal(1, t.Players);
                // True because the probe carries session 7 and the game port, which the relay
                // checks.
                Assert.True(t.Probe(server.Port, 2000));

                t.Ban(IPAddress.Parse("127.0.0.2"));
                Assert.Equal(0, t.Players);
                FromPlayer("127.0.0.2", "banned");
                FromPlayer("127.0.0.3", "other");
                // The banned player's datagram is dropped, so the next one the game gets is from
                // 127.0.0.3.
                Assert.Equal("other", Encoding.ASCII.GetString(game.Receive(ref player)));
                t.Dispose();
                Assert.Equal(0, t.Players);
            }
        }

        [Fact]
        public void ARefusingOrSilentRelayThrows()
        {
            Serve(true);
            using (relay)
            {
                IPEndPoint server = new IPEndPoint(IPAddress.Loopback, Loopback.FreePort());
                // The refusal text after E and the 16 echoed bytes ends up in the message.
                Assert.Equal("The relay refused: full.", Assert.Throws<RelayException>(() =>
                    RelayTunnel.Open((IPEndPoint)relay.Client.LocalEndPoint, server, server.Port, false, "", 2000)).Message);
                IPEndPoint silent = new IPEndPoint(IPAddress.Loopback, Loopback.FreePort());
                // Nothing listens on this port, so Open gives up after 300 ms and names the
                // endpoint.
                Assert.Equal("The relay at " + silent + " did not answer.", Assert.Throws<RelayException>(() =>
                    RelayTunnel.Open(silent, server, server.Port, false, "", 300)).Message);
            }
        }
    }
}
