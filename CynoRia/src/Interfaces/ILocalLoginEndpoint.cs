/*
 * Reads and writes the stored login data; Read may return null.
 */
using CynoRia.Model;

namespace CynoRia.Interfaces;

public interface ILocalLoginEndpoint
{
    LocalLoginData? Read();
    bool Write(LocalLoginData data);
}
