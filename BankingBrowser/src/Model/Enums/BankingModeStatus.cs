/*
 * Whether banking mode is on. BankingModeChanged carries this value.
 */
namespace BankingBrowser.Model.Enums
{
    public enum BankingModeStatus
    {
        Inactive,
        Active
    }
}
