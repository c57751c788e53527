// Stand-in for the maker's AbCommons library (not served by any registry): where a program keeps
// its files.
using System;
using System.IO;
using AbCommons.Models;

namespace AbCommons.Helpers
{
    public static class ApplicationPathHelper
    {
        public static string GetApplicationDataPath(AppInformation appInformation)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                appInformation.AppName);
        }

        public static string GetApplicationJsonSettingsPath(AppInformation appInformation)
        {
            return Path.Combine(GetApplicationDataPath(appInformation), "settings.json");
        }
    }
}
