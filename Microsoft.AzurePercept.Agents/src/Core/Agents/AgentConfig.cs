/*
 * JSON-bound agent configuration whose manager entries drive which managers an agent creates in
 * Init.
 */
using Microsoft.AzurePercept.Agents.Core.Managers;
using System.Text.Json.Serialization;


namespace Microsoft.AzurePercept.Agents.Core.Agents
{
    public class AgentConfig
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }
        [JsonPropertyName("version")]
        public string Version { get; set; }
        /// <summary>
        /// An agent's Init loops over this array.
        /// </summary>
        [JsonPropertyName("managers")]
        public ManagerConfig[] Managers { get; set; }
    }
}
