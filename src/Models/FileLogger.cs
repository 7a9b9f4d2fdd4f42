using Windows.Storage;

namespace AsystentDrukowania.Models
{
    /// <summary>
    /// Appends time-stamped lines to log.txt in a setup's folder. The socket handler and both
    /// timers log at once, so writes are serialized; before Initialize nothing is written.
    /// </summary>
    public class FileLogger
    {
        private readonly object writeLock = new();
        private string? logPath;

        public void Initialize(StorageFolder folder)
        {
            logPath = Path.Combine(folder.Path, "log.txt");
        }

        public void Log(string message)
        {
            if (logPath is null) return;

            lock (writeLock)
            {
                File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
    }
}
