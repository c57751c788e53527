namespace BankingBrowser.Model.Enums
{
    /// <summary>The panels that the main window shows as tabs beside the browser tabs.</summary>
    public enum MainWindowView
    {
        Settings,
        PasswordGenerator,
        BreachCheck,
        Favorites,
        History,
        Downloads,
        Whitelist
    }
}
