using CynoRia.Enums;
using CynoRia.Model;

namespace CynoRia.Interfaces
{
    /// <summary>
    /// Delegate received from CynoRia SDK for handling login events like Disconnect, NoSubscription, and OnNoNetworkWarning.
    /// </summary>
    public interface ICynoRiaEventHandler
    {
        /// <summary>
        /// Checks the subscription validity and updates the UI accordingly.
        /// It also shuts down the application if validation fails.
        /// </summary>
        Task<bool?> OnSubscriptionExpiredWarningAsync();
        /// <summary>
        /// Returning true retries the connectivity check; false or null leads to
        /// OnShutdownRequested and a null verification result.
        /// </summary>
        Task<bool?> OnNoNetworkWarningAsync();
        /// <summary>
        /// Called after OnNoNetworkWarningAsync returns false or null.
        /// </summary>
        void OnShutdownRequested();
        /// <summary>
        /// Updates UI elements based on the provided connection state.
        /// </summary>
        /// <param name="connectionState">The current connection state.</param>
        void OnConnectionStateChanged(ConnectionState connectionState);
        /// <summary>
        /// Updates the subscription information.
        /// </summary>
        /// <param name="subscriptionData">The data of the user's subscription.</param>
        void OnSubscriptionDataChanged(SubscriptionData subscriptionData);
        /// <summary>
        /// Updates the login result.
        /// </summary>
        /// <param name="loginResult">The result of the attempted login.</param>
        void OnLoginResultChanged(LoginResult loginResult);
    }
}
