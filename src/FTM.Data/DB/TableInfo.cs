/*
 * Describes the layout of each table in a tree file. The Record helper appends the three stamp
 * columns to each record table. Schema.All lists the tables that SQLiteStorageProvider.Create
 * always makes and that IndexTables indexes. The change-log, sync and journal tables are built
 * with plain TableInfo, so they get no stamps and link number 0, and Create adds them only when
 * their flags ask for them.
 */
using System.Linq;

namespace FTM.Data.DB
{
    /// <summary>A table of the tree file: its name, its number in link columns and its columns in row order.</summary>
    public class TableInfo
    {
        /// <summary>
        /// The first column should be "ID". Create skips Columns[0] and declares ID itself as
        /// INTEGER PRIMARY KEY AUTOINCREMENT, so any other first column would be lost.
        /// </summary>
        public TableInfo(string tableName, int linkTableId, params string[] columns)
        {
            TableName = tableName;
            LinkTableID = linkTableId;
            Columns = columns;
        }

        public string TableName { get; }
        public int LinkTableID { get; }
        public string[] Columns { get; }
    }

    /// <summary>The tables of a tree file. Column 0 of each is its ID.</summary>
    public static class Schema
    {
        /// <summary>The columns each record gets: the sync version it was last written at, and when it was made and changed.</summary>
        private static readonly string[] Stamps = { "SyncVersion", "CreateDate", "UpdateDate" };

        /// <summary>
        /// The stamps go after the given columns, so Place becomes ID, Name, SyncVersion,
        /// CreateDate, UpdateDate: five columns.
        /// </summary>
        private static TableInfo Record(string tableName, int linkTableId, params string[] columns) =>
            new TableInfo(tableName, linkTableId, columns.Concat(Stamps).ToArray());

        /// <summary>
        /// The number 1 is what a fact, note, task or link stores in its LinkTableID when it
        /// belongs to a person. IndexTables indexes the 8 columns here that end in "ID", such as
        /// NameFactID; Guid ends in lowercase "id" and is not indexed.
        /// </summary>
        public static readonly TableInfo Person = Record("Person", 1,
            "ID", "Guid", "Private", "Sex", "NameFactID", "SexFactID", "BirthFactID", "DeathFactID", "MarriageFactID",
            "PreferredRelationshipID", "PreferredChildRelationshipID", "CropX", "CropY", "CropWidth", "CropHeight",
            "CropImageWidth", "CropImageHeight", "CropHash", "CropName", "PreferredMediaFileID", "MediaCount");
        public static readonly TableInfo Relationship = Record("Relationship", 2,
            "ID", "Person1ID", "Person2ID", "Nature", "Status", "Private", "Order1", "Order2");
        /// <summary>
        /// LinkID and LinkTableID together name the fact's owner; for example, LinkTableID 2 with
        /// LinkID 7 is relationship 7. This gives the indexes Fact_LinkID, Fact_LinkTableID,
        /// Fact_FactTypeID and Fact_PlaceID.
        /// </summary>
        public static readonly TableInfo Fact = Record("Fact", 3,
            "ID", "LinkID", "LinkTableID", "FactTypeID", "Preferred", "Private", "Date", "PlaceID", "Text");
        public static readonly TableInfo Note = Record("Note", 4,
            "ID", "LinkID", "LinkTableID", "Text", "Category", "Private");
        /// <summary>
        /// PID ends in "ID", so IndexTables also makes MediaFile_PID. The same holds for the PID
        /// columns of MasterSource and Source.
        /// </summary>
        public static readonly TableInfo MediaFile = Record("MediaFile", 5,
            "ID", "FileName", "Caption", "Description", "FileDate", "OriginalMediaID", "Private", "Thumbnail", "Guid", "WatermarkID", "FileModifiedTime",
            "PID", "FileHash");
        public static readonly TableInfo MasterSource = Record("MasterSource", 6,
            "ID", "Title", "Author", "PublisherName", "PublisherLocation", "PublishDate", "CallNumber", "Comments", "RepositoryID",
            "PID", "SourceType", "TemplateData");
        public static readonly TableInfo Source = Record("Source", 7,
            "ID", "MasterSourceID", "PageNumber", "Comment", "Footnote", "Abbreviated", "PID", "IncludeComment", "IncludeWebLink");
        public static readonly TableInfo Repository = Record("Repository", 8,
            "ID", "Name", "Address", "Phone", "Email");
        public static readonly TableInfo Task = Record("Task", 9,
            "ID", "LinkID", "LinkTableID", "Text", "Priority");
        public static readonly TableInfo Place = Record("Place", 10, "ID", "Name");
        public static readonly TableInfo Tag = Record("Tag", 11, "ID", "ParentID", "Name", "Type", "Color", "Hidden", "LinkTableID");
        public static readonly TableInfo TagLink = Record("TagLink", 12, "ID", "TagID", "LinkID", "LinkTableID");
        public static readonly TableInfo MediaLink = Record("MediaLink", 13, "ID", "MediaFileID", "LinkID", "LinkTableID", "SortOrder");
        /// <summary>
        /// ExternalID also ends in "ID" and gets the index SourceLink_ExternalID.
        /// </summary>
        public static readonly TableInfo SourceLink = Record("SourceLink", 14, "ID", "SourceID", "LinkID", "LinkTableID", "Justification", "Stars", "IsSource", "ExternalID");
        public static readonly TableInfo ChildRelationship = Record("ChildRelationship", 15,
            "ID", "PersonID", "RelationshipID", "Nature1", "Nature2", "Private", "ChildOrder");
        /// <summary>
        /// When Create is given factTypes, it fills this table with the built-in fact types under
        /// their own IDs.
        /// </summary>
        public static readonly TableInfo FactType = Record("FactType", 16,
            "ID", "Tag", "Name", "ShortName", "Abbreviation", "FactClass");
        public static readonly TableInfo Setting = Record("Setting", 17, "ID", "Name", "Value");
        public static readonly TableInfo WebLink = Record("WebLink", 18, "ID", "LinkID", "LinkTableID", "Url", "Title");
        public static readonly TableInfo Watermark = Record("Watermark", 19, "ID", "Text");
        public static readonly TableInfo Publication = Record("Publication", 20, "ID", "Name", "Category", "Type", "Attributes", "Xml");
        public static readonly TableInfo StickyNote = Record("StickyNote", 21, "ID", "PersonID", "Text");
        public static readonly TableInfo DynamicFilter = Record("DynamicFilter", 22, "ID", "Name", "Type", "ResultSetIsReady");
        public static readonly TableInfo DynamicFilterItem = Record("DynamicFilterItem", 23, "ID", "FilterID", "FilterItemSQL", "TableDependencyMask");
        public static readonly TableInfo DynamicFilterResultSet = Record("DynamicFilterResultSet", 24, "ID", "DynamicFilterID", "PersonID");
        public static readonly TableInfo MediaFileOriginal = Record("MediaFileOriginal", 25, "ID", "MediaFileID", "FileName");

        /// <summary>The change log, the sync tables and the journal, which an export to another tree leaves out.</summary>
        public static readonly TableInfo[] ChangeLog =
            { new TableInfo("ChangeCommand", 0, "ID", "Text"), new TableInfo("ChangeMacroCommand", 0, "ID", "Text") };
        /// <summary>
        /// The sync tables are not in All, so IndexTables never indexes them, and they carry no
        /// stamp columns.
        /// </summary>
        public static readonly TableInfo SyncState = new TableInfo("sync_state", 0, "ID", "TreeName", "LastSync", "IsTemplate");
        /// <summary>
        /// The sync mappings: of each kind of object, its composite id in the tree (FtmID), its online id (AmtID), its record's
        /// ID (RecordID), the record it belongs to (OwnerID) and, for a citation's link to a fact, the fact (FactID).
        /// </summary>
        public static readonly TableInfo SyncMap = new TableInfo("sync_map", 0, "ID", "Kind", "FtmID", "AmtID", "RecordID", "OwnerID", "FactID");
        public static readonly TableInfo SyncMediaTag = new TableInfo("sync_media_tag", 0, "ID", "PersonAmtID", "MediaAmtID", "X", "Y", "Width", "Height");
        public static readonly TableInfo[] SyncTables = { SyncState, SyncMap, SyncMediaTag };
        /// <summary>
        /// With the journal flag, Create adds an index on Journal (Version, TableName, RowID) here.
        /// </summary>
        public static readonly TableInfo[] Journal =
            { new TableInfo("Journal", 0, "ID", "Version", "TableName", "RowID", "Operation", "Date", "LinkID", "LinkTableID"), new TableInfo("Versions", 0, "ID", "Version") };

        /// <summary>
        /// Create makes these tables in this order. A new record table must be added here, or it is
        /// neither created nor indexed.
        /// </summary>
        public static readonly TableInfo[] All =
        {
            Person, Relationship, Fact, Note, MediaFile, MasterSource, Source, Repository, Task, Place, Tag, TagLink,
            MediaLink, SourceLink, ChildRelationship, FactType, Setting, WebLink, Watermark, Publication, StickyNote,
            DynamicFilter, DynamicFilterItem, DynamicFilterResultSet, MediaFileOriginal
        };
    }
}
