/*
 * Provides loggers for the factory; each requested category gets a new, separate logger, and
 * disposing the provider releases nothing.
 */
namespace Microsoft.AzurePercept.Agents.Core.Observability
{
    using System.Collections.Concurrent;
    using Microsoft.Extensions.Logging;

    public class MyLoggerProvider : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName)
        {
            return new MyLogger();
        }

        public void Dispose()
        {
        }
    }
}
