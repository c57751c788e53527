namespace BankingBrowser.Model.Enums
{
    /// <summary>What the error page tells about a page that could not be shown.</summary>
    public enum BrowserErrorKind
    {
        Generic,
        Dns,
        Offline,
        Timeout,
        Certificate,
        Crash
    }
}
