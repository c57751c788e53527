namespace BankingBrowser.Properties
{
    /// <summary>The program's built-in settings: the settings file version this build writes.</summary>
    public sealed class Settings
    {
        public static Settings Default { get; } = new Settings();

        public int Version => Services.SettingsMigrationService.FirstVersionWithNewFormat;
    }
}
