using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using FTM.Data.DB;
using FTM.Data.DB.SQLite;
using FTM.Shared;

namespace FTM.Import
{
    /// <summary>
    /// Copies an in-memory SQLite database into a new database file, one table at a time.
    /// </summary>
    public class MemoryToDisk
    {
        public event EventHandler<EventArgs<int>> RecordsCounted;
        public event EventHandler<EventArgs<int>> TablesCounted;
        public event EventHandler<EventArgs<Tuple<string, int>>> TableCopied;
        public event EventHandler<EventArgs> DiskDatabaseClosing;    // allow event listeners to update before attempting to reopen database (used in import)
        /// <summary>
        /// Returns false without touching disk when memDatabase is not a SQLiteStorageProvider or
        /// its connection is not a SQLiteConnection. Otherwise it either returns true or throws.
        /// Any existing file at filePath is deleted, and every copied memory table is left empty.
        /// </summary>
        public bool CopyDataFromMemoryToFile(IFtmFileDatabase memDatabase, string filePath)
        {
            if (!(memDatabase is SQLiteStorageProvider memSql)) return false;

            var success = false;
            if (memSql.Connection is SQLiteConnection memConn)
            {
                // Create and open the file database
                File.Delete(filePath);
                // File.Delete above does not throw when the file is missing, so the new file
                // always starts fresh.
                var fileSql = new SQLiteStorageProvider(filePath);
                IFtmFileDatabase fileDatabase = fileSql;
                // The copy below inserts into fileDb.<table> without creating it. Each table must
                // therefore exist in the file after this Create, with the same column order as the
                // memory table.
                fileDatabase.Create(false, true, true, true, false);
                fileDatabase.Close(); // close the new version, will be overridden by backup

                // Copy data from memory to the (already created) database file
                using (var cmd = memConn.CreateCommand())
                {
                    // Get all tables and count the number of total records we need to copy
                    var tables = new List<string>();

                    // The names are sorted, so tables are counted and copied in alphabetical
                    // order.
                    cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY 1";
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader != null && reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                tables.Add(reader.GetString(0));
                            }
                            reader.Close();
                        }
                    }
                    TablesCounted.Raise(this, new EventArgs<int>(tables.Count));

                    var recordCount = new Dictionary<string, int>();
                    // Counting every table is skipped when nobody listens to RecordsCounted.
                    // TableCopied then reports 0 for each table.
                    if (RecordsCounted != null)
                    {
                        var totalItemsCount = 0;
                        foreach (var s in tables)
                        {
                            // SQLite cannot bind identifiers as parameters, so the table names are
                            // interpolated and quoted instead.
                            cmd.CommandText = $"select count(*) from {QuoteIdentifier(s)}";
                            var itemCount = Convert.ToInt32(cmd.ExecuteScalar());
                            totalItemsCount += itemCount;

                            recordCount.Add(s, itemCount);
                        }
                        RecordsCounted.Invoke(this, new EventArgs<int>(totalItemsCount));
                    }

                    // Copy using simple insert select from external database
                    // Attach to the (already empty) file database
                    cmd.CommandText = "ATTACH DATABASE @filePath AS fileDb";
                    // The file path is bound as a parameter, and Clear stops it carrying over to
                    // the later commands on the same cmd.
                    cmd.Parameters.AddWithValue("@filePath", filePath);
                    cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();

                    // Copy record one table at a time - this copy does not allow us to report progress step-by-step, it just takes out on one table after another
                    foreach (var table in tables)
                    {
                        try
                        {
                            // INSERT ... SELECT * matches by column position, not by name. main
                            // and fileDb qualify which copy is read and which is written.
                            cmd.CommandText = $"INSERT into fileDb.{QuoteIdentifier(table)} select * FROM main.{QuoteIdentifier(table)}";
                            cmd.ExecuteNonQuery();
                        }
                        catch (SQLiteException)
                        {
                            throw;
                        }
                        // Each memory table is emptied right after its copy succeeds. If a later
                        // table fails, the earlier ones are already only in the file.
                        cmd.CommandText = $"DELETE from main.{QuoteIdentifier(table)}";
                        cmd.ExecuteNonQuery();
                        TableCopied?.Invoke(this, new EventArgs<Tuple<string, int>>(Tuple.Create(table, recordCount.TryGetValue(table, out var count) ? count : 0)));
                    }

                    // Close the file database
                    cmd.CommandText = "DETACH DATABASE 'fileDb'";
                    // The file is detached from the memory connection before the provider reopens
                    // it.
                    cmd.ExecuteNonQuery();
                    fileSql.Open();

                    // Listeners run while the file is open, before the indexes are built and it is
                    // closed.
                    DiskDatabaseClosing.Raise(this, EventArgs.Empty);   // allow pre-close clean up

                    // Indexes are built after all rows are inserted, not during the copy.
                    fileDatabase.IndexTables();

                    fileDatabase.Close();
                    success = true;

                    // Copy of the database now contains all the data, we can proceed forward with it...
                    // We can now make the dbProvider contain and use this database
                }
            }

            return success;
        }

        /// <summary>
        /// Wraps the name in double quotes and doubles any quote inside it: my"tab becomes
        /// "my""tab".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
