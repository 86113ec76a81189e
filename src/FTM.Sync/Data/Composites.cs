using System;

namespace FTM.Sync.Data
{
    // Composite ids name a sync object by the tree records it stands on, their parts joined by '_'
    // (SyncTransforms makes them); a relationship's online id is its two people's online ids and its role.

    /// <summary>A fact's composite id: fact ID, 1 for a family fact (0 otherwise), person ID.</summary>
    public class FactComposite
    {
        public string Id { get; private set; }

        public bool ParseFact(string compositeId)
        {
            string[] parts = compositeId?.Split('_');
            if (parts == null || parts.Length != 3)
                return false;
            Id = parts[0];
            return true;
        }
    }

    /// <summary>A citation's composite id: citation ID, person ID.</summary>
    public class CitationComposite
    {
        public string Id { get; private set; }

        public bool ParseCitation(string compositeId)
        {
            string[] parts = compositeId?.Split('_');
            if (parts == null || parts.Length != 2)
                return false;
            Id = parts[0];
            return true;
        }
    }

    /// <summary>
    /// A relationship's ids. In the tree: Source, Target, the kind of record (Spouse: a couple's relationship; Parent: a
    /// child's link to a parent), the record's ID. Online: the Source's and the Target's online ids and the role.
    /// </summary>
    public class RelationshipComposite
    {
        public string Id { get; private set; }
        public string Source { get; private set; }
        public string Target { get; private set; }
        public Role Role { get; private set; }

        public bool ParseFtmRelationship(string compositeId)
        {
            string[] parts = compositeId?.Split('_');
            if (parts == null || parts.Length != 4 || !Enum.TryParse(parts[2], out Role role))
                return false;
            Source = parts[0];
            Target = parts[1];
            Role = role;
            Id = parts[3];
            return true;
        }

        public bool ParseAmtRelationship(string amtId)
        {
            string[] parts = amtId?.Split('_');
            if (parts == null || parts.Length != 3 || !Enum.TryParse(parts[2], out Role role))
                return false;
            Source = parts[0];
            Target = parts[1];
            Role = role;
            return true;
        }
    }
}
