/*
 * Connection states; ConnectButton shows Offline with the Disconnected text and glyph fill.
 */
namespace CynoRia.Enums
{
    public enum ConnectionState
    {
        Connected,
        Disconnected,
        NoSubscription,
        Offline
    }
}
