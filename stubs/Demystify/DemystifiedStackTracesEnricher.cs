// Stand-in for Serilog.Enrichers.Demystify (Enrich.WithDemystifiedStackTraces()), a package not served here.
// Hands each logged exception to Ben.Demystifier, which rewrites its stack trace into readable form.
using System.Diagnostics;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog
{
    public static class DemystifiedStackTracesExtensions
    {
        public static LoggerConfiguration WithDemystifiedStackTraces(this LoggerEnrichmentConfiguration enrich)
        {
            return enrich.With(new DemystifiedStackTracesEnricher());
        }
    }

    public class DemystifiedStackTracesEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            logEvent.Exception?.Demystify();
        }
    }
}
