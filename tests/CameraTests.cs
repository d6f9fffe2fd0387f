/*
 * The camera jobs, from a request to the agent through the ONVIF client to the camera stand-in
 * and back. The fixture starts the stand-in with its sample cameras and points discovery at it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CameraStandIn;
using Microsoft.AspNetCore.Builder;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using Xunit;

namespace Agents.Tests
{
    public sealed class CamerasFixture : IAsyncLifetime
    {
        private WebApplication standIn;

        public AgentHost Agent { get; private set; }

        public async Task InitializeAsync()
        {
            this.standIn = StandIn.Start(Path.Combine(AppContext.BaseDirectory, "cameras.json"));
            // This is set before the agent is built, so the agent started next sees it.
            Environment.SetEnvironmentVariable("ONVIF_DISCOVERY_ENDPOINT", "127.0.0.1:13702");
            this.Agent = await AgentHost.StartAsync(AgentHost.ExampleConfig);
        }

        public async Task DisposeAsync()
        {
            await this.Agent.DisposeAsync();
            await this.standIn.StopAsync();
        }
    }

    public class CameraTests : IClassFixture<CamerasFixture>
    {
        /// <summary>
        /// These are the entrance camera's connection fields; tests place them between braces,
        /// sometimes followed by more fields.
        /// </summary>
        private const string Entrance = "\"uri\":\"http://127.0.0.1:18081\",\"username\":\"admin\",\"password\":\"entrance-pass\"";
        private readonly AgentHost agent;

        public CameraTests(CamerasFixture fixture)
        {
            this.agent = fixture.Agent;
        }

        /// <summary>
        /// Any status other than 200 fails the test with the reply text as the message; otherwise
        /// the body is parsed.
        /// </summary>
        private async Task<JsonNode> Get(string job, string body)
        {
            var (status, reply) = await this.agent.GetAsync("sensors/cameras/" + job, body);
            Assert.True(status == HttpStatusCode.OK, reply);
            return JsonNode.Parse(reply);
        }

        [Fact]
        public async Task DiscoveryFindsBothCameras()
        {
            // The duration of 1000 is passed to the discovery job, and sorting by Name gives a
            // fixed order, with Entrance Camera at index 0 and Yard Camera at index 1.
            var cameras = (await Get("discovery", "{\"duration\":1000}")).AsArray().OrderBy(c => (string)c["Name"]).ToArray();

            Assert.Equal(new[] { "Entrance Camera", "Yard Camera" }, cameras.Select(c => (string)c["Name"]));
            Assert.Equal("5b3e1c2a-7d41-4f0e-9a63-0c1d2e3f4a51", (string)cameras[0]["Id"]);
            Assert.Equal("SI-2100", (string)cameras[0]["Model"]);
            Assert.Equal("Building1/Entrance", (string)cameras[0]["Location"]);
            Assert.Contains("onvif://www.onvif.org/hardware/SI-2100", cameras[0]["Scopes"].AsArray().Select(s => (string)s));
            // The yard camera's XAddrs uses port 18082, the port DeviceInfoOfCamera connects to.
            Assert.Equal("http://127.0.0.1:18082/onvif/device_service", (string)cameras[1]["XAddrs"][0]);
        }

        [Fact]
        public async Task MediaProfilesAreListed()
        {
            var profiles = (await Get("mediaprofiles", "{" + Entrance + "}")).AsArray();

            // Profiles are compared in the order the reply lists them.
            Assert.Equal(new[] { "profile_main", "profile_sub" }, profiles.Select(p => (string)p["Token"]));
            Assert.Equal(("SubStream", "H264", 640, 360, 15), ((string)profiles[1]["Name"], (string)profiles[1]["Encoding"], (int)profiles[1]["Width"], (int)profiles[1]["Height"], (int)profiles[1]["FrameRateLimit"]));
            Assert.Equal("source_1", (string)profiles[1]["VideoSource"]["SourceToken"]);
        }

        [Fact]
        public async Task RtspStreamUriOfProfile()
        {
            var uri = await Get("rtspstreamuri", "{" + Entrance + ",\"mediaprofiletoken\":\"profile_sub\"}");

            // The reply is a bare JSON string, not an object.
            Assert.Equal("rtsp://127.0.0.1:8554/entrance/sub", (string)uri);
        }

        [Fact]
        public async Task DnsInfoOfCamera()
        {
            var dns = await Get("dnsinfo", "{" + Entrance + "}");

            Assert.False((bool)dns["FromDHCP"]);
            Assert.Equal("cameras.local", (string)dns["SearchDomains"][0]);
            Assert.Equal("127.0.0.53", (string)dns["DNSManual"][0]);
        }

        [Fact]
        public async Task DeviceInfoOfCamera()
        {
            // The yard camera has its own user and password, separate from the entrance camera's.
            var info = await Get("deviceinfo", "{\"uri\":\"http://127.0.0.1:18082\",\"username\":\"operator\",\"password\":\"yard-pass\"}");

            Assert.Equal(("StandIn Optics", "SI-3300", "3.0.7"), ((string)info["manufacturer"], (string)info["model"], (string)info["firmwareVersion"]));
        }

        [Fact]
        public async Task VideoSourceConfigsAreListed()
        {
            var configs = (await Get("videosourceconfigs", "{" + Entrance + "}")).AsArray();

            // The entrance camera must report exactly one video source config.
            var config = Assert.Single(configs);
            Assert.Equal(("vsconf_1", "EntranceSource", 2, 1920), ((string)config["Token"], (string)config["Name"], (int)config["UseCount"], (int)config["Bounds"]["Width"]));
        }

        [Fact]
        public async Task VideoSourceConfigByToken()
        {
            // The field is named videosourcetoken but is given the config token vsconf_1, and the
            // reply carries source_1 as its SourceToken.
            var config = await Get("videosourceconfig", "{" + Entrance + ",\"videosourcetoken\":\"vsconf_1\"}");

            Assert.Equal(("vsconf_1", "source_1", 1080), ((string)config["Token"], (string)config["SourceToken"], (int)config["Bounds"]["Height"]));
        }

        [Fact]
        public async Task SnapshotIsResizedJpeg()
        {
            var base64 = await Get("snapshot", "{" + Entrance + ",\"mediaprofiletoken\":\"profile_main\"}");

            // The reply is a base64 string, and its decoded bytes must be a JPEG image.
            var jpeg = Convert.FromBase64String((string)base64);
            Assert.IsType<JpegFormat>(Image.DetectFormat(jpeg));
            var info = Image.Identify(jpeg);
            Assert.Equal((308, 178), (info.Width, info.Height));
        }

        [Fact]
        public async Task EmptyBodyIsBadRequest()
        {
            // This covers every camera job except discovery and mediaprofiles; with no body,
            // GetAsync sends no content.
            foreach (var job in new[] { "rtspstreamuri", "dnsinfo", "deviceinfo", "videosourceconfigs", "videosourceconfig", "snapshot" })
            {
                Assert.Equal(HttpStatusCode.BadRequest, (await this.agent.GetAsync("sensors/cameras/" + job)).Status);
            }
        }

        /// <summary>
        /// A wrong password gives 500 on deviceinfo but 502 on rtspstreamuri, while unknown tokens
        /// give 500; in each case the fault name must appear in the body.
        /// </summary>
        [Theory]
        [InlineData("deviceinfo", "\"password\":\"wrong\"", HttpStatusCode.InternalServerError, "NotAuthorized")]
        [InlineData("rtspstreamuri", "\"password\":\"wrong\",\"mediaprofiletoken\":\"profile_main\"", HttpStatusCode.BadGateway, "NotAuthorized")]
        [InlineData("videosourceconfig", "\"password\":\"entrance-pass\",\"videosourcetoken\":\"unknown\"", HttpStatusCode.InternalServerError, "NoConfig")]
        [InlineData("snapshot", "\"password\":\"entrance-pass\",\"mediaprofiletoken\":\"unknown\"", HttpStatusCode.InternalServerError, "NoProfile")]
        public async Task CameraFaultsEndInProviderErrorStatus(string job, string fields, HttpStatusCode expected, string fault)
        {
            // Each case adds its own fields after the entrance camera's uri and username.
            var (status, body) = await this.agent.GetAsync("sensors/cameras/" + job, "{\"uri\":\"http://127.0.0.1:18081\",\"username\":\"admin\"," + fields + "}");

            Assert.Equal(expected, status);
            Assert.Contains(fault, body);
        }
    }
}
