/*
 * Sends ONVIF requests as SOAP 1.2 over HTTP. When a user name is given, each request carries a
 * WS-Security UsernameToken with a password digest, and plain HTTP downloads use the same
 * credentials. A SOAP fault in the reply is thrown as an OnvifException.
 */
namespace OnvifCamera
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml.Linq;

    public class OnvifException : Exception
    {
        public OnvifException(string message) : base(message)
        {
        }
    }

    internal class OnvifClient
    {
        /// <summary>
        /// Shared with the other ONVIF classes so requests are built, and replies read, in the same
        /// namespaces.
        /// </summary>
        public static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        public static readonly XNamespace Device = "http://www.onvif.org/ver10/device/wsdl";
        public static readonly XNamespace Media = "http://www.onvif.org/ver10/media/wsdl";
        public static readonly XNamespace Schema = "http://www.onvif.org/ver10/schema";
        private static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private static readonly XNamespace Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private const string DigestType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest";
        private const string Base64Type = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";

        private readonly string user;
        private readonly string password;
        private readonly HttpClient http;

        public OnvifClient(string user, string password)
        {
            this.user = user;
            // A null password becomes empty, so the digest and the network credential always get a
            // string.
            this.password = password ?? string.Empty;
            var handler = new HttpClientHandler();
            // With a user name, the handler also answers HTTP authentication challenges, so SOAP
            // posts and DownloadAsync can pass HTTP auth as well as WS-Security.
            if (!string.IsNullOrEmpty(user))
            {
                handler.Credentials = new NetworkCredential(user, this.password);
            }
            // Each request may take ten seconds; a slower camera makes the call throw
            // TaskCanceledException.
            this.http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        }

        public async Task<XElement> CallAsync(Uri address, XElement request)
        {
            // With no user, CreateSecurityHeader returns null and XElement skips null content, so
            // an empty Header is sent.
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Header", this.CreateSecurityHeader()), new XElement(Soap + "Body", request));
            var content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/soap+xml");
            using var response = await this.http.PostAsync(address, content).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // An error status whose body mentions Fault is still parsed so the SOAP fault reaches
            // the caller as an OnvifException; any other error status throws HttpRequestException.
            if (!response.IsSuccessStatusCode && !text.Contains("Fault"))
            {
                response.EnsureSuccessStatusCode();
            }

            var body = XDocument.Parse(text).Root.Element(Soap + "Body");
            var fault = body.Element(Soap + "Fault");
            if (fault != null)
            {
                // Joins the nested Value codes with slashes, e.g. Sender then ter:NotAuthorized
                // gives "Sender/ter:NotAuthorized"; only the first Text goes into the message.
                var code = string.Join("/", fault.Descendants(Soap + "Value").Select(v => v.Value));
                throw new OnvifException($"SOAP fault {code}: {fault.Descendants(Soap + "Text").FirstOrDefault()?.Value}");
            }

            // The first child of Body is the operation's response element, which callers read
            // from.
            return body.Elements().First();
        }

        public Task<byte[]> DownloadAsync(Uri uri)
        {
            // A plain GET with no SOAP envelope; the shared handler supplies HTTP credentials when
            // a user was given.
            return this.http.GetByteArrayAsync(uri);
        }

        private XElement CreateSecurityHeader()
        {
            if (string.IsNullOrEmpty(this.user))
            {
                return null;
            }

            // A fresh 16-byte nonce and timestamp per request, so each header's digest differs.
            var nonce = RandomNumberGenerator.GetBytes(16);
            // UTC in ISO form with milliseconds and a Z suffix; this exact text is both hashed and
            // sent as Created.
            var created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            // Digest is SHA-1 over the nonce bytes followed by the UTF-8 bytes of created and
            // password; the camera rebuilds it from the Nonce and Created sent below, so those
            // must be the same bytes that were hashed.
            var digest = SHA1.HashData(nonce.Concat(Encoding.UTF8.GetBytes(created + this.password)).ToArray());
            // mustUnderstand="1" tells the camera it has to process the Security header rather
            // than ignore it.
            return new XElement(Wsse + "Security", new XAttribute(Soap + "mustUnderstand", "1"),
                new XElement(Wsse + "UsernameToken",
                    new XElement(Wsse + "Username", this.user),
                    new XElement(Wsse + "Password", new XAttribute("Type", DigestType), Convert.ToBase64String(digest)),
                    new XElement(Wsse + "Nonce", new XAttribute("EncodingType", Base64Type), Convert.ToBase64String(nonce)),
                    new XElement(Wsu + "Created", created)));
        }
    }
}
