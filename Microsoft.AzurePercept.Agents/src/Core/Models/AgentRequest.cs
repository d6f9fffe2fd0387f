/*
 * Describes a request routed to the agent, with JSON names in camelCase. Body and Metadata are
 * left out of the output when null. As a byte array, Body is written as a base64 string by
 * System.Text.Json.
 */
namespace Microsoft.AzurePercept.Agents.Core.Models
{
    using System.Collections.Generic;
    using System.Text.Json.Serialization;

    public class AgentRequest
    {
        [JsonPropertyName("method")]
        public string Method { get; set; }

        [JsonPropertyName("route")]
        public string Route { get; set; }

        [JsonPropertyName("contentType")]
        public string ContentType { get; set; }

        [JsonPropertyName("body")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public byte[] Body { get; set; }

        [JsonPropertyName("metadata")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, string> Metadata { get; set; }
    }
}
