/*
 * Stores, reads, checks and deletes saved login information, keyed by application id.
 */
using CynoRia.Model;

namespace CynoRia.Interfaces;

public interface ILocalLoginService
{
    bool DeleteLoginInformation(int appId);
    LocalLoginInformation? GetLoginInformation(int appId);
    bool HasLoginInformation(int appId);
    bool StoreLoginInformation(LocalLoginInformation? data);
}
