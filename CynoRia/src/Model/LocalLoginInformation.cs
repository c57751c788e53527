/*
 * Saved login for one app, keyed by AppId. RefreshToken is settable so that a store without one
 * keeps the stored token.
 */
namespace CynoRia.Model;

public class LocalLoginInformation
{
    public LocalLoginInformation(int appId, SubscriptionData subscriptionData, string refreshToken)
    {
        AppId = appId;
        SubscriptionData = subscriptionData;
        RefreshToken = refreshToken;
    }

    public int AppId { get; }
    public string RefreshToken { get; set; }
    public SubscriptionData SubscriptionData { get; }
}
