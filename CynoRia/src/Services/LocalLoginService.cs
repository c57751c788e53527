using CytaLin.Commons.Interfaces;
using CynoRia.Interfaces;
using CynoRia.Model;

namespace CynoRia.Services;

public sealed class LocalLoginService : ILocalLoginService
{
    private readonly ICytaLin _log;
    private readonly ILocalLoginEndpoint _loginEndpoint;

    public LocalLoginService(ICytaLin log, ILocalLoginEndpoint loginEndpoint)
    {
        _log = log;
        _loginEndpoint = loginEndpoint;
    }

    public bool DeleteLoginInformation(int appId)
    {
        _log?.Info($"Attempting to delete local login information for AppId: {appId}");
        var data = _loginEndpoint.Read();
        data?.LocalLoginList?.RemoveAll(a => a.AppId == appId);
        // Without stored logins there is nothing to delete and nothing to write.
        return data?.LocalLoginList is null || _loginEndpoint.Write(data);
    }

    public LocalLoginInformation? GetLoginInformation(int appId)
    {
        _log?.Info($"Attempting to retrieve local login information for AppId: {appId}");
        var loginData = _loginEndpoint.Read();
        if (loginData is null)
        {
            return null;
        }

        return loginData.LocalLoginList?.FirstOrDefault(a => a.AppId == appId);
    }

    public bool HasLoginInformation(int appId)
    {
        _log?.Info($"Checking if local login information exists for AppId: {appId}");
        var loginData = _loginEndpoint.Read();
        return loginData?.LocalLoginList?.Any(a => a.AppId == appId) == true;
    }

    public bool StoreLoginInformation(LocalLoginInformation? data)
    {
        if (data is null)
        {
            return false;
        }

        _log?.Info($"Setting local login information for AppId: {data.AppId}");

        // Load the existing data before modification
        var localLoginData = _loginEndpoint.Read() ??
                            new LocalLoginData();

        // Get existing entry
        var existingEntry = localLoginData.LocalLoginList?
                            .FirstOrDefault(a => a.AppId == data.AppId);
        if (existingEntry is not null)
        {
            localLoginData.LocalLoginList.Remove(existingEntry);
        }

        // Handle any optional parameters: use the existing value if none are given.
        data.RefreshToken ??= existingEntry?.RefreshToken;

        // Add new login information.
        if (localLoginData.LocalLoginList is null)
        {
            localLoginData.LocalLoginList = [];
        }

        // Always add at the end of the list.
        localLoginData.LocalLoginList.Add(data);

        // Write updated login data.
        return _loginEndpoint.Write(localLoginData);
    }
}
