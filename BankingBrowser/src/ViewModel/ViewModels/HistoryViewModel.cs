/*
 * Keeps the visited pages newest first in HistoryEntries, plus a search-filtered, date-grouped
 * copy in GroupedEntries for the UI. Navigation messages from the message hub are marshalled onto
 * the UI dispatcher and passed to AddEntry, and favorite messages flip the flag on matching
 * entries. Each add or delete is followed by RebuildGroupedEntries, because GroupedEntries is a
 * rebuilt snapshot and is not bound to HistoryEntries. Whether the list is mirrored into the
 * settings is read from the settings each time IsPersistenceEnabled is checked, and the list is
 * written and saved once more on app close.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using AbCommons.Commands;
using AbCommons.ViewModels;
using AbLog.Commons.Interfaces;
using BankingBrowser.Model;
using BankingBrowser.Model.Messages;
using Easy.MessageHub;

namespace BankingBrowser.ViewModel.ViewModels;

/// <summary>
/// Manages browsing history.
/// When the banking mode resets on startup, history is kept in memory only and any stale history
/// in the settings is cleared. Otherwise history is loaded from and synced back to the settings.
/// Navigation data flows in via PageNavigated.
/// </summary>
public sealed class HistoryViewModel : BaseViewModel
{
    private readonly IMessageHub _messageHub;
    private readonly AppSettings _settings;
    private readonly IAbLog _log;

    // ── Properties ────────────────────────────────────────────────────────
    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            // SetProperty returns true only when the value actually changed, so setting the same
            // search text again skips the rebuild.
            if (SetProperty(ref _searchText, value))
                RebuildGroupedEntries();
        }
    }

    // ── Exposed Collections ───────────────────────────────────────────────
    public ObservableCollection<HistoryEntry> HistoryEntries { get; } = new();
    public ObservableCollection<HistoryGroup> GroupedEntries { get; } = new();

    public bool HasHistory => HistoryEntries.Count > 0;

    /// <summary>
    /// Evaluated from the settings on every read, so a changed reset setting takes effect without
    /// any stored flag being updated.
    /// </summary>
    public bool IsPersistenceEnabled => !RestrictedFeatureLimits.AppliesBankingModeResetOnStartup(_settings.BankingModeResetsOnStartup);

    // ── Commands ──────────────────────────────────────────────────────────
    public ICommand OpenHistoryEntryCommand { get; }

    public ICommand DeleteEntryCommand { get; }

    public ICommand ClearAllCommand { get; }

    public HistoryViewModel(IMessageHub messageHub, AppSettings settings, IAbLog log)
    {
        _messageHub = messageHub;
        _settings = settings;
        _log = log;

        // ── Command wiring ────────────────────────────────────────────────
        OpenHistoryEntryCommand = new RelayCommandGeneric<HistoryEntry>(entry =>
        {
            if (entry == null) return;
            _log?.Info("CMD: Open history entry: " + entry.Url);
            _messageHub.Publish(new NavigateToUrl(entry.Url, false));
        });

        DeleteEntryCommand = new RelayCommandGeneric<HistoryEntry>(DeleteEntry);

        ClearAllCommand = new RelayCommand(_ => ClearAll());

        // ── Internal setup ────────────────────────────────────────────────
        HistoryEntries.CollectionChanged += (_, _) => InvokePropertyChanged(nameof(HasHistory));

        // Runs once at construction, before any PageNavigated subscription, so loaded entries are
        // in place before new visits are inserted ahead of them.
        if (IsPersistenceEnabled)
            LoadPersistedHistory();
        else
            ClearStalePersistedHistory();

        _messageHub.Subscribe<PageNavigated>(msg =>
        {
            // The collections are bound to the UI, so the insert is marshalled onto the
            // dispatcher; with no current application or dispatcher the visit is not recorded.
            System.Windows.Application.Current?.Dispatcher?.Invoke(() => AddEntry(msg.Url, msg.Title));
        });
        _messageHub.Subscribe<AddToFavorites>(msg =>
        {
            UpdateFavoriteStatus(msg.Url, true);
        });
        _messageHub.Subscribe<RemoveFromFavorites>(msg =>
        {
            UpdateFavoriteStatus(msg.Url, false);
        });
        _messageHub.Subscribe<BankingModeResetSettingChanged>(msg =>
        {
            System.Windows.Application.Current?.Dispatcher?.Invoke(() => OnPersistenceSettingChanged(msg.ResetsOnStartup));
        });
        _messageHub.Subscribe<AppClosing>(_ => FlushHistoryOnClose());
    }

    // ── Methods ───────────────────────────────────────────────────────────
    private void AddEntry(string url, string title)
    {
        if (string.IsNullOrWhiteSpace(url)) return;

        // Deduplication: Skip if the URL exactly matches the last visited page
        var last = HistoryEntries.FirstOrDefault();
        // Only the newest entry is compared, so reloading a page adds nothing, while visiting A,
        // then B, then A again yields three entries.
        if (last?.Url.Equals(url, System.StringComparison.OrdinalIgnoreCase) == true)
            return;

        var entry = new HistoryEntry
        {
            Url = url,
            Title = string.IsNullOrWhiteSpace(title) ? url : title,
            FaviconUrl = DeriveFaviconUrl(url),
            IsInFavorites = CheckIsInFavorites(url)
        };

        // Inserting at the front keeps newest first, so the oldest entry is always the last one
        // and one removal per insert holds the count at the cap.
        HistoryEntries.Insert(0, entry);

        // Restrict memory/list size to 1000 entries
        if (HistoryEntries.Count > 1000)
            HistoryEntries.RemoveAt(HistoryEntries.Count - 1);

        // Updates the settings list without saving to disk; the disk write happens on delete,
        // clear all or app close.
        if (IsPersistenceEnabled)
            SyncToSettings(false);

        RebuildGroupedEntries();
    }

    private void DeleteEntry(HistoryEntry entry)
    {
        if (entry == null) return;
        _log?.Info("CMD: Delete history entry: " + entry.Url);
        HistoryEntries.Remove(entry);
        if (IsPersistenceEnabled)
            SyncToSettings(true);
        RebuildGroupedEntries();
    }

    private void ClearAll()
    {
        _log?.Info("CMD: Clear all browsing history");
        HistoryEntries.Clear();
        GroupedEntries.Clear();   // sync immediately so HasHistory/UI update synchronously
        if (IsPersistenceEnabled)
        {
            _settings.BrowsingHistory.Clear();
            _settings.Save();
        }
    }

    private void UpdateFavoriteStatus(string url, bool isFavorite)
    {
        if (string.IsNullOrEmpty(url)) return;

        foreach (var entry in HistoryEntries.Where(e => string.Equals(e.Url, url, System.StringComparison.OrdinalIgnoreCase)))
        {
            entry.IsInFavorites = isFavorite;
        }
    }

    private void RebuildGroupedEntries()
    {
        // A match is a case-insensitive substring of either Title or Url; a null Title or Url
        // makes its lifted comparison false rather than throwing.
        var filtered = string.IsNullOrWhiteSpace(_searchText)
            ? HistoryEntries
            : HistoryEntries.Where(h => (h.Title?.IndexOf(_searchText, System.StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        (h.Url?.IndexOf(_searchText, System.StringComparison.OrdinalIgnoreCase) >= 0));

        // Entries are grouped by their local calendar date, with days newest first and entries in
        // each day newest first, so a UTC timestamp just before midnight may land on the next
        // local day.
        var groups = filtered
            .GroupBy(e => e.Timestamp.ToLocalTime().Date)
            .OrderByDescending(g => g.Key)
            .Select(g =>
            {
                var group = new HistoryGroup(g.Key);
                foreach (var entry in g.OrderByDescending(e => e.Timestamp))
                    group.Entries.Add(entry);
                return group;
            })
            .ToList();

        GroupedEntries.Clear();
        foreach (var group in groups)
            GroupedEntries.Add(group);
    }

    private void LoadPersistedHistory()
    {
        if (_settings.BrowsingHistory == null || _settings.BrowsingHistory.Count == 0) return;

        _log?.Info($"HistoryViewModel: Loading {_settings.BrowsingHistory.Count} persisted entries.");

        // Entries are added in stored order, which is newest first because SyncToSettings copies
        // HistoryEntries as is; favicon and favorite flag are recomputed rather than taken from
        // the settings.
        foreach (var entry in _settings.BrowsingHistory)
        {
            if (string.IsNullOrWhiteSpace(entry.Url)) continue;
            entry.FaviconUrl = DeriveFaviconUrl(entry.Url);
            entry.IsInFavorites = CheckIsInFavorites(entry.Url);
            HistoryEntries.Add(entry);
        }

        RebuildGroupedEntries();
    }

    // Persistence is disabled: strip any browsing history still held in the settings.
    private void ClearStalePersistedHistory()
    {
        // A null history list makes the lifted comparison false, so nothing is cleared or saved.
        if (_settings.BrowsingHistory?.Count > 0)
        {
            _log?.Info("HistoryViewModel: Clearing stale browsing history from settings (persistence is disabled).");

            _settings.BrowsingHistory.Clear();
            _settings.Save();
        }
    }

    // The new value is read through IsPersistenceEnabled; only the UI is notified here.
    private void OnPersistenceSettingChanged(bool resetsOnStartup) => InvokePropertyChanged(nameof(IsPersistenceEnabled));

    private void FlushHistoryOnClose()
    {
        if (!IsPersistenceEnabled) return;
        _log?.Info($"HistoryViewModel: Flushing {HistoryEntries.Count} history entries to settings on app close.");
        SyncToSettings(true);
    }

    private void SyncToSettings(bool save)
    {
        // ToList creates a new list, so later changes to HistoryEntries do not reach the settings
        // until the next sync.
        _settings.BrowsingHistory = HistoryEntries.ToList();
        if (save)
            _settings.Save();
    }

    private bool CheckIsInFavorites(string url)
    {
        if (string.IsNullOrEmpty(url) || _settings?.Bookmarks == null) return false;
        return _settings.Bookmarks.Any(b => string.Equals(b.Url, url, System.StringComparison.OrdinalIgnoreCase));
    }

    private static string? DeriveFaviconUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        try
        {
            var uri = new System.Uri(url);
            return $"https://{uri.Host}/favicon.ico";
        }
        catch { return null; }
    }
}
