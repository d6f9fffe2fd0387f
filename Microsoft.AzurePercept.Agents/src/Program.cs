/*
 * Starts the agent: reads the config file named by the first argument, sets up logging, builds
 * each agent with the providers its managers name, and serves the agents' endpoints on ASP.NET
 * Core's server. The other arguments (for example --urls) go to the host.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AzurePercept.Agents.Common;
using Microsoft.AzurePercept.Agents.Core.Agents;
using Microsoft.AzurePercept.Agents.Core.Helpers;
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Observability;
using Microsoft.AzurePercept.Agents.Core.Providers;
using Providers.Devices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Microsoft.AzurePercept.Agents
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            // args[0] must name a readable JSON file; a missing argument or an unreadable or
            // malformed file throws here, before any host is built.
            var config = JsonNode.Parse(File.ReadAllText(args[0]));
            // The Observer is initialised before any agent is created, and CreateAgent passes this
            // same instance to each agent.
            Observer.GetInstance().Init(config["observability"].Deserialize<ExporterConfig>());

            // The config path is dropped so the host sees only its own arguments, e.g. for args
            // [config.json, --urls, X] the host receives [--urls, X].
            var app = WebApplication.CreateBuilder(args.Skip(1).ToArray()).Build();
            foreach (var agentConfig in config["agents"].Deserialize<AgentConfig[]>())
            {
                // Agents are created and mapped in config order; an unknown agent or provider type
                // throws from CreateAgent and stops the build.
                foreach (var endpoint in CreateAgent(agentConfig).GetEndpoints())
                {
                    // The handler is read once here, and the route lambda keeps that instance for
                    // the app's lifetime.
                    var handler = endpoint.Handler;
                    // Each endpoint is mapped under its version and route, e.g. Version "v1" and
                    // Route "camera/snapshot" give "/v1/camera/snapshot", answering only the
                    // listed HTTP method names.
                    app.MapMethods($"/{endpoint.Version}/{endpoint.Route}", endpoint.Methods.Select(m => m.Name), context => Serve(context, handler));
                }
            }

            return app;
        }

        private static IAgent CreateAgent(AgentConfig config)
        {
            // Only "agents.deviceManagement" is known; any other type throws ConfigurationError,
            // which here aborts startup instead of answering a request.
            IAgent agent = config.Type switch
            {
                "agents.deviceManagement" => new DeviceManagementAgent(),
                _ => throw new AgentException(State.ConfigurationError, $"agent type '{config.Type}' is not recognized")
            };

            // The outer key is the manager name; the inner key is the provider's name within that
            // manager.
            var providers = new Dictionary<string, Dictionary<string, IProvider>>();
            foreach (var manager in config.Managers)
            {
                // A manager name that appears twice replaces the earlier manager's providers.
                providers[manager.Name] = new Dictionary<string, IProvider>();
                foreach (var (name, reference) in manager.Providers)
                {
                    // Provider types are matched against the Lexicon constants; an unknown type
                    // throws ConfigurationError and stops startup.
                    IProvider provider = reference.Type switch
                    {
                        Lexicon.ProviderDeviceInformation => new DeviceInformationProvider(),
                        Lexicon.ProviderOnvifCamera => new OnvifCameraProvider(),
                        _ => throw new AgentException(State.ConfigurationError, $"provider type '{reference.Type}' is not recognized")
                    };
                    // Each provider is initialised before it is stored, so an Init failure stops
                    // startup before the agent sees any provider.
                    provider.Init(reference.Config);
                    providers[manager.Name][name] = provider;
                }
            }

            // The agent receives the complete provider map, and only after every provider was
            // built and initialised.
            agent.Init(config, providers, Observer.GetInstance());
            return agent;
        }

        /// <summary>
        /// Turns one HTTP request into an AgentRequest and writes the handler's AgentResponse back;
        /// every exception becomes an error response instead of reaching the host.
        /// </summary>
        private static async Task Serve(HttpContext context, RouteHandler handler)
        {
            AgentResponse response;
            try
            {
                // The whole body is buffered first, so handlers get a byte array, empty when no
                // body was sent, rather than a stream.
                using var body = new MemoryStream();
                await context.Request.Body.CopyToAsync(body);
                // A query key with several values is joined by StringValues.ToString with commas,
                // e.g. ?a=1&a=2 gives Metadata["a"] = "1,2".
                response = handler.Handle(new AgentRequest()
                {
                    Method = context.Request.Method,
                    Route = context.Request.Path,
                    ContentType = context.Request.ContentType,
                    Body = body.ToArray(),
                    Metadata = context.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString())
                });
            }
            catch (AgentException ex)
            {
                // An AgentException carries its own State, so e.g. a provider's BadRequest answers
                // 400.
                response = RequestHelper.CreateAgentResponse(ex.State, ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception answers 500 with its message.
                response = RequestHelper.CreateAgentResponse(State.InternalServerError, ex.Message);
            }

            // The State value is the HTTP status itself, e.g. State.Unknown sends 502.
            context.Response.StatusCode = (int)response.State;
            context.Response.ContentType = response.ContentType;
            await context.Response.Body.WriteAsync(response.Body);
        }
    }
}
