/*
 * Decides which edition restrictions apply and enforces them. IsRestricted classifies an
 * AppInformation: Trial and Chip purposes are always restricted, and Store builds are restricted
 * only while the registration facade reports a trial licence. The panel, banking-mode and
 * whitelist checks all depend on IsRestrictedBuild, which applies that test to the running
 * application. ApplyToSettings is called from AppSettings.Save. It either enforces the restricted
 * rules or lifts them by re-enabling every user whitelist entry, and it returns whether anything
 * changed.
 */
using System.Collections.Generic;
using System.Linq;
using AbCommons.Models;
using AbCommons.Models.Enums;
using MinoDor;
using AbRegistration;
using BankingBrowser.Interfaces;
using BankingBrowser.Model.Enums;

namespace BankingBrowser.Model
{
    /// <summary>
    /// Central policy for trial and restricted premium limits: user whitelist cap (max 3), premium panels,
    /// breach check availability, and banking mode reset.
    /// </summary>
    public static class RestrictedFeatureLimits
    {
        /// <summary>
        /// This quota counts enabled user entries, not stored ones. Extra entries stay in the list
        /// and are only switched off.
        /// </summary>
        public const int MaxUserWhitelistEntries = 3;

        /// <summary>
        /// True for trial installs, chip/restricted releases, and Microsoft Store purchases
        /// whose licence is not yet attached.
        /// </summary>
        public static bool IsRestrictedBuild => IsRestricted(AbstractApplication.AppInformation);

        /// <summary>
        /// A null AppInformation counts as unrestricted.
        /// </summary>
        public static bool IsRestricted(AppInformation appInformation)
        {
            if (appInformation == null)
            {
                return false;
            }

            if (appInformation.Purpose == Purpose.Trial || appInformation.Purpose == Purpose.Chip)
            {
                return true;
            }

            if (appInformation.Purpose != Purpose.Store)
            {
                return false;
            }

            // A Store build whose registration facade is not yet composed is treated as
            // unrestricted.
            return AbRegistrationFacade.IsComposed &&
                   AbRegistrationFacade.ApplicationType == ApplicationType.Trial;
        }

        /// <summary>
        /// On the chip version the breach check is not offered at all. It therefore stops counting
        /// as a premium panel there, rather than being shown as blocked.
        /// </summary>
        public static bool IsBreachCheckAvailable => !App.IsChipVersion;

        /// <summary>
        /// Only the password generator and, where available, the breach check count as premium
        /// panels.
        /// </summary>
        public static bool IsPremiumPanel(MainWindowView panel)
        {
            return panel == MainWindowView.PasswordGenerator ||
                   (panel == MainWindowView.BreachCheck && IsBreachCheckAvailable);
        }

        /// <summary>
        /// A panel is blocked only when both conditions hold. Full builds never block a panel.
        /// </summary>
        public static bool IsPremiumPanelBlocked(MainWindowView panel)
        {
            return IsRestrictedBuild && IsPremiumPanel(panel);
        }

        /// <summary>
        /// Restricted builds ignore the stored preference. For example, a stored value of false
        /// still gives true.
        /// </summary>
        public static bool AppliesBankingModeResetOnStartup(bool storedBankingModeResetsOnStartup)
        {
            return IsRestrictedBuild || storedBankingModeResetsOnStartup;
        }

        /// <summary>
        /// The enabled count comes from the whitelist service. Full builds never reach the limit,
        /// whatever the count.
        /// </summary>
        public static bool IsUserWhitelistLimitReached(IWhitelistService whitelistService)
        {
            return IsRestrictedBuild && whitelistService.EnabledUserEntryCount >= MaxUserWhitelistEntries;
        }

        /// <summary>
        /// Enables every stored user entry. Use when migrating restricted → full.
        /// </summary>
        public static bool EnableAllUserWhitelistEntries(IList<WhitelistEntry> entries)
        {
            // Returns false when there is nothing to change, so the result means only "at least
            // one entry was switched on".
            if (entries == null || entries.Count == 0)
            {
                return false;
            }

            bool changed = false;
            foreach (WhitelistEntry entry in entries)
            {
                // Null entries are skipped. Entries that are already enabled do not set the
                // changed flag.
                if (entry != null && !entry.IsEnabled)
                {
                    entry.IsEnabled = true;
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Enables the first <see cref="MaxUserWhitelistEntries"/> user additions (oldest first).
        /// </summary>
        public static bool ApplyUserWhitelistEntryLimits(
            IList<WhitelistEntry> entries,
            AppInformation appInformation = null)
        {
            // A null argument falls back to the running application's information. Full builds
            // return false without touching the list.
            if (!IsRestricted(appInformation ?? AbstractApplication.AppInformation) ||
                entries == null || entries.Count == 0)
            {
                return false;
            }

            // Never ThenBy(IsEnabled): enabling a later entry must not bump older rows out of the quota.
            List<WhitelistEntry> orderedByOldest = entries
                .Select((entry, index) => new { entry, index })
                .OrderBy(x => x.entry.DateAdded ?? System.DateTime.MinValue)
                .ThenBy(x => x.index)
                .Select(x => x.entry)
                .ToList();
            // Walks the entries oldest first. With five entries, the three oldest end up enabled
            // and the other two disabled, whatever their previous state. An older entry the user
            // had disabled is therefore switched back on.
            bool changed = false;
            for (int i = 0; i < orderedByOldest.Count; i++)
            {
                bool shouldBeActive = i < MaxUserWhitelistEntries;
                if (orderedByOldest[i].IsEnabled != shouldBeActive)
                {
                    orderedByOldest[i].IsEnabled = shouldBeActive;
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Returns true when the settings object was modified in place.
        /// </summary>
        public static bool ApplyToSettings(
            AppSettings settings,
            AppInformation appInformation = null)
        {
            if (settings == null)
            {
                return false;
            }

            // Full builds lift the quota by re-enabling every stored user entry. Entries switched
            // off while restricted become active again.
            if (!IsRestricted(appInformation ?? AbstractApplication.AppInformation))
            {
                return EnableAllUserWhitelistEntries(settings.UserWhitelistEntries);
            }

            bool changed = false;
            // Trial/restricted builds always reset banking mode on startup.
            if (!settings.BankingModeResetsOnStartup)
            {
                settings.BankingModeResetsOnStartup = true;
                changed = true;
            }

            // Passes the original argument on, which may be null, so the same fallback to the
            // running application applies inside.
            if (ApplyUserWhitelistEntryLimits(settings.UserWhitelistEntries, appInformation))
            {
                changed = true;
            }

            return changed;
        }
    }
}
