/*
 * LicenseService sets NoSubscription or Connected through this only when its manager implements
 * it.
 */
using CynoRia.Enums;

namespace CynoRia;

internal interface ICynoRiaManagerInternal
{
    void SetConnectionState(ConnectionState connectionState);
}
