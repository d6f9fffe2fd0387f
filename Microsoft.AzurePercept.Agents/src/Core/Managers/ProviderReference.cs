/*
 * JSON-bound description of a provider, with its type, code, source, class and provider-specific
 * config, used as the values of ManagerConfig.Providers.
 */
using Microsoft.AzurePercept.Agents.Core.Providers;
using System;
using System.Text.Json.Serialization;

namespace Microsoft.AzurePercept.Agents.Core.Managers
{
    public class ProviderReference
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }
        [JsonPropertyName("code")]
        public string Code { get; set; }
        [JsonPropertyName("src")]
        public string Src { get; set; }
        [JsonPropertyName("class")]
        public string Class { get; set; }
        [JsonPropertyName("config")]
        public ProviderConfig Config { get; set; }
    }
}
