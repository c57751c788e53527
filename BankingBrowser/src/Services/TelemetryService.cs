/*
 * Records an application event twice: as an info line in the log and as a local event through the
 * telemetry facade. A failure in the facade is logged and not passed to the caller.
 */
using System;
using AbLog.Commons.Interfaces;
using AbTelemetry;
using BankingBrowser.Interfaces;

namespace BankingBrowser.Services
{
    public sealed class TelemetryService : ITelemetryService
    {
        /// <summary>
        /// May be null; every use goes through ?. so logging is simply skipped.
        /// </summary>
        private readonly IAbLog _log;

        public TelemetryService(IAbLog log)
        {
            _log = log;
        }

        public void RecordEvent(string category, string action, string label = null, double value = 0,
            bool nonInteractive = false)
        {
            // For example ("Nav", "Open", "tab", 1) logs "Nav : Open : tab = 1". With a blank
            // label, the value is left out.
            _log?.Info($"{category} : {action}" +
                (string.IsNullOrWhiteSpace(label) ? string.Empty : $" : {label} = {value}") +
                (nonInteractive ? " [non-interactive]" : string.Empty));

            try
            {
                AbTelemetryFacade.AddLocalEventTelemetry(category, action, label, value,
                    null, nonInteractive);
            }
            catch (Exception ex)
            {
                _log?.Error("Error recording telemetry event.", ex);
            }
        }
    }
}
