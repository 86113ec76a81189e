using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Sync.Data;
using FTM.Sync.Shared;
using DfCitation = FTM.Data.DF.Sync.DataObjects.Citation;
using DfCitationReference = FTM.Data.DF.Sync.DataObjects.CitationReference;
using DfMediaTag = FTM.Data.DF.Sync.DataObjects.MediaTag;
using DfNote = FTM.Data.DF.Sync.DataObjects.Note;
using DfPerson = FTM.Data.DF.Sync.DataObjects.Person;
using DfRelationship = FTM.Data.DF.Sync.DataObjects.Relationship;
using DfRepository = FTM.Data.DF.Sync.DataObjects.Repository;
using DfSource = FTM.Data.DF.Sync.DataObjects.Source;

namespace FTM.Sync.Manager
{
    /// <summary>The state of a synced tree: when it was last synced, and the name of its online tree.</summary>
    public class FtmSyncState
    {
        public DateTime LastSync { get; set; }
        public string TreeName { get; set; }
    }

    /// <summary>
    /// The sync state of a tree, kept in its sync tables: the online tree it is synced with and when (sync_state), the
    /// mappings between its records and the online objects as last synced (sync_map: one row an object, by kind), and the
    /// people's picture crops as last synced (sync_media_tag).
    /// </summary>
    public class SyncManager
    {
        /// <summary>The kind of record media are linked to. The names the code uses for one kind share a value.</summary>
        public enum OwnerType
        {
            Person = 1,
            Fact = 2,
            Event = Fact,
            Relationship = 3,
            Source = 4,
            Citation = Source,
            MasterSource = 5,
        }

        private readonly FtmDatabaseNext _db;
        /// <summary>While new records are tracked: the highest ID of each table (by LinkTableID) when tracking started.</summary>
        private Dictionary<int, long> _trackedFrom;

        public SyncManager(IFtmDatabaseNext database)
        {
            _db = (FtmDatabaseNext)database;
        }

        /// <summary>What went wrong in the last sync step, for the caller to report.</summary>
        public Exception Error { get; set; }

        /// <summary>The tree's sync state; null for a tree that was never synced (or whose download did not finish).</summary>
        public FtmSyncState GetCurrentState()
        {
            object[] row = _db.Rows("SELECT TreeName, LastSync FROM sync_state WHERE IsTemplate = 0").FirstOrDefault();
            return row == null ? null : new FtmSyncState
            {
                TreeName = row[0] as string,
                LastSync = DateTime.Parse((string)row[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            };
        }

        /// <summary>
        /// Writes the mappings of every object of a downloaded project that has both a tree id and an online id and is not
        /// deleted, and the state of the online tree; the state counts once BulkClearIsTeplate says the download is done.
        /// </summary>
        public void ImportMappingsBulk(Project project)
        {
            _db.DbSettingsManager.ProjectId = project.AmtId;
            _db.Execute("DELETE FROM sync_state");
            _db.Execute("INSERT INTO sync_state (TreeName, LastSync, IsTemplate) VALUES (@p0, @p1, 1)", project.Name, DateTime.UtcNow.ToString("o"));
            foreach (Repository repository in project.Repositories)
                Map("Repository", repository.ClientId, repository.AmtId, repository.ClientId);
            foreach (Source source in project.Sources)
                Map("Source", source.ClientId, source.AmtId, source.ClientId);
            foreach (Artifact artifact in project.Artifacts)
                Map("Artifact", artifact.ClientId, artifact.AmtId, artifact.ClientId);
            foreach (Person person in project.People.Where(p => !p.SkipMapping && p.Operation != OperationType.Delete))
            {
                Map("Person", person.Id, person.AmtId, person.Id, person.Id);
                foreach (Fact fact in person.Facts.Where(f => !f.SkipMapping && f.Operation != OperationType.Delete))
                    Map("Fact", fact.ClientId, fact.AmtId, fact.Id, person.Id);
                foreach (Relationship relationship in person.Relationships.Where(r => r.Operation != OperationType.Delete))
                    Map("Relationship", relationship.ClientId, relationship.AmtId, relationship.Id, person.Id);
                foreach (Citation citation in person.Citations.Where(c => !c.SkipMapping && c.Operation != OperationType.Delete))
                {
                    Map("Citation", citation.ClientId, citation.AmtId, citation.ClientId?.Split('_')[0], person.Id);
                    foreach (CitationReference reference in citation.References.Where(r => !r.SkipMapping && r.Operation != OperationType.Delete))
                    {
                        string[] parts = reference.ClientId?.Split('_');
                        Map("CitationReference", reference.ClientId, reference.AmtId, parts?[0], person.Id, parts?.Length == 3 ? parts[2] : null);
                    }
                }
                foreach (Weblink weblink in person.Weblinks.Where(w => w.Operation != OperationType.Delete))
                    Map("Weblink", weblink.ClientId, weblink.AmtId, weblink.Id, person.Id);
                foreach (ArtifactReference reference in person.Artifacts.Where(a => !a.SkipMapping))
                {
                    Map("MediaReference", reference.ClientId, reference.AmtId, reference.ClientId, person.Id);
                    foreach (PersonReference link in reference.PersonReferences)
                        Map("MediaPersonReference", link.ClientId ?? person.Id, reference.AmtId, reference.ClientId, person.Id);
                    foreach (FactReference link in reference.FactReferences)
                        Map("MediaFactReference", link.ClientId, reference.AmtId, reference.ClientId, person.Id, link.FactId);
                    foreach (CitationReference link in reference.CitationReferences)
                        Map("MediaCitationReference", link.ClientId, reference.AmtId, reference.ClientId, person.Id, link.CitationId);
                }
                if (person.Note != null && !person.Note.SkipMapping && person.Note.Operation != OperationType.Delete)
                    Map(NoteKind(NoteOwnerType.Person, false), person.Note.Id, person.Note.AmtId, person.Note.Id, person.Id);
                if (!string.IsNullOrEmpty(person.FamilySearch?.FamilySearchId))
                    Map("FamilySearch", person.Id, person.FamilySearch.FamilySearchId, person.Id, person.Id);
            }
            _db.Execute("DELETE FROM sync_media_tag");
            foreach (Data.CropRect crop in project.CropRects.Where(c => c.Operation != OperationType.Delete))
            {
                _db.Execute("INSERT INTO sync_media_tag (PersonAmtID, MediaAmtID, X, Y, Width, Height) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                    crop.AmtId, crop.AmtPreferredMediaId ?? project.People.FirstOrDefault(p => p.AmtId == crop.AmtId)?.ImageId,
                    crop.X, crop.Y, crop.Width, crop.Height);
            }
        }

        /// <summary>Marks the download whose mappings ImportMappingsBulk wrote as done: the tree is synced from now on.</summary>
        public void BulkClearIsTeplate() => _db.Execute("UPDATE sync_state SET IsTemplate = 0");

        public void ClearMappings() => _db.Execute("DELETE FROM sync_map");

        /// <summary>Puts the tree ids the mappings know into the objects of a project that came from online (of a relationship, its people's too).</summary>
        public void ReverseMappings(Project project)
        {
            foreach (Repository repository in project.Repositories)
                Reverse("Repository", repository.AmtId, (ftmId, recordId) => repository.ClientId = ftmId);
            foreach (Source source in project.Sources)
                Reverse("Source", source.AmtId, (ftmId, recordId) => source.ClientId = ftmId);
            foreach (Artifact artifact in project.Artifacts)
                Reverse("Artifact", artifact.AmtId, (ftmId, recordId) => artifact.ClientId = artifact.Id = ftmId);
            foreach (Person person in project.People)
            {
                Reverse("Person", person.AmtId, (ftmId, recordId) => person.ClientId = person.Id = ftmId);
                foreach (Fact fact in person.Facts)
                    Reverse("Fact", fact.AmtId, (ftmId, recordId) => { fact.ClientId = ftmId; fact.Id = recordId; });
                foreach (Relationship relationship in person.Relationships)
                    Reverse("Relationship", relationship.AmtId, (ftmId, recordId) =>
                    {
                        var composite = new RelationshipComposite();
                        composite.ParseFtmRelationship(ftmId);
                        relationship.ClientId = ftmId;
                        relationship.Id = recordId;
                        relationship.Source = composite.Source;
                        relationship.Target = composite.Target;
                    });
                foreach (Citation citation in person.Citations)
                {
                    Reverse("Citation", citation.AmtId, (ftmId, recordId) => citation.ClientId = ftmId);
                    foreach (CitationReference reference in citation.References)
                        Reverse("CitationReference", reference.AmtId, (ftmId, recordId) => reference.ClientId = ftmId);
                }
                foreach (Weblink weblink in person.Weblinks)
                    Reverse("Weblink", weblink.AmtId, (ftmId, recordId) => weblink.ClientId = weblink.Id = ftmId);
                foreach (ArtifactReference reference in person.Artifacts)
                    Reverse("MediaReference", reference.AmtId, (ftmId, recordId) => reference.ClientId = reference.Id = ftmId);
                if (person.Note != null)
                    Reverse(NoteKind(NoteOwnerType.Person, false), person.Note.AmtId, (ftmId, recordId) => person.Note.Id = recordId);
            }
        }

        public string GetPersonAmtId(string ftmId) => AmtId("Person", ftmId);

        public string GetPersonAmtId(long ftmId) => GetPersonAmtId(ftmId.ToString());

        /// <summary>The tree id of the person with the online id; 0 for none.</summary>
        public long GetPersonFtmId(string amtId) => Convert.ToInt64(Find("Person", "AmtID", amtId)?[4] ?? 0L);

        public string GetPersonFtmIdString(string amtId) => FtmId("Person", amtId);

        public string GetFactAmtId(string compositeId) => AmtId("Fact", compositeId);

        public string GetSourceFtmId(string amtId) => FtmId("Source", amtId);

        public string GetRepositoryFtmId(string amtId) => FtmId("Repository", amtId);

        public string GetArtifactFtmIdByAmtId(string amtId) => FtmId("Artifact", amtId);

        public string GetMediaFtmId(string amtId) => GetArtifactFtmIdByAmtId(amtId);

        public string GetNoteFtmId(string amtId) => _db.Rows("SELECT FtmID FROM sync_map WHERE Kind LIKE 'Note%' AND AmtID = @p0", amtId).FirstOrDefault()?[0] as string;

        public string GetNoteAmtId(string noteId) => _db.Rows("SELECT AmtID FROM sync_map WHERE Kind LIKE 'Note%' AND FtmID = @p0", noteId).FirstOrDefault()?[0] as string;

        public string GetRelationshipAmtId(string compositeId) => AmtId("Relationship", compositeId);

        public string GetRepositoryAmtId(int repositoryId) => AmtId("Repository", repositoryId.ToString());

        public string GetSourceAmtId(int masterSourceId) => AmtId("Source", masterSourceId.ToString());

        public string GetCitationAmtId(string compositeId) => AmtId("Citation", compositeId);

        public string GetArtifactAmtIdByFtmId(string mediaId) => AmtId("Artifact", mediaId);

        /// <summary>The person as last synced: ids and FamilySearch id; null for a person never synced.</summary>
        public Person GetPerson(int personId)
        {
            string amtId = GetPersonAmtId(personId);
            return amtId == null ? null : new Person { Id = personId.ToString(), ClientId = personId.ToString(), AmtId = amtId, FamilySearchStored = AmtId("FamilySearch", personId.ToString()) };
        }

        /// <summary>The facts of the person as last synced that the tree still has.</summary>
        public List<Fact> GetFacts(long personId) =>
            _db.Rows("SELECT FtmID, AmtID, RecordID FROM sync_map WHERE Kind = 'Fact' AND OwnerID = @p0 AND RecordID IN (SELECT ID FROM Fact) ORDER BY ID", personId)
                .Select(row => new Fact { ClientId = row[0] as string, AmtId = row[1] as string, Id = row[2]?.ToString() }).ToList();

        /// <summary>The online ids of the person's facts as last synced that the tree no longer has.</summary>
        public List<string> GetFactsDeleted(long personId) =>
            _db.Rows("SELECT AmtID FROM sync_map WHERE Kind = 'Fact' AND OwnerID = @p0 AND RecordID NOT IN (SELECT ID FROM Fact) ORDER BY ID", personId)
                .Select(row => (string)row[0]).ToList();

        /// <summary>The person's relationships as last synced; Source, Target and Role come from their composite ids.</summary>
        public List<Relationship> GetRelationships(long personId) => Rows("Relationship", "OwnerID", personId).Select(row =>
        {
            var composite = new RelationshipComposite();
            composite.ParseFtmRelationship(row[2] as string);
            return new Relationship
            {
                ClientId = row[2] as string,
                AmtId = row[3] as string,
                Id = row[4]?.ToString(),
                Source = composite.Source,
                Target = composite.Target,
                Role = composite.Role,
            };
        }).ToList();

        /// <summary>The links of citations to people rather than to facts, of everyone or of the person.</summary>
        public List<DfCitationReference> GetCitationsNotLinkedToAFact() => CitationReferences(Rows("CitationReference", "IFNULL(FactID, 0)", 0));

        public List<DfCitationReference> GetCitationsNotLinkedToAFact(int personId) =>
            GetCitationsNotLinkedToAFact().Where(r => r.PersonId == personId).ToList();

        /// <summary>Whether the citation link with the online id is one to the person rather than to a fact.</summary>
        public bool IsCitationReferenceToPersonOnlyOnAMT(string amtId) => GetCitationReference(amtId)?.FactId == 0;

        /// <summary>Forgets the citation mapping.</summary>
        public void DeleteCitation(DfCitation citation) =>
            _db.Execute("DELETE FROM sync_map WHERE Kind = 'Citation' AND FtmID = @p0 AND AmtID = @p1", citation.FtmID, citation.AmtID);

        /// <summary>The media items as last synced: AmtId, and the media file's ID as ClientId and Id.</summary>
        public List<Artifact> GetArtifacts() =>
            Rows("Artifact", "1", 1).Select(row => new Artifact { ClientId = row[2] as string, Id = row[2] as string, AmtId = row[3] as string }).ToList();

        /// <summary>The repositories, sources and people as last synced that the tree still has.</summary>
        public List<DfRepository> GetRepositories() => Kept("Repository", "Repository").Select(row => new DfRepository { AmtId = (string)row[0], FtmId = Convert.ToInt64(row[1]) }).ToList();

        public List<DfSource> GetSources() => Kept("Source", "MasterSource").Select(row => new DfSource { AmtId = (string)row[0], FtmId = Convert.ToInt64(row[1]) }).ToList();

        public List<DfPerson> GetPeople() => Kept("Person", "Person").Select(row => new DfPerson { AmtId = (string)row[0], FtmId = Convert.ToInt64(row[1]) }).ToList();

        /// <summary>The people's links to the media item as last synced, with their person, fact and citation links.</summary>
        public IEnumerable<ArtifactReference> GetArtifactReferences(string artifactAmtId) => MediaReferences("AmtID", artifactAmtId);

        public int GetArtifactReferencesCount(string artifactAmtId) => Rows("MediaReference", "AmtID", artifactAmtId).Count;

        /// <summary>The person's links to media items as last synced, with their person, fact and citation links.</summary>
        public List<ArtifactReference> GetMediaReferences(long personId) => MediaReferences("OwnerID", personId);

        /// <summary>Whether the media item's link to the fact or citation (by its composite id) was synced.</summary>
        public bool ExistsMediaReferenceMapping(string artifactAmtId, string compositeId, int linkedObjectId, int ownerType) =>
            Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM sync_map WHERE Kind = @p0 AND AmtID = @p1 AND FtmID = @p2 AND FactID = @p3",
                ownerType == (int)OwnerType.Fact ? "MediaFactReference" : "MediaCitationReference", artifactAmtId, compositeId, linkedObjectId)) > 0;

        /// <summary>Whether the online tree refused the media file (it is then not uploaded again).</summary>
        public bool IsMediaUnsupported(int mediaId) => Rows("UnsupportedMedia", "RecordID", mediaId).Count > 0;

        public void RemoveFromUnsupportedList(int mediaId) => _db.Execute("DELETE FROM sync_map WHERE Kind = 'UnsupportedMedia' AND RecordID = @p0", mediaId);

        /// <summary>The person's picture crops as last synced; null for none.</summary>
        public List<DfMediaTag> GetMediaTagListByPerson(string personAmtId)
        {
            List<DfMediaTag> tags = _db.Rows("SELECT PersonAmtID, MediaAmtID, X, Y, Width, Height FROM sync_media_tag WHERE PersonAmtID = @p0", personAmtId)
                .Select(row => new DfMediaTag
                {
                    PersonAmtId = row[0] as string,
                    MediaAmtId = row[1] as string,
                    x = Convert.ToInt32(row[2]),
                    y = Convert.ToInt32(row[3]),
                    w = Convert.ToInt32(row[4]),
                    h = Convert.ToInt32(row[5]),
                }).ToList();
            return tags.Count > 0 ? tags : null;
        }

        /// <summary>Forgets the media item with the online id.</summary>
        public void DeleteArtifact(string amtId) => _db.Execute("DELETE FROM sync_map WHERE Kind = 'Artifact' AND AmtID = @p0", amtId);

        /// <summary>The mappings of a citation record: one for each person it was synced for.</summary>
        public List<DfCitation> GetCitations(int citationId) => Citations("RecordID", citationId);

        public List<DfCitation> GetCitationsByPerson(long personId) => Citations("OwnerID", personId);

        /// <summary>The links of the citation record to facts.</summary>
        public List<DfCitationReference> GetCitationReferences(int citationId) => CitationReferences(Rows("CitationReference", "RecordID", citationId));

        /// <summary>The links of the citation record to the person's facts.</summary>
        public List<DfCitationReference> GetCitationReferences(long citationId, long personId) =>
            GetCitationReferences((int)citationId).Where(r => r.PersonId == personId).ToList();

        public DfCitationReference GetCitationReference(string amtId) => CitationReferences(Rows("CitationReference", "AmtID", amtId)).FirstOrDefault();

        /// <summary>The relationship with the composite id: OwnerID is its record's ID.</summary>
        public DfRelationship GetRelationship(string ftmId)
        {
            object[] row = Find("Relationship", "FtmID", ftmId);
            return row == null ? null : new DfRelationship { OwnerID = Convert.ToInt64(row[4]) };
        }

        /// <summary>The note of a record as last synced (of a person: its note, or with isResearchNote its research note).</summary>
        public DfNote GetNote(long ownerId, NoteOwnerType ownerType, bool isResearchNote = false)
        {
            object[] row = Rows(NoteKind(ownerType, isResearchNote), "OwnerID", ownerId).FirstOrDefault();
            return row == null ? null : new DfNote { AmtID = row[3] as string, FtmID = row[2] as string };
        }

        /// <summary>Makes the indexes that speed up reading a person's fact and relationship mappings (many people are read).</summary>
        public void ImprovePerformanceOfGetFacts() => _db.Execute("CREATE INDEX IF NOT EXISTS sync_map_facts ON sync_map (OwnerID) WHERE Kind = 'Fact'");

        public void ImprovePerformanceOfGetRelationships() =>
            _db.Execute("CREATE INDEX IF NOT EXISTS sync_map_relationships ON sync_map (OwnerID) WHERE Kind = 'Relationship'");

        /// <summary>Drops the indexes again (a bulk write is faster without them).</summary>
        public void DisablePerformanceOfGetFacts() => _db.Execute("DROP INDEX IF EXISTS sync_map_facts");

        public void DisablePerformanceOfGetRelationships() => _db.Execute("DROP INDEX IF EXISTS sync_map_relationships");

        /// <summary>From now until EndNewDataObjectTracking, the records the tree gets are known as new ones.</summary>
        public void StartNewDataObjectTracking() =>
            _trackedFrom = Schema.All.Where(t => t.LinkTableID > 0).ToDictionary(t => t.LinkTableID,
                t => Convert.ToInt64(_db.Scalar($"SELECT MAX(ID) FROM {t.TableName}") ?? 0L));

        public void EndNewDataObjectTracking() => _trackedFrom = null;

        /// <summary>Whether the record with the ID in the table with the LinkTableID was made since tracking started.</summary>
        public bool ImportSyncTrackingObjectExist(int id, int linkTableId) =>
            _trackedFrom != null && _trackedFrom.TryGetValue(linkTableId, out long before) && id > before;

        private void Map(string kind, string ftmId, string amtId, string recordId, string ownerId = null, string factId = null)
        {
            if (string.IsNullOrEmpty(ftmId) || string.IsNullOrEmpty(amtId))
                return;
            _db.Execute("INSERT INTO sync_map (Kind, FtmID, AmtID, RecordID, OwnerID, FactID) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                kind, ftmId, amtId, Number(recordId), Number(ownerId), Number(factId));
        }

        private static object Number(string id) => long.TryParse(id, out long number) ? (object)number : null;

        private void Reverse(string kind, string amtId, Action<string, string> set)
        {
            object[] row = string.IsNullOrEmpty(amtId) ? null : Find(kind, "AmtID", amtId);
            if (row != null)
                set(row[2] as string, row[4]?.ToString());
        }

        /// <summary>The mapping rows of a kind whose column holds the value: ID, Kind, FtmID, AmtID, RecordID, OwnerID, FactID.</summary>
        private List<object[]> Rows(string kind, string column, object value) =>
            _db.Rows($"SELECT * FROM sync_map WHERE Kind = @p0 AND {column} = @p1 ORDER BY ID", kind, value);

        /// <summary>AmtID and RecordID of the mappings of a kind whose record the table still has.</summary>
        private List<object[]> Kept(string kind, string table) =>
            _db.Rows($"SELECT AmtID, RecordID FROM sync_map WHERE Kind = @p0 AND RecordID IN (SELECT ID FROM {table}) ORDER BY ID", kind);

        private object[] Find(string kind, string column, string value) => string.IsNullOrEmpty(value) ? null : Rows(kind, column, value).FirstOrDefault();

        private string AmtId(string kind, string ftmId) => Find(kind, "FtmID", ftmId)?[3] as string;

        private string FtmId(string kind, string amtId) => Find(kind, "AmtID", amtId)?[2] as string;

        private List<DfCitation> Citations(string column, long id) => Rows("Citation", column, id).Select(row => new DfCitation
        {
            FtmID = row[2] as string,
            AmtID = row[3] as string,
            CitationID = Convert.ToInt64(row[4] ?? 0L),
            OwnerID = Convert.ToInt64(row[5] ?? 0L),
        }).ToList();

        private static List<DfCitationReference> CitationReferences(List<object[]> rows) => rows.Select(row => new DfCitationReference
        {
            Id = Convert.ToInt64(row[0]),
            FtmId = row[2] as string,
            AmtId = row[3] as string,
            CitationId = Convert.ToInt64(row[4] ?? 0L),
            PersonId = Convert.ToInt64(row[5] ?? 0L),
            FactId = Convert.ToInt64(row[6] ?? 0L),
        }).ToList();

        /// <summary>The kind of the mappings of notes of an owner type ("Note1", research notes "Note1R").</summary>
        private static string NoteKind(NoteOwnerType ownerType, bool isResearchNote) => "Note" + (int)ownerType + (isResearchNote ? "R" : "");

        /// <summary>The media links whose column holds the value, each with its person, fact and citation links.</summary>
        private List<ArtifactReference> MediaReferences(string column, object value) => Rows("MediaReference", column, value).Select(row =>
        {
            var reference = new ArtifactReference { ClientId = row[2] as string, Id = row[2] as string, AmtId = row[3] as string };
            foreach (object[] link in _db.Rows("SELECT Kind, FtmID, FactID FROM sync_map WHERE Kind LIKE 'Media%Reference' AND Kind <> 'MediaReference' AND AmtID = @p0 AND OwnerID = @p1",
                reference.AmtId, row[5]))
            {
                string ftmId = link[1] as string;
                if ((string)link[0] == "MediaPersonReference")
                    reference.AddPersonReference(new PersonReference { ClientId = ftmId, Id = ftmId });
                else if ((string)link[0] == "MediaFactReference")
                    reference.AddFactReference(new FactReference { ClientId = ftmId, Id = ftmId, FactId = link[2]?.ToString() });
                else
                    reference.AddCitationReference(new CitationReference { ClientId = ftmId, Id = ftmId, CitationId = link[2]?.ToString() });
            }
            return reference;
        }).ToList();
    }
}
