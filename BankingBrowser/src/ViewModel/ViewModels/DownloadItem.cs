/*
 * Holds the observable state of one download so the view can bind to it. The setters for the byte
 * counts and the two end-state flags also raise notices for the computed Progress and StatusText,
 * because nothing else tells a binding that they changed. FileExists reads the disk on each access
 * and is re-announced when the path or completion changes.
 */
using AbCommons.ViewModels;
using System;
using System.IO;

namespace BankingBrowser.ViewModel.ViewModels
{
    public sealed class DownloadItem : BaseViewModel
    {
        private string _fileName;
        private long _totalBytes;
        private long _receivedBytes;
        private bool _isCompleted;
        private bool _isCancelled;
        private string _destinationPath;

        public string Id { get; set; }
        public string Url { get; set; }

        public string FileName
        {
            get => _fileName;
            set => SetProperty(ref _fileName, value);
        }

        public long TotalBytes
        {
            get => _totalBytes;
            set
            {
                SetProperty(ref _totalBytes, value);
                // Progress and StatusText have no backing fields, so this setter raises their
                // notices itself. It does so even when SetProperty finds the value unchanged.
                InvokePropertyChanged(nameof(Progress));
                InvokePropertyChanged(nameof(StatusText));
            }
        }

        public long ReceivedBytes
        {
            get => _receivedBytes;
            set
            {
                SetProperty(ref _receivedBytes, value);
                InvokePropertyChanged(nameof(Progress));
                InvokePropertyChanged(nameof(StatusText));
            }
        }

        public DateTime StartedAt { get; set; } = DateTime.Now;

        public bool IsCompleted
        {
            get => _isCompleted;
            set
            {
                SetProperty(ref _isCompleted, value);
                InvokePropertyChanged(nameof(Progress));
                InvokePropertyChanged(nameof(StatusText));
                // FileExists is raised here so a binding re-checks the disk once the download
                // finishes.
                InvokePropertyChanged(nameof(FileExists));
            }
        }

        public bool IsCancelled
        {
            get => _isCancelled;
            set
            {
                SetProperty(ref _isCancelled, value);
                InvokePropertyChanged(nameof(Progress));
                InvokePropertyChanged(nameof(StatusText));
            }
        }

        public string DestinationPath
        {
            get => _destinationPath;
            set
            {
                SetProperty(ref _destinationPath, value);
                InvokePropertyChanged(nameof(FileExists));
            }
        }

        /// <summary>
        /// Each read goes to the file system, with nothing cached. The result is only as fresh as
        /// the last notice that made a binding read it again.
        /// </summary>
        public bool FileExists => !string.IsNullOrEmpty(_destinationPath) && File.Exists(_destinationPath);

        public double Progress
        {
            get
            {
                if (IsCompleted) return 100;
                if (IsCancelled) return 0;
                // For example, 512 of 2048 bytes gives 25.0. An unknown size (TotalBytes 0) gives
                // 0 rather than dividing by zero.
                return TotalBytes > 0
                    ? (double)ReceivedBytes / TotalBytes * 100
                    : 0;
            }
        }

        public string StatusText
        {
            get
            {
                if (IsCancelled) return "Failed";
                if (IsCompleted) return "Complete";
                // F0 rounds, so 1000 of 3000 bytes shows "33%". With an unknown size and 3000
                // bytes received, the integer division gives "2 KB…".
                return TotalBytes > 0
                    ? $"{(double)ReceivedBytes / TotalBytes * 100:F0}%"
                    : ReceivedBytes > 0 ? $"{ReceivedBytes / 1024} KB…" : "Pending";
            }
        }
    }
}
