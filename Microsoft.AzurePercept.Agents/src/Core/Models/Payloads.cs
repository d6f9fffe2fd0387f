/*
 * Camera request bodies: each carries a device address and credentials, and the subclasses add a
 * profile or video source token.
 */
namespace Core.Models
{
    public class RequestPayload
    {
        public string uri { get; set; }
        public string username { get; set; }
        public string password { get; set; }
    }

    public class MediaProfilePayload : RequestPayload
    {
        public string mediaprofiletoken { get; set; }
    }

    public class VideoConfigRequestPayload : RequestPayload
    {
        public string videosourcetoken { get; set; }
    }
}
