/*
 * Chooses the file path a download is saved to. The result may be null.
 */
namespace BankingBrowser.Interfaces
{
    public interface IDownloadLocationService
    {
        string? SelectDownloadPath(string suggestedFileName, string initialDirectory);
    }
}
