/*
 * The "observability" section of the agent's config: where the logging settings come from
 * ("backendUrl" inline, or "configPath" from a settings file) and the settings themselves.
 */
namespace Microsoft.AzurePercept.Agents.Core.Observability
{
    using System.Text.Json.Serialization;

    public class ExporterConfig
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("backendUrl")]
        public string BackendUrl { get; set; }

        [JsonPropertyName("configPath")]
        public string ConfigPath { get; set; }

        [JsonPropertyName("enableAzureMonitor")]
        public bool IsEnableAzureMonitor { get; set; }

        [JsonPropertyName("logLevel")]
        public string LogLevel { get; set; }

        [JsonPropertyName("logLevelAppName")]
        public string LogLevelAppName { get; set; }
    }
}
