/*
 * Runs a request through three stages: Pre may rewrite the request, Next produces the response,
 * and Post may rewrite that response.
 */
namespace Microsoft.AzurePercept.Agents.Core.Models
{
    using System;

    public class RouteHandler
    {
        public Func<AgentRequest, AgentRequest> Pre { get; set; }

        public Func<AgentRequest, AgentResponse> Next { get; set; }

        public Func<AgentResponse, AgentResponse> Post { get; set; }

        public RouteHandler()
        {
            // Pre and Post default to pass-through, but Next has no default and must be assigned
            // before Handle is called.
            this.Pre = (r) => { return r; };

            this.Post = (r) => { return r; };
        }

        public AgentResponse Handle(AgentRequest request)
        {
            return this.Post(this.Next(this.Pre(request)));
        }
    }
}
