using CynoRia.Enums;
using CynoRia.Model;

namespace CynoRia.Interfaces;

public interface ICynoRiaManager
{
    ConnectionState ConnectionState { get; }
    SubscriptionData? SubscriptionData { get; }
    void SetEventHandler(ICynoRiaEventHandler eventHandler);
    Task<LoginResult> LoginAsync(string userName, string password);
    Task LogoutAsync();
    /// <summary>True when the user is signed in with a valid licence.</summary>
    Task<bool> VerifyAccessAsync();
}
