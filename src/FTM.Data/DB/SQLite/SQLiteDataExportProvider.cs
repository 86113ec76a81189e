/*
 * Makes table-level changes to a tree file's SQLite database through one connection, which Open
 * must open before any other call. Counts, deletes and updates go through Scalar and Execute,
 * which bind arguments as @p0, @p1 and so on, while table names and filter expressions are pasted
 * into the SQL text. MakeMediaRelative reads every media row, gives each a unique zip entry path,
 * queues the files that exist for zipping, and rewrites each stored file name to a "~\" path under
 * the media directory.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.IO;
using FTM.Data.NextDB.Converters;
using FTM.Shared;

namespace FTM.Data.DB.SQLite
{
    public class SQLiteProviderFactory
    {
        public IDataExportProvider CreateDataExportProvider(string fileName) => new SQLiteDataExportProvider(fileName);
    }

    /// <summary>Table-level changes to a tree file, on a connection of its own.</summary>
    public class SQLiteDataExportProvider : IDataExportProvider
    {
        private readonly SQLiteConnection _connection;

        public SQLiteDataExportProvider(string fileName)
        {
            _connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = fileName }.ConnectionString);
        }

        public bool Open()
        {
            _connection.Open();
            return true;
        }

        public void Close() => _connection.Close();

        public long GetRecordCount(string tableName, string filterExpression) =>
            (long)Scalar($"SELECT COUNT(*) FROM {tableName}" + Where(filterExpression));

        public void DeleteRecords(string tableName, string filterExpression)
        {
            // A missing table is skipped rather than raising an error; GetRecordCount has no such
            // check.
            if (TableExists(tableName))
                Execute($"DELETE FROM {tableName}" + Where(filterExpression));
        }

        /// <summary>
        /// The mask keeps only bits 16 to 30, so 0x00030005 becomes 0x00030000.
        /// </summary>
        public void ResetMediaCounts() => Execute("UPDATE Person SET MediaCount = MediaCount & 0x7FFF0000");

        public void DeleteHiddenPublications() => Execute("DELETE FROM Publication WHERE Attributes & @p0 <> 0", (int)DbPublicationAttribute.Hidden);

        public void MakeMediaRelative(string originalMediaDirectory, string mediaDirectoryName, FileConverterTarget target,
            ref Dictionary<string, (string mediaPath, long? watermarkId)> mediaFilesToZip, bool supportsTagging)
        {
            // All rows are read into memory first, so the reader is closed before the same table
            // is updated below.
            var media = new List<(long id, string path, long? watermarkId)>();
            using (var command = new SQLiteCommand("SELECT ID, FileName, WatermarkID FROM MediaFile", _connection))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                    media.Add((reader.GetInt64(0), reader.IsDBNull(1) ? null : reader.GetString(1), reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2)));
            }

            // Seeded with the keys already queued, so new entries cannot repeat them.
            var taken = new HashSet<string>(mediaFilesToZip?.Keys ?? Enumerable.Empty<string>());
            foreach (var (id, storedPath, watermarkId) in media)
            {
                if (string.IsNullOrEmpty(storedPath))
                    continue;
                // A "~\" name is relative to the original media folder: "~\a.jpg" with "C:\M"
                // gives "C:\M\a.jpg".
                string path = storedPath.StartsWith("~\\") ? Path.Combine(originalMediaDirectory, storedPath.Substring(2)) : storedPath;
                if (mediaFilesToZip == null)
                    mediaFilesToZip = new Dictionary<string, (string, long?)>();
                string entry = Utils.CreateUniqueZipEntryPath(mediaDirectoryName, path, null, taken);
                // The entry is reserved even if the file is missing, because the row is still
                // renamed to it.
                taken.Add(entry);
                if (File.Exists(path))
                    mediaFilesToZip.Add(entry, (path, watermarkId));
                // Cuts off the first mediaDirectoryName.Length + 1 characters, so "Media\a.jpg"
                // with "Media" is stored as "~\a.jpg".
                Execute("UPDATE MediaFile SET FileName = @p0 WHERE ID = @p1", "~\\" + entry.Substring(mediaDirectoryName.Length + 1), id);
            }

            // Tag links that point at media files are removed when the target has no tagging.
            if (!supportsTagging)
                Execute("DELETE FROM TagLink WHERE LinkTableID = @p0", Schema.MediaFile.LinkTableID);
        }

        public void RemoveWatermarkIdsFromMedia() => Execute("UPDATE MediaFile SET WatermarkID = NULL");

        public IList<string> GetSyncTablesNames()
        {
            var names = new List<string>();
            // The underscore is escaped so it matches only a literal "_"; unescaped it would match
            // any character, as in "syncX".
            using (var command = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type = 'table' AND name LIKE 'sync\\_%' ESCAPE '\\'", _connection))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                    names.Add(reader.GetString(0));
            }
            return names;
        }

        public void DropTableIfExists(string tableName) => Execute($"DROP TABLE IF EXISTS {tableName}");

        public void DropTriggerIfExists(string triggerName) => Execute($"DROP TRIGGER IF EXISTS {triggerName}");

        public void DropIndexIfExists(string indexName) => Execute($"DROP INDEX IF EXISTS {indexName}");

        /// <summary>
        /// An empty or null clause resets every filter.
        /// </summary>
        public void InvalidateFilters(string clause) => Execute("UPDATE DynamicFilter SET ResultSetIsReady = 0" + Where(clause));

        private bool TableExists(string tableName) =>
            (long)Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @p0", tableName) > 0;

        /// <summary>
        /// Null or empty gives no WHERE, so the statement covers the whole table.
        /// </summary>
        private static string Where(string filterExpression) => string.IsNullOrEmpty(filterExpression) ? "" : " WHERE " + filterExpression;

        private object Scalar(string sql, params object[] args)
        {
            using (SQLiteCommand command = SQLiteCommands.Create(_connection, sql, args))
                return command.ExecuteScalar();
        }

        private void Execute(string sql, params object[] args)
        {
            using (SQLiteCommand command = SQLiteCommands.Create(_connection, sql, args))
                command.ExecuteNonQuery();
        }
    }
}
