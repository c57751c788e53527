// Stand-in for the maker's AbLog library (not served by any registry): the log interface and a
// logger that appends to a file.
using System;
using System.IO;

namespace AbLog.Commons.Interfaces
{
    public interface IAbLog
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception exception = null);
    }
}

namespace AbLog.Commons
{
    using AbLog.Commons.Interfaces;

    public sealed class FileLog : IAbLog
    {
        private readonly object _lock = new object();
        private readonly string _path;

        public FileLog(string path)
        {
            _path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        }

        public void Debug(string message) => Write("DEBUG", message);
        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message, Exception exception = null) =>
            Write("ERROR", exception == null ? message : message + " " + exception);

        private void Write(string level, string message)
        {
            lock (_lock)
            {
                File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
    }
}
