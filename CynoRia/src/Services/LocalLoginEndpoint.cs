/*
 * Reads and writes LocalLoginData as JSON inside a zip file named .loginData in the given folder,
 * passing a fixed password to the zip helper. Both operations run under one lock per instance
 * through ExecuteWithLock. That helper logs any exception and turns it into the type's default
 * result.
 */
using AlbeLix.Helpers;
using CytaLin.Commons.Interfaces;
using CynoRia.Interfaces;
using CynoRia.Model;

namespace CynoRia.Services;

public sealed class LocalLoginEndpoint : ILocalLoginEndpoint
{
    private readonly ICytaLin _log;
    private readonly string _sourceFolder;
    private readonly string _loginFile = ".loginData";
    private readonly string _password = "<local-login-password>";
    /// <summary>
    /// Serializes Read and Write within this instance only. Other instances or processes that use
    /// the same folder are not coordinated.
    /// </summary>
    private readonly object _fileLock = new();

    public LocalLoginEndpoint(ICytaLin log, string sourceFolder)
    {
        // An empty folder is rejected as well as a null one, and both throw ArgumentNullException.
        if (string.IsNullOrEmpty(sourceFolder))
        {
            throw new ArgumentNullException(nameof(sourceFolder));
        }

        _log = log;
        _sourceFolder = sourceFolder;
    }

    public LocalLoginData? Read()
    {
        var filePath = Path.Combine(_sourceFolder, _loginFile);
        // Read returns null when no file exists and also when reading fails, so callers cannot
        // tell the two cases apart.
        if (!File.Exists(filePath))
        {
            return null;
        }
        return ExecuteWithLock(() =>
        {
            return ZippedJsonSerializationHelper.DeserializeFromFileInZip<LocalLoginData>(_loginFile, filePath, _password);
        }, "reading");
    }

    public bool Write(LocalLoginData data)
    {
        // A null data and a null list both reach the guard as null. An empty list is still
        // written.
        Guard.ThrowIfNull(data?.LocalLoginList, nameof(data));

        return ExecuteWithLock(() =>
        {
            // Ensure directory exists.
            Directory.CreateDirectory(_sourceFolder);

            var filePath = Path.Combine(_sourceFolder, _loginFile);
            ZippedJsonSerializationHelper.SerializeToFileInZip(data, _loginFile, filePath, _password);
            // True is returned only when serialization completes without throwing. Any failure,
            // including creating the directory, yields false.
            return true;
        }, "writing");
    }

    /// <summary>
    /// Generic helper to execute an action with file lock protection and exception handling.
    /// </summary>
    private T ExecuteWithLock<T>(Func<T> action, string operationName)
    {
        lock (_fileLock)
        {
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                _log?.Error($"Error during {operationName} local login data at {Path.Combine(_sourceFolder, _loginFile)}", ex);
                // For Read the default is null, and for Write it is false.
                return default;
            }
        }
    }
}
