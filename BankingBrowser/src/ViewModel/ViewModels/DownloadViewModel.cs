/*
 * Tracks downloads for the Downloads panel from three message-hub messages: started, progress and
 * completed. Each download is kept both in a dictionary keyed by its id and in the Downloads
 * collection bound to the view. Handlers look items up by id, which the messages carry, and change
 * the items and the collection only through the Dispatcher. Deleting an item or clearing the list
 * drops it from both stores, so later messages for it are ignored. The commands take the
 * DownloadItem as their parameter and open, reveal, copy or remove it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using AbCommons.Commands;
using AbCommons.ViewModels;
using AbLog.Commons.Interfaces;
using BankingBrowser.Model;
using BankingBrowser.Model.Enums;
using BankingBrowser.Model.Messages;
using Easy.MessageHub;

namespace BankingBrowser.ViewModel.ViewModels;

/// <summary>ViewModel for the Downloads panel. Subscribes to download messages.</summary>
public sealed class DownloadViewModel : BaseViewModel
{
    private readonly IMessageHub _messageHub;
    private readonly AppSettings _settings;
    private readonly IAbLog _log;
    /// <summary>
    /// Lookup by download id for the progress and completion handlers. Unknown ids are skipped.
    /// </summary>
    private readonly ConcurrentDictionary<string, DownloadItem> _itemsById = new();

    /// <summary>All download items, newest first.</summary>
    public ObservableCollection<DownloadItem> Downloads { get; } = new();

    /// <summary>True when there is at least one download item.</summary>
    public bool HasDownloads => Downloads.Count > 0;

    /// <summary>Command to clear all download history.</summary>
    public ICommand ClearAllCommand { get; }

    /// <summary>Command to open the folder containing a downloaded file.</summary>
    public ICommand OpenFolderCommand { get; }

    /// <summary>Command to open a downloaded file with its default application.</summary>
    public ICommand OpenFileCommand { get; }

    /// <summary>Command to delete a download item from the list.</summary>
    public ICommand DeleteItemCommand { get; }

    /// <summary>Command to copy a download source URL to the clipboard.</summary>
    public ICommand CopyUrlCommand { get; }

    /// <summary>Creates a new instance of <see cref="DownloadViewModel"/>.</summary>
    public DownloadViewModel(IMessageHub messageHub, AppSettings settings, IAbLog log)
    {
        _messageHub = messageHub;
        _settings = settings;
        _log = log;

        ClearAllCommand = new RelayCommand(_ => ClearAll());
        OpenFolderCommand = new RelayCommandGeneric<DownloadItem>(
            item => OpenFolder(item),
            item => item != null && !string.IsNullOrEmpty(item.DestinationPath));
        OpenFileCommand = new RelayCommandGeneric<DownloadItem>(
            item => OpenFile(item),
            item => item != null && item.IsCompleted && item.FileExists);
        DeleteItemCommand = new RelayCommandGeneric<DownloadItem>(
            item => DeleteItem(item),
            item => item != null);
        CopyUrlCommand = new RelayCommandGeneric<DownloadItem>(
            item => CopyUrl(item),
            item => item != null && !string.IsNullOrEmpty(item.Url));

        // Raise HasDownloads when collection changes
        Downloads.CollectionChanged += (_, _) => InvokePropertyChanged(nameof(HasDownloads));

        // Subscribe to download messages
        _messageHub.Subscribe<DownloadStarted>(msg => OnDownloadStarted(msg));
        _messageHub.Subscribe<DownloadProgressUpdated>(msg => OnProgressUpdated(msg));
        _messageHub.Subscribe<DownloadCompleted>(msg => OnDownloadCompleted(msg));
    }

    private void OnDownloadStarted(DownloadStarted msg)
    {
        // StartedAt uses local time. Byte counts are left at their defaults until progress
        // arrives.
        var item = new DownloadItem
        {
            Id = msg.Id,
            FileName = msg.FileName,
            Url = msg.Url,
            DestinationPath = msg.DestinationPath,
            StartedAt = DateTime.Now
        };
        // The item is registered before it is shown, so a progress message that follows at once
        // already finds it. A repeated id replaces the dictionary entry but adds a second row to
        // the list.
        _itemsById[msg.Id] = item;

        // Inserting at index 0 keeps the list newest first. When there is no Application, the item
        // exists only in the dictionary.
        Application.Current?.Dispatcher?.Invoke(() => Downloads.Insert(0, item));

        // Navigates to the Downloads panel when the user setting asks for it.
        if (_settings.ShowDownloadOverviewOnNewDownload)
            _messageHub.Publish(new NavigateToPanel(MainWindowView.Downloads));
    }

    private void OnProgressUpdated(DownloadProgressUpdated msg)
    {
        // Ignores progress for downloads that were deleted or cleared.
        if (!_itemsById.TryGetValue(msg.Id, out var item)) return;
        Application.Current?.Dispatcher?.Invoke(() =>
        {
            item.TotalBytes = msg.TotalBytes;
            item.ReceivedBytes = msg.ReceivedBytes;
        });
    }

    private void OnDownloadCompleted(DownloadCompleted msg)
    {
        if (!_itemsById.TryGetValue(msg.Id, out var item)) return;
        Application.Current?.Dispatcher?.Invoke(() =>
        {
            if (msg.Success)
            {
                // For a download whose total size was never reported, the total becomes the
                // received count, but at least 1. For example, 0/0 becomes 1/1 and 5000 bytes of
                // unknown total becomes 5000/5000, so the item shows as full.
                if (item.TotalBytes <= 0L)
                    item.TotalBytes = Math.Max(1L, item.ReceivedBytes);

                // Setting received to total makes a successful download read as 100% even when the
                // last progress message came in short.
                item.ReceivedBytes = item.TotalBytes;
                item.IsCompleted = true;
            }
            else
            {
                item.IsCancelled = true;
            }
            _log?.Info("Download " + (msg.Success ? "completed" : "failed/cancelled") + ": " + item.FileName);
            // OpenFileCommand's CanExecute depends on IsCompleted, so commands are requeried once
            // the state changes.
            CommandManager.InvalidateRequerySuggested();
        });
    }

    private void OpenFolder(DownloadItem? item)
    {
        if (item == null || string.IsNullOrEmpty(item.DestinationPath)) return;
        try
        {
            var path = item.DestinationPath;
            // For a file that exists, Explorer opens with the file highlighted. Otherwise its
            // folder is opened if that exists, and if neither exists nothing happens.
            if (File.Exists(path))
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            else
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    Process.Start("explorer.exe", $"\"{dir}\"");
            }
        }
        catch (Exception ex)
        {
            _log?.Error("Failed to open download folder", ex);
        }
    }

    private void OpenFile(DownloadItem? item)
    {
        if (item == null || !item.IsCompleted || !item.FileExists) return;
        try
        {
            // With UseShellExecute, the path opens in the application associated with its file
            // type.
            Process.Start(new ProcessStartInfo(item.DestinationPath)
            {
                UseShellExecute = true
            });

            _log?.Info("CMD: Open file: " + item.DestinationPath);
        }
        catch (Exception ex)
        {
            _log?.Error("Failed to open file", ex);
        }
    }

    private void CopyUrl(DownloadItem? item)
    {
        if (item == null || string.IsNullOrEmpty(item.Url)) return;
        // Clipboard access can throw when another process holds the clipboard, so a failure is
        // logged instead of being passed on.
        try
        {
            Clipboard.SetText(item.Url);
            _log?.Info("CMD: Copied download URL to clipboard: " + item.Url);
        }
        catch (Exception ex)
        {
            _log?.Error("Failed to copy download URL to clipboard", ex);
        }
    }

    private void DeleteItem(DownloadItem? item)
    {
        if (item == null)
            return;

        // Removes the item from both stores, so later messages for this id are ignored. The file
        // on disk is not touched.
        _itemsById.TryRemove(item.Id, out _);
        Downloads.Remove(item);
        _log?.Info("CMD: Delete download item: " + item.FileName);
    }

    private void ClearAll()
    {
        // In-progress downloads that are cleared here stop updating, because their ids are no
        // longer found.
        _itemsById.Clear();
        Downloads.Clear();
        _log?.Info("CMD: Clear all downloads");
    }
}
