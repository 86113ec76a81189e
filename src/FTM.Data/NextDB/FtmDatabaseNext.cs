/*
 * Opens a tree over an SQLite file storage and serves its records to the managers, which all hold
 * this one instance and call its internal Select, Load, Insert, Update, Delete, Scalar and
 * Execute. Records read or written are cached per table by ID in _loaded, so every query hands out
 * the same object for a row and unsaved edits survive later reads. Each insert and update is
 * stamped with the sync version and times, and every write is noted in the Journal table when the
 * tree has one; GetChanges reads that journal back for a sync. Transactions nest through a depth
 * counter that only the outermost commit ends, while disposing any uncommitted one rolls back
 * everything and empties the cache. SuspendUpdateOperations opens such a transaction, which
 * SaveAllChanges commits after writing the modified cached records.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using FTM.Data.DB;
using FTM.Data.DF.Utils;
using FTM.Data.NextDB.Managers;
using FTM.Data.NextDB.Objects;

namespace FTM.Data.NextDB
{
    /// <summary>A tree: its records, reached through the managers.</summary>
    public interface IFtmDatabaseNext
    {
        string FileName { get; }
        /// <summary>The folder the tree's media files are kept in: "&lt;tree&gt; Media" beside its file, unless set (a tree built in memory for a file).</summary>
        string MediaDirectory { get; set; }
        bool Importing { get; set; }
        /// <summary>Whether the tree is being changed by an incremental sync.</summary>
        bool Syncing { get; set; }
        SyncVersionManager SyncVersionManager { get; }
        DbDeletedManager DbDeletedManager { get; }
        DbPersonManager DbPersonManager { get; }
        DbFactManager DbFactManager { get; }
        DbFactTypeManager DbFactTypeManager { get; }
        DbRelationshipManager DbRelationshipManager { get; }
        DbChildRelationshipManager DbChildRelationshipManager { get; }
        DbNoteManager DbNoteManager { get; }
        DbMediaFileManager DbMediaFileManager { get; }
        DbMediaLinkManager DbMediaLinkManager { get; }
        DbRepositoryManager DbRepositoryManager { get; }
        DbMasterSourceManager DbMasterSourceManager { get; }
        DbCitationManager DbCitationManager { get; }
        DbCitationLinkManager DbCitationLinkManager { get; }
        DbPlaceManager DbPlaceManager { get; }
        DbTaskManager DbTaskManager { get; }
        DbTagManager DbTagManager { get; }
        DbTagLinkManager DbTagLinkManager { get; }
        DbSettingsManager DbSettingsManager { get; }
        DbWebLinkManager DbWebLinkManager { get; }
        DbWatermarkManager DbWatermarkManager { get; }
        DbPublicationManager DbPublicationManager { get; }
        DbStickyNoteManager DbStickyNoteManager { get; }
        DbDynamicFilterManager DbDynamicFilterManager { get; }
        DbDynamicFilterItemManager DbDynamicFilterItemManager { get; }
        DbMediaFileOriginalManager DbMediaFileOriginalManager { get; }
        /// <summary>
        /// With immediate the SQLite transaction uses Serializable isolation, else ReadCommitted; a
        /// call made while one is open joins it, and its flag is ignored.
        /// </summary>
        IDQTransaction BeginTransaction(bool immediate);
        /// <summary>
        /// What changed at the sync versions between fromVersion and toVersion (both left out), from the journal: each
        /// changed record once (added, updated or deleted); a change of what belongs to a person or relationship (its
        /// facts, notes, citation, media and web links, a child's link) also as an update of that person or relationship.
        /// </summary>
        IList<DataChangeEntry> GetChanges(long fromVersion, long toVersion);
        /// <summary>The latest sync version the journal has a change at; 0 for none.</summary>
        long GetLatestVersion();
        /// <summary>Copies the whole tree to the file and opens the copy.</summary>
        IFtmDatabaseNext FullBackupTo(string fileName);
        /// <summary>Gathers the writes that follow into one transaction, until SaveAllChanges.</summary>
        void SuspendUpdateOperations();
        /// <summary>
        /// Same as SaveAllChanges.
        /// </summary>
        void ResumeUpdateOperations();
        /// <summary>Writes the records changed but not yet saved, and commits what was written since SuspendUpdateOperations.</summary>
        void SaveAllChanges();
        /// <summary>Undoes what was written since SuspendUpdateOperations.</summary>
        void CancelImport();
        /// <summary>Closes the tree's file.</summary>
        void Close();
    }

    public class FtmDatabaseNext : IFtmDatabaseNext
    {
        /// <summary>
        /// Gives the connection every command runs on.
        /// </summary>
        private readonly IFtmFileDatabase _storage;
        /// <summary>
        /// The record cache: per table, the records by ID; Select returns a cached object instead
        /// of the fresh row, and a rollback clears it.
        /// </summary>
        private readonly Dictionary<TableInfo, Dictionary<int, NextDbRecord>> _loaded = new Dictionary<TableInfo, Dictionary<int, NextDbRecord>>();
        /// <summary>
        /// The open SQLite transaction, or null; it is enlisted in every command.
        /// </summary>
        private SQLiteTransaction _transaction;
        /// <summary>
        /// How many handles from BeginTransaction are still open; only the step from 1 to 0
        /// commits.
        /// </summary>
        private int _transactionDepth;
        /// <summary>
        /// The transaction opened by SuspendUpdateOperations, or null.
        /// </summary>
        private IDQTransaction _updateBatch;
        /// <summary>Writers on several threads (the export inserts facts in parallel) take turns.</summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Null until HasJournal first looks for the table; the answer is then kept for the life of
        /// the instance.
        /// </summary>
        private bool? _hasJournal;
        private string _mediaDirectory;

        /// <summary>
        /// Made only by DbProviderFactory or FullBackupTo; each manager gets this instance, and
        /// SyncVersionManager reaches DbSettingsManager through it only when Version is set, so the
        /// order of these lines does not matter at construction.
        /// </summary>
        internal FtmDatabaseNext(IFtmFileDatabase storage)
        {
            _storage = storage;
            SyncVersionManager = new SyncVersionManager(this);
            DbDeletedManager = new DbDeletedManager(this);
            DbPersonManager = new DbPersonManager(this);
            DbFactManager = new DbFactManager(this);
            DbFactTypeManager = new DbFactTypeManager(this);
            DbRelationshipManager = new DbRelationshipManager(this);
            DbChildRelationshipManager = new DbChildRelationshipManager(this);
            DbNoteManager = new DbNoteManager(this);
            DbMediaFileManager = new DbMediaFileManager(this);
            DbMediaLinkManager = new DbMediaLinkManager(this);
            DbRepositoryManager = new DbRepositoryManager(this);
            DbMasterSourceManager = new DbMasterSourceManager(this);
            DbCitationManager = new DbCitationManager(this);
            DbCitationLinkManager = new DbCitationLinkManager(this);
            DbPlaceManager = new DbPlaceManager(this);
            DbTaskManager = new DbTaskManager(this);
            DbTagManager = new DbTagManager(this);
            DbTagLinkManager = new DbTagLinkManager(this);
            DbSettingsManager = new DbSettingsManager(this);
            DbWebLinkManager = new DbWebLinkManager(this);
            DbWatermarkManager = new DbWatermarkManager(this);
            DbPublicationManager = new DbPublicationManager(this);
            DbStickyNoteManager = new DbStickyNoteManager(this);
            DbDynamicFilterManager = new DbDynamicFilterManager(this);
            DbDynamicFilterItemManager = new DbDynamicFilterItemManager(this);
            DbMediaFileOriginalManager = new DbMediaFileOriginalManager(this);
        }

        public string FileName => _storage.FileName;
        public string MediaDirectory
        {
            get => _mediaDirectory ?? FTM.Shared.FileUtils.TreeMediaDirectory(FileName);
            set => _mediaDirectory = value;
        }
        public bool Importing { get; set; }
        public bool Syncing { get; set; }
        public SyncVersionManager SyncVersionManager { get; }
        public DbDeletedManager DbDeletedManager { get; }
        public DbPersonManager DbPersonManager { get; }
        public DbFactManager DbFactManager { get; }
        public DbFactTypeManager DbFactTypeManager { get; }
        public DbRelationshipManager DbRelationshipManager { get; }
        public DbChildRelationshipManager DbChildRelationshipManager { get; }
        public DbNoteManager DbNoteManager { get; }
        public DbMediaFileManager DbMediaFileManager { get; }
        public DbMediaLinkManager DbMediaLinkManager { get; }
        public DbRepositoryManager DbRepositoryManager { get; }
        public DbMasterSourceManager DbMasterSourceManager { get; }
        public DbCitationManager DbCitationManager { get; }
        public DbCitationLinkManager DbCitationLinkManager { get; }
        public DbPlaceManager DbPlaceManager { get; }
        public DbTaskManager DbTaskManager { get; }
        public DbTagManager DbTagManager { get; }
        public DbTagLinkManager DbTagLinkManager { get; }
        public DbSettingsManager DbSettingsManager { get; }
        public DbWebLinkManager DbWebLinkManager { get; }
        public DbWatermarkManager DbWatermarkManager { get; }
        public DbPublicationManager DbPublicationManager { get; }
        public DbStickyNoteManager DbStickyNoteManager { get; }
        public DbDynamicFilterManager DbDynamicFilterManager { get; }
        public DbDynamicFilterItemManager DbDynamicFilterItemManager { get; }
        public DbMediaFileOriginalManager DbMediaFileOriginalManager { get; }

        public void Close() => _storage.Close();

        /// <summary>
        /// Opens the target file, then copies every page of the main database in one step (-1)
        /// under _sync so no writer of this instance runs during the copy. Cached records marked
        /// Modified but not yet written are not in the copy, and the returned tree starts with an
        /// empty cache.
        /// </summary>
        public IFtmDatabaseNext FullBackupTo(string fileName)
        {
            IFtmFileDatabase copy = new DB.SQLite.SQLiteStorageProvider(fileName);
            copy.Open();
            lock (_sync)
                _storage.Connection.BackupDatabase(copy.Connection, "main", "main", -1, null, 0);
            return new FtmDatabaseNext(copy);
        }

        /// <summary>
        /// The postfix test reads the depth before counting up. Example: begin (0 to 1, opens),
        /// begin (1 to 2), inner Commit (2 to 1), outer Commit (1 to 0, commits).
        /// </summary>
        public IDQTransaction BeginTransaction(bool immediate)
        {
            if (_transactionDepth++ == 0)
                _transaction = _storage.Connection.BeginTransaction(immediate ? System.Data.IsolationLevel.Serializable : System.Data.IsolationLevel.ReadCommitted);
            return new Transaction(this);
        }

        /// <summary>
        /// A second call while a batch is open does not start another.
        /// </summary>
        public void SuspendUpdateOperations()
        {
            if (_updateBatch == null)
                _updateBatch = BeginTransaction(true);
        }

        public void ResumeUpdateOperations() => SaveAllChanges();

        /// <summary>
        /// Writes each cached record still marked Modified, then commits the batch; without a batch
        /// the writes stand alone, or join whatever transaction is open.
        /// </summary>
        public void SaveAllChanges()
        {
            foreach (NextDbRecord record in _loaded.Values.SelectMany(records => records.Values).Where(r => r.Modified).ToList())
                Update(record);
            _updateBatch?.Commit();
            _updateBatch = null;
        }

        /// <summary>
        /// Disposing the batch rolls back the whole SQLite transaction, including writes of inner
        /// handles still open, and clears the cache, so records held elsewhere are no longer the
        /// ones later reads return.
        /// </summary>
        public void CancelImport()
        {
            _updateBatch?.Dispose();
            _updateBatch = null;
        }

        /// <summary>
        /// One handle per BeginTransaction call. _db is nulled after Commit or Dispose, so Dispose
        /// after Commit, as in a using block, does nothing.
        /// </summary>
        private class Transaction : IDQTransaction
        {
            private FtmDatabaseNext _db;

            public Transaction(FtmDatabaseNext db)
            {
                _db = db;
            }

            public void Commit()
            {
                // _transaction is null after another handle rolled back; then this handle only
                // lets go and the depth, already reset to 0, is not touched.
                if (_db != null && _db._transaction != null && --_db._transactionDepth == 0)
                {
                    _db._transaction.Commit();
                    _db._transaction = null;
                }
                _db = null;
            }

            public void Dispose()
            {
                if (_db == null || _db._transaction == null)
                    return;
                // Rolls back even when this is an inner handle, so the outer handles' work is lost
                // too and the depth is reset to 0.
                _db._transaction.Rollback();
                _db._transaction = null;
                _db._transactionDepth = 0;
                // Cached records may hold values of writes that were just undone, so the cache is
                // emptied and later loads read the file again.
                _db._loaded.Clear();
                _db = null;
            }
        }

        internal SQLiteCommand Command(string sql, params object[] args) => DB.SQLite.SQLiteCommands.Create(_storage.Connection, sql, args, _transaction);

        internal object Scalar(string sql, params object[] args)
        {
            lock (_sync)
            using (SQLiteCommand command = Command(sql, args))
            {
                object value = command.ExecuteScalar();
                // DBNull becomes null so callers can fall back with ??, as for MAX over an empty
                // table.
                return value is DBNull ? null : value;
            }
        }

        internal void Execute(string sql, params object[] args)
        {
            lock (_sync)
            using (SQLiteCommand command = Command(sql, args))
                command.ExecuteNonQuery();
        }

        /// <summary>The rows of a query, as their values (tables that hold no records, such as the sync tables).</summary>
        internal List<object[]> Rows(string sql, params object[] args)
        {
            var rows = new List<object[]>();
            lock (_sync)
            using (SQLiteCommand command = Command(sql, args))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    // DBNull values become null, as in Scalar.
                    rows.Add(values.Select(v => v is DBNull ? null : v).ToArray());
                }
            }
            return rows;
        }

        /// <summary>The records of the table that match the condition, in ID order.</summary>
        internal List<NextDbRecord> Select(TableInfo table, string condition, params object[] args)
        {
            var records = new List<NextDbRecord>();
            // The condition is SQL text put in as it stands; only args are bound as parameters.
            string sql = $"SELECT * FROM {table.TableName}" + (condition == null ? "" : " WHERE " + condition) + " ORDER BY ID";
            lock (_sync)
            using (SQLiteCommand command = Command(sql, args))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Column 0 of every table is taken to hold the ID.
                    int id = Convert.ToInt32(reader.GetValue(0));
                    // A cached record wins over the row read now, so an edit not yet saved is not
                    // overwritten by the file's values.
                    if (!Loaded(table).TryGetValue(id, out NextDbRecord record))
                    {
                        var data = new object[table.Columns.Length];
                        for (int i = 0; i < data.Length; i++)
                        {
                            // Integers come back as long; those that fit are kept as int, as the callers read them.
                            object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            // Example: 5L is stored as 5, while 3000000000L stays a long.
                            data[i] = value is long number && number >= int.MinValue && number <= int.MaxValue ? (int)number : value;
                        }
                        record = NewRecord(table, data);
                        Loaded(table)[id] = record;
                    }
                    records.Add(record);
                }
            }
            return records;
        }

        internal NextDbRecord Load(TableInfo table, int id)
        {
            // An ID of 0 or less means no record, as in an empty link column.
            if (id <= 0)
                return null;
            // Select takes _sync again; the lock is reentrant on one thread, so this does not
            // block.
            lock (_sync)
                return Loaded(table).TryGetValue(id, out NextDbRecord record) ? record : Select(table, "ID = @p0", id).FirstOrDefault();
        }

        /// <summary>Writes a new row; a row without an ID gets the next one.</summary>
        internal NextDbRecord Insert(TableInfo table, object[] data)
        {
            // Pads a short row with nulls up to the table's column count; otherwise the caller's
            // array is changed in place.
            if (data.Length < table.Columns.Length)
                Array.Resize(ref data, table.Columns.Length);
            // An ID of 0 asks for the next one: as null it lets SQLite assign the row ID, read
            // back below.
            if (data[0] != null && Convert.ToInt32(data[0]) == 0)
                data[0] = null;
            Stamp(table, data, true);
            string columns = string.Join(", ", table.Columns);
            string values = string.Join(", ", table.Columns.Select((c, i) => "@p" + i));
            lock (_sync)
            {
                // A bool is written as 1 or 0 only in the parameters; the record's data keeps the
                // bool.
                Execute($"INSERT INTO {table.TableName} ({columns}) VALUES ({values})", data.Select(v => v is bool b ? (b ? 1 : 0) : v).ToArray());
                if (data[0] == null)
                    data[0] = (int)_storage.Connection.LastInsertRowId;
                NextDbRecord record = NewRecord(table, data);
                Loaded(table)[record.ID] = record;
                Journal(record, DataOperation.Add, DateTimeProvider.Instance.UtcNow);
                return record;
            }
        }

        internal void Update(NextDbRecord record)
        {
            TableInfo table = record.RecordTable;
            Stamp(table, record.Data, false);
            string assignments = string.Join(", ", table.Columns.Skip(1).Select((c, i) => $"{c} = @p{i + 1}"));
            Execute($"UPDATE {table.TableName} SET {assignments} WHERE ID = @p0", record.Data);
            // Cleared so SaveAllChanges does not write the record again.
            record.Modified = false;
            Journal(record, DataOperation.Update, DateTimeProvider.Instance.UtcNow);
        }

        internal void Delete(NextDbRecord record)
        {
            lock (_sync)
            {
                // The record object keeps its data after the row is gone, so Journal can still
                // read its ID and link columns.
                Execute($"DELETE FROM {record.RecordTable.TableName} WHERE ID = @p0", record.ID);
                Loaded(record.RecordTable).Remove(record.ID);
                // The journal date comes from DbDeletedManager, which may hold a set delete date,
                // not from the clock alone.
                Journal(record, DataOperation.Delete, DbDeletedManager.DeleteDate);
            }
        }

        public IList<DataChangeEntry> GetChanges(long fromVersion, long toVersion)
        {
            var changes = new Dictionary<(TableInfo, int), DataOperation>();
            // Journal columns used: 2 table name, 3 row ID, 4 operation, 6 link ID, 7 link table
            // ID.
            foreach (object[] row in JournalRows("Version > @p0 AND Version < @p1", fromVersion, toVersion))
            {
                var key = (Schema.All.First(t => t.TableName == (string)row[2]), Convert.ToInt32(row[3]));
                var operation = (DataOperation)Convert.ToInt32(row[4]);
                // The first operation of a record is kept unless a Delete comes later. Example:
                // Add then Update gives Add; Update then Delete gives Delete; Delete then Add
                // keeps Delete.
                if (!changes.ContainsKey(key) || operation == DataOperation.Delete)
                    changes[key] = operation;
                // what the record belongs to: a person or relationship, or a fact of one
                for (NextDbRecord owner = Owner(row[7], row[6]); owner != null; owner = owner is DbFact fact ? Owner(fact.TableId, fact.LinkId) : null)
                {
                    // An owner already listed keeps its own operation, so an added person is not
                    // turned into an update.
                    if (!(owner is DbFact) && !changes.ContainsKey((owner.RecordTable, owner.ID)))
                        changes[(owner.RecordTable, owner.ID)] = DataOperation.Update;
                }
            }
            return changes.Select(c => new DataChangeEntry(RecordType(c.Key.Item1), c.Key.Item2, c.Value)).ToList();
        }

        /// <summary>
        /// MAX over an empty journal gives NULL, which Scalar turns into null, and so 0.
        /// </summary>
        public long GetLatestVersion() => HasJournal ? Convert.ToInt64(Scalar("SELECT MAX(Version) FROM Journal") ?? 0L) : 0L;

        /// <summary>The class of the table's records.</summary>
        internal Type RecordType(TableInfo table) => NewRecord(table, new object[table.Columns.Length]).GetType();

        /// <summary>The journal's rows that match the condition, in order: ID, Version, TableName, RowID, Operation, Date, LinkID, LinkTableID.</summary>
        internal List<object[]> JournalRows(string condition, params object[] args) =>
            HasJournal ? Rows("SELECT * FROM Journal WHERE " + condition + " ORDER BY ID", args) : new List<object[]>();

        /// <summary>
        /// A null link table or link ID counts as 0; a table not in Schema.All, or an ID of 0,
        /// gives null.
        /// </summary>
        private NextDbRecord Owner(object linkTableId, object linkId)
        {
            TableInfo table = Schema.All.FirstOrDefault(t => t.LinkTableID == Convert.ToInt32(linkTableId ?? 0));
            return table == null ? null : Load(table, Convert.ToInt32(linkId ?? 0));
        }

        /// <summary>Whether the tree keeps a journal of its changes (a tree that is being imported in memory does not).</summary>
        private bool HasJournal => _hasJournal ?? (_hasJournal = Scalar("SELECT name FROM sqlite_master WHERE type = 'table' AND name = 'Journal'") != null).Value;

        /// <summary>Notes in the journal that the record was added, updated or deleted, at the current sync version.</summary>
        private void Journal(NextDbRecord record, DataOperation operation, DateTime date)
        {
            string[] columns = record.RecordTable.Columns;
            // Only tables with a SyncVersion column are journaled.
            if (!HasJournal || Array.IndexOf(columns, "SyncVersion") < 0)
                return;
            // For a child link, column 1 of its row is written as the link ID with the Person
            // table's link table ID, so GetChanges counts the change as an update of that person.
            bool isChild = record is DbChildRelationship;
            Execute("INSERT INTO Journal (Version, TableName, RowID, Operation, Date, LinkID, LinkTableID) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                SyncVersionManager.CurrentVersion, record.RecordTable.TableName, record.ID, (int)operation, date.ToString("o"),
                isChild ? record.Data[1] : Array.IndexOf(columns, "LinkID") < 0 ? null : (object)record.LinkId,
                isChild ? Schema.Person.LinkTableID : Array.IndexOf(columns, "LinkTableID") < 0 ? null : (object)record.TableId);
        }

        /// <summary>
        /// Gives a row the sync version it is written at and the time it is made and changed; a new row keeps the ones it
        /// has (a copy of another tree's row).
        /// </summary>
        private void Stamp(TableInfo table, object[] data, bool isNew)
        {
            // Times are written in the round-trip "o" format, and SyncVersion is CustomVersion
            // when one is set.
            string now = DateTimeProvider.Instance.UtcNow.ToString("o");
            foreach (var (column, value) in new[] { ("SyncVersion", (object)SyncVersionManager.CurrentVersion), ("CreateDate", now), ("UpdateDate", now) })
            {
                int index = Array.IndexOf(table.Columns, column);
                // A new row gets each value only where its column is null; a changed row always
                // gets the new SyncVersion and UpdateDate, and CreateDate only when it has none.
                if (index >= 0 && (data[index] == null || (!isNew && column != "CreateDate")))
                    data[index] = value;
            }
        }

        /// <summary>
        /// Makes a table's dictionary the first time the table is used.
        /// </summary>
        private Dictionary<int, NextDbRecord> Loaded(TableInfo table)
        {
            if (!_loaded.TryGetValue(table, out Dictionary<int, NextDbRecord> records))
                _loaded[table] = records = new Dictionary<int, NextDbRecord>();
            return records;
        }

        private NextDbRecord NewRecord(TableInfo table, object[] data)
        {
            switch (table.TableName)
            {
                case "Person": return new DbPerson(this, data);
                case "Fact": return new DbFact(this, data);
                case "FactType": return new DbFactType(this, data);
                case "Relationship": return new DbRelationship(this, data);
                case "ChildRelationship": return new DbChildRelationship(this, data);
                case "Note": return new DbNote(this, data);
                case "MediaFile": return new DbMediaFile(this, data);
                case "Repository": return new DbRepository(this, data);
                case "MasterSource": return new DbMasterSource(this, data);
                case "Source": return new DbSource(this, data);
                case "SourceLink": return new DbSourceLink(this, data);
                case "Place": return new DbPlace(this, data);
                case "Task": return new DbTask(this, data);
                case "Tag": return new DbTag(this, data);
                case "WebLink": return new DbWebLink(this, data);
                case "MediaLink": return new DbMediaLink(this, data);
                case "TagLink": return new DbTagLink(this, data);
                case "StickyNote": return new DbStickyNote(this, data);
                case "Publication": return new DbPublication(this, data);
                case "DynamicFilter": return new DbDynamicFilter(this, data);
                case "DynamicFilterItem": return new DbDynamicFilterItem(this, data);
                case "Setting": return new DbSetting(this, data);
                // Any other table, such as those of watermarks and media originals, gets a plain
                // DbLink, which their managers expect.
                default: return new DbLink(this, table, data);
            }
        }
    }

    /// <summary>Makes the storage of a tree file and the data provider over it.</summary>
    public class DbProviderFactory
    {
        public static DbProviderFactory Default { get; } = new DbProviderFactory();

        public IFtmFileDatabase CreateStorageProvider(string fileName) => new DB.SQLite.SQLiteStorageProvider(fileName);

        /// <summary>The data provider of a storage; with indexTables the storage's indexes are made first.</summary>
        public IFtmDatabaseNext CreateDataProvider(IFtmFileDatabase storage, bool indexTables)
        {
            // Indexes are made before the provider exists, so its first queries can use them.
            if (indexTables)
                storage.IndexTables();
            return new FtmDatabaseNext(storage);
        }
    }
}
