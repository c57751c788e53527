using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AbCommons.Models;

namespace BankingBrowser.Services
{
    /// <summary>
    /// Searches the directory holding the current settings file for candidate
    /// files (.json / .mbbs) whose content looks like legacy settings and
    /// returns the most recently modified one, or null if there is none.
    /// </summary>
    internal static class LegacySettingsDiscoveryService
    {
        /// <summary>
        /// Only these extensions are scanned, in the top directory only.
        /// </summary>
        private static readonly string[] CandidateExtensions = new[] { ".json", ".mbbs" };

        public static string FindLegacyCandidate(AppInformation appInformation, string currentSettingsPath)
        {
            if (appInformation == null || string.IsNullOrWhiteSpace(currentSettingsPath))
            {
                return null;
            }

            // A path with no directory part, or one that does not exist, yields null rather than
            // an exception.
            var directory = Path.GetDirectoryName(currentSettingsPath);
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return null;
            }

            var candidates = new List<string>();
            foreach (var ext in CandidateExtensions)
            {
                try
                {
                    // Each extension is listed separately, so a failure for one still keeps the
                    // results of the other.
                    candidates.AddRange(Directory.GetFiles(directory, "*" + ext, SearchOption.TopDirectoryOnly));
                }
                catch
                {
                    // A directory we cannot enumerate is not a migration
                    // candidate; skip silently.
                }
            }

            // Backup artifacts are filtered out before the file analysis runs. Among the remaining
            // files the newest write time wins, and an empty sequence returns null.
            return candidates
                .Where(path => !IsBackupArtifact(path))
                .Where(IsLegacySettingsFile)
                .OrderByDescending(SafeGetLastWriteTimeUtc)
                .FirstOrDefault();
        }

        /// <summary>
        /// A file counts as legacy settings only if it can be analyzed, is in
        /// the legacy format and is an old-format file.
        /// </summary>
        private static bool IsLegacySettingsFile(string filePath)
        {
            // A file must pass all three checks to count. The format analysis is evaluated first.
            var analysis = SettingsMigrationService.AnalyzeImportFile(filePath);
            return analysis.IsAnalyzable
                && analysis.IsLegacyFormat
                && SettingsMigrationService.IsOldFormatFile(filePath);
        }

        /// <summary>
        /// Detects migration artifacts (files ending in <c>.bak</c> and
        /// snapshots named <c>LegacySettings*</c>) so they are not offered as
        /// migration candidates.
        /// </summary>
        private static bool IsBackupArtifact(string filePath)
        {
            var fileName = Path.GetFileName(filePath) ?? string.Empty;
            return fileName.StartsWith("LegacySettings", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase);
        }

        private static DateTime SafeGetLastWriteTimeUtc(string filePath)
        {
            try
            {
                return File.GetLastWriteTimeUtc(filePath);
            }
            catch
            {
                // MinValue sorts an unreadable file last, so it is chosen only if nothing else
                // qualifies.
                return DateTime.MinValue;
            }
        }
    }
}
