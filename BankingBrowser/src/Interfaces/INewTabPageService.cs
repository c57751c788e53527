/*
 * Builds the HTML of a new tab's page, either with a background image path or as a fallback
 * version.
 */
namespace BankingBrowser.Interfaces
{
    public interface INewTabPageService
    {
        string BuildNewTabPageHtml(string customBackgroundImagePath);
        string BuildFallbackNewTabPageHtml();
    }
}
