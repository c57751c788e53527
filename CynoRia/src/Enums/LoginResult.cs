/*
 * Outcomes of a login attempt, reported through ICynoRiaEventHandler.OnLoginResultChanged.
 */
namespace CynoRia.Enums
{
    public enum LoginResult
    {
        Success,
        ExpiredSubscription,
        WrongCredentials,
        NoCredentials,
        NoNetwork,
        NoSubscription,
        UnknownError
    }
}
