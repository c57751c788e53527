/*
 * Records a usage event by category and action, with optional label and value.
 */
namespace BankingBrowser.Interfaces
{
    public interface ITelemetryService
    {
        void RecordEvent(string category, string action, string label = null, double value = 0,
            bool nonInteractive = false);
    }
}
