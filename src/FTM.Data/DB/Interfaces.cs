using System.Data.SQLite;
using System.Drawing;

namespace FTM.Data.DB
{
    /// <summary>The file a tree is stored in.</summary>
    public interface IFtmFileDatabase
    {
        string FileName { get; }
        SQLiteConnection Connection { get; }
        void Open();
        /// <summary>Opens a new tree file and makes its tables.</summary>
        void Create();
        /// <summary>Makes the indexes of the tables.</summary>
        void IndexTables();
        void Close();
    }

    /// <summary>A record of the tree.</summary>
    public interface IDbDataObject
    {
        int ID { get; }
        object[] Data { get; }
        /// <summary>Writes the record's changes to the tree.</summary>
        void Save();
    }

    public interface IDbPerson : IDbDataObject
    {
        bool Private { get; set; }
        /// <summary>The number of the person's sex (0 male, 1 female, 2 unknown), from the preferred sex fact.</summary>
        int Sex { get; }
        int NameFactId { get; }
        int SexFactId { get; }
        int PreferredMediaFileId { get; set; }
        IDbMediaFile PreferredMediaFile { get; }
        /// <summary>The part of the preferred picture shown for the person (a CropRect), or null.</summary>
        object PreferredMediaFileCrop { get; }
        int PreferredChildRelationshipId { get; }
        IDbChildRelationship PreferredChildRelationship { get; set; }
        /// <summary>Makes the fact the person's preferred one of its type.</summary>
        void SetFactPreferred(IDbFact fact);
        void SetPreferredRelationship(IDbRelationship relationship, IDbFact marriageFact);
    }

    public interface IDbFact : IDbDataObject
    {
        int FactTypeId { get; }
        IDbFactType FactType { get; }
        string Text { get; set; }
        /// <summary>The date as DateAuthority reads it, or the text given when it could not be read.</summary>
        string Date { get; set; }
        int PlaceID { get; set; }
        IDbPlace Place { get; set; }
        bool Private { get; set; }
        /// <summary>Whether the fact changed since it was last written.</summary>
        bool Modified { get; }
        IDbNote CreateNote();
    }

    public interface IDbFactType : IDbDataObject
    {
        string Tag { get; set; }
        string Name { get; set; }
        string ShortName { get; set; }
        string Abbreviation { get; set; }
        /// <summary>The FactTypeInfo flags of the type.</summary>
        int FactClass { get; set; }
    }

    public interface IDbRelationship : IDbDataObject
    {
        int Order1 { get; set; }
        int Order2 { get; set; }
        /// <summary>A RelationshipNature.</summary>
        int Nature { get; set; }
        /// <summary>A RelationshipStatus.</summary>
        int Status { get; set; }
        bool Private { get; set; }
        /// <summary>Adds a child; a nature left null is natural.</summary>
        IDbChildRelationship CreateChildRelationship(IDbPerson child, bool isPrivate, int order, int? natureToPerson1, int? natureToPerson2);
    }

    public interface IDbChildRelationship : IDbDataObject
    {
    }

    public interface IDbNote : IDbDataObject
    {
        string Text { get; set; }
        string Category { get; set; }
        bool Private { get; set; }
    }

    public interface IDbMediaFile : IDbDataObject
    {
        string FileName { get; set; }
        string Caption { get; set; }
        string Description { get; set; }
        string FileDate { get; set; }
        bool IsPrivate { get; set; }
        Image Thumbnail { get; }
    }

    public interface IDbRepository : IDbDataObject
    {
        string Name { get; set; }
        string Address { get; set; }
        string Phone { get; set; }
        string Email { get; set; }
    }

    /// <summary>A source: the book, record or web site cited.</summary>
    public interface IDbMasterSource : IDbDataObject
    {
        string Title { get; set; }
        string Author { get; set; }
        string PublisherName { get; set; }
        string PublisherLocation { get; set; }
        string PublishDate { get; set; }
        string CallNumber { get; set; }
        string Comments { get; set; }
        int RepositoryID { get; set; }
    }

    /// <summary>A citation: where in a source a fact is found.</summary>
    public interface IDbSource : IDbDataObject
    {
        int MasterSourceID { get; set; }
        string PageNumber { get; set; }
        string Comment { get; set; }
        string Footnote { get; set; }
    }

    /// <summary>The link of a citation to the fact or record it supports.</summary>
    public interface IDbSourceLink : IDbDataObject
    {
    }

    public interface IDbPlace : IDbDataObject
    {
        string Name { get; }
    }

    public interface IDbTask : IDbDataObject
    {
        string Text { get; set; }
        int Priority { get; set; }
    }

    public interface IDbTag : IDbDataObject
    {
    }
}
