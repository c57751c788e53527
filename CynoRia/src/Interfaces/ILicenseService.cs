/*
 * Declares licence operations: clearing the kept licence, renewing a licence token from an auth
 * token, verifying access, and reading the subscription data and expiry.
 */
using CynoRia.Model;
using Duende.IdentityModel.Client;

namespace CynoRia.Interfaces;

public interface ILicenseService
{
    SubscriptionData? SubscriptionData { get; }
    void ClearLicense();
    void SetEventHandler(ICynoRiaEventHandler eventHandler);
    Task<LicenseTokenResponse?> GetOrRenewLicenseTokenAsync(TokenResponse? token);
    Task<LicenseTokenResponse?> VerifyUserConnectivityAndAccessAsync();
    Task<LicenseTokenResponse?> VerifyUserAccessAsync();
    bool IsLicenseExpired();
}
