/*
 * Message types sent over the hub. Each one is immutable: its values are read-only and set in the
 * constructor. The empty types signal an event by their type alone. Subscribers pick messages out
 * by type, as App does for ShowBuyScreen, which it answers by showing the buy screen over the main
 * window on the UI thread.
 */
using System;
using BankingBrowser.Model.Enums;

namespace BankingBrowser.Model.Messages
{
    // The messages that the view models and views exchange over the hub.

    public sealed class NavigateToUrl
    {
        /// <summary>
        /// openInNewTab defaults to false, so senders that only pass a URL do not ask for a new
        /// tab.
        /// </summary>
        public NavigateToUrl(string url, bool openInNewTab = false)
        {
            Url = url;
            OpenInNewTab = openInNewTab;
        }

        public string Url { get; }
        public bool OpenInNewTab { get; }
    }

    public sealed class NavigateToPanel
    {
        public NavigateToPanel(MainWindowView panelType) => PanelType = panelType;
        public MainWindowView PanelType { get; }
    }

    public sealed class OpenWebViewPopup
    {
        /// <summary>
        /// RequestId is the key under which PopupWebViewBridge holds the pending new-window
        /// request. The receiver uses it to get the environment and then to complete or cancel the
        /// request.
        /// </summary>
        public OpenWebViewPopup(Guid requestId) => RequestId = requestId;
        public Guid RequestId { get; }
    }

    public sealed class PageNavigated
    {
        public PageNavigated(string url, string title)
        {
            Url = url;
            Title = title;
        }

        public string Url { get; }
        public string Title { get; }
    }

    public sealed class AddToFavorites
    {
        public AddToFavorites(string url, string title)
        {
            Url = url;
            Title = title;
        }

        public string Url { get; }
        public string Title { get; }
    }

    public sealed class RemoveFromFavorites
    {
        public RemoveFromFavorites(string url) => Url = url;
        public string Url { get; }
    }

    public sealed class AddUrlToWhitelist
    {
        public AddUrlToWhitelist(string url) => Url = url;
        public string Url { get; }
    }

    public sealed class WhitelistChanged
    {
    }

    public sealed class BankingModeChanged
    {
        public BankingModeChanged(BankingModeStatus status) => Status = status;
        public BankingModeStatus Status { get; }
    }

    public sealed class BankingModeResetSettingChanged
    {
        public BankingModeResetSettingChanged(bool resetsOnStartup) => ResetsOnStartup = resetsOnStartup;
        public bool ResetsOnStartup { get; }
    }

    public sealed class DownloadStarted
    {
        /// <summary>
        /// Id links this message to the later DownloadProgressUpdated and DownloadCompleted
        /// messages of the same download.
        /// </summary>
        public DownloadStarted(string id, string fileName, string url, string destinationPath)
        {
            Id = id;
            FileName = fileName;
            Url = url;
            DestinationPath = destinationPath;
        }

        public string Id { get; }
        public string FileName { get; }
        public string Url { get; }
        public string DestinationPath { get; }
    }

    public sealed class DownloadProgressUpdated
    {
        /// <summary>
        /// ReceivedBytes and TotalBytes together give the progress. For example, 512 of 2048 bytes
        /// is 25 percent.
        /// </summary>
        public DownloadProgressUpdated(string id, long receivedBytes, long totalBytes)
        {
            Id = id;
            ReceivedBytes = receivedBytes;
            TotalBytes = totalBytes;
        }

        public string Id { get; }
        public long ReceivedBytes { get; }
        public long TotalBytes { get; }
    }

    public sealed class DownloadCompleted
    {
        public DownloadCompleted(string id, bool success)
        {
            Id = id;
            Success = success;
        }

        public string Id { get; }
        public bool Success { get; }
    }

    public sealed class SelectSettingsCategory
    {
        public SelectSettingsCategory(SettingsCategory category) => Category = category;
        public SettingsCategory Category { get; }
    }

    public sealed class CloseCurrentTab
    {
    }

    public sealed class GuidedTourCompleted
    {
    }

    public sealed class AppClosing
    {
    }

    public sealed class ShowBuyScreen
    {
    }
}
