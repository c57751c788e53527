using System.Security.Claims;
using System.Text.Json;
using AlbeLix.Helpers;
using CytaLin.Commons.Interfaces;
using CynoRia.Enums;
using CynoRia.Helpers;
using CynoRia.Interfaces;
using CynoRia.Model;
using Duende.IdentityModel.Client;

namespace CynoRia.Services;

/// <summary>
/// Gets a license token with the user's access token, copies its claims into SubscriptionData and
/// reports the outcome through the manager's connection state and the event handler.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    /// <summary>
    /// Grace period for expiry checks: 61 seconds past a date still counts as valid, 61.5 seconds
    /// does not.
    /// </summary>
    private const int _toleranceSeconds = 61;
    private readonly ICynoRiaManager _loginManager;
    private readonly HttpClient _httpClient;
    private readonly IAuthTokenService _tokenService;
    private readonly AlbeLix.Interfaces.IInternetHelper _internetHelper;
    private readonly ICytaLin _log;
    private readonly ICynoRiaConfiguration _config;

    private LicenseTokenResponse? _licenseToken;
    private SubscriptionData? _subscriptionData;
    private ICynoRiaEventHandler? _connectionStateHandler;

    public SubscriptionData? SubscriptionData
    {
        get => _subscriptionData;
        // Notifies only when the reference changes; every renewal creates a new instance, so it
        // always notifies, and clearing notifies with null unless the data was already null.
        internal set
        {
            if (_subscriptionData != value)
            {
                _subscriptionData = value;
                _connectionStateHandler?.OnSubscriptionDataChanged(value);
            }
        }
    }

    public LicenseService(
        ICynoRiaManager loginManager,
        HttpClient httpClient,
        IAuthTokenService tokenService,
        AlbeLix.Interfaces.IInternetHelper internetHelper,
        ICynoRiaConfiguration config,
        ICytaLin log)
    {
        _loginManager = loginManager;
        _httpClient = httpClient;
        _tokenService = tokenService;
        _internetHelper = internetHelper;
        _log = log;
        _config = config;
    }

    /// <summary>
    /// Checks if a date-time has expired relative to the current UTC time, including a tolerance.
    /// </summary>
    /// <param name="dateTime">The date-time to check for expiration.</param>
    /// <param name="now">Optional: The reference date-time for comparison (defaults to current UTC time).</param>
    /// <returns>True if the date-time has expired, false otherwise, or if input is null.</returns>
    public static bool IsTokenExpired(DateTime? dateTime, DateTime? now = null)
    {
        // A missing date counts as not expired, so absent subscription data never triggers a
        // renewal by itself.
        if (!dateTime.HasValue)
        {
            return false;
        }

        // Both values are compared as given, with no conversion between DateTime kinds.
        now ??= DateTimeProvider.UtcNow;
        // Compare the time difference in seconds to the tolerance
        return ((now.Value - dateTime.Value).TotalSeconds > _toleranceSeconds);
    }

    /// <summary>
    /// Forces a license invalidation. Will need to verify access again.
    /// </summary>
    public void ClearLicense()
    {
        // Both must be cleared: a token kept without data makes GetOrRenewLicenseTokenAsync return
        // null without requesting a new one.
        _licenseToken = null;
        SubscriptionData = null;
    }

    /// <summary>
    /// Set the <see cref="ICynoRiaEventHandler"/> event handler for this instance.
    /// </summary>
    /// <param name="eventHandler">The <see cref="ICynoRiaEventHandler"/> to use for this instance.</param>
    public void SetEventHandler(ICynoRiaEventHandler eventHandler)
    {
        _connectionStateHandler = eventHandler;
    }

    /// <summary>
    /// This method checks if there is a valid and active license token. If the license token is missing or expired,
    /// a new one is requested using the given access token.
    /// </summary>
    /// <param name="token">The access token.</param>
    public async Task<LicenseTokenResponse?> GetOrRenewLicenseTokenAsync(TokenResponse? token)
    {
        try
        {
            // Without an access token, no request is made and the cached license stays as it is.
            if (token is null)
            {
                return null;
            }

            var accessToken = token;
            // Renewal depends on the JWT exp claim plus tolerance, not on license_exp or
            // next_renewal; IsLicenseExpired checks those separately.
            if (_licenseToken is null || IsTokenExpired(SubscriptionData?.TokenExpirationDate))
            {
                // License token is empty or expired
                // Try to receive a new license token.
                using HttpRequestMessage requestMessage = new(HttpMethod.Get, _config.AppId.ToString());
                // The app id is a relative URI, resolved against the injected client's base
                // address.
                requestMessage.Headers.Authorization = new("Bearer", accessToken.AccessToken);
                var licenseResult = await _httpClient.SendAsync(requestMessage);

                if (!licenseResult.IsSuccessStatusCode)
                {
                    _log?.Error($"Error while refreshing license token. Error:\nStatus code: {licenseResult.StatusCode}\nReason: {licenseResult.ReasonPhrase}");
                    // Dropping the cached token forces a new request on the next call instead of
                    // reusing a rejected one.
                    _licenseToken = null;

                    // Set NoSubscription.
                    if (_loginManager is ICynoRiaManagerInternal loginManagerInternal)
                    {
                        // The state changes only through the internal interface.
                        loginManagerInternal.SetConnectionState(ConnectionState.NoSubscription);
                    }

                    return null;
                }
                else
                {
                    _log?.Debug("Get license token was successful. New token received.");
                }

                var content = await licenseResult.Content.ReadAsStringAsync();
                // If the body has no license_token, DecodeJwt throws and the catch below returns
                // null.
                _licenseToken = JsonSerializer.Deserialize<LicenseTokenResponse>(content);

                #region Token extraction

                // Payload
                var jwtPayload = JwtDecoder.DecodeJwt(_licenseToken.LicenseToken!);
                var subscriptionData = new SubscriptionData();
                // Claims are matched by type; unknown types are ignored and missing ones keep
                // their defaults (0, null, DateTime.MinValue, false).
                foreach (Claim item in jwtPayload.Claims)
                {
                    switch (item.Type)
                    {
                        case "sub":
                            subscriptionData.Sub = Convert.ToInt32(item.Value);
                            break;
                        case "product_id":
                            subscriptionData.ProductId = Convert.ToInt32(item.Value);
                            break;
                        case "license_type":
                            subscriptionData.LicenseType = item.Value;
                            break;
                        case "license_exp":
                            // Parsed with the current culture; a format it cannot read throws and
                            // aborts the whole renewal.
                            subscriptionData.LicenseExp = Convert.ToDateTime(item.Value);
                            break;
                        case "first_start":
                            subscriptionData.FirstStart = Convert.ToDateTime(item.Value);
                            break;
                        case "next_renewal":
                            subscriptionData.NextRenewal = Convert.ToDateTime(item.Value);
                            break;
                        case "pending_renewal":
                            subscriptionData.PendingRenewal = Convert.ToBoolean(item.Value);
                            break;
                        case "active":
                            subscriptionData.Active = Convert.ToBoolean(item.Value);
                            break;
                        // iat and exp are Unix seconds; exp drives TokenExpirationDate and
                        // therefore the next renewal.
                        case "iat":
                            subscriptionData.Iat = Convert.ToInt64(item.Value);
                            break;
                        case "exp":
                            subscriptionData.Exp = Convert.ToInt64(item.Value);
                            break;
                        case "iss":
                            subscriptionData.Iss = item.Value;
                            break;
                    }
                }

                // Replaced only after every claim has parsed, so a failed parse keeps the previous
                // data and sends no notification.
                SubscriptionData = subscriptionData;
                _log?.Info($"Subscription data :\n{JsonSerializer.Serialize(SubscriptionData, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true })}");
                #endregion

                // Set connected.
                if (_loginManager is ICynoRiaManagerInternal loginManagerInternal2)
                {
                    // Set after the data is stored, so handlers reacting to Connected already see
                    // the new subscription.
                    loginManagerInternal2.SetConnectionState(ConnectionState.Connected);
                }
            }
            else
            {
                // Check that the subscription data is set.
                if (SubscriptionData is null)
                {
                    // Something is wrong. The License token is fine but no subscription data is available.
                    // We should try to renew the token.
                    return null;
                }
            }

            // The cached token is returned while its exp is still within tolerance.
            return _licenseToken;
        }
        catch (Exception ex)
        {
            // Any failure, network or parsing, becomes null here; the connection state is not
            // changed on this path.
            _log?.Error("Error receiving a new license token", ex);

            return null;
        }
    }

    /// <summary>
    /// Handles authentication and verifies internet connectivity.
    /// </summary>
    /// <remarks>This method checks for internet connectivity and retries if no connection is available. Once the
    /// retry limit is reached, it notifies the application, which can choose to retry or shut down. When online,
    /// it verifies the user's access rights.</remarks>
    public async Task<LicenseTokenResponse?> VerifyUserConnectivityAndAccessAsync()
    {
        int retryCount = 0;
        // Check internet connection.
        while (!await _internetHelper.IsOnline())
        {
            _log?.Warn("Encountered network error.");
            // With MaxRetry 3, the waits are 0 ms and 250 ms; from the third failed check on, the
            // handler is asked after every further failure, with no delay.
            if (retryCount >= _config.MaxRetry - 1)
            {
                // With no handler registered, a retry is assumed and polling continues.
                var retry = _connectionStateHandler != null ? await _connectionStateHandler.OnNoNetworkWarningAsync() : true;
                // Only true retries; false and null both end in shutdown.
                if (retry == true)
                {
                    _log?.Error("User choose to retry connectivity when service is down.");
                }
                else
                {
                    _log?.Info("User choose to close app since service is down: Closing app");
                    // Reached only when a handler returned false or null, so the handler is
                    // non-null here.
                    _connectionStateHandler.OnShutdownRequested();
                    return null;
                }
            }
            else
            {
                await Task.Delay(250 * retryCount);
            }

            retryCount++;
        }

        // Reached only once IsOnline reports true.
        return await InternalVerifyUserAccess();
    }

    /// <summary>
    /// Checks if a user has access by verifying their login, subscription, and license status.
    /// </summary>
    /// <remarks>This method ensures that the user is logged in and has a valid subscription and active
    /// license. If any of these conditions are not met, the appropriate actions are taken, such as warning about the
    /// expired subscription and logging out the user.</remarks>
    public async Task<LicenseTokenResponse?> VerifyUserAccessAsync()
    {
        // A single offline check returns null at once, with no retry or prompt; null means not
        // verified, not denied.
        if (!await _internetHelper.IsOnline())
        {
            _log?.Warn("Could not verify authorization due to a network error.");
            return null;
        }

        return await InternalVerifyUserAccess();
    }

    /// <summary>
    /// Gets a value for requiring a new token or not.
    /// </summary>
    public bool IsLicenseExpired()
    {
        // Checks license_exp and next_renewal, not the JWT exp used for renewal.
        if (string.IsNullOrEmpty(_licenseToken?.LicenseToken))
        {
            return true;
        }

        // One timestamp serves both comparisons, so they agree with each other.
        var dateTimeUtcNow = DateTimeProvider.UtcNow;

        // Check data before accessing it.
        if (SubscriptionData is null)
        {
            return true;
        }

        // Validity is given:
        // Check license expiration and renewal date.
        return IsTokenExpired(SubscriptionData.LicenseExp, dateTimeUtcNow) ||
               IsTokenExpired(SubscriptionData.NextRenewal, dateTimeUtcNow);
    }

    /// <summary>
    /// The result of GetOrRenewLicenseTokenAsync is not used; IsLicenseExpired reads the cached
    /// fields, so a failed renewal with no earlier token ends in Invalid and a logout.
    /// </summary>
    private async Task<LicenseTokenResponse?> InternalVerifyUserAccess()
    {
        // A null access token returns Invalid rather than null, which keeps denied access apart
        // from a network failure.
        var accessToken = await _tokenService.GetOrRenewAccessTokenAsync();

        // Check if the user is authenticated and has valid credentials
        if (accessToken is null)
        {
            return LicenseTokenResponse.Invalid;
        }

        // Check license token.
        await GetOrRenewLicenseTokenAsync(accessToken);

        // Check instance for null since we read SubscriptionData invoking IsLicenseExpired
        if (IsLicenseExpired())
        {
            // Check subscription data
            if (_connectionStateHandler is not null)
            {
                // The handler's answer is ignored; logout follows either way.
                await _connectionStateHandler.OnSubscriptionExpiredWarningAsync();
            }

            // Logout the user
            await _tokenService.LogoutAsync();

            // Invalidate access.
            return LicenseTokenResponse.Invalid;
        }

        // Return the response from the license service edp
        return _licenseToken;
    }
}
