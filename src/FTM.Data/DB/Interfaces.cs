using System;
using System.Collections.Generic;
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
        /// <summary>Opens a new tree file and makes its tables with the optional parts the flags name.</summary>
        void Create(bool changeLog, bool syncTables, bool indexes, bool journal, bool factTypes);
        /// <summary>Makes the indexes of the tables.</summary>
        void IndexTables();
        void Close();
    }

    /// <summary>A record of the tree.</summary>
    public interface IDbDataObject : IDbDataObjectMetaData
    {
        int ID { get; }
        object[] Data { get; }
        /// <summary>The sync version the record was last written at, and when it was made and last changed.</summary>
        long SyncVersion { get; }
        DateTime CreateDate { get; set; }
        DateTime UpdateDate { get; set; }
        /// <summary>Writes the record's changes to the tree.</summary>
        void Save();
    }

    /// <summary>A record's table.</summary>
    public interface IDbDataObjectMetaData
    {
        TableInfo Table { get; }
    }

    /// <summary>A record that belongs to another one: LinkId is that record's ID, TableId its table's LinkTableID.</summary>
    public interface IDbLinkedObject : IDbDataObject
    {
        int LinkId { get; }
        int TableId { get; }
    }

    /// <summary>A record that media files are linked to.</summary>
    public interface IDbMediaOwner
    {
        /// <summary>The IDs of the media files linked to the record, in their order; private ones only with includePrivate.</summary>
        IList<long> MediaFilesIds(bool includePrivate);
        IList<IDbMediaFile> MediaFiles { get; }
        /// <summary>A new media file linked to the record.</summary>
        IDbMediaFile CreateMediaFile();
        /// <summary>Links the media file to the record at the place order in its media (-1: last).</summary>
        void AddMediaFile(IDbMediaFile mediaFile, int order = -1);
        /// <summary>Unlinks the media file from the record.</summary>
        void Remove(IDbMediaFile mediaFile);
        /// <summary>The record's link to the media file, or null.</summary>
        IDbMediaLink GetMediaLink(int mediaFileId);
    }

    /// <summary>A record that notes belong to.</summary>
    public interface IDbNoteOwner
    {
        IList<IDbNote> Notes { get; }
        /// <summary>A new note of the record, in category "0", the general notes.</summary>
        IDbNote CreateNote();
    }

    /// <summary>A record that web links belong to.</summary>
    public interface IDbWebLinkOwner
    {
        IList<IDbWebLink> WebLinks { get; }
        IDbWebLink CreateWebLink();
    }

    public interface IDbPerson : IDbDataObject, IDbMediaOwner, IDbNoteOwner, IDbWebLinkOwner
    {
        int BirthFactId { get; }
        int DeathFactId { get; }
        int MarriageFactId { get; }
        IList<IDbFact> Facts { get; }
        Guid Guid { get; }
        bool Private { get; set; }
        /// <summary>The person's sex as its preferred sex fact holds it ("0" male, "1" female, "2" unknown).</summary>
        string Sex { get; }
        /// <summary>The preferred name as GEDCOM writes it: "John /Smith/ Jr.".</summary>
        string Name { get; }
        /// <summary>The date of the preferred birth fact.</summary>
        string BirthDate { get; }
        int NameFactId { get; }
        int SexFactId { get; }
        int PreferredRelationshipId { get; set; }
        IDbRelationship PreferredRelationship { get; set; }
        IList<IDbRelationship> Relationships { get; }
        IList<IDbChildRelationship> ChildRelationships { get; }
        int PreferredMediaFileId { get; set; }
        IDbMediaFile PreferredMediaFile { get; }
        /// <summary>The part of the preferred picture shown for the person, or null.</summary>
        TaldaTor.Shared.ICropShape PreferredMediaFileCrop { get; set; }
        int PreferredChildRelationshipId { get; set; }
        IDbChildRelationship PreferredChildRelationship { get; set; }
        /// <summary>Makes the fact the person's preferred one of its type.</summary>
        void SetFactPreferred(IDbFact fact);
        void SetPreferredRelationship(IDbRelationship relationship, IDbFact marriageFact = null);
        IDbFact GetFactPreferred(int factTypeId);
        /// <summary>Leaves the person without a preferred fact of the type.</summary>
        void ClearFactPreferred(int factTypeId);
        IList<IDbFact> GetFacts(int factTypeId);
        /// <summary>
        /// Whether the person may be living: no death, burial or cremation fact, and, with byBirthDate,
        /// not born more than 100 years ago.
        /// </summary>
        bool IsLiving(bool byBirthDate);
    }

    public interface IDbFact : IDbLinkedObject, IDbMediaOwner, IDbNoteOwner
    {
        int FactTypeId { get; set; }
        bool IsPreferred { get; set; }
        /// <summary>The citations of the fact.</summary>
        IList<IDbSource> Sources { get; }
        /// <summary>The person or relationship the fact belongs to.</summary>
        IDbDataObject LinkedDataObject { get; }
        /// <summary>The relationships the fact is of: for a family fact, its relationship.</summary>
        IEnumerable<IDbRelationship> AssociatedRelationships { get; }
        IDbFactType FactType { get; }
        string Text { get; set; }
        /// <summary>The date as DateAuthority reads it, or the text given when it could not be read.</summary>
        string Date { get; set; }
        int PlaceID { get; set; }
        IDbPlace Place { get; set; }
        bool Private { get; set; }
        /// <summary>Whether the fact changed since it was last written.</summary>
        bool Modified { get; }
        /// <summary>The fact's link to the citation, or null.</summary>
        IDbSourceLink GetSourceLink(IDbSource source);
        /// <summary>Unlinks the citation from the fact.</summary>
        void Remove(IDbSource source);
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

    public interface IDbRelationship : IDbDataObject, IDbMediaOwner, IDbNoteOwner
    {
        int Person1ID { get; set; }
        int Person2ID { get; set; }
        IList<IDbChildRelationship> ChildRelationships { get; }
        IList<IDbFact> Facts { get; }
        IList<IDbFact> GetFacts(int factTypeId);
        int Order1 { get; set; }
        int Order2 { get; set; }
        /// <summary>A RelationshipNature.</summary>
        int Nature { get; set; }
        /// <summary>A RelationshipStatus.</summary>
        int Status { get; set; }
        bool Private { get; set; }
        /// <summary>Adds a child; a nature left null is natural.</summary>
        IDbChildRelationship CreateChildRelationship(IDbPerson child, bool isPrivate, int order, int? natureToPerson1, int? natureToPerson2);
        /// <summary>Adds a natural child.</summary>
        IDbChildRelationship CreateChildRelationship(IDbPerson child);
        /// <summary>Makes the fact the relationship's preferred one of its type.</summary>
        void SetFactPreferred(IDbFact fact);
        /// <summary>Takes the child out of the relationship.</summary>
        void Remove(IDbChildRelationship childRelationship);
    }

    public interface IDbChildRelationship : IDbDataObject
    {
        int PersonId { get; }
        int RelationshipId { get; }
        IDbRelationship Relationship { get; }
        /// <summary>The RelationshipNature of the child to person 1 of the relationship.</summary>
        int Nature1 { get; set; }
        /// <summary>The RelationshipNature of the child to person 2 of the relationship.</summary>
        int Nature2 { get; set; }
        /// <summary>The child's place among the relationship's children.</summary>
        int Order { get; set; }
    }

    public interface IDbNote : IDbDataObject
    {
        string Text { get; set; }
        string Category { get; set; }
        bool Private { get; set; }
    }

    public interface IDbMediaFile : IDbDataObject, IDbNoteOwner
    {
        string FileName { get; set; }
        string Caption { get; set; }
        string Description { get; set; }
        string FileDate { get; set; }
        bool IsPrivate { get; set; }
        Image Thumbnail { get; set; }
        Guid Guid { get; }
        DateTime FileModifiedTime { get; set; }
        long? WatermarkId { get; set; }
        /// <summary>The persistent ID of an online image, or null.</summary>
        string PID { get; set; }
        /// <summary>The hash of the file's content, once calculated; empty before.</summary>
        string FileHash { get; }
        /// <summary>Whether the file is in the tree's media folder.</summary>
        bool IsInMediaDirectory { get; }
    }

    public interface IDbRepository : IDbDataObject
    {
        string Name { get; set; }
        string Address { get; set; }
        string Phone { get; set; }
        string Email { get; set; }
    }

    /// <summary>A source: the book, record or web site cited.</summary>
    public interface IDbMasterSource : IDbDataObject, IDbMediaOwner
    {
        /// <summary>The persistent ID of an online source, or null.</summary>
        string PID { get; set; }
        /// <summary>The source template; 0 for none.</summary>
        int SourceType { get; set; }
        /// <summary>The values of the template fields (an object[]), or null.</summary>
        object TemplateData { get; set; }
        string Title { get; set; }
        string Author { get; set; }
        string PublisherName { get; set; }
        string PublisherLocation { get; set; }
        string PublishDate { get; set; }
        string CallNumber { get; set; }
        string Comments { get; set; }
        int RepositoryID { get; set; }
        /// <summary>The citations of the source.</summary>
        IList<IDbSource> AssociatedSources { get; }
    }

    /// <summary>A citation: where in a source a fact is found.</summary>
    public interface IDbSource : IDbDataObject, IDbMediaOwner, IDbNoteOwner, IDbWebLinkOwner
    {
        int MasterSourceID { get; set; }
        IDbMasterSource MasterSource { get; }
        string PageNumber { get; set; }
        string Comment { get; set; }
        /// <summary>The footnote as written; empty when there is none.</summary>
        string Footnote { get; set; }
        /// <summary>The short footnote; empty when there is none.</summary>
        string Abbreviated { get; }
        /// <summary>The persistent ID of an online citation, or null.</summary>
        string PID { get; set; }
        /// <summary>Whether the citation's text is shown with it.</summary>
        bool IncludeComment { get; set; }
        /// <summary>Whether the citation's web link is shown with it.</summary>
        bool IncludeWebLink { get; set; }
        /// <summary>Whether the citation is linked to a fact or record.</summary>
        bool HasSourceLinks { get; }
    }

    /// <summary>The link of a citation to the fact or record it supports.</summary>
    public interface IDbSourceLink : IDbLinkedObject
    {
        int SourceID { get; }
        /// <summary>The ID of the fact the citation supports.</summary>
        int AssociatedFactID { get; }
        string Justification { get; }
        /// <summary>How much the citation is trusted, 0 to 4.</summary>
        int Stars { get; }
        bool IsSource { get; set; }
        /// <summary>The online record the link cites, or null.</summary>
        string ExternalID { get; set; }
    }

    public interface IDbWebLink : IDbLinkedObject
    {
        string Url { get; set; }
        string Title { get; set; }
    }

    public interface IDbMediaLink : IDbLinkedObject
    {
        int MediaFileID { get; }
        /// <summary>The record the media file is linked to.</summary>
        IDbDataObject LinkedDataObject { get; }
    }

    public interface IDbTagLink : IDbLinkedObject
    {
    }

    /// <summary>A note stuck on a person in the program's views.</summary>
    public interface IDbStickyNote : IDbDataObject
    {
        long PersonID { get; }
    }

    /// <summary>A report, chart or book kept in the tree.</summary>
    public interface IDbPublication : IDbDataObject
    {
        string Name { get; set; }
        /// <summary>A PublicationCategory.</summary>
        int Category { get; set; }
        /// <summary>The kind of report or chart.</summary>
        string Type { get; set; }
        /// <summary>DbPublicationAttribute flags.</summary>
        int Attributes { get; set; }
        /// <summary>The publication's options.</summary>
        string Xml { get; set; }
    }

    /// <summary>A saved filter of people.</summary>
    public interface IDbDynamicFilter : IDbDataObject
    {
        DF.DataObjectProvider.DynamicFilterType Type { get; }
    }

    /// <summary>A condition of a filter of people.</summary>
    public interface IDbDynamicFilterItem : IDbDataObject
    {
        string FilterItemSQL { get; }
    }

    public interface IDbPlace : IDbDataObject
    {
        string Name { get; }
        /// <summary>How many facts are at the place.</summary>
        int ReferenceCount { get; }
    }

    public interface IDbTask : IDbDataObject
    {
        string Text { get; set; }
        int Priority { get; set; }
    }

    public interface IDbTag : IDbDataObject
    {
        string Name { get; }
    }
}
