/*
 * Obtains and caches OAuth tokens. GetOrRenewAccessTokenAsync returns the cached token until its
 * computed expiry and then falls back to a refresh-token request. Every response, whether from a
 * login or a refresh, passes through Keep. On success Keep caches the token with its expiry and
 * stores the new refresh token under the app id; on an error it clears the cache.
 */
using AlbeLix.Helpers;
using CytaLin.Commons.Interfaces;
using CynoRia.Interfaces;
using CynoRia.Model;
using Duende.IdentityModel;
using Duende.IdentityModel.Client;

namespace CynoRia.Services;

/// <summary>
/// Gets the user's tokens from the login server with the configured grant, and keeps the refresh
/// token in the local login storage so a later start can renew the access token.
/// </summary>
public sealed class AuthTokenService : IAuthTokenService
{
    private readonly ICynoRiaConfiguration _config;
    private readonly ILocalLoginService _localLoginService;
    private readonly ICytaLin? _log;

    /// <summary>
    /// _token is the last successful response; _accessTokenExpiration counts only while _token is
    /// non-null.
    /// </summary>
    private TokenResponse? _token;
    private DateTime _accessTokenExpiration;

    public AuthTokenService(ICynoRiaConfiguration config, ILocalLoginService localLoginService, ICytaLin? log)
    {
        _config = config;
        _localLoginService = localLoginService;
        _log = log;
    }

    public async Task<TokenResponse> LoginAsync(string userName, string password)
    {
        // The token endpoint is the auth client's BaseAddress itself (null if unset); the user
        // name, password and scope are sent as form parameters.
        var request = new TokenRequest
        {
            Address = _config.AuthHttpClient.BaseAddress?.AbsoluteUri,
            GrantType = _config.GrantType,
            ClientId = _config.ClientId,
            ClientSecret = _config.ClientSecret,
            Parameters =
            {
                { OidcConstants.TokenRequest.UserName, userName },
                { OidcConstants.TokenRequest.Password, password },
                { OidcConstants.TokenRequest.Scope, _config.Scope }
            }
        };

        // Keep also runs on an error, so a failed login drops any token cached before it.
        return Keep(await _config.AuthHttpClient.RequestTokenAsync(request));
    }

    public async Task<TokenResponse?> GetOrRenewAccessTokenAsync()
    {
        // The expiry check has no margin: a 3600 s token handled at 10:00:00 is reused until just
        // before 11:00:00.
        if (_token is not null && DateTimeProvider.UtcNow < _accessTokenExpiration)
        {
            return _token;
        }

        // The cached token's refresh token is preferred; only without one is it read from local
        // storage, which is how a new start resumes a session.
        string? refreshToken = _token?.RefreshToken ?? _localLoginService.GetLoginInformation(_config.AppId)?.RefreshToken;
        if (string.IsNullOrEmpty(refreshToken))
        {
            // With no refresh token anywhere, no request is sent and the user must sign in again.
            return null;
        }

        // A refused refresh clears the cache through Keep, and a successful one stores the new
        // refresh token.
        var response = Keep(await _config.AuthHttpClient.RequestRefreshTokenAsync(new RefreshTokenRequest
        {
            Address = _config.AuthHttpClient.BaseAddress?.AbsoluteUri,
            ClientId = _config.ClientId,
            ClientSecret = _config.ClientSecret,
            RefreshToken = refreshToken
        }));
        // An error becomes null here, unlike LoginAsync, which returns the error response.
        return response.IsError ? null : response;
    }

    public Task LogoutAsync()
    {
        // Only memory and the stored login information are cleared; nothing is sent to the server.
        _token = null;
        if (_localLoginService.HasLoginInformation(_config.AppId))
        {
            _localLoginService.DeleteLoginInformation(_config.AppId);
        }

        return Task.CompletedTask;
    }

    private TokenResponse Keep(TokenResponse response)
    {
        if (response.IsError)
        {
            // The warning holds the error type, HTTP status and error text, not the credentials.
            _log?.Warn($"Token request refused: {response.ErrorType} {response.HttpStatusCode} {response.Error}");
            _token = null;
            return response;
        }

        _token = response;
        // ExpiresIn is in seconds and counts from when the response is handled, e.g. 3600 gives
        // one hour from now.
        _accessTokenExpiration = DateTimeProvider.UtcNow.AddSeconds(response.ExpiresIn);
        // A new refresh token replaces the kept one; the subscription data stays as stored.
        var existing = _localLoginService.GetLoginInformation(_config.AppId);
        // The stored SubscriptionData is carried over so that overwriting the record keeps it;
        // with no record, null is stored, and a response without a refresh token also stores null.
        _localLoginService.StoreLoginInformation(
            new LocalLoginInformation(_config.AppId, existing?.SubscriptionData!, response.RefreshToken!));
        return response;
    }
}
