/*
 * Stands up a fake UPnP router over Loopback and drives UpnpGateway against it: finding the IP
 * connection's control URL, reading, adding and deleting port mappings, and reading the external
 * address. The router's state is mapped, seeded with port 26002, plus leases, which logs each
 * lease asked for, and permanentOnly, which makes it refuse any lease but 0. Find points discovery
 * at the router only for the one call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace JalsaNex.Tests
{
    public class UpnpTests
    {
        const string Description = "<root><device><modelName>Test Router</modelName><serviceList>" +
            "<service><serviceType>urn:schemas-upnp-org:service:WANPPPConnection:1</serviceType><controlURL>/ppp</controlURL></service>" +
            "<service><serviceType>urn:schemas-upnp-org:service:WANIPConnection:1</serviceType><controlURL>/ip</controlURL></service>" +
            "</serviceList></device></root>";

        readonly Dictionary<string, string> mapped = new Dictionary<string, string> { { "26002", "192.168.1.20" } };
        readonly List<string> leases = new List<string>();
        bool permanentOnly;

        /// <summary>A router that answers the IP connection's actions the way UpnpGateway sends them.</summary>
        Loopback Router()
        {
            return new Loopback(context =>
            {
                // Every GET, whatever its path, returns the description.
                if (context.Request.HttpMethod == "GET") { Loopback.Send(context, 200, Description); return; }
                // The action is the word after # at the end of the quoted SOAPAction header; field
                // takes an element's text from the body.
                string body = Loopback.Body(context.Request), action = Regex.Match(context.Request.Headers["SOAPAction"], "#(\\w+)\"$").Groups[1].Value;
                Func<string, string> field = name => Regex.Match(body, "<" + name + ">([^<]*)<").Groups[1].Value;
                string port = field("NewExternalPort"), answer = "";
                // Only the IP connection's control path is served; the PPP one, listed first, gets
                // 404.
                if (context.Request.Url.AbsolutePath != "/ip") { Loopback.Send(context, 404, ""); return; }
                if (action == "GetExternalIPAddress") answer = "<NewExternalIPAddress>192.0.2.7</NewExternalIPAddress>";
                else if (action == "AddPortMapping")
                {
                    leases.Add(field("NewLeaseDuration"));
                    // The conflict check comes before the lease check, so a taken port gives 718
                    // even when only permanent leases are allowed.
                    if (mapped.ContainsKey(port) && mapped[port] != field("NewInternalClient")) { Fault(context, 718, "ConflictInMappingEntry"); return; }
                    if (permanentOnly && field("NewLeaseDuration") != "0") { Fault(context, 725, "OnlyPermanentLeasesSupported"); return; }
                    mapped[port] = field("NewInternalClient");
                }
                else if (!mapped.ContainsKey(port)) { Fault(context, 714, "NoSuchEntryInArray"); return; }
                else if (action == "DeletePortMapping") mapped.Remove(port);
                else answer = "<NewInternalClient>" + mapped[port] + "</NewInternalClient>";
                // Any other action needs an existing mapping, else fault 714; a delete removes it
                // and the rest answer with its internal client.
                Loopback.Send(context, 200, "<s:Envelope><s:Body><u:" + action + "Response>" + answer + "</u:" + action + "Response></s:Body></s:Envelope>");
            });
        }

        static void Fault(HttpListenerContext context, int code, string text)
        {
            Loopback.Send(context, 500, "<s:Envelope><s:Body><s:Fault><detail><UPnPError><errorCode>" + code +
                "</errorCode><errorDescription>" + text + "</errorDescription></UPnPError></detail></s:Fault></s:Body></s:Envelope>");
        }

        UpnpGateway Find(Loopback router)
        {
            // Reset in finally so later discovery is not sent to this router.
            UpnpGateway.TestDescriptionUrl = router.Address + "desc.xml";
            try { return UpnpGateway.Find(IPAddress.Loopback, 1000); }
            finally { UpnpGateway.TestDescriptionUrl = null; }
        }

        [Fact]
        public void RouterPortIsFoundOpenedAndClosed()
        {
            using (Loopback router = Router())
            {
                UpnpGateway gateway = Find(router);
                // The WANIPConnection service is chosen though WANPPPConnection is listed first.
                Assert.Equal(router.Address + "ip", gateway.ControlUrl);
                Assert.Equal("192.168.1.20", gateway.MappedTo(26002));
                // 26001 is unmapped, so the router's 714 fault comes back as null.
                Assert.Null(gateway.MappedTo(26001));
                gateway.Open(26001, IPAddress.Loopback, 3600);
                Assert.Equal("127.0.0.1", gateway.MappedTo(26001));
                Assert.Equal(IPAddress.Parse("192.0.2.7"), gateway.ExternalAddress());
                gateway.Close(26001);
                Assert.Null(gateway.MappedTo(26001));
            }
        }

        [Fact]
        public void OnlyFault725RetriesWithAPermanentLease()
        {
            using (Loopback router = Router())
            {
                UpnpGateway gateway = Find(router);
                permanentOnly = true;
                gateway.Open(26001, IPAddress.Loopback, 3600);
                Assert.Equal("127.0.0.1", gateway.MappedTo(26001));
                UpnpException refused = Assert.Throws<UpnpException>(() => gateway.Open(26002, IPAddress.Loopback, 3600));
                Assert.Equal("718 ConflictInMappingEntry", refused.Code + " " + refused.Message);
                // Fault 725 made the first Open retry with lease 0; fault 718 on 26002 was thrown
                // with no retry, adding one more 3600.
                Assert.Equal(new[] { "3600", "0", "3600" }, leases);
            }
        }
    }
}
