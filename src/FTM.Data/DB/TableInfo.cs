namespace FTM.Data.DB
{
    /// <summary>A table of the tree file: its name, its number in link columns and its columns in row order.</summary>
    public class TableInfo
    {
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
        public static readonly TableInfo Person = new TableInfo("Person", 1,
            "ID", "Guid", "Private", "Sex", "NameFactID", "SexFactID", "BirthFactID", "DeathFactID", "MarriageFactID",
            "PreferredRelationshipID", "PreferredChildRelationshipID", "CropX", "CropY", "CropWidth", "CropHeight",
            "CropImageWidth", "CropImageHeight", "CropHash", "CropName", "PreferredMediaFileID", "MediaCount");
        public static readonly TableInfo Relationship = new TableInfo("Relationship", 2,
            "ID", "Person1ID", "Person2ID", "Nature", "Status", "Private", "Order1", "Order2");
        public static readonly TableInfo Fact = new TableInfo("Fact", 3,
            "ID", "LinkID", "LinkTableID", "FactTypeID", "Preferred", "Private", "Date", "PlaceID", "Text");
        public static readonly TableInfo Note = new TableInfo("Note", 4,
            "ID", "LinkID", "LinkTableID", "Text", "Category", "Private");
        public static readonly TableInfo MediaFile = new TableInfo("MediaFile", 5,
            "ID", "FileName", "Caption", "Description", "FileDate", "OriginalMediaID", "Private", "Thumbnail", "Guid", "WatermarkID", "FileModifiedTime");
        public static readonly TableInfo MasterSource = new TableInfo("MasterSource", 6,
            "ID", "Title", "Author", "PublisherName", "PublisherLocation", "PublishDate", "CallNumber", "Comments", "RepositoryID",
            "PID", "SourceType", "TemplateData");
        public static readonly TableInfo Source = new TableInfo("Source", 7,
            "ID", "MasterSourceID", "PageNumber", "Comment", "Footnote", "Abbreviated", "PID", "IncludeComment");
        public static readonly TableInfo Repository = new TableInfo("Repository", 8,
            "ID", "Name", "Address", "Phone", "Email");
        public static readonly TableInfo Task = new TableInfo("Task", 9,
            "ID", "LinkID", "LinkTableID", "Text", "Priority");
        public static readonly TableInfo Place = new TableInfo("Place", 10, "ID", "Name");
        public static readonly TableInfo Tag = new TableInfo("Tag", 11, "ID", "ParentID", "Name", "Type", "Color", "Hidden", "LinkTableID");
        public static readonly TableInfo TagLink = new TableInfo("TagLink", 12, "ID", "TagID", "LinkID", "LinkTableID");
        public static readonly TableInfo MediaLink = new TableInfo("MediaLink", 13, "ID", "MediaFileID", "LinkID", "LinkTableID", "SortOrder");
        public static readonly TableInfo SourceLink = new TableInfo("SourceLink", 14, "ID", "SourceID", "LinkID", "LinkTableID", "Justification", "Stars", "IsSource");
        public static readonly TableInfo ChildRelationship = new TableInfo("ChildRelationship", 15,
            "ID", "PersonID", "RelationshipID", "Nature1", "Nature2", "Private", "ChildOrder");
        public static readonly TableInfo FactType = new TableInfo("FactType", 16,
            "ID", "Tag", "Name", "ShortName", "Abbreviation", "FactClass");
        public static readonly TableInfo Setting = new TableInfo("Setting", 17, "ID", "Name", "Value");
        public static readonly TableInfo WebLink = new TableInfo("WebLink", 18, "ID", "LinkID", "LinkTableID", "Url");
        public static readonly TableInfo Watermark = new TableInfo("Watermark", 19, "ID", "Text");
        public static readonly TableInfo Publication = new TableInfo("Publication", 20, "ID", "Name", "Category", "Type", "Attributes", "Xml");
        public static readonly TableInfo StickyNote = new TableInfo("StickyNote", 21, "ID", "PersonID", "Text");
        public static readonly TableInfo DynamicFilter = new TableInfo("DynamicFilter", 22, "ID", "Name", "Type", "ResultSetIsReady");
        public static readonly TableInfo DynamicFilterItem = new TableInfo("DynamicFilterItem", 23, "ID", "FilterID", "FilterItemSQL", "TableDependencyMask");
        public static readonly TableInfo DynamicFilterResultSet = new TableInfo("DynamicFilterResultSet", 24, "ID", "DynamicFilterID", "PersonID");
        public static readonly TableInfo MediaFileOriginal = new TableInfo("MediaFileOriginal", 25, "ID", "MediaFileID", "FileName");

        /// <summary>The change log, the sync tables and the journal, which an export to another tree leaves out.</summary>
        public static readonly TableInfo[] ChangeLog =
            { new TableInfo("ChangeCommand", 0, "ID", "Text"), new TableInfo("ChangeMacroCommand", 0, "ID", "Text") };
        public static readonly TableInfo[] SyncTables = { new TableInfo("sync_person", 0, "ID", "PersonID", "SyncID") };
        public static readonly TableInfo[] Journal =
            { new TableInfo("Journal", 0, "ID", "Version", "TableName", "RowID"), new TableInfo("Versions", 0, "ID", "Version") };

        public static readonly TableInfo[] All =
        {
            Person, Relationship, Fact, Note, MediaFile, MasterSource, Source, Repository, Task, Place, Tag, TagLink,
            MediaLink, SourceLink, ChildRelationship, FactType, Setting, WebLink, Watermark, Publication, StickyNote,
            DynamicFilter, DynamicFilterItem, DynamicFilterResultSet, MediaFileOriginal
        };
    }
}
