/*
 * Finds a UPnP internet gateway on the local network and drives its WAN connection service over
 * SOAP to read the external address and to add, query or remove UDP port mappings. Find multicasts
 * an SSDP search and passes each reply's location URL to FromDescription. FromDescription fetches
 * the device description and records a control URL and service type, which every SOAP call needs.
 * The instance methods build argument XML and send it through Soap and Http, which turn router
 * faults and silence into UpnpException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace JalsaNex
{
    /// <summary>
    /// A SOAP fault or no answer from the router: Code is the UPnP errorCode, the HTTP status, or 0
    /// when nothing answered.
    /// </summary>
    public sealed class UpnpException : Exception
    {
        /// <summary>
        /// Open checks this for 725 and MappedTo checks it for 714; 0 means no HTTP response at
        /// all.
        /// </summary>
        public readonly int Code;

        public UpnpException(string message, int code) : base(message) { Code = code; }
    }

    public sealed class UpnpGateway
    {
        /// <summary>
        /// Sent XML-escaped as the mapping description in Open.
        /// </summary>
        public const string Description = "IGI 2 server (JalsaNex)";

        /// <summary>
        /// When set, Find skips SSDP and reads this description URL directly.
        /// </summary>
        public static string TestDescriptionUrl;

        public string Model = "";
        /// <summary>
        /// Always absolute, resolved against the description URL in FromDescription.
        /// </summary>
        public string ControlUrl;
        public string ServiceType;

        /// <summary>
        /// A null local binds to any interface; returns null if no reply yields a usable service
        /// before the deadline.
        /// </summary>
        public static UpnpGateway Find(IPAddress local, int timeoutMs)
        {
            if (TestDescriptionUrl != null)
                return FromDescription(TestDescriptionUrl);

            byte[] request = Encoding.ASCII.GetBytes(
                "M-SEARCH * HTTP/1.1\r\n" +
                "HOST: 239.255.255.250:1900\r\n" +
                "MAN: \"ssdp:discover\"\r\n" +
                "MX: 2\r\n" +
                "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");

            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // Port 0 lets the system choose an ephemeral port, and the unicast replies come
                // back to it.
                s.Bind(new IPEndPoint(local != null ? local : IPAddress.Any, 0));
                // The short timeout makes ReceiveFrom throw regularly so the loop can recheck the
                // deadline, and the total wait can overrun timeoutMs by up to this amount plus any
                // description fetch.
                s.ReceiveTimeout = 500;
                IPEndPoint group = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
                // The search goes out twice, so one lost datagram does not end discovery.
                s.SendTo(request, group);
                s.SendTo(request, group);

                byte[] buffer = new byte[4096];
                DateTime stop = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (DateTime.UtcNow < stop)
                {
                    int received;
                    EndPoint from;
                    try
                    {
                        from = new IPEndPoint(IPAddress.Any, 0);
                        received = s.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException)
                    {
                        // Timeouts and other socket errors just move on to the next wait.
                        continue;
                    }
                    // Multiline and case-insensitive, so a "LOCATION:" header at the start of any
                    // reply line matches; \S+ stops before the trailing CR.
                    Match m = Regex.Match(
                        Encoding.ASCII.GetString(buffer, 0, received),
                        @"(?im)^location:\s*(\S+)");
                    if (!m.Success)
                        continue;
                    // A reply whose description is unreachable or lacks a WAN service gives null,
                    // and the search keeps listening.
                    UpnpGateway gateway = FromDescription(m.Groups[1].Value);
                    if (gateway != null)
                        return gateway;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when the description cannot be fetched or offers no matching service.
        /// </summary>
        public static UpnpGateway FromDescription(string url)
        {
            string doc;
            try { doc = Http(url, null, null); }
            catch (UpnpException) { return null; }

            // Types form the outer loop, so a WANIPConnection anywhere in the document wins over a
            // WANPPPConnection, even one listed earlier.
            foreach (string type in new[] { "WANIPConnection", "WANPPPConnection" })
            {
                // The lazy, single-line pattern takes each service block separately, even across
                // line breaks.
                foreach (Match service in Regex.Matches(doc, @"<service>(.*?)</service>",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    // The trailing \d accepts any one-digit service version, and the exact matched
                    // type is kept for SOAP.
                    Match st = Regex.Match(service.Groups[1].Value,
                        @"<serviceType>\s*(urn:schemas-upnp-org:service:" + type + @":\d)\s*</serviceType>",
                        RegexOptions.IgnoreCase);
                    Match control = Regex.Match(service.Groups[1].Value,
                        @"<controlURL>\s*([^<\s]+)\s*</controlURL>",
                        RegexOptions.IgnoreCase);
                    if (!st.Success || !control.Success)
                        continue;
                    // Takes the first modelName anywhere in the document, not necessarily the
                    // device owning the service.
                    Match model = Regex.Match(doc,
                        @"<modelName>\s*([^<]*?)\s*</modelName>", RegexOptions.IgnoreCase);
                    return new UpnpGateway
                    {
                        ServiceType = st.Groups[1].Value,
                        ControlUrl = new Uri(new Uri(url), control.Groups[1].Value).ToString(),
                        Model = model.Success ? model.Groups[1].Value : "",
                    };
                }
            }
            return null;
        }

        public IPAddress ExternalAddress()
        {
            string response = Soap("GetExternalIPAddress", "");
            Match m = Regex.Match(response, @"<NewExternalIPAddress>\s*([^<\s]*)\s*</NewExternalIPAddress>");
            IPAddress address;
            // Null when the tag is missing, empty or not an address; SOAP faults throw instead.
            return m.Success && IPAddress.TryParse(m.Groups[1].Value, out address) ? address : null;
        }

        public void Open(int port, IPAddress client, int leaseSeconds)
        {
            // External and internal ports are the same, and an empty NewRemoteHost applies the
            // mapping to any remote host.
            string mapping =
                "<NewRemoteHost></NewRemoteHost>" +
                "<NewExternalPort>" + Number(port) + "</NewExternalPort>" +
                "<NewProtocol>UDP</NewProtocol>" +
                "<NewInternalPort>" + Number(port) + "</NewInternalPort>" +
                "<NewInternalClient>" + client + "</NewInternalClient>" +
                "<NewEnabled>1</NewEnabled>" +
                "<NewPortMappingDescription>" + System.Security.SecurityElement.Escape(Description) + "</NewPortMappingDescription>";

            try
            {
                Soap("AddPortMapping", mapping + "<NewLeaseDuration>" + Number(leaseSeconds) + "</NewLeaseDuration>");
            }
            catch (UpnpException e)
            {
                // Some gateways refuse a timed lease; a permanent mapping still works.
                if (e.Code != 725 || leaseSeconds == 0)
                    throw;
                // Only reached for errorCode 725 with a nonzero lease, so the same request is
                // never repeated.
                Soap("AddPortMapping", mapping + "<NewLeaseDuration>0</NewLeaseDuration>");
            }
        }

        public void Close(int port)
        {
            // Mappings are found by external port and protocol; a refusal surfaces as
            // UpnpException.
            Soap("DeletePortMapping",
                "<NewRemoteHost></NewRemoteHost>" +
                "<NewExternalPort>" + Number(port) + "</NewExternalPort>" +
                "<NewProtocol>UDP</NewProtocol>");
        }

        // Who the router says owns the port; null when there is no such mapping.
        public string MappedTo(int port)
        {
            try
            {
                string response = Soap("GetSpecificPortMappingEntry",
                    "<NewRemoteHost></NewRemoteHost>" +
                    "<NewExternalPort>" + Number(port) + "</NewExternalPort>" +
                    "<NewProtocol>UDP</NewProtocol>");
                Match m = Regex.Match(response, @"<NewInternalClient>\s*([^<\s]*)\s*</NewInternalClient>");
                // An existing entry with no readable client gives "" rather than null, keeping it
                // apart from the no-mapping case.
                return m.Success ? m.Groups[1].Value : "";
            }
            catch (UpnpException e)
            {
                if (e.Code == 714)
                    return null;
                // Any other fault, or no answer (code 0), propagates.
                throw;
            }
        }

        /// <summary>
        /// Invariant culture keeps the digits plain ASCII whatever the thread's locale.
        /// </summary>
        private static string Number(int value) { return value.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Arguments are inserted as raw XML, so any text in them must already be escaped.
        /// </summary>
        private string Soap(string action, string arguments)
        {
            string body =
                "<?xml version=\"1.0\"?>" +
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                "<s:Body><u:" + action + " xmlns:u=\"" + ServiceType + "\">" + arguments + "</u:" + action + ">" +
                "</s:Body></s:Envelope>";
            // The SOAPAction header is the quoted "serviceType#action" pair.
            return Http(ControlUrl, body, "\"" + ServiceType + "#" + action + "\"");
        }

        /// <summary>
        /// GET when body is null, POST otherwise; returns the response text or throws
        /// UpnpException.
        /// </summary>
        private static string Http(string url, string body, string soapAction)
        {
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
            // No proxy, so requests go straight to the router on the LAN.
            http.Proxy = null;
            http.Timeout = 5000;
            http.ReadWriteTimeout = 5000;
            http.KeepAlive = false;
            // The POST body goes out with the headers instead of waiting for a 100 Continue reply.
            http.ServicePoint.Expect100Continue = false;
            try
            {
                if (body != null)
                {
                    http.Method = "POST";
                    http.ContentType = "text/xml; charset=\"utf-8\"";
                    http.Headers["SOAPAction"] = soapAction;
                    byte[] payload = Encoding.UTF8.GetBytes(body);
                    http.ContentLength = payload.Length;
                    using (Stream s = http.GetRequestStream())
                        s.Write(payload, 0, payload.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (WebException e)
            {
                HttpWebResponse response = e.Response as HttpWebResponse;
                // A WebException without a response (timeout, refused connection) means nothing
                // answered.
                if (response == null)
                    throw new UpnpException("The router did not answer.", 0);
                string fault;
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    fault = reader.ReadToEnd();
                response.Close();
                Match code = Regex.Match(fault, @"<errorCode>\s*(\d+)\s*</errorCode>");
                Match text = Regex.Match(fault, @"<errorDescription>\s*([^<]*?)\s*</errorDescription>");
                // A SOAP errorCode takes precedence over the HTTP status: a 500 response carrying
                // errorCode 714 gives Code 714, while one without a fault body gives 500.
                int status = code.Success ? int.Parse(code.Groups[1].Value, CultureInfo.InvariantCulture) : (int)response.StatusCode;
                throw new UpnpException(
                    text.Success ? text.Groups[1].Value : "The router refused (" + status + ").", status);
            }
            catch (IOException)
            {
                // An I/O failure while reading or writing a stream is treated like no answer.
                throw new UpnpException("The router did not answer.", 0);
            }
        }
    }
}
