/*
 * Checks that a recorded event reaches the telemetry library's local event list with its category,
 * label, value and non-interactive flag unchanged.
 */
using System.Linq;
using AbTelemetry;
using BankingBrowser.Services;
using Xunit;

namespace BankingBrowser.Tests
{
    public class TelemetryServiceTests
    {
        [Fact]
        public void An_event_is_handed_to_telemetry()
        {
            // A GUID suffix makes the action unique, so Single finds only this test's event even
            // if the list holds others.
            string action = "open-" + System.Guid.NewGuid().ToString("N");

            new TelemetryService(null).RecordEvent("panel", action, "source=menu", 2, nonInteractive: true);

            TelemetryEvent recorded = AbTelemetryFacade.LocalEvents.Single(e => e.Action == action);
            Assert.Equal(("panel", "source=menu", 2d, true), (recorded.Category, recorded.Label, recorded.Value, recorded.NonInteractive));
        }
    }
}
