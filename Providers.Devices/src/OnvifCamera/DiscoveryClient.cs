/*
 * Finds ONVIF network video transmitters with a WS-Discovery Probe and collects the ProbeMatches
 * that answer it until the time is up, one response per device. The Probe goes to the standard
 * multicast group, or to the host:port that ONVIF_DISCOVERY_ENDPOINT names.
 */
namespace OnvifCamera
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;
    using System.Xml.Linq;

    public static class DiscoveryClient
    {
        private static readonly XNamespace Soap = OnvifClient.Soap;
        /// <summary>
        /// Replies are matched by their WS-Addressing RelatesTo and read in these WS-Discovery
        /// elements, so replies in other namespaces are skipped or give no matches.
        /// </summary>
        private static readonly XNamespace Wsa = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        private static readonly XNamespace Wsd = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
        private static readonly XNamespace Network = "http://www.onvif.org/ver10/network/wsdl";
        /// <summary>
        /// Prefix of the ONVIF scope URIs that ReadProbeMatch turns into model, name and location.
        /// </summary>
        private const string ScopePrefix = "onvif://www.onvif.org/";

        public static async Task<DiscoveryResponse[]> FindTaskAsync(uint milliseconds)
        {
            var setting = Environment.GetEnvironmentVariable("ONVIF_DISCOVERY_ENDPOINT");
            // When the variable is unset or empty, the probe goes to the WS-Discovery multicast
            // group and port; otherwise the value must be an IP address and port, or
            // IPEndPoint.Parse throws.
            var target = string.IsNullOrEmpty(setting) ? new IPEndPoint(IPAddress.Parse("239.255.255.250"), 3702) : IPEndPoint.Parse(setting);
            // A new message id per call; only replies whose RelatesTo echoes it are kept, which
            // drops answers to other probes.
            var messageId = "uuid:" + Guid.NewGuid();
            // The dn prefix is declared on the envelope so the Types value
            // "dn:NetworkVideoTransmitter" resolves to the ONVIF network namespace.
            var probe = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "dn", Network),
                new XElement(Soap + "Header",
                    new XElement(Wsa + "MessageID", messageId),
                    new XElement(Wsa + "To", "urn:schemas-xmlsoap-org:ws:2005:04:discovery"),
                    new XElement(Wsa + "Action", "http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe")),
                new XElement(Soap + "Body", new XElement(Wsd + "Probe", new XElement(Wsd + "Types", "dn:NetworkVideoTransmitter"))));

            // The socket's address family follows the target's, and replies are read from the same
            // socket the probe left from.
            using var udp = new UdpClient(target.AddressFamily);
            await udp.SendAsync(Encoding.UTF8.GetBytes(probe.ToString(SaveOptions.DisableFormatting)), target).ConfigureAwait(false);

            // Keyed by device id, so a camera that answers twice or repeats a match is kept once,
            // with the first reply winning.
            var found = new Dictionary<string, DiscoveryResponse>();
            // The window starts after sending, e.g. 5000 ms collects every reply that arrives
            // within five seconds.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(milliseconds));
            try
            {
                while (true)
                {
                    // At the deadline this throws OperationCanceledException, which is the loop's
                    // only normal exit.
                    var datagram = await udp.ReceiveAsync(timeout.Token).ConfigureAwait(false);
                    XElement reply;
                    try
                    {
                        // A datagram that is not well-formed XML is skipped instead of ending the
                        // search.
                        reply = XElement.Parse(Encoding.UTF8.GetString(datagram.Buffer));
                    }
                    catch (XmlException)
                    {
                        continue;
                    }

                    if ((string)reply.Element(Soap + "Header")?.Element(Wsa + "RelatesTo") != messageId)
                    {
                        continue;
                    }

                    // One reply can carry several ProbeMatch elements; each is read separately.
                    foreach (var match in reply.Descendants(Wsd + "ProbeMatch"))
                    {
                        var response = ReadProbeMatch(match);
                        // An exception from ReadProbeMatch is not caught here, so it propagates
                        // out of FindTaskAsync.
                        found.TryAdd(response.Id, response);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }

            // Empty when nothing answered in time; the order follows the dictionary and is not
            // guaranteed.
            return found.Values.ToArray();
        }

        private static DiscoveryResponse ReadProbeMatch(XElement match)
        {
            // Scopes is a space-separated list; a missing element gives an empty array.
            var scopes = ((string)match.Element(Wsd + "Scopes") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Returns the unescaped rest of the first scope under the given name, e.g. the prefix
            // followed by name/Front%20Door gives "Front Door"; null when there is no such scope.
            string Scope(string name) => scopes.Where(s => s.StartsWith(ScopePrefix + name + "/"))
                .Select(s => Uri.UnescapeDataString(s.Substring(ScopePrefix.Length + name.Length + 1))).FirstOrDefault();

            // Id drops the urn:uuid: prefix so the bare UUID is the dedup key; a match without
            // EndpointReference/Address throws here.
            return new DiscoveryResponse()
            {
                Id = match.Element(Wsa + "EndpointReference").Element(Wsa + "Address").Value.Replace("urn:uuid:", string.Empty),
                Model = Scope("hardware"),
                Name = Scope("name"),
                Location = Scope("location"),
                Scopes = scopes,
                XAddrs = ((string)match.Element(Wsd + "XAddrs") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            };
        }
    }
}
