using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    // The sync project: an online tree, its changes, or the changes of a tree to upload. Each object holds its
    // online id (AmtId), its id in the tree (Id), the composite id the sync mappings know it by (ClientId), and what
    // the other side is to do with it (Operation). Project files are these classes as XmlSerializer writes them.

    /// <summary>What every sync object has: its id in the tree, its online id (an artifact's is a GUID), its composite id, its operation.</summary>
    public class Identity
    {
        public string Id { get; set; }
        public string AmtId { get; set; }
        public string ClientId { get; set; }
        public OperationType Operation { get; set; }
    }

    public class Project
    {
        /// <summary>The online tree's id, as the tree keeps it.</summary>
        public string Id { get; set; }
        public string AmtId { get; set; }
        public string Name { get; set; }
        public int Version { get; set; }
        /// <summary>The online id of the tree's home person.</summary>
        public string RootPerson { get; set; }
        public List<Person> People { get; set; } = new List<Person>();
        public List<Artifact> Artifacts { get; set; } = new List<Artifact>();
        public List<Repository> Repositories { get; set; } = new List<Repository>();
        public List<Source> Sources { get; set; } = new List<Source>();
        /// <summary>People online suggested as matches of people of the tree.</summary>
        public List<Person> Hints { get; set; } = new List<Person>();
        public List<CropRect> CropRects { get; set; } = new List<CropRect>();
        public Statistics Statistics { get; set; }
        /// <summary>What made the project: the program and machine, and the sync versions it spans.</summary>
        public ProjectInfo Info { get; set; } = new ProjectInfo();
        public DateTime ProjectModificationDate { get; set; }
        public long ProjectSyncVersion { get; set; }

        /// <summary>The relationships of each person of an upload project, by the person's id.</summary>
        [XmlIgnore]
        public Dictionary<string, List<Relationship>> PersonsDictionaryRelations { get; set; }

        /// <summary>People of the project that the tree does not have.</summary>
        [XmlIgnore]
        public List<Person> MissingPeople { get; } = new List<Person>();
        /// <summary>People with facts that could not be written to the tree.</summary>
        [XmlIgnore]
        public List<Person> MissingFacts { get; } = new List<Person>();
    }

    public class ProjectInfo
    {
        public string FtmVersion { get; set; }
        public string OS { get; set; }
        public string CurrentFtmProcessStartTime { get; set; }
        public string CurrentFtmProcessTotalTime { get; set; }
        public string LastSyncEndUtc { get; set; }
        public string LastSyncEndLocal { get; set; }
        public string CurrentSyncStartUtc { get; set; }
        public string CurrentSyncStartLocal { get; set; }
    }

    public class Person : Identity
    {
        public string Sex { get; set; }
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
        public string NameSuffix { get; set; }
        public List<Fact> Facts { get; set; } = new List<Fact>();
        public List<Relationship> Relationships { get; set; } = new List<Relationship>();
        public List<Citation> Citations { get; set; } = new List<Citation>();
        public List<ArtifactReference> Artifacts { get; set; } = new List<ArtifactReference>();
        public List<Weblink> Weblinks { get; set; } = new List<Weblink>();
        public Note Note { get; set; }
        public Note ResearchNote { get; set; }
        public FamilySearch FamilySearch { get; set; }
        /// <summary>The FamilySearch id the person had at the last sync.</summary>
        public string FamilySearchStored { get; set; }
        /// <summary>The online id of the person's picture (the tree id of one not uploaded yet), its file, and when it was chosen.</summary>
        public string ImageId { get; set; }
        public string ImagePath { get; set; }
        public DateTime ImageIdDateStamp { get; set; }
        /// <summary>The object is sent for what it holds, not as a change of its own.</summary>
        public bool IgnoreInChangeLog { get; set; }
        [XmlIgnore]
        public bool SkipMapping { get; set; }
        [XmlIgnore]
        public bool IsMissingInFtm { get; set; }

        /// <summary>With "f": the person's name, ids and operation, as the sync log shows them.</summary>
        public string ToString(string format) => format == "f"
            ? $"{GivenName} {FamilyName} (Id {Id}, AmtId {AmtId}, ClientId {ClientId}, {Operation})"
            : ToString();
    }

    public class Fact : Identity
    {
        public FactTokenName Token { get; set; }
        /// <summary>The name of a custom fact type.</summary>
        public string Type { get; set; }
        public Date Date { get; set; }
        /// <summary>The date as the online tree sorts it.</summary>
        public string DateValue { get; set; }
        public Place Place { get; set; }
        public string Value { get; set; }
        public bool Preferred { get; set; }
        public bool IsPrivate { get; set; }
        /// <summary>For a family fact: the tree id of the spouse.</summary>
        public string Spouse { get; set; }
        public bool IsUnion { get; set; }
        public bool IgnoreInChangeLog { get; set; }
        public string Given { get; set; }
        public string Family { get; set; }
        public string Suffix { get; set; }
        public Note RtfNote { get; set; }
        /// <summary>The fact is only named, with none of its parts.</summary>
        public bool IsSelfClosing { get; set; }
        [XmlIgnore]
        public bool SkipMapping { get; set; }
        [XmlIgnore]
        public bool IsMissingInFtm { get; set; }
    }

    public class Date
    {
        public string Value { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }

        /// <summary>The date of a text as DateAuthority reads it (0 for the parts it has not); null for no text.</summary>
        public static Date Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            TaldaTor.Shared.Date date = TaldaTor.Shared.Date.CreateInstance(text);
            return new Date { Value = text, Year = date?.Year ?? 0, Month = date?.Month ?? 0, Day = date?.Day ?? 0 };
        }
    }

    public class Place
    {
        public string Value { get; set; }
        public string City { get; set; }
        public string County { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
    }

    public class Relationship : Identity
    {
        public Role Role { get; set; }
        /// <summary>The person ids the relationship joins (online ids until the import puts tree ids in).</summary>
        public string Source { get; set; }
        public string Target { get; set; }
        public bool Preferred { get; set; }
        /// <summary>The nature as the online tree names it (SyncTransforms maps it).</summary>
        public string Nature { get; set; }
        public Note RtfNote { get; set; }
        public bool IgnoreInChangeLog { get; set; }
        public bool IsSelfClosing { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class Citation : Identity
    {
        /// <summary>Marks a citation shared by the people its TagRefs name.</summary>
        public string Tag { get; set; }
        public List<string> TagRefs { get; set; }
        /// <summary>The id of the source cited (online; in an upload project its tree id, and SourceAmtId its online one).</summary>
        public string SourceId { get; set; }
        public string SourceAmtId { get; set; }
        /// <summary>The citation is of a source made from a template, which the online tree may not change.</summary>
        public bool ReadOnly { get; set; }
        public bool IsPrivate { get; set; }
        /// <summary>The online record cited: its database and record ids.</summary>
        public string DatabaseId { get; set; }
        public string RecordId { get; set; }
        public string TreeId { get; set; }
        public string PersonId { get; set; }
        public string Page { get; set; }
        public string Link { get; set; }
        public string Text { get; set; }
        public Note Note { get; set; }
        public Note RtfNote { get; set; }
        public List<CitationReference> References { get; set; } = new List<CitationReference>();
        [XmlIgnore]
        public bool SkipMapping { get; set; }
    }

    /// <summary>A citation's link to a fact, or a media file's link to a citation.</summary>
    public class CitationReference : Identity
    {
        /// <summary>The online id of the fact.</summary>
        public string FactId { get; set; }
        public string CitationId { get; set; }
        public string PersonId { get; set; }
        /// <summary>How much the citation is trusted, 0 to 4 stars.</summary>
        public string Quality { get; set; }
        [XmlIgnore]
        public bool SkipMapping { get; set; }
    }

    public class Note : Identity
    {
        public NoteOwnerType OwnerType { get; set; }
        public int OwnerId { get; set; }
        public bool IsResearchNote { get; set; }
        public string Value { get; set; }
        public bool IsPrivate { get; set; }
        [XmlIgnore]
        public bool SkipMapping { get; set; }
    }

    public class Repository : Identity
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public bool IsPrivate { get; set; }
        [XmlIgnore]
        public bool SkipMapping { get; set; }
    }

    public class Source : Identity
    {
        public string Title { get; set; }
        /// <summary>The title as the tree has it, where the online title is made from the source's template.</summary>
        public string TitleExtraData { get; set; }
        public string Author { get; set; }
        public string Publisher { get; set; }
        public string PublishLocation { get; set; }
        public string PublishDate { get; set; }
        public string CallNumber { get; set; }
        /// <summary>The online id of the repository.</summary>
        public string RepositoryId { get; set; }
        public string DatabaseId { get; set; }
        public int TemplateType { get; set; }
        /// <summary>The source template's values, as SyncSourceTemplate writes them.</summary>
        public string TemplateData { get; set; }
        public string Comments { get; set; }
        public Note Note { get; set; }
        /// <summary>An online source that the tree may not change.</summary>
        public bool ReadOnly { get; set; }
        public List<ArtifactReference> Artifacts { get; set; } = new List<ArtifactReference>();
        public DateTime CreateDate { get; set; }
        public DateTime UpdateDate { get; set; }
        public bool IsPrivate { get; set; }
        [XmlIgnore]
        public bool SkipMapping { get; set; }
    }

    /// <summary>A media item.</summary>
    public class Artifact : Identity
    {
        public string Name { get; set; }
        /// <summary>The kind of file ("image", "audio", "video", "application"); SubType names it within the kind.</summary>
        public string Type { get; set; }
        public string Description { get; set; }
        public Date Date { get; set; }
        public bool IsPrivate { get; set; }
        /// <summary>The item belongs to the tree rather than to a person (it is linked to nothing but a source).</summary>
        public bool IsTreeOwned { get; set; }
        /// <summary>The watermark the file is uploaded with.</summary>
        public long? Wid { get; set; }
        public bool IsSelfClosing { get; set; }
        public bool IgnoreInChangeLog { get; set; }
        /// <summary>The item's first person and fact links as last synced.</summary>
        public PersonReference PersonReference { get; set; }
        public FactReference FactReference { get; set; }
        public List<string> ClientCategories { get; set; } = new List<string>();
        public Note RtfNote { get; set; }
        /// <summary>The text of a media item that is only text (a story, a record transcript).</summary>
        public string Metadata { get; set; }
        /// <summary>Where the file is downloaded from.</summary>
        public string Location { get; set; }
        public string ClientFileName { get; set; }
        public string FExt { get; set; }
        public string SubType { get; set; }
        /// <summary>The file's size; "0" for a file not yet known.</summary>
        public string Size { get; set; }
        [XmlIgnore]
        public bool IsMissingInFtm { get; set; }
    }

    /// <summary>A media item's links to a person, its facts and its citations.</summary>
    public class ArtifactReference : Identity
    {
        public List<PersonReference> PersonReferences { get; set; } = new List<PersonReference>();
        public List<FactReference> FactReferences { get; set; } = new List<FactReference>();
        public List<CitationReference> CitationReferences { get; set; } = new List<CitationReference>();
        public DateTime CreateDate { get; set; }
        public DateTime UpdateDate { get; set; }
        [XmlIgnore]
        public bool SkipMapping { get; set; }

        public void AddPersonReference(PersonReference reference) => PersonReferences.Add(reference);

        public void AddFactReference(FactReference reference) => FactReferences.Add(reference);

        public void AddCitationReference(CitationReference reference) => CitationReferences.Add(reference);
    }

    public class PersonReference : Identity
    {
    }

    public class FactReference : Identity
    {
        public string FactId { get; set; }
        public string PersonId { get; set; }
        public FactTokenName Token { get; set; }
    }

    public class Weblink : Identity
    {
        public string Url { get; set; }
        public string Name { get; set; }
    }

    /// <summary>The part of a person's picture shown; AmtId is the person's, Id the person's tree id.</summary>
    public class CropRect : Identity
    {
        /// <summary>The picture: its media file's tree id, and its online id.</summary>
        public string FtmPreferredMediaId { get; set; }
        public string AmtPreferredMediaId { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
    }

    /// <summary>A person's FamilySearch id.</summary>
    public class FamilySearch
    {
        public OperationType Operation { get; set; }
        public string FamilySearchId { get; set; }
    }

    /// <summary>How many objects of each kind a project holds.</summary>
    public class Statistics
    {
        public int People { get; set; }
        public int Facts { get; set; }
        public int Citations { get; set; }
        public int Relationships { get; set; }
        public int Notes { get; set; }
        public int Sources { get; set; }
        public int Repositories { get; set; }
        public int Artifacts { get; set; }

        public static Statistics CalculateStatistics(Project project) => new Statistics
        {
            People = project.People.Count,
            Facts = project.People.Sum(p => p.Facts.Count),
            Citations = project.People.Sum(p => p.Citations.Count),
            Relationships = project.People.Sum(p => p.Relationships.Count),
            Notes = project.People.Count(p => p.Note != null) + project.People.Count(p => p.ResearchNote != null),
            Sources = project.Sources.Count,
            Repositories = project.Repositories.Count,
            Artifacts = project.Artifacts.Count,
        };
    }
}
