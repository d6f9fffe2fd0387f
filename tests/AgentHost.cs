/*
 * Starts the agent in the test process as its start command does, on a free port of 127.0.0.1,
 * and sends it requests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AzurePercept.Agents;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agents.Tests
{
    public sealed class AgentHost : IAsyncDisposable
    {
        private readonly WebApplication app;
        private readonly HttpClient client;

        private AgentHost(WebApplication app)
        {
            this.app = app;
            this.client = new HttpClient() { BaseAddress = new Uri(app.Urls.First()) };
        }

        /// <summary>
        /// Resolved in the test output directory; it is used unchanged by most tests and is the
        /// base that WriteConfig edits.
        /// </summary>
        public static string ExampleConfig => Path.Combine(AppContext.BaseDirectory, "agent.config.json");

        /// <summary>The example config, changed by the caller, written to a new file.</summary>
        public static string WriteConfig(Action<JsonNode> change)
        {
            var config = JsonNode.Parse(File.ReadAllText(ExampleConfig));
            change(config);
            var path = Path.GetTempFileName();
            File.WriteAllText(path, config.ToJsonString());
            return path;
        }

        public static async Task<AgentHost> StartAsync(string configPath)
        {
            // Port 0 lets the operating system pick a free port.
            var app = Program.Build(new[] { configPath, "--urls", "http://127.0.0.1:0" });
            await app.StartAsync();
            return new AgentHost(app);
        }

        public async Task<(HttpStatusCode Status, string Body)> GetAsync(string route, string body = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/v1/deviceManagement/" + route);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }

            var response = await this.client.SendAsync(request);
            // The body is read for every status, so tests can check error replies too.
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        public async ValueTask DisposeAsync()
        {
            this.client.Dispose();
            await this.app.StopAsync();
            await this.app.DisposeAsync();
        }
    }
}
