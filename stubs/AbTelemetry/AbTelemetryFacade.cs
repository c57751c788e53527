// Stand-in for the maker's AbTelemetry library (not served by any registry): events are kept
// locally and sent nowhere.
using System;
using System.Collections.Generic;

namespace AbTelemetry
{
    public sealed class TelemetryEvent
    {
        public string Category { get; set; }
        public string Action { get; set; }
        public string Label { get; set; }
        public double Value { get; set; }
        public IDictionary<string, string> Properties { get; set; }
        public bool NonInteractive { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public static class AbTelemetryFacade
    {
        private static readonly List<TelemetryEvent> Events = new List<TelemetryEvent>();

        public static IReadOnlyList<TelemetryEvent> LocalEvents
        {
            get
            {
                lock (Events)
                {
                    return Events.ToArray();
                }
            }
        }

        public static void AddLocalEventTelemetry(string category, string action, string label, double value,
            IDictionary<string, string> properties, bool nonInteractive)
        {
            lock (Events)
            {
                Events.Add(new TelemetryEvent
                {
                    Category = category,
                    Action = action,
                    Label = label,
                    Value = value,
                    Properties = properties,
                    NonInteractive = nonInteractive,
                    Timestamp = DateTime.UtcNow
                });
            }
        }
    }
}
