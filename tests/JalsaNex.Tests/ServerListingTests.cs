/*
 * Checks that ServerListing.OnMaster gives null when the master named in the game's IGI2Patch.ini
 * answers with text outside its protocol.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace JalsaNex.Tests
{
    public class ServerListingTests
    {
        [Fact]
        public void OnMasterIsNullForAMasterThatDoesNotSpeakTheProtocol()
        {
            TcpListener master = new TcpListener(IPAddress.Loopback, 0);
            master.Start();
            int port = ((IPEndPoint)master.LocalEndpoint).Port;
            // Accepts one client, writes hello and closes, so the client gets five bytes and then
            // the end of the stream.
            new Thread(delegate ()
            {
                using (TcpClient client = master.AcceptTcpClient())
                    client.GetStream().Write(Encoding.ASCII.GetBytes("hello"), 0, 5);
            }) { IsBackground = true }.Start();
            string game = Temp.Game("IGI2Patch.ini", "[MultiplayerPatch]\nGSMSListRequestHostName=127.0.0.1\nGSMSListRequestHostPort=" + port + "\n");
            try { Assert.Null(ServerListing.OnMaster(game, new IPEndPoint(IPAddress.Loopback, 26001))); }
            finally { master.Stop(); }
        }
    }
}
