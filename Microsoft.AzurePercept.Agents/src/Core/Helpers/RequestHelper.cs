/*
 * Builds AgentResponse objects whose body is UTF-8 JSON, with shortcuts for the Ok, Created and
 * Accepted states. Every response it creates carries a body.
 */
using Microsoft.AzurePercept.Agents.Common;
using Microsoft.AzurePercept.Agents.Core.Models;
using System.Text;
using System.Text.Json;

namespace Microsoft.AzurePercept.Agents.Core.Helpers
{
    public static class RequestHelper
    {
        public static AgentResponse CreateAgentResponseOk()
        {
            return CreateAgentResponse(State.Ok);
        }

        public static AgentResponse CreateAgentResponseCreated()
        {
            return CreateAgentResponse(State.Created);
        }

        public static AgentResponse CreateAgentResponseAccepted()
        {
            return CreateAgentResponse(State.Accepted);
        }

        /// <summary>
        /// The content type defaults to UTF-8 JSON, even when a caller passes a value that will not
        /// be JSON-readable by that caller's peer.
        /// </summary>
        public static AgentResponse CreateAgentResponse(State state, object value = null, string contentType = "application/json; charset=utf-8")
        {
            var response = new AgentResponse()
            {
                State = state,
                ContentType = contentType
            };

            if (value != null)
            {
                // Serializes with the shared JsonConfig.Options, so naming and formatting rules
                // are set in one place for all responses.
                response.Body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, JsonConfig.Options));
            }
            else
            {
                // A null value becomes the JSON literal null, so a client always receives a
                // parseable body, never an empty one.
                response.Body = Encoding.UTF8.GetBytes("null");
            }

            return response;
        }
    }
}
