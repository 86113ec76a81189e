using System;
using System.IO;
using FTM.Shared;

namespace FTM.Sync.Shared
{
    /// <summary>The sync log: what the sync steps report, a line an entry with its time, in "FTM Sync.log" in the temporary folder.</summary>
    public static class SyncLog
    {
        private static readonly object Lock = new object();

        public static string FileName => Path.Combine(FileUtils.TempDirectory, "FTM Sync.log");

        public static void AddLogEntry(string entry)
        {
            lock (Lock)
                File.AppendAllText(FileName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {entry}{Environment.NewLine}");
        }

        public static void AddLogEntry(Exception exception, string entry) => AddLogEntry($"{entry}: {exception}");
    }
}
