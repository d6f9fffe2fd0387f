/*
 * A camera's device service: created from its device service address, it asks the camera for
 * its media service address, and reads the camera's DNS settings and identity.
 */
namespace OnvifCamera
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Microsoft.AzurePercept.Agents.Core.Models;

    public class CameraManager
    {
        private static readonly XNamespace Device = OnvifClient.Device;
        private static readonly XNamespace Schema = OnvifClient.Schema;

        /// <summary>
        /// One client per camera, so every device call and the media controller built from this
        /// manager share the same credentials and HTTP client.
        /// </summary>
        private readonly OnvifClient client;
        private readonly Uri deviceUri;
        /// <summary>
        /// Set once inside CreateCameraManager; the constructor is private, so every instance has
        /// it before CreateMediaController can run.
        /// </summary>
        private Uri mediaUri;

        private CameraManager(Uri deviceUri, OnvifClient client)
        {
            this.deviceUri = deviceUri;
            this.client = client;
        }

        public static async Task<CameraManager> CreateCameraManager(Uri uri, string user, string password)
        {
            // An address with an empty or "/" path gets the ONVIF device service path appended; an
            // address that already has a path is used as given.
            if (uri.AbsolutePath == "/")
            {
                uri = new Uri(uri, "/onvif/device_service");
            }

            var manager = new CameraManager(uri, new OnvifClient(user, password));
            // GetCapabilities asks only for the Media category; the first Media XAddr becomes the
            // media address, and First throws when the reply has none.
            var reply = await manager.client.CallAsync(uri, new XElement(Device + "GetCapabilities", new XElement(Device + "Category", "Media"))).ConfigureAwait(false);
            manager.mediaUri = new Uri(reply.Descendants(Schema + "Media").Elements(Schema + "XAddr").First().Value);
            return manager;
        }

        public async Task<DNSInfo> GetDNS()
        {
            var reply = await this.client.CallAsync(this.deviceUri, new XElement(Device + "GetDNS")).ConfigureAwait(false);
            var info = reply.Element(Device + "DNSInformation");
            // For each DNSFromDHCP or DNSManual entry takes its IPv4 address, else its IPv6
            // address; an entry with neither yields null in the array.
            string[] Addresses(string name) => info.Elements(Schema + name)
                .Select(e => (e.Element(Schema + "IPv4Address") ?? e.Element(Schema + "IPv6Address"))?.Value).ToArray();

            // FromDHCP is required: the bool cast throws when the element is missing, while absent
            // lists just give empty arrays.
            return new DNSInfo()
            {
                FromDHCP = (bool)info.Element(Schema + "FromDHCP"),
                SearchDomains = info.Elements(Schema + "SearchDomain").Select(e => e.Value).ToArray(),
                DNSFromDHCP = Addresses("DNSFromDHCP"),
                DNSManual = Addresses("DNSManual")
            };
        }

        public async Task<DeviceInformation> GetCameraInfo()
        {
            var reply = await this.client.CallAsync(this.deviceUri, new XElement(Device + "GetDeviceInformation")).ConfigureAwait(false);
            // The string casts give null for any field the reply leaves out, so a missing identity
            // field stays null instead of throwing.
            return new DeviceInformation()
            {
                Manufacturer = (string)reply.Element(Device + "Manufacturer"),
                Model = (string)reply.Element(Device + "Model"),
                FirmwareVersion = (string)reply.Element(Device + "FirmwareVersion")
            };
        }

        public MediaClientController CreateMediaController()
        {
            // The controller gets this manager's client and media address, so media calls carry
            // the same credentials.
            return new MediaClientController(this.client, this.mediaUri);
        }
    }
}
