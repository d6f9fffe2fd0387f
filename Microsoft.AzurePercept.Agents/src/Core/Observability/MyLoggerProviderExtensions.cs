/*
 * Adds an extension that registers a new console logger provider on a logger factory and returns
 * the same factory.
 */
using Microsoft.Extensions.Logging;

namespace Microsoft.AzurePercept.Agents.Core.Observability
{
    public static class MyLoggerProviderExtensions
    {
        public static ILoggerFactory AddMyLogger(this ILoggerFactory loggerFactory)
        {
            // Returning the same factory lets callers chain further provider registrations in one
            // expression.
            loggerFactory.AddProvider(new MyLoggerProvider());
            return loggerFactory;
        }
    }
}
