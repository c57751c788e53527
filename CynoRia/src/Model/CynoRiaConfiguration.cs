/*
 * Immutable ICynoRiaConfiguration filled entirely from constructor arguments. Defaults supply the
 * token grant type and scope and a 30-day offline limit. When no HttpClients are given, it creates
 * two with fixed base addresses and 30-second timeouts.
 */
using CynoRia.Interfaces;

namespace CynoRia.Model;

public sealed class CynoRiaConfiguration : ICynoRiaConfiguration
{
    /// <summary>
    /// Only the identity values and maxRetry are required. A caller-supplied client is used as is,
    /// so its base address and timeout are the caller's to set.
    /// </summary>
    public CynoRiaConfiguration(int appId,
        string appName,
        string clientId,
        string clientSecret,
        int maxRetry,
        string grantType = "password",
        string scope = "openid profile offline_access",
        int maxOfflineDays = 30,
        HttpClient? authHttpClient = null,
        HttpClient? licenseHttpClient = null)
    {
        AppId = appId;
        AppName = appName;
        ClientId = clientId;
        ClientSecret = clientSecret;
        GrantType = grantType;
        Scope = scope;
        MaxRetry = maxRetry;
        MaxOfflineDays = maxOfflineDays;

        // Provide default HttpClient instances if none are provided
        AuthHttpClient = authHttpClient ?? new HttpClient
        {
            BaseAddress = new Uri("https://login-api.obrotia.de/token/"),
            Timeout = TimeSpan.FromSeconds(30)
        };

        // The default base address ends with a slash, so a relative path such as an AppId string
        // is appended to it instead of replacing its last segment.
        LicenseHttpClient = licenseHttpClient ?? new HttpClient
        {
            BaseAddress = new Uri("https://program-api.obrotia.de/licenses/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    public int AppId { get; }
    public string AppName { get; }
    public string ClientId { get; }
    public string ClientSecret { get; }
    public string GrantType { get; }
    public string Scope { get; }
    public int MaxRetry { get; }
    public HttpClient AuthHttpClient { get; }
    public HttpClient LicenseHttpClient { get; }
    public int MaxOfflineDays { get; }
}
