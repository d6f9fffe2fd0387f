/*
 * JSON-bound descriptive record of an agent, with its version, name and producer.
 */
using System.Text.Json.Serialization;


namespace Microsoft.AzurePercept.Agents.Core.Agents
{
    public class AgentInfo
    {
        [JsonPropertyName("version")]
        public string Version { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("producer")]
        public string Producer { get; set; }
    }
}
