using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace JalsaNex
{
    // How a client reaches a server, and whether the server is on the master server's list.
    //
    // A client behind the same public address as the server cannot reach it there, so it is pointed at the server's address
    // inside the local network instead.
    public static class ServerListing
    {
        static IPAddress cachedPublic;
        static DateTime cachedAt = DateTime.MinValue;

        // The public address, looked up once and then kept for ten minutes.
        public static IPAddress CachedPublicAddress()
        {
            // A failed lookup falls back to the last known address, however old.
            if (cachedPublic != null && (DateTime.UtcNow - cachedAt).TotalMinutes < 10)
                return cachedPublic;

            IPAddress found = PublicAddress();
            if (found != null)
            {
                cachedPublic = found;
                cachedAt = DateTime.UtcNow;
            }
            return found ?? cachedPublic;
        }

        // Where a joining client has to be pointed: the local address when the server is listed under the machine's own
        // public address, otherwise the listed address unchanged.
        public static IPEndPoint Reachable(IPEndPoint listed, IPAddress ownPublic, IPAddress ownLan)
        {
            // The port stays the listed one; only the address is swapped.
            return ownPublic != null && ownLan != null && listed.Address.Equals(ownPublic) ? new IPEndPoint(ownLan, listed.Port) : listed;
        }

        // The machine's own external address as https://api.country.is/ reports it. Null when it cannot be reached.
        public static IPAddress PublicAddress()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://api.country.is/");
                request.Timeout = 8000;
                request.ReadWriteTimeout = 8000;
                request.UserAgent = "JalsaNex";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    Match match = Regex.Match(reader.ReadToEnd(), "\"ip\"\\s*:\\s*\"(\\d+\\.\\d+\\.\\d+\\.\\d+)\"");
                    IPAddress address;
                    return match.Success && IPAddress.TryParse(match.Groups[1].Value, out address) ? address : null;
                }
            }
            catch (WebException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        // Whether the server is currently in its master server's list, or null when the list could not be fetched.
        public static bool? OnMaster(string game, IPEndPoint address)
        {
            string host;
            int port;
            Game.MasterServer(game, out host, out port);
            try
            {
                // Both address and port must match the listing.
                return GameSpy.RequestServerList(host, port, 8000).Exists(delegate (IPEndPoint listed) { return listed.Equals(address); });
            }
            catch (System.Net.Sockets.SocketException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (InvalidDataException)
            {
                return null;
            }
            catch (TimeoutException)
            {
                return null;
            }
        }
    }
}
