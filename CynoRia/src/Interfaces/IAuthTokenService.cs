using Duende.IdentityModel.Client;

namespace CynoRia.Interfaces;

public interface IAuthTokenService
{
    /// <summary>Requests tokens for the user's credentials and keeps the refresh token.</summary>
    Task<TokenResponse> LoginAsync(string userName, string password);

    /// <summary>The current access token, renewed with the kept refresh token; null when there is none.</summary>
    Task<TokenResponse?> GetOrRenewAccessTokenAsync();

    /// <summary>Forgets the tokens, the kept refresh token included.</summary>
    Task LogoutAsync();
}
