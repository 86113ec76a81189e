using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Sync.Data;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared.Interfaces;

namespace FTM.Sync.Shared
{
    /// <summary>The composite ids of sync objects (FTM.Sync.Data's composites read them), and the values the tree and the online tree name differently.</summary>
    public class SyncTransforms
    {
        public static SyncTransforms Default { get; } = new SyncTransforms();

        /// <summary>The online names of relationship natures; one name per nature.</summary>
        private static readonly Dictionary<RelationshipNature, string> SyncNatures = new Dictionary<RelationshipNature, string>
        {
            { RelationshipNature.Natural, "Biological" },
            { RelationshipNature.Adopted, "Adopted" },
            { RelationshipNature.Step, "Step" },
            { RelationshipNature.Foster, "Foster" },
            { RelationshipNature.Related, "Related" },
            { RelationshipNature.Guardian, "Guardian" },
            { RelationshipNature.Sealed, "Sealed" },
            { RelationshipNature.Private, "Private" },
            { RelationshipNature.Unknown, "Unknown" },
            { RelationshipNature.Spouse, "Spouse" },
            { RelationshipNature.Partner, "Partner" },
            { RelationshipNature.Friend, "Friend" },
            { RelationshipNature.Single, "Single" },
            { RelationshipNature.Other, "Other" },
        };

        public string GetFactCompositeId(int factId, bool isUnion, int personId) => $"{factId}_{(isUnion ? 1 : 0)}_{personId}";

        public string GetCitationCompositeId(int citationId, int personId) => $"{citationId}_{personId}";

        public string GetCitationReferenceCompositeId(int citationId, int personId, long factId) => $"{citationId}_{personId}_{factId}";

        public string GetRepositoryCompositeId(int repositoryId) => repositoryId.ToString();

        public string GetSourceCompositeId(int masterSourceId) => masterSourceId.ToString();

        public string GetNoteCompositeId(NoteOwnerType ownerType, int ownerId, int noteId) => $"{(int)ownerType}_{ownerId}_{noteId}";

        /// <summary>The id of a relationship's record (a couple's relationship, or a child's link to a parent).</summary>
        public string GetCompositeIdFromSyncRelationship(Relationship relationship, int id) =>
            $"{relationship.Source}_{relationship.Target}_{(int)GetRecordRole(relationship.Role)}_{id}";

        /// <summary>The online id of the relationship between two people.</summary>
        public string GetAmtRelationshipCompositeId(string sourceAmtId, string targetAmtId, Role role) => $"{sourceAmtId}_{targetAmtId}_{(int)role}";

        /// <summary>The built-in fact type of a token (a token's value is its FactTypeID); Custom for the token of custom facts.</summary>
        public FactTypeID GetFactTypeID(FactTokenName token) => (FactTypeID)(int)token;

        public FactTokenName GetFactTokenName(FactTypeID factTypeId) =>
            Enum.IsDefined(typeof(FactTokenName), (int)factTypeId) ? (FactTokenName)(int)factTypeId : FactTokenName.Other;

        /// <summary>The online name of a sex: "Male", "Female" or "Unknown".</summary>
        public string GetSyncSex(Sex sex) => sex == Sex.Male ? "Male" : sex == Sex.Female ? "Female" : "Unknown";

        public string GetSyncRelationshipNature(RelationshipNature nature) => SyncNatures.TryGetValue(nature, out string name) ? name : "Unknown";

        /// <summary>The nature the online name stands for; NotSpecified for none.</summary>
        public RelationshipNature GetFtmRelationshipNature(string nature) =>
            SyncNatures.FirstOrDefault(n => string.Equals(n.Value, nature, StringComparison.OrdinalIgnoreCase)).Key;

        /// <summary>The kind of record a relationship is kept in: couples in one, children's links to parents in another.</summary>
        private static Role GetRecordRole(Role role)
        {
            switch (role)
            {
                case Role.Husband:
                case Role.Wife:
                case Role.Spouse1:
                case Role.Spouse2:
                    return Role.Spouse;
                case Role.Father:
                case Role.Mother:
                case Role.ParentSecondary:
                    return Role.Parent;
                default:
                    return role;
            }
        }
    }
}
