/*
 * Coordinates sign-in for the SDK. The constructor wires one chain of services, local login file
 * to token service to licence service, and hands this manager to the licence service. LoginAsync
 * clears the previous licence, checks the input and the network, requests tokens and then the
 * licence, and maps each failure to a LoginResult. Every state change goes through
 * SetConnectionState, which notifies the handler only on a real change. SetEventHandler must come
 * before LoginAsync if the handler is to see its events.
 */
using AlbeLix;
using AlbeLix.Interfaces;
using CytaLin.Commons.Interfaces;
using CynoRia.Enums;
using CynoRia.Interfaces;
using CynoRia.Model;
using CynoRia.Services;

namespace CynoRia;

/// <summary>
/// The SDK's entry: from a configuration it builds the local login storage, the token service and
/// the licence service, signs the user in and out, verifies access and reports the connection
/// state to the program's event handler.
/// </summary>
public sealed class CynoRiaManager : ICynoRiaManager, ICynoRiaManagerInternal
{
    private readonly IInternetHelper _internetHelper;
    private readonly IAuthTokenService _tokenService;
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Null until SetEventHandler is called; every notification is null-conditional, so events
    /// raised before then are lost.
    /// </summary>
    private ICynoRiaEventHandler? _eventHandler;

    /// <param name="loginDataFolder">Where the local login file is kept.</param>
    public CynoRiaManager(ICynoRiaConfiguration config, string loginDataFolder, ICytaLin? log = null,
        IInternetHelper? internetHelper = null)
    {
        // The same helper is passed to LicenseService, so an injected one drives both online
        // checks.
        _internetHelper = internetHelper ?? new InternetHelper();
        // The ! only silences the nullable warning; a null log is still passed on to the login
        // service and the endpoint.
        var localLoginService = new LocalLoginService(log!, new LocalLoginEndpoint(log!, loginDataFolder));
        _tokenService = new AuthTokenService(config, localLoginService, log);
        // ConnectionState.NoSubscription is never set in this class, so the checks for it below
        // depend on another caller using ICynoRiaManagerInternal.SetConnectionState.
        _licenseService = new LicenseService(this, config.LicenseHttpClient, _tokenService, _internetHelper, config, log!);
    }

    public ConnectionState ConnectionState { get; private set; } = ConnectionState.Disconnected;

    public SubscriptionData? SubscriptionData => _licenseService.SubscriptionData;

    public void SetEventHandler(ICynoRiaEventHandler eventHandler)
    {
        _eventHandler = eventHandler;
        // The same handler is also handed to the licence service.
        _licenseService.SetEventHandler(eventHandler);
    }

    public async Task<LoginResult> LoginAsync(string userName, string password)
    {
        // A new sign-in never keeps the licence of the account before it.
        _licenseService.ClearLicense();
        LoginResult result = await InternalLoginAsync(userName, password);
        // The result is reported for every outcome, NoCredentials included, and after any state
        // event raised during the login.
        _eventHandler?.OnLoginResultChanged(result);
        return result;
    }

    public async Task LogoutAsync()
    {
        // Tokens are dropped first, then the licence; Disconnected is announced only if it was not
        // already the state.
        await _tokenService.LogoutAsync();
        _licenseService.ClearLicense();
        SetConnectionState(ConnectionState.Disconnected);
    }

    public async Task<bool> VerifyAccessAsync()
    {
        bool isValid = IsValid(await _licenseService.VerifyUserConnectivityAndAccessAsync());
        // NoSubscription is kept so it stays distinct from a lost connection; any other state,
        // Offline included, becomes Disconnected.
        if (!isValid && ConnectionState != ConnectionState.NoSubscription)
        {
            SetConnectionState(ConnectionState.Disconnected);
        }

        return isValid;
    }

    /// <summary>
    /// Reachable only through ICynoRiaManagerInternal, since it is an explicit implementation; it
    /// uses the same change check and event.
    /// </summary>
    void ICynoRiaManagerInternal.SetConnectionState(ConnectionState connectionState) => SetConnectionState(connectionState);

    private void SetConnectionState(ConnectionState connectionState)
    {
        // Setting the current state again raises no event; two failed logins in a row announce
        // Disconnected only once.
        if (ConnectionState == connectionState)
        {
            return;
        }

        ConnectionState = connectionState;
        _eventHandler?.OnConnectionStateChanged(connectionState);
    }

    private async Task<LoginResult> InternalLoginAsync(string userName, string password)
    {
        // A whitespace-only user name is refused, but the password only has to be non-empty, so "
        // " passes; nothing changes state here.
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password))
        {
            return LoginResult.NoCredentials;
        }

        if (!await _internetHelper.IsOnline())
        {
            SetConnectionState(ConnectionState.Offline);
            return LoginResult.NoNetwork;
        }

        var token = await _tokenService.LoginAsync(userName, password);
        if (token.IsError)
        {
            SetConnectionState(ConnectionState.Disconnected);
            // ResponseErrorType.Exception (the request itself failed) maps to NoNetwork, a 400 or
            // 401 reply to WrongCredentials, and anything else to UnknownError.
            return token.ErrorType switch
            {
                Duende.IdentityModel.Client.ResponseErrorType.Exception => LoginResult.NoNetwork,
                _ when token.HttpStatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized
                    => LoginResult.WrongCredentials,
                _ => LoginResult.UnknownError
            };
        }

        var license = await _licenseService.VerifyUserAccessAsync();
        if (IsValid(license))
        {
            return LoginResult.Success;
        }

        // The state is left as it is when it is already NoSubscription.
        if (ConnectionState == ConnectionState.NoSubscription)
        {
            return LoginResult.NoSubscription;
        }

        SetConnectionState(ConnectionState.Disconnected);
        return SubscriptionData is not null ? LoginResult.ExpiredSubscription : LoginResult.UnknownError;
    }

    private static bool IsValid(LicenseTokenResponse? license)
    {
        // Null and the shared Invalid instance both count as failure; the comparison is by
        // reference, so another object equal to Invalid still passes.
        return license is not null && !ReferenceEquals(license, LicenseTokenResponse.Invalid);
    }
}
