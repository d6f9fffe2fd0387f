/*
 * Process-wide logging. Until CreateTelemetryFactory runs, logs go to the console at the default
 * level; each call of it builds a new factory from the exporter settings.
 */
namespace Microsoft.AzurePercept.Agents.Core.Observability
{
    using System;
    using System.Diagnostics;
    using Microsoft.Extensions.Logging;

    public static class AppLogging
    {
        /// <summary>
        /// Every Log method reads this field on each call, so once CreateTelemetryFactory swaps it,
        /// all later log calls use the new level and sinks without callers holding a reference.
        /// </summary>
        private static ILoggerFactory _factory = LoggerFactory.Create(builder => { }).AddMyLogger();

        public static void LogInformation<T>(string message)
        {
            // A logger is created on each call and its category comes from T; nothing is cached
            // between calls.
            _factory.CreateLogger<T>().LogInformation(message);
        }

        public static void LogError<T>(string message)
        {
            _factory.CreateLogger<T>().LogError(message);
        }

        public static void LogDebug<T>(string message)
        {
            _factory.CreateLogger<T>().LogDebug(message);
        }

        public static Activity StartActivityTrace(string route)
        {
            // The started Activity is returned to the caller, who ends the span by stopping or
            // disposing it.
            return new Activity(route).Start();
        }

        public static ILoggerFactory CreateTelemetryFactory(ExporterConfig config)
        {
            // Matching ignores case, so "debug" and "Warning" both parse; a null, empty or unknown
            // logLevel falls back to Information.
            if (!Enum.TryParse(config.LogLevel, true, out LogLevel level))
            {
                level = LogLevel.Information;
            }

            var factory = LoggerFactory.Create(builder =>
            {
                builder.SetMinimumLevel(level);
                // Application Insights is added only when it is enabled and a connection string is
                // set; otherwise the factory has only what AddMyLogger adds.
                if (config.IsEnableAzureMonitor && !string.IsNullOrEmpty(config.BackendUrl))
                {
                    builder.AddApplicationInsights(telemetry => telemetry.ConnectionString = config.BackendUrl, options => { });
                }
            }).AddMyLogger();

            // Stored before returning, so the static log methods switch to this factory at once.
            _factory = factory;
            return factory;
        }
    }
}
