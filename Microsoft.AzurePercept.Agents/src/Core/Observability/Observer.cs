/*
 * Holds the process-wide telemetry exporter settings and rebuilds the telemetry factory whenever
 * they change. Init and Update take the same path: choose the settings by type, either inline or
 * loaded from a JSON file, then create the factory and log the outcome. ReadConfigFromFile caches
 * the last parsed file contents. WriteConfigToFile compares new content with that cache, writes
 * the file only on a difference, and then calls Update to reload. Init must run first, because
 * writing uses the stored settings' file path.
 */
namespace Microsoft.AzurePercept.Agents.Core.Observability
{
    using Microsoft.Extensions.Logging;
    using System;
    using System.IO;
    using Newtonsoft.Json.Linq;
    using Microsoft.AzurePercept.Agents.Common;

    public class Observer
    {
        /// <summary>
        /// The eagerly created single instance is shared by every caller of GetInstance, so
        /// settings and the cached file contents are process-wide.
        /// </summary>
        private static readonly Observer _observer = new Observer();
        private ExporterConfig _exporterConfig;
        /// <summary>
        /// Holds the last JSON read from the settings file and is compared by WriteConfigToFile to
        /// skip writes that change nothing.
        /// </summary>
        private JObject _curJsonObj;
        private Observer()
        {

        }

        public static Observer GetInstance()
        {
            return _observer;
        }

        public ExporterConfig GetExporterConfig()
        {
            return _exporterConfig;
        }

        /// <summary>
        /// A null config is ignored. An unrecognised type throws AgentException before the factory
        /// is touched, and Init does not catch it.
        /// </summary>
        public void Init(ExporterConfig config)
        {
            if (config != null)
            {
                SetGlobalExporterConfig(config);
                AppLogging.LogDebug<Observer>("Init Telemetry Facroty from config");
                AppLogging.CreateTelemetryFactory(_exporterConfig);
                CheckStatus(_exporterConfig);
            }
        }

        public void Update(ExporterConfig exporterConfig)
        {
            if(exporterConfig != null)
            {
                SetGlobalExporterConfig(exporterConfig);
                AppLogging.LogDebug<Observer>("Update Telemetry Facroty from config");
                AppLogging.CreateTelemetryFactory(_exporterConfig);
                CheckStatus(_exporterConfig);
            }
        }

        private void SetGlobalExporterConfig(ExporterConfig exporterConfig)
        {
            if (exporterConfig != null)
            {
                // "backendUrl" keeps the given settings as they are. "configPath" fills them from
                // the file. Any other type, including null, throws a ConfigurationError.
                switch (exporterConfig.Type)
                {
                    case "backendUrl":
                        _exporterConfig = exporterConfig;
                        break;
                    case "configPath":
                        _exporterConfig = UpdateExporterConfigFromFile(exporterConfig);
                        break;
                    default:
                        throw new AgentException(State.ConfigurationError, $"observability.type '{exporterConfig.Type}' is not recognized");
                }
            }
        }

        /// <summary>
        /// Mutates the passed object and returns that same object, so the caller's instance is also
        /// updated.
        /// </summary>
        private ExporterConfig UpdateExporterConfigFromFile(ExporterConfig exporterConfig)
        {
            if (exporterConfig.ConfigPath == null)
            {
                throw new AgentException(State.ConfigurationError, $"observability.configPath is null");
            }

            // A missing file is not an error; the settings come back unchanged, with whatever
            // inline values they already had.
            if (!File.Exists(exporterConfig.ConfigPath))
            {
                return exporterConfig;
            }

            try
            {
                JObject fileObj = ReadConfigFromFile(exporterConfig.ConfigPath);
                // Each key that is absent gets a default. For example, the file
                // {"logLevel":{"agent":"Debug"}} with LogLevelAppName "agent" gives BackendUrl "",
                // IsEnableAzureMonitor false and LogLevel "Debug".
                exporterConfig.BackendUrl = fileObj.ContainsKey("appInsightConnectionStr") ? (string)fileObj["appInsightConnectionStr"] : "";
                exporterConfig.IsEnableAzureMonitor = fileObj.ContainsKey("enableAzureMonitor") ? (bool)fileObj["enableAzureMonitor"] : false;
                exporterConfig.LogLevel = fileObj.ContainsKey("logLevel") ? (string)fileObj["logLevel"][exporterConfig.LogLevelAppName] ?? "Information" : "Information";
            }
            catch (Exception ex)
            {
                // Any read, parse or cast failure is logged, and the settings are returned with
                // the fields assigned before the failure.
                AppLogging.LogError<Observer>($"Error: {ex}");
            }
            return exporterConfig;
        }

        public void WriteConfigToFile(JObject newObj)
        {
            try
            {
                // The comparison uses the serialized text, so a change in formatting alone also
                // counts as a difference.
                if (_curJsonObj == null || !string.Equals(_curJsonObj.ToString(), newObj.ToString()))
                {
                    File.WriteAllText(_exporterConfig.ConfigPath, newObj.ToString());
                    AppLogging.LogDebug<Observer>("Update file: " + _exporterConfig.ConfigPath);
                    // For a "configPath" type, Update reads the file back, which refreshes the
                    // cache and rebuilds telemetry from the written values.
                    Update(_exporterConfig);
                }
                else
                {
                    AppLogging.LogDebug<Observer>("No change for config file");
                }
            }
            catch (Exception ex)
            {
                // Failures here are logged and swallowed, including a null new object or settings
                // that were never initialised.
                AppLogging.LogError<Observer>($"Error: {ex}");
            }
        }

        /// <summary>
        /// Returns null for a blank path, a missing file or invalid JSON. The cache is replaced
        /// only after a successful parse.
        /// </summary>
        public JObject ReadConfigFromFile(string filePath)
        {
            JObject result = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                {
                    result = JObject.Parse(File.ReadAllText(filePath));
                    _curJsonObj = result;
                    AppLogging.LogDebug<Observer>($"Read telemetry config from file: {result}");
                }
            }
            catch (Exception ex)
            {
                AppLogging.LogError<Observer>($"Error: {ex}");
            }
            return result;
        }

        private void CheckStatus(ExporterConfig config)
        {
            AppLogging.LogDebug<Observer>("The log config is from config.Type=" + config.Type + ", config.BackendUrl=" + config.BackendUrl + ", config.ConfigPath=" + config.ConfigPath);
            AppLogging.LogInformation<Observer>("The perceptagent LogLevel is: " + config.LogLevel);
            // Logs are reported as sent to Application Insights only when monitoring is enabled
            // and a connection string is present.
            if (config.IsEnableAzureMonitor && !string.IsNullOrEmpty(config.BackendUrl))
            {
                AppLogging.LogInformation<Observer>("Finish to config Logger, send logs to appinsights: " + config.BackendUrl);
            }
            else
            {
                AppLogging.LogInformation<Observer>("Finish to config Logger, not send logs to appinsights.");
            }
        }
    }
}
