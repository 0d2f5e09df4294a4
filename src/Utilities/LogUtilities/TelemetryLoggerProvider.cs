/*
 * Sends log entries of level Warning and above to Application Insights through one shared
 * TelemetryClient. The provider makes a logger per category. Each logger attaches the category and
 * the formatted message as properties, then tracks an exception when one is given and a trace
 * otherwise.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;

namespace PriveRex.Utilities.LogUtilities;

/// <summary>
/// Passes the program's warnings and errors on to telemetry: errors that carry an exception as
/// exceptions, the rest as traces.
/// </summary>
public sealed class TelemetryLoggerProvider(TelemetryClient telemetryClient) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new TelemetryLogger(telemetryClient, categoryName);

    public void Dispose()
    {
    }

    private sealed class TelemetryLogger(TelemetryClient telemetryClient, string categoryName) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// LogLevel.None ranks above Critical, so it has to be excluded by name.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning && logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            var properties = new Dictionary<string, string> { { "Category", categoryName }, { "Message", formatter(state, exception) } };
            if (exception != null)
            {
                telemetryClient.TrackException(exception, properties);
            }
            else
            {
                // Any level above Warning, that is Error or Critical, is recorded with severity
                // Error.
                telemetryClient.TrackTrace(properties["Message"], logLevel == LogLevel.Warning ? SeverityLevel.Warning : SeverityLevel.Error, properties);
            }
        }
    }
}
