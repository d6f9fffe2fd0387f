/*
 * Writes every log call to the console as one line holding the local time and the state object,
 * followed by the exception, if any. Level, event id and formatter are ignored, and scopes do nothing.
 */
namespace Microsoft.AzurePercept.Agents.Core.Observability
{
    using System;
    using Microsoft.Extensions.Logging;

    public class MyLogger : ILogger
    {
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // The format pads the time to 12 columns and the tag to 20, so for example
            // 14:03:22.105 fills 12 characters before the state text.
            Console.WriteLine("{0,-12} {1,-20} {2}{3}", DateTime.Now.ToString("HH:mm:ss.fff"), " [NEED_CALLING_METHOD_NAME_HERE]", state, exception == null ? "" : Environment.NewLine + exception);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // Returning true for every level means nothing is filtered at this stage.
            return true;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // Scopes carry no data, so a disposable that does nothing meets the interface
            // contract.
            return new NoopDisposable();
        }

        private class NoopDisposable : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
