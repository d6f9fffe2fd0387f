/*
 * What the ONVIF client reads from a camera, and the stream setup it asks for.
 */
namespace OnvifCamera
{
    /// <summary>
    /// Only the two RTP kinds exist; GetStreamUriAsync turns their names into the values sent to
    /// the camera.
    /// </summary>
    public enum StreamType
    {
        RTPUnicast,
        RTPMulticast
    }

    /// <summary>
    /// The names are sent to the camera as written, so they stay upper case.
    /// </summary>
    public enum TransportProtocol
    {
        UDP,
        TCP,
        RTSP,
        HTTP
    }

    /// <summary>
    /// The DNS arrays hold null for any entry that had neither an IPv4 nor an IPv6 address.
    /// </summary>
    public class DNSInfo
    {
        public bool FromDHCP { get; set; }
        public string[] SearchDomains { get; set; }
        public string[] DNSFromDHCP { get; set; }
        public string[] DNSManual { get; set; }
    }

    /// <summary>
    /// Rectangle read from a source configuration's x, y, width and height attributes.
    /// </summary>
    public class Bounds
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class SourceConfig
    {
        public string Token { get; set; }
        public string Name { get; set; }
        public int UseCount { get; set; }
        public string SourceToken { get; set; }
        public Bounds Bounds { get; set; }
    }

    public class ProfileInfo
    {
        public string Name { get; set; }
        public string Token { get; set; }
        public SourceConfig VideoSource { get; set; }
        public string Encoding { get; set; }
        /// <summary>
        /// These encoder figures are nullable because a profile may lack an encoder configuration
        /// or any of these elements.
        /// </summary>
        public int? Width { get; set; }
        public int? Height { get; set; }
        public float? Quality { get; set; }
        public int? FrameRateLimit { get; set; }
        public int? BitrateLimit { get; set; }
    }

    public class DiscoveryResponse
    {
        /// <summary>
        /// The bare endpoint UUID, also the key that collapses duplicate replies during discovery.
        /// </summary>
        public string Id { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public string[] Scopes { get; set; }
        /// <summary>
        /// Service addresses from the match's space-separated XAddrs; empty when the element is
        /// missing.
        /// </summary>
        public string[] XAddrs { get; set; }
    }
}
