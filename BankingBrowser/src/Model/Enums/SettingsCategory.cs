namespace BankingBrowser.Model.Enums
{
    /// <summary>The sections of the settings panel.</summary>
    public enum SettingsCategory
    {
        General,
        Subscription
    }
}
