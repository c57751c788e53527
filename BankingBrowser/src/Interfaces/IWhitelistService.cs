/*
 * Keeps the whitelist of hostnames: it counts and lists the entries, tells whether a hostname is
 * allowed or already listed, and changes user entries by their id.
 */
using System;
using System.Collections.Generic;
using BankingBrowser.Model;

namespace BankingBrowser.Interfaces
{
    public interface IWhitelistService
    {
        int UserEntryCount { get; }
        int EnabledUserEntryCount { get; }
        IReadOnlyList<WhitelistEntry> GetAllEntries();
        bool IsAllowed(string hostname);
        void AddUserEntry(WhitelistEntry entry);
        void RemoveUserEntry(Guid id);
        void SetEntryEnabled(Guid id, bool enabled);
        void UpdateUserEntryCategory(Guid id, string category);
        bool IsDuplicate(string hostname);
    }
}
