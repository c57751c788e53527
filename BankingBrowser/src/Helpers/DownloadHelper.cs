/*
 * Finds the folder where downloads are saved by default.
 */
using System;
using System.IO;
using AbLog.Commons.Interfaces;

namespace BankingBrowser.Helpers
{
    public static class DownloadHelper
    {
        /// <summary>The user's Downloads folder, or the profile folder when it cannot be found.</summary>
        public static string GetWindowsDownloadsFolder(IAbLog log)
        {
            // Read outside the try block, because it is also the fallback result.
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            try
            {
                string downloads = Path.Combine(profile, "Downloads");
                if (Directory.Exists(downloads))
                {
                    return downloads;
                }
            }
            catch (Exception ex)
            {
                // The log may be null, so errors are then lost silently. The method still returns
                // the profile folder.
                log?.Error("Could not read the Downloads folder.", ex);
            }

            return profile;
        }
    }
}
