namespace FTM.Data.DF.Sync.DataObjects
{
    // The sync mappings as SyncManager reads them from the tree's sync tables.

    /// <summary>A citation synced for a person: the citation record (CitationID) and the person (OwnerID).</summary>
    public class Citation
    {
        public string AmtID { get; set; }
        public string FtmID { get; set; }
        public long CitationID { get; set; }
        public long OwnerID { get; set; }
    }

    /// <summary>A citation's link to a person's fact.</summary>
    public class CitationReference
    {
        /// <summary>The mapping's own id.</summary>
        public long Id { get; set; }
        public string AmtId { get; set; }
        public string FtmId { get; set; }
        public long CitationId { get; set; }
        public long PersonId { get; set; }
        /// <summary>The fact; 0 for a link to the person rather than to a fact.</summary>
        public long FactId { get; set; }
    }

    public class Note
    {
        public string AmtID { get; set; }
        public string FtmID { get; set; }
    }

    /// <summary>A synced person, repository or source: its online id and its record's ID.</summary>
    public class Person
    {
        public string AmtId { get; set; }
        public long FtmId { get; set; }
    }

    public class Repository
    {
        public string AmtId { get; set; }
        public long FtmId { get; set; }
    }

    public class Source
    {
        public string AmtId { get; set; }
        public long FtmId { get; set; }
    }

    /// <summary>A synced relationship: OwnerID is its record's ID.</summary>
    public class Relationship
    {
        public long OwnerID { get; set; }
    }

    /// <summary>A person's picture crop as last synced: the person, the picture and the part shown.</summary>
    public class MediaTag
    {
        public string PersonAmtId { get; set; }
        public string MediaAmtId { get; set; }
        public int x { get; set; }
        public int y { get; set; }
        public int w { get; set; }
        public int h { get; set; }
    }
}
