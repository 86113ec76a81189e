/*
 * Wraps one table row as an object array that record subclasses read and write by column index,
 * with RecordTable naming the table. Typed getters turn stored cells into ints, bools, strings and
 * dates, and Set writes a cell back and marks the record Modified. Save then hands the whole
 * record to the database's Update. Media, notes and web links are not kept in the row: each call
 * goes to the matching manager of the same database, passing this record. Small static classes
 * give the Schema table of each record kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Data.DB;

namespace FTM.Data.NextDB.Objects
{
    /// <summary>A record of the tree: its row, read and written by column.</summary>
    public abstract class NextDbRecord : IDbDataObject, IDbDataObjectMetaData
    {
        /// <summary>
        /// The array is stored as the same reference, so the caller and this record share one row.
        /// </summary>
        protected NextDbRecord(FtmDatabaseNext db, object[] data)
        {
            Db = db;
            Data = data;
        }

        internal FtmDatabaseNext Db { get; }
        public object[] Data { get; }
        /// <summary>The table the record is a row of.</summary>
        public abstract TableInfo RecordTable { get; }
        TableInfo IDbDataObjectMetaData.Table => RecordTable;
        public int ID => GetInt(0);
        /// <summary>
        /// A null SyncVersion reads as 0; the column is looked up by name in RecordTable.Columns,
        /// so the table must have one.
        /// </summary>
        public long SyncVersion => Convert.ToInt64(Data[Array.IndexOf(RecordTable.Columns, "SyncVersion")] ?? 0L);
        /// <summary>
        /// Dates are stored as round-trip "o" text, which GetDate parses with RoundtripKind so the
        /// Kind comes back as written; setting one goes through Set and marks the record Modified.
        /// </summary>
        public DateTime CreateDate { get => GetDate("CreateDate"); set => Set(Array.IndexOf(RecordTable.Columns, "CreateDate"), value.ToString("o")); }
        public DateTime UpdateDate { get => GetDate("UpdateDate"); set => Set(Array.IndexOf(RecordTable.Columns, "UpdateDate"), value.ToString("o")); }
        public bool Modified { get; internal set; }
        /// <summary>For a record that belongs to another: that record's ID.</summary>
        public int LinkId => GetInt(Array.IndexOf(RecordTable.Columns, "LinkID"));
        /// <summary>For a record that belongs to another: the LinkTableID of that record's table.</summary>
        public int TableId => GetInt(Array.IndexOf(RecordTable.Columns, "LinkTableID"));

        /// <summary>The row by column name.</summary>
        public IDictionary<string, object> AsDictionary() =>
            RecordTable.Columns.Select((column, i) => (column, i)).ToDictionary(c => c.column, c => Data[c.i]);

        public void Save() => Db.Update(this);

        public IList<long> MediaFilesIds(bool includePrivate) => Db.DbMediaLinkManager.MediaFilesIds(this, includePrivate);

        /// <summary>
        /// Reads each linked media file, private ones included, with one Get per ID, casting the
        /// long IDs to int.
        /// </summary>
        public IList<IDbMediaFile> MediaFiles => MediaFilesIds(true).Select(id => Db.DbMediaFileManager.Get((int)id)).ToList();

        public IDbMediaFile CreateMediaFile() => Db.DbMediaFileManager.CreateMediaFile(this, -1);

        public void AddMediaFile(IDbMediaFile mediaFile, int order = -1) => Db.DbMediaLinkManager.AddMediaFile(this, mediaFile, order);

        public void Remove(IDbMediaFile mediaFile) => Db.DbMediaLinkManager.RemoveMediaFile(this, mediaFile);

        public IDbMediaLink GetMediaLink(int mediaFileId) => Db.DbMediaLinkManager.GetMediaLink(mediaFileId, this);

        public IList<IDbNote> Notes => Db.DbNoteManager.GetNotes(this);

        public IDbNote CreateNote() => Db.DbNoteManager.CreateNote(this);

        public IList<IDbWebLink> WebLinks => Db.DbWebLinkManager.GetWebLinks(this);

        public IDbWebLink CreateWebLink() => Db.DbWebLinkManager.CreateWebLink(this);

        /// <summary>The image as PNG bytes, the form pictures are stored in.</summary>
        protected static byte[] PngBytes(System.Drawing.Image image)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A null cell reads as 0, so an empty column gives 0 here and false from GetBool.
        /// </summary>
        protected int GetInt(int column) => Data[column] == null ? 0 : Convert.ToInt32(Data[column]);

        /// <summary>
        /// Any cell that is not a string, null included, gives DateTime.MinValue instead of
        /// throwing.
        /// </summary>
        private DateTime GetDate(string column) => Data[Array.IndexOf(RecordTable.Columns, column)] is string date
            ? DateTime.Parse(date, null, System.Globalization.DateTimeStyles.RoundtripKind)
            : DateTime.MinValue;

        protected bool GetBool(int column) => GetInt(column) != 0;

        protected string GetString(int column) => Data[column] as string;

        protected void Set(int column, object value)
        {
            // Bools are stored as 1 or 0, which GetBool reads back as nonzero through GetInt.
            if (value is bool flag)
                value = flag ? 1 : 0;
            Data[column] = value;
            // Every Set marks the record, even when the new value equals the old one.
            Modified = true;
        }
    }

    public static class NextDbUtil
    {
        /// <summary>The type of a tag that is a plain tag, not a category.</summary>
        public const int Tag = 0;
    }

    /// <summary>
    /// Each of these gives the Schema table of one record kind without needing a record instance.
    /// </summary>
    public static class NextDbTaskMetaData
    {
        public static TableInfo Table => Schema.Task;
    }

    public static class NextDbPersonMetaData
    {
        public static TableInfo Table => Schema.Person;
    }

    public static class NextDbRelationshipMetaData
    {
        public static TableInfo Table => Schema.Relationship;
    }

    public static class NextDbFactMetaData
    {
        public static TableInfo Table => Schema.Fact;
    }

    public static class NextDbSourceMetaData
    {
        public static TableInfo Table => Schema.Source;
    }

    public static class NextDbMasterSourceMetaData
    {
        public static TableInfo Table => Schema.MasterSource;
    }

    public static class NextDbMediaFileMetaData
    {
        public static TableInfo Table => Schema.MediaFile;
    }

    public static class NextDbStickyNoteMetaData
    {
        public static TableInfo Table => Schema.StickyNote;
    }
}
