using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using MyFamily.Shared;

namespace FTM.Data.DB.SQLite
{
    /// <summary>A tree stored in an SQLite file, or in memory for the file name ":memory:".</summary>
    public class SQLiteStorageProvider : IFtmFileDatabase
    {
        public SQLiteStorageProvider(string fileName, bool readOnly = false)
        {
            FileName = fileName;
            Connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = fileName, ReadOnly = readOnly }.ConnectionString);
        }

        public string FileName { get; }
        public SQLiteConnection Connection { get; }

        public void Open() => Connection.Open();

        /// <summary>Opens a new tree file and makes all its tables, with the built-in fact types.</summary>
        public void Create() => Create(true, true, true, true, true);

        /// <summary>
        /// Opens a new tree file and makes its tables; the flags say which optional parts it gets: the change log,
        /// the sync tables, the indexes, the journal, and the built-in fact types.
        /// </summary>
        public void Create(bool changeLog, bool syncTables, bool indexes, bool journal, bool factTypes)
        {
            Open();
            IEnumerable<TableInfo> tables = Schema.All;
            if (changeLog)
                tables = tables.Concat(Schema.ChangeLog);
            if (syncTables)
                tables = tables.Concat(Schema.SyncTables);
            if (journal)
                tables = tables.Concat(Schema.Journal);
            foreach (TableInfo table in tables)
            {
                Execute($"CREATE TABLE {table.TableName} (ID INTEGER PRIMARY KEY AUTOINCREMENT, {string.Join(", ", table.Columns.Skip(1))})");
            }
            if (journal)
                Execute("CREATE INDEX IX_Journal_VERSION_TBLNAME_ID ON Journal (Version, TableName, RowID)");

            if (factTypes)
            {
                foreach (FactTypeFormatInfo.Entry type in FactTypeFormatInfo.Default.FactTypes)
                {
                    Execute("INSERT INTO FactType (ID, Tag, Name, ShortName, Abbreviation, FactClass) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                        type.ID, type.Tag, type.Name, type.ShortName, type.Abbreviation, (int)type.FactClass);
                }
            }

            if (indexes)
                IndexTables();
        }

        public void IndexTables()
        {
            foreach (TableInfo table in Schema.All)
            {
                foreach (string column in table.Columns.Where(c => c != "ID" && c.EndsWith("ID")))
                    Execute($"CREATE INDEX IF NOT EXISTS {table.TableName}_{column} ON {table.TableName} ({column})");
            }
        }

        public void Close() => Connection.Close();

        private void Execute(string sql, params object[] args)
        {
            using (SQLiteCommand command = SQLiteCommands.Create(Connection, sql, args))
                command.ExecuteNonQuery();
        }
    }

    internal static class SQLiteCommands
    {
        /// <summary>A command on the connection whose parameters @p0, @p1, ... are the args.</summary>
        internal static SQLiteCommand Create(SQLiteConnection connection, string sql, object[] args, SQLiteTransaction transaction = null)
        {
            var command = new SQLiteCommand(sql, connection, transaction);
            for (int i = 0; i < args.Length; i++)
                command.Parameters.AddWithValue("@p" + i, args[i]);
            return command;
        }
    }
}
