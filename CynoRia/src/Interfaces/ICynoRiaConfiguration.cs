/*
 * Settings contract for the SDK. AppId keys local login entries and forms the license request
 * path.
 */
namespace CynoRia.Interfaces
{
    public interface ICynoRiaConfiguration
    {
#pragma warning disable IDE1006 // Do not replace class member names with underscore.
        int AppId { get; }
        string AppName { get; }
        string ClientId { get; }
        string ClientSecret { get; }
        string GrantType { get; }
        string Scope { get; }
        /// <summary>
        /// Counts failed online checks before the event handler is asked: 3 means waits of 0 and
        /// 250 ms, then a prompt.
        /// </summary>
        int MaxRetry { get; }
        HttpClient AuthHttpClient { get; }
        HttpClient LicenseHttpClient { get; }
        int MaxOfflineDays { get; }
#pragma warning restore IDE1006 // Do not replace class member names with underscore.
    }
}
