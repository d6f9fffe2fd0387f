/*
 * A camera's media service: its profiles, stream and snapshot addresses, and video source
 * configurations. The snapshot is fetched with the camera's credentials.
 */
namespace OnvifCamera
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Xml.Linq;

    public class MediaClientController
    {
        private static readonly XNamespace Media = OnvifClient.Media;
        private static readonly XNamespace Schema = OnvifClient.Schema;

        private readonly OnvifClient client;
        /// <summary>
        /// The media service address that CameraManager read from GetCapabilities; every call here
        /// posts to it.
        /// </summary>
        private readonly Uri mediaUri;

        /// <summary>
        /// Internal, so controllers come only from CameraManager.CreateMediaController, which
        /// supplies the shared client and address.
        /// </summary>
        internal MediaClientController(OnvifClient client, Uri mediaUri)
        {
            this.client = client;
            this.mediaUri = mediaUri;
        }

        public async Task<ProfileInfo[]> GetCameraProfilesAsync()
        {
            var reply = await this.client.CallAsync(this.mediaUri, new XElement(Media + "GetProfiles")).ConfigureAwait(false);
            // Each Profiles element becomes one ProfileInfo; the null-conditional reads and
            // nullable casts leave encoder fields null when a profile has no encoder configuration
            // or lacks one of its elements.
            return reply.Elements(Media + "Profiles").Select(profile =>
            {
                var encoder = profile.Element(Schema + "VideoEncoderConfiguration");
                var source = profile.Element(Schema + "VideoSourceConfiguration");
                // Token comes from the profile's token attribute and is the value
                // GetStreamUriAsync and GetSnapshotAsync take as profileToken.
                return new ProfileInfo()
                {
                    Name = (string)profile.Element(Schema + "Name"),
                    Token = (string)profile.Attribute("token"),
                    VideoSource = source == null ? null : ReadSourceConfig(source),
                    Encoding = (string)encoder?.Element(Schema + "Encoding"),
                    Width = (int?)encoder?.Element(Schema + "Resolution")?.Element(Schema + "Width"),
                    Height = (int?)encoder?.Element(Schema + "Resolution")?.Element(Schema + "Height"),
                    Quality = (float?)encoder?.Element(Schema + "Quality"),
                    FrameRateLimit = (int?)encoder?.Element(Schema + "RateControl")?.Element(Schema + "FrameRateLimit"),
                    BitrateLimit = (int?)encoder?.Element(Schema + "RateControl")?.Element(Schema + "BitrateLimit")
                };
            }).ToArray();
        }

        public async Task<string> GetStreamUriAsync(string profileToken, StreamType streamType, TransportProtocol protocol)
        {
            // Stream names become ONVIF values by inserting a hyphen: RTPUnicast is sent as
            // "RTP-Unicast" and RTPMulticast as "RTP-Multicast"; the protocol is sent as its enum
            // name, e.g. "RTSP".
            var request = new XElement(Media + "GetStreamUri",
                new XElement(Media + "StreamSetup",
                    new XElement(Schema + "Stream", streamType.ToString().Replace("RTP", "RTP-")),
                    new XElement(Schema + "Transport", new XElement(Schema + "Protocol", protocol.ToString()))),
                new XElement(Media + "ProfileToken", profileToken));
            var reply = await this.client.CallAsync(this.mediaUri, request).ConfigureAwait(false);
            // The address is returned exactly as the camera reports it; a reply without MediaUri
            // or Uri throws NullReferenceException.
            return reply.Element(Media + "MediaUri").Element(Schema + "Uri").Value;
        }

        public async Task<SourceConfig[]> GetSourceConfigsAsync()
        {
            var reply = await this.client.CallAsync(this.mediaUri, new XElement(Media + "GetVideoSourceConfigurations")).ConfigureAwait(false);
            // One SourceConfig per Configurations element, read by the same parser that fills a
            // profile's VideoSource.
            return reply.Elements(Media + "Configurations").Select(ReadSourceConfig).ToArray();
        }

        public async Task<SourceConfig> GetSourceConfigAsync(string token)
        {
            // Asks for a single configuration by token, e.g. a Token value that
            // GetSourceConfigsAsync returned.
            var request = new XElement(Media + "GetVideoSourceConfiguration", new XElement(Media + "ConfigurationToken", token));
            var reply = await this.client.CallAsync(this.mediaUri, request).ConfigureAwait(false);
            return ReadSourceConfig(reply.Element(Media + "Configuration"));
        }

        /// <summary>
        /// Two steps: ask the media service for the snapshot address, then fetch it with a plain
        /// HTTP GET on the shared client, returning the raw image bytes.
        /// </summary>
        public async Task<byte[]> GetSnapshotAsync(string profileToken)
        {
            var request = new XElement(Media + "GetSnapshotUri", new XElement(Media + "ProfileToken", profileToken));
            var reply = await this.client.CallAsync(this.mediaUri, request).ConfigureAwait(false);
            return await this.client.DownloadAsync(new Uri(reply.Element(Media + "MediaUri").Element(Schema + "Uri").Value)).ConfigureAwait(false);
        }

        /// <summary>
        /// Token, Name and SourceToken may be absent and stay null, and Bounds stays null when
        /// missing, but UseCount and each bounds attribute use non-nullable int casts and throw
        /// when absent.
        /// </summary>
        private static SourceConfig ReadSourceConfig(XElement config)
        {
            var bounds = config.Element(Schema + "Bounds");
            return new SourceConfig()
            {
                Token = (string)config.Attribute("token"),
                Name = (string)config.Element(Schema + "Name"),
                UseCount = (int)config.Element(Schema + "UseCount"),
                SourceToken = (string)config.Element(Schema + "SourceToken"),
                Bounds = bounds == null ? null : new Bounds()
                {
                    X = (int)bounds.Attribute("x"),
                    Y = (int)bounds.Attribute("y"),
                    Width = (int)bounds.Attribute("width"),
                    Height = (int)bounds.Attribute("height")
                }
            };
        }
    }
}
