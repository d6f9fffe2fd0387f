/*
 * The device-information, logging and IoT Edge config jobs, and the agent's error paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AzurePercept.Agents;
using Microsoft.AzurePercept.Agents.Common;
using Microsoft.AzurePercept.Agents.Core.Managers;
using Microsoft.AzurePercept.Agents.Core.Observability;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agents.Tests
{
    /// <summary>
    /// Checks the agent both through a running host and through its parts: device information, log
    /// level and Application Insights reporting chosen by the observability config, refusal of
    /// unknown types at each config level, mapping of errors to HTTP status, and parsing of IoT
    /// Edge provisioning config from TOML and YAML. Console checks capture Console.Out around a
    /// call with ConsoleOutput, and file-based checks write temporary files with Write or
    /// AgentHost.WriteConfig. These tests touch process-wide state such as Console.Out and the
    /// Observer singleton, and the assembly-wide setting that disables parallel runs keeps them
    /// from interleaving.
    /// </summary>
    public class AgentTests
    {
        [Fact]
        public async Task DeviceInformationDescribesThisMachine()
        {
            await using var agent = await AgentHost.StartAsync(AgentHost.ExampleConfig);

            var (status, body) = await agent.GetAsync("deviceInformation");

            Assert.Equal(HttpStatusCode.OK, status);
            var info = JsonNode.Parse(body);
            Assert.Equal(RuntimeInformation.OSArchitecture.ToString(), (string)info["processorArchitecture"]);
            // The expected values are read from the same machine, so this check needs a Linux host
            // where /proc/sys/kernel/osrelease exists.
            Assert.Equal(File.ReadAllText("/proc/sys/kernel/osrelease").Trim(), (string)info["firmwareVersion"]);
            Assert.False(string.IsNullOrEmpty((string)info["osName"]));
            Assert.False(string.IsNullOrEmpty((string)info["agentVersion"]));
            // Free memory must be at least 1 and no more than the total, so a zero reading fails.
            Assert.InRange((double)info["freeMemory"], 1, (double)info["totalMemory"]);
            Assert.InRange((double)info["freeStorage"], 1, (double)info["totalStorage"]);
        }

        [Fact]
        public void LogLevelFromSettingsFileFiltersConsoleAndFollowsRewrite()
        {
            var settings = Path.GetTempFileName();
            // The settings file sets the app named 'agent' to Warning; logLevelAppName below
            // selects that entry.
            File.WriteAllText(settings, "{\"logLevel\":{\"agent\":\"Warning\"}}");
            // The whole observability block is replaced with a configPath block, so the log level
            // comes from the settings file.
            var config = AgentHost.WriteConfig(c => c["observability"] = new JsonObject()
            {
                ["type"] = "configPath",
                ["configPath"] = settings,
                ["logLevelAppName"] = "agent"
            });

            // With the level at Warning, Build must print no 'LogLevel is' line.
            Assert.DoesNotContain("LogLevel is", ConsoleOutput(() => Program.Build(new[] { config })));

            // The rewrite goes through Observer.GetInstance() after Build, and must both change
            // the settings file and print the new level, as the asserts below check.
            var output = ConsoleOutput(() => Observer.GetInstance().WriteConfigToFile(JObject.Parse("{\"logLevel\":{\"agent\":\"Information\"}}")));

            Assert.Contains("\"Information\"", File.ReadAllText(settings));
            Assert.Contains("The perceptagent LogLevel is: Information", output);
            // This config has no enableAzureMonitor, so the output states that logs are not sent
            // to Application Insights.
            Assert.Contains("not send logs to appinsights", output);
        }

        [Fact]
        public void InlineSettingsWithMonitorEnabledSendToApplicationInsights()
        {
            var config = AgentHost.WriteConfig(c =>
            {
                // The connection string points ingestion at a local address, so Build can set up
                // Application Insights without reaching the public service.
                c["observability"]["backendUrl"] = "InstrumentationKey=00000000-0000-0000-0000-000000000001;IngestionEndpoint=http://127.0.0.1:9/";
                c["observability"]["enableAzureMonitor"] = true;
            });

            // Only the start of the printed connection string is checked.
            Assert.Contains("send logs to appinsights: InstrumentationKey=", ConsoleOutput(() => Program.Build(new[] { config })));
        }

        [Theory]
        [InlineData("observability", State.ConfigurationError)]
        [InlineData("agent", State.ConfigurationError)]
        [InlineData("manager", State.InternalServerError)]
        [InlineData("provider", State.ConfigurationError)]
        public void UnknownTypesInConfigAreRefused(string part, State expected)
        {
            var config = AgentHost.WriteConfig(c =>
            {
                // The paths assume the example config's layout: agents[0] has at least two
                // managers, and the first has a 'thisDevice' provider. An unknown manager type
                // gives InternalServerError, while the other levels give ConfigurationError.
                var node = part switch
                {
                    "observability" => c["observability"],
                    "agent" => c["agents"][0],
                    "manager" => c["agents"][0]["managers"][1],
                    _ => c["agents"][0]["managers"][0]["providers"]["thisDevice"]
                };
                node["type"] = "unknown";
            });

            // Build itself throws, before any host is started.
            var error = Assert.Throws<AgentException>(() => Program.Build(new[] { config }));
            Assert.Equal(expected, error.State);
        }

        [Fact]
        public async Task ErrorsBecomeHttpStatus()
        {
            await using var agent = await AgentHost.StartAsync(AgentHost.ExampleConfig);

            // A camera job with no body is refused with 400 and the JSON string "empty request
            // body".
            var (status, body) = await agent.GetAsync("sensors/cameras/dnsinfo");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("\"empty request body\"", body);

            (status, _) = await agent.GetAsync("sensors/cameras/mediaprofiles", "not json");
            Assert.Equal(HttpStatusCode.InternalServerError, status);
        }

        [Fact]
        public void IoTEdgeConfigIsReadFromTomlAndYaml()
        {
            var manager = new AzureIoTEdgeConfigManager();
            // The system config file is one the agent may only read: read-only, and immutable, as root ignores the mode.
            var systemConfig = Write("[provisioning]\nsource = \"manual\"\nconnection_string = \"HostName=hub.test;DeviceId=edge1;SharedAccessKey=a2V5\"\n");
            // Setting the immutable flag with chattr needs root rights; WaitForExit ensures the
            // flag is set before parsing.
            File.SetUnixFileMode(systemConfig, UnixFileMode.UserRead | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            Process.Start("chattr", new[] { "+i", systemConfig }).WaitForExit();
            AzureIoTEdgeConfigManager manual;
            try
            {
                manual = manager.ParseTomlConfig(systemConfig);
            }
            finally
            {
                // Clearing the flag in finally keeps the temporary file removable even when
                // parsing throws.
                Process.Start("chattr", new[] { "-i", systemConfig }).WaitForExit();
            }
            Assert.Equal("manual", manual.Provisioning.Source);
            Assert.Equal("HostName=hub.test;DeviceId=edge1;SharedAccessKey=a2V5", manual.Provisioning.ConnectionString);

            // The symmetric key is given as an inline table with a 'value' field, and the parser
            // must return it as the plain key.
            var dps = manager.ParseTomlConfig(Write(
                "[provisioning]\nsource = \"dps\"\nglobal_endpoint = \"https://dps.test/\"\nid_scope = \"0ne0001\"\n" +
                "[provisioning.attestation]\nmethod = \"symmetric_key\"\nregistration_id = \"edge1\"\nsymmetric_key = { value = \"c2VjcmV0\" }\n"));
            Assert.Equal(("dps", "https://dps.test/", "0ne0001"), (dps.Provisioning.Source, dps.Provisioning.GlobalEndpoint, dps.Provisioning.IdScope));
            Assert.Equal(("symmetric_key", "edge1", "c2VjcmV0"), (dps.Provisioning.Method, dps.Provisioning.RegistrationId, dps.Provisioning.SymmetricKey));

            // The YAML form uses scope_id instead of id_scope and a plain symmetric_key, yet must
            // fill the same IdScope and SymmetricKey properties.
            var yaml = manager.ParseYamlConfig(Write(
                "provisioning:\n  source: \"dps\"\n  global_endpoint: \"https://dps.test/\"\n  scope_id: \"0ne0002\"\n" +
                "  attestation:\n    method: \"symmetric_key\"\n    registration_id: \"edge2\"\n    symmetric_key: \"a2V5\"\n"));
            Assert.Equal(("dps", "https://dps.test/", "0ne0002"), (yaml.Provisioning.Source, yaml.Provisioning.GlobalEndpoint, yaml.Provisioning.IdScope));
            Assert.Equal(("symmetric_key", "edge2", "a2V5"), (yaml.Provisioning.Method, yaml.Provisioning.RegistrationId, yaml.Provisioning.SymmetricKey));
        }

        [Fact]
        public void IoTEdgeConfigRefusesUnknownSourceAndMissingFile()
        {
            var manager = new AzureIoTEdgeConfigManager();
            // An unrecognised source such as 'tpm' throws NotImplementedException, while a missing
            // file yields null instead of an exception.
            Assert.Throws<NotImplementedException>(() => manager.ParseTomlConfig(Write("[provisioning]\nsource = \"tpm\"\n")));
            Assert.Null(manager.ParseTomlConfig("/nonexistent/config.toml"));
            Assert.Null(manager.ParseYamlConfig("/nonexistent/config.yaml"));
        }

        private static string ConsoleOutput(Action action)
        {
            // Console.Out is process-wide, so it is restored in finally even when the action
            // throws, as it does in UnknownTypesInConfigAreRefused.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }

        private static string Write(string text)
        {
            // The temporary files are left in place after the test.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }
    }
}
