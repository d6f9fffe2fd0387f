/*
 * JSON-bound settings for one manager. Type selects the manager class, Name selects the provider
 * set, and Properties names the providers it uses.
 */
using Core.Providers;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Microsoft.AzurePercept.Agents.Core.Managers
{
    public class ManagerConfig
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("type")]
        public string Type { get; set; }
        /// <summary>
        /// String-to-string; ManagerBase reads provider names from here under Lexicon keys.
        /// </summary>
        [JsonPropertyName("properties")]
        public Dictionary<string, string> Properties { get; set; }
        [JsonPropertyName("providers")]
        public Dictionary<string, ProviderReference> Providers { get; set; }
    }
}
