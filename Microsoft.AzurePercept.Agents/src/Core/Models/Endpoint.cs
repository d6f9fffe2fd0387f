/*
 * Describes one routable endpoint: its allowed methods, version, route, parameter names, and the
 * handler chain that serves it.
 */
namespace Microsoft.AzurePercept.Agents.Core.Models
{
    using System;

    public class Endpoint
    {
        public Method[] Methods { get; set; }

        public string Version { get; set; }

        public string Route { get; set; }

        public string[] Parameters { get; set; }

        public RouteHandler Handler { get; set; }
    }
}
