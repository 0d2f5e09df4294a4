/*
 * Receives the logger factory, telemetry client and shared event service through its constructor
 * and keeps them in private read-only fields.
 */
using PriveRex.Managers;
using PriveRex.Managers.Interfaces;
using Microsoft.ApplicationInsights;
using Microsoft.Extensions.Logging;

namespace PriveRex.Managers
{
    public class Factory
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly TelemetryClient _telemetryClient;
        private readonly EventService _eventService;

        public Factory(ILoggerFactory loggerFactory, TelemetryClient telemetryClient, EventService eventService)
        {
            _loggerFactory = loggerFactory;
            _telemetryClient = telemetryClient;
            _eventService = eventService;
        }
    }
}
