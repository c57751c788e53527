/*
 * Decides whether a hostname is allowed by combining built-in entries, loaded from a JSON file
 * next to the assembly, with user entries stored in AppSettings. The constructor first applies
 * restricted-build limits to the settings and saves them if they changed. It then loads the
 * built-in list and builds a set of normalized enabled hostnames for exact lookups. Every method
 * that changes enablement or membership edits the settings list, reapplies limits in restricted
 * builds, saves, and rebuilds that set. IsAllowed falls back to a suffix scan for subdomains, and
 * NormalizeHostname gives every comparison a common lowercase ASCII form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using BankingBrowser.Interfaces;
using BankingBrowser.Model;
using AbLog.Commons.Interfaces;
using System.Globalization;

namespace BankingBrowser.Services
{
    public sealed class WhitelistService : IWhitelistService
    {
        private readonly AppSettings _settings;
        private readonly IAbLog _log;
        /// <summary>
        /// LoadBuiltInEntries replaces this list rather than editing it. It stays empty when the
        /// file is missing or unreadable.
        /// </summary>
        private List<WhitelistEntry> _builtInEntries;
        /// <summary>
        /// Case-insensitive set of the normalized hostnames of enabled entries. It is a snapshot
        /// that is accurate only after RebuildAllowedSet has run.
        /// </summary>
        private HashSet<string> _allowedHostnames;

        public WhitelistService(AppSettings settings, IAbLog log)
        {
            _settings = settings;
            _log = log;
            // Limits are applied before anything reads the user entries. The settings are saved
            // only when ApplyToSettings returns true.
            if (RestrictedFeatureLimits.ApplyToSettings(_settings))
            {
                _settings.Save();
            }
            // Order matters here: RebuildAllowedSet reads _builtInEntries through GetAllEntries,
            // so the list must be loaded first.
            LoadBuiltInEntries();
            RebuildAllowedSet();
        }

        public int UserEntryCount => _settings.UserWhitelistEntries.Count;
        public int EnabledUserEntryCount => _settings.UserWhitelistEntries.Count(e => e.IsEnabled);

        /// <summary>
        /// Built-in entries come first, then user entries. Each call returns a new list, but it
        /// holds the same entry objects.
        /// </summary>
        public IReadOnlyList<WhitelistEntry> GetAllEntries()
        {
            var all = new List<WhitelistEntry>(_builtInEntries);
            all.AddRange(_settings.UserWhitelistEntries);
            return all.AsReadOnly();
        }

        /// <summary>
        /// Exact matches are found through the set. Otherwise the host passes if it is a subdomain
        /// of an enabled entry: 'login.example.com' matches 'example.com' because it ends with
        /// '.example.com', but 'badexample.com' does not, since the dot is required.
        /// </summary>
        public bool IsAllowed(string hostname)
        {
            if (string.IsNullOrWhiteSpace(hostname)) return false;
            var normalized = NormalizeHostname(hostname);

            if (_allowedHostnames.Contains(normalized)) return true;

            foreach (var entry in GetAllEntries())
            {
                if (!entry.IsEnabled) continue;
                var entryNorm = NormalizeHostname(entry.Hostname);
                if (normalized.EndsWith("." + entryNorm, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The entry is forced to be a user entry and enabled, whatever the caller set, and its
        /// hostname is stored in normalized form.
        /// </summary>
        public void AddUserEntry(WhitelistEntry entry)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            // Normalize once here — callers shouldn't need to worry about IDN encoding
            entry.Hostname = NormalizeHostname(entry.Hostname);
            entry.IsBuiltIn = false;
            entry.IsEnabled = true;
            _settings.UserWhitelistEntries.Add(entry);
            // Limits run after the add so they see the new entry, and before Save so the stored
            // list reflects their outcome.
            if (RestrictedFeatureLimits.IsRestrictedBuild)
            {
                RestrictedFeatureLimits.ApplyUserWhitelistEntryLimits(_settings.UserWhitelistEntries);
            }
            _settings.Save();
            RebuildAllowedSet();
        }

        /// <summary>
        /// An unknown id is ignored, and nothing is saved or rebuilt.
        /// </summary>
        public void RemoveUserEntry(Guid id)
        {
            var entry = _settings.UserWhitelistEntries.FirstOrDefault(e => e.Id == id);
            if (entry != null)
            {
                _settings.UserWhitelistEntries.Remove(entry);
                if (RestrictedFeatureLimits.IsRestrictedBuild)
                {
                    RestrictedFeatureLimits.ApplyUserWhitelistEntryLimits(_settings.UserWhitelistEntries);
                }
                _settings.Save();
                RebuildAllowedSet();
            }
        }

        public void SetEntryEnabled(Guid id, bool enabled)
        {
            var entry = _settings.UserWhitelistEntries.FirstOrDefault(e => e.Id == id);
            if (entry != null)
            {
                entry.IsEnabled = enabled;
                if (RestrictedFeatureLimits.IsRestrictedBuild)
                {
                    RestrictedFeatureLimits.ApplyUserWhitelistEntryLimits(_settings.UserWhitelistEntries);
                }
                _settings.Save();
                RebuildAllowedSet();
            }
        }

        /// <summary>
        /// A blank category is stored as null. The allowed set is not rebuilt because the category
        /// plays no part in matching.
        /// </summary>
        public void UpdateUserEntryCategory(Guid id, string category)
        {
            var entry = _settings.UserWhitelistEntries.FirstOrDefault(e => e.Id == id);
            if (entry == null) return;
            entry.Category = string.IsNullOrWhiteSpace(category) ? null : category;
            _settings.Save();
        }

        /// <summary>
        /// Checks the enabled set first, then every user entry including disabled ones, so
        /// re-adding a disabled host counts as a duplicate. A subdomain of an existing entry is not
        /// a duplicate.
        /// </summary>
        public bool IsDuplicate(string hostname)
        {
            var normalized = NormalizeHostname(hostname);
            if (_allowedHostnames.Contains(normalized)) return true;
            return _settings.UserWhitelistEntries.Any(e =>
                NormalizeHostname(e.Hostname).Equals(normalized, StringComparison.OrdinalIgnoreCase));
        }

        public static string NormalizeHostname(string hostname)
        {
            if (string.IsNullOrWhiteSpace(hostname)) return hostname;
            try
            {
                // Extract just the hostname if a full URL was provided
                if (hostname.Contains("://") && Uri.TryCreate(hostname, UriKind.Absolute, out var uri))
                    hostname = uri.Host;

                return new System.Globalization.IdnMapping().GetAscii(hostname.Trim().ToLowerInvariant());
            }
            catch (Exception)
            {
                // Best-effort fallback: trimming and lowercasing still gives us matching behaviour
                // for ASCII domains even if IDN encoding fails.
                return hostname.Trim().ToLowerInvariant();
            }
        }

        public static bool IsUrlOnHostname(string url, string hostname)
        {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(hostname)) return false;

            var normalizedWhitelistHost = NormalizeHostname(hostname);
            var trimmedUrl = url.Trim();

            if (!Uri.TryCreate(trimmedUrl, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
            {
                if (!Uri.TryCreate("https://" + trimmedUrl, UriKind.Absolute, out uri) || string.IsNullOrWhiteSpace(uri.Host))
                {
                    return false;
                }
            }

            var host = NormalizeHostname(uri.Host);
            var pattern = "^(.+\\.)?" + Regex.Escape(normalizedWhitelistHost) + "$";

            return Regex.IsMatch(host, pattern, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Reads Assets/BankList/banks.json next to the executing assembly and marks every loaded
        /// entry as built-in and enabled. A missing file is logged as a warning, and a read or
        /// parse failure as an error. In both cases the list stays empty and only user entries
        /// apply.
        /// </summary>
        private void LoadBuiltInEntries()
        {
            _builtInEntries = new List<WhitelistEntry>();
            try
            {
                var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                var jsonPath = Path.Combine(assemblyDir, "Assets", "BankList", "banks.json");

                if (File.Exists(jsonPath))
                {
                    var json = File.ReadAllText(jsonPath, Encoding.UTF8);
                    var serializer = new DataContractJsonSerializer(typeof(List<WhitelistEntry>));
                    using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    {
                        var entries = (List<WhitelistEntry>)serializer.ReadObject(ms);
                        if (entries != null)
                        {
                            foreach (var entry in entries)
                            {
                                entry.IsBuiltIn = true;
                                if (!entry.IsEnabled)
                                    entry.IsEnabled = true;
                            }
                            _builtInEntries = entries;
                        }
                    }
                }
                else
                {
                    _log?.Warn("banks.json not found at: " + jsonPath);
                }
            }
            catch (Exception ex)
            {
                _log?.Error("Failed to load built-in bank list.", ex);
            }
        }

        /// <summary>
        /// Builds a new set instead of editing the old one. Disabled entries are left out, and
        /// IsAllowed's suffix scan skips them too, so a disabled entry never grants access.
        /// </summary>
        private void RebuildAllowedSet()
        {
            _allowedHostnames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in GetAllEntries())
            {
                if (!entry.IsEnabled) continue;
                _allowedHostnames.Add(NormalizeHostname(entry.Hostname));
            }
        }
    }
}
