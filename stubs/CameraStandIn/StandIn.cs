/*
 * Stands in for ONVIF IP cameras, which this machine does not have. It reads a JSON file listing
 * cameras (HTTP port on 127.0.0.1, user name and password, identity, DNS settings, media profiles
 * and video source configurations) and answers from it: the device and media services over
 * SOAP 1.2, checking each request's UsernameToken digest; a JPEG it draws at each snapshot URI,
 * behind HTTP basic authentication; and WS-Discovery Probes on the file's UDP discoveryPort.
 * Start: dotnet run --project stubs/CameraStandIn -- cameras.json
 */
namespace CameraStandIn
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json.Nodes;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;
    using SixLabors.ImageSharp;
    using SixLabors.ImageSharp.PixelFormats;

    public static class StandIn
    {
        private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace Device = "http://www.onvif.org/ver10/device/wsdl";
        private static readonly XNamespace Media = "http://www.onvif.org/ver10/media/wsdl";
        private static readonly XNamespace Schema = "http://www.onvif.org/ver10/schema";
        private static readonly XNamespace Errors = "http://www.onvif.org/ver10/error";
        private static readonly XNamespace Network = "http://www.onvif.org/ver10/network/wsdl";
        private static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private static readonly XNamespace Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private static readonly XNamespace Wsa = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        private static readonly XNamespace Wsd = "http://schemas.xmlsoap.org/ws/2005/04/discovery";

        public static void Main(string[] args)
        {
            Start(args[0]).WaitForShutdown();
        }

        public static WebApplication Start(string file)
        {
            var config = JsonNode.Parse(File.ReadAllText(file));
            var cameras = config["cameras"].AsArray().ToDictionary(camera => (int)camera["port"]);
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(cameras.Keys.Select(port => $"http://127.0.0.1:{port}").ToArray());
            var app = builder.Build();
            app.MapPost("/onvif/{service}", context => AnswerSoap(context, cameras[context.Connection.LocalPort]));
            app.MapGet("/snapshot/{token}", context => AnswerSnapshot(context, cameras[context.Connection.LocalPort]));

            var discovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, (int)config["discoveryPort"]));
            app.Lifetime.ApplicationStopping.Register(discovery.Dispose);
            _ = AnswerProbes(discovery, cameras.Values.ToArray());
            app.Start();
            return app;
        }

        private static async Task AnswerSoap(HttpContext context, JsonNode camera)
        {
            var envelope = (await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted)).Root;
            var request = envelope.Element(Soap + "Body").Elements().First();
            // Every operation here needs a valid UsernameToken, unlike ONVIF devices, where
            // pre-authentication calls such as GetSystemDateAndTime and GetCapabilities answer
            // without credentials; the service segment of the path is also ignored, so device and
            // media operations are answered on either service address.
            var reply = !Authorized(envelope.Element(Soap + "Header"), camera)
                ? Fault("NotAuthorized", "The user name or password is not valid.")
                : request.Name.LocalName switch
                {
                    "GetCapabilities" => new XElement(Device + "GetCapabilitiesResponse", new XElement(Device + "Capabilities",
                        new XElement(Schema + "Device", new XElement(Schema + "XAddr", ServiceUri(camera, "device_service"))),
                        new XElement(Schema + "Media", new XElement(Schema + "XAddr", ServiceUri(camera, "media_service"))))),
                    "GetDeviceInformation" => new XElement(Device + "GetDeviceInformationResponse",
                        new XElement(Device + "Manufacturer", (string)camera["manufacturer"]),
                        new XElement(Device + "Model", (string)camera["model"]),
                        new XElement(Device + "FirmwareVersion", (string)camera["firmwareVersion"]),
                        new XElement(Device + "SerialNumber", (string)camera["id"]),
                        new XElement(Device + "HardwareId", (string)camera["model"])),
                    "GetDNS" => new XElement(Device + "GetDNSResponse", DnsInformation(camera["dns"])),
                    "GetProfiles" => new XElement(Media + "GetProfilesResponse",
                        camera["profiles"].AsArray().Select(profile => Profile(camera, profile))),
                    "GetStreamUri" => ProfileReply(camera, request, profile => (string)profile["streamUri"]),
                    "GetSnapshotUri" => ProfileReply(camera, request, profile => $"http://127.0.0.1:{camera["port"]}/snapshot/{profile["token"]}"),
                    "GetVideoSourceConfigurations" => new XElement(Media + "GetVideoSourceConfigurationsResponse",
                        camera["videoSources"].AsArray().Select(source => VideoSource(Media + "Configurations", source))),
                    "GetVideoSourceConfiguration" => Find(camera["videoSources"], (string)request.Element(Media + "ConfigurationToken")) is JsonNode found
                        ? new XElement(Media + "GetVideoSourceConfigurationResponse", VideoSource(Media + "Configuration", found))
                        : Fault("NoConfig", "The requested configuration does not exist."),
                    _ => Fault("ActionNotSupported", $"{request.Name.LocalName} is not supported.")
                };

            context.Response.StatusCode = reply.Name == Soap + "Fault" ? 400 : 200;
            context.Response.ContentType = "application/soap+xml; charset=utf-8";
            var answer = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XAttribute(XNamespace.Xmlns + "ter", Errors), new XElement(Soap + "Body", reply));
            await context.Response.WriteAsync(answer.ToString(SaveOptions.DisableFormatting));
        }

        private static bool Authorized(XElement header, JsonNode camera)
        {
            var token = header?.Element(Wsse + "Security")?.Element(Wsse + "UsernameToken");
            if (token == null)
            {
                return false;
            }

            // Only the user name and the digest are compared, with no check on how old Created is,
            // as ONVIF devices make; a token without a Nonce throws here rather than yielding a
            // NotAuthorized fault.
            var nonce = Convert.FromBase64String((string)token.Element(Wsse + "Nonce"));
            var created = Encoding.UTF8.GetBytes((string)token.Element(Wsu + "Created") + (string)camera["password"]);
            var digest = Convert.ToBase64String(SHA1.HashData(nonce.Concat(created).ToArray()));
            return (string)token.Element(Wsse + "Username") == (string)camera["username"] && (string)token.Element(Wsse + "Password") == digest;
        }

        private static XElement Fault(string subcode, string reason)
        {
            return new XElement(Soap + "Fault",
                new XElement(Soap + "Code", new XElement(Soap + "Value", "s:Sender"), new XElement(Soap + "Subcode", new XElement(Soap + "Value", "ter:" + subcode))),
                new XElement(Soap + "Reason", new XElement(Soap + "Text", new XAttribute(XNamespace.Xml + "lang", "en"), reason)));
        }

        private static string ServiceUri(JsonNode camera, string service)
        {
            return $"http://127.0.0.1:{camera["port"]}/onvif/{service}";
        }

        private static JsonNode Find(JsonNode list, string token)
        {
            return list.AsArray().FirstOrDefault(item => (string)item["token"] == token);
        }

        private static XElement DnsInformation(JsonNode dns)
        {
            var fromDhcp = (bool)dns["fromDHCP"];
            return new XElement(Device + "DNSInformation",
                new XElement(Schema + "FromDHCP", fromDhcp),
                dns["searchDomains"].AsArray().Select(domain => new XElement(Schema + "SearchDomain", (string)domain)),
                dns["servers"].AsArray().Select(server => new XElement(Schema + (fromDhcp ? "DNSFromDHCP" : "DNSManual"),
                    new XElement(Schema + "Type", "IPv4"), new XElement(Schema + "IPv4Address", (string)server))));
        }

        private static XElement Profile(JsonNode camera, JsonNode profile)
        {
            return new XElement(Media + "Profiles", new XAttribute("token", (string)profile["token"]), new XAttribute("fixed", true),
                new XElement(Schema + "Name", (string)profile["name"]),
                VideoSource(Schema + "VideoSourceConfiguration", Find(camera["videoSources"], (string)profile["videoSource"])),
                new XElement(Schema + "VideoEncoderConfiguration", new XAttribute("token", "encoder_" + profile["token"]),
                    new XElement(Schema + "Name", (string)profile["name"]),
                    new XElement(Schema + "UseCount", 1),
                    new XElement(Schema + "Encoding", (string)profile["encoding"]),
                    new XElement(Schema + "Resolution", new XElement(Schema + "Width", (int)profile["width"]), new XElement(Schema + "Height", (int)profile["height"])),
                    new XElement(Schema + "Quality", (int)profile["quality"]),
                    new XElement(Schema + "RateControl",
                        new XElement(Schema + "FrameRateLimit", (int)profile["frameRate"]),
                        new XElement(Schema + "EncodingInterval", 1),
                        new XElement(Schema + "BitrateLimit", (int)profile["bitrate"]))));
        }

        private static XElement ProfileReply(JsonNode camera, XElement request, Func<JsonNode, string> uri)
        {
            var profile = Find(camera["profiles"], (string)request.Element(Media + "ProfileToken"));
            if (profile == null)
            {
                return Fault("NoProfile", "The requested profile does not exist.");
            }

            return new XElement(Media + request.Name.LocalName + "Response", new XElement(Media + "MediaUri",
                new XElement(Schema + "Uri", uri(profile)),
                new XElement(Schema + "InvalidAfterConnect", false),
                new XElement(Schema + "InvalidAfterReboot", false),
                new XElement(Schema + "Timeout", "PT0S")));
        }

        private static XElement VideoSource(XName name, JsonNode source)
        {
            return new XElement(name, new XAttribute("token", (string)source["token"]),
                new XElement(Schema + "Name", (string)source["name"]),
                new XElement(Schema + "UseCount", (int)source["useCount"]),
                new XElement(Schema + "SourceToken", (string)source["sourceToken"]),
                new XElement(Schema + "Bounds", new XAttribute("x", (int)source["x"]), new XAttribute("y", (int)source["y"]),
                    new XAttribute("width", (int)source["width"]), new XAttribute("height", (int)source["height"])));
        }

        private static async Task AnswerSnapshot(HttpContext context, JsonNode camera)
        {
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{camera["username"]}:{camera["password"]}"));
            if (context.Request.Headers.Authorization != "Basic " + credentials)
            {
                context.Response.StatusCode = 401;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"camera\"";
                return;
            }

            if (Find(camera["profiles"], (string)context.Request.RouteValues["token"]) == null)
            {
                context.Response.StatusCode = 404;
                return;
            }

            using var image = new Image<Rgb24>(640, 480);
            var shade = (byte)((int)camera["port"] * 37);
            for (var y = 0; y < image.Height; y++)
            {
                for (var x = 0; x < image.Width; x++)
                {
                    image[x, y] = new Rgb24((byte)(x * 255 / image.Width), (byte)(y * 255 / image.Height), shade);
                }
            }

            using var jpeg = new MemoryStream();
            await image.SaveAsJpegAsync(jpeg);
            context.Response.ContentType = "image/jpeg";
            await context.Response.Body.WriteAsync(jpeg.ToArray());
        }

        private static async Task AnswerProbes(UdpClient udp, JsonNode[] cameras)
        {
            while (true)
            {
                UdpReceiveResult datagram;
                try
                {
                    datagram = await udp.ReceiveAsync();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                // A datagram that is not well-formed XML, or a Probe without a Header, throws and
                // ends probe answering for the rest of the run, where a real device would just
                // drop the message.
                var probe = XElement.Parse(Encoding.UTF8.GetString(datagram.Buffer));
                if (probe.Element(Soap + "Body")?.Element(Wsd + "Probe") == null)
                {
                    continue;
                }

                // Every camera answers every Probe, each in its own datagram, whatever Types or
                // Scopes the Probe asks for; real devices reply only when they match those
                // filters.
                foreach (var camera in cameras)
                {
                    var scopes = new[] { "type/video_encoder", $"hardware/{camera["model"]}", $"name/{camera["name"]}", $"location/{camera["location"]}" }
                        .Select(scope => "onvif://www.onvif.org/" + Uri.EscapeDataString(scope).Replace("%2F", "/"));
                    var match = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "dn", Network),
                        new XElement(Soap + "Header",
                            new XElement(Wsa + "MessageID", "uuid:" + Guid.NewGuid()),
                            new XElement(Wsa + "RelatesTo", (string)probe.Element(Soap + "Header").Element(Wsa + "MessageID")),
                            new XElement(Wsa + "To", "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous"),
                            new XElement(Wsa + "Action", "http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches")),
                        new XElement(Soap + "Body", new XElement(Wsd + "ProbeMatches", new XElement(Wsd + "ProbeMatch",
                            new XElement(Wsa + "EndpointReference", new XElement(Wsa + "Address", "urn:uuid:" + camera["id"])),
                            new XElement(Wsd + "Types", "dn:NetworkVideoTransmitter"),
                            new XElement(Wsd + "Scopes", string.Join(" ", scopes)),
                            new XElement(Wsd + "XAddrs", ServiceUri(camera, "device_service")),
                            new XElement(Wsd + "MetadataVersion", 1)))));
                    await udp.SendAsync(Encoding.UTF8.GetBytes(match.ToString(SaveOptions.DisableFormatting)), datagram.RemoteEndPoint);
                }
            }
        }
    }
}
