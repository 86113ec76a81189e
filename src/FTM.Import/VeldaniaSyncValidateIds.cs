/*
 * Compares the records in the sync table with those in a project. For every sync record whose
 * AmtId the project lacks, it restamps the matching personal-database record and adds a delete
 * entry to a separate delete project. Media files, repositories, sources and people are handled in
 * turn by one pattern: map the sync records by AmtId, take the set difference against the
 * project's AmtIds, and treat an empty project list as meaning every sync record is gone. For
 * people still in the project, their note, facts, relationships, citations with their references,
 * and media references are compared the same way, and a person with any removed part is added as
 * an update carrying those deletes. RunValidateIds does all of this in one pass and then writes
 * the delete project; the Project and DeleteProject properties expose the input and the result.
 */
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Sync.Data;
using FTM.Sync.Manager;
using FTM.Sync.Shared.API3;
using System;
using System.Collections.Generic;
using System.Linq;
using DfCitation = FTM.Data.DF.Sync.DataObjects.Citation;
using DfCitationReference = FTM.Data.DF.Sync.DataObjects.CitationReference;
using DfNote = FTM.Data.DF.Sync.DataObjects.Note;
using DfPerson = FTM.Data.DF.Sync.DataObjects.Person;
using DfRepository = FTM.Data.DF.Sync.DataObjects.Repository;
using DfSource = FTM.Data.DF.Sync.DataObjects.Source;

namespace FTM.Import
{
    /// <summary>
    /// Holds one project and the data sources needed to diff it against the sync table; a new
    /// instance starts with an empty delete project that RunValidateIds fills.
    /// </summary>
    public class VeldaniaSyncValidateIds
    {
        /// <summary>
        /// Incoming project whose AmtIds decide which sync records are kept; this class only reads
        /// it.
        /// </summary>
        private Project _project;
        /// <summary>
        /// Collects the delete and update entries built by RunValidateIds; created empty in the
        /// constructor and written out at the end of that method.
        /// </summary>
        private Project _deleteProject;
        /// <summary>
        /// Source of the sync-table records (artifacts, repositories, sources, people and their
        /// parts) and of AmtId lookups by client id.
        /// </summary>
        private SyncManager _syncManager;
        /// <summary>
        /// Personal database whose records are fetched by id and restamped through
        /// UpdateFtmDbObject.
        /// </summary>
        private IFtmDatabaseNext _ftmDatabase;

        public Project Project
        {
            get { return _project; }
        }

        /// <summary>
        /// Empty until RunValidateIds has run, then holds every delete and update entry it
        /// produced.
        /// </summary>
        public Project DeleteProject
        {
            get { return _deleteProject; }
        }

        /// <summary>
        /// Validate data in sync table against data in personal table. If a data's id does not exist in personal
        /// table, we need to export that data to project table and for a delete project.
        /// </summary>
        public VeldaniaSyncValidateIds(Project project, SyncManager syncManager, IFtmDatabaseNext ftmDatabase)
        {
            _project = project;
            _syncManager = syncManager;
            _ftmDatabase = ftmDatabase;
            // RunValidateIds adds to this project's Artifacts, Repositories, Sources and People
            // lists directly, with no null check.
            _deleteProject = new Project();
        }

        /// <summary>
        /// Order matters here. Media files come first, so validatedMedias holds the AmtIds of
        /// deleted artifacts before the people step reads media references. Within each person,
        /// facts and citations are read before media so that their client-id maps are filled.
        /// Failures while writing the delete project are swallowed; failures anywhere else
        /// propagate to the caller.
        /// </summary>
        public void RunValidateIds()
        {
            // AmtIds of artifacts deleted in the media step; person media references to these are
            // skipped later because the whole artifact is already being deleted.
            var validatedMedias = new List<string>();

            // Media Files
            var dbArtifacts = _syncManager.GetArtifacts();
            // Null or empty sync data skips the media step entirely, leaving validatedMedias
            // empty.
            if (dbArtifacts != null && dbArtifacts.Count > 0)
            {
                // Dictionary.Add throws ArgumentException on a repeated AmtId, so the sync table
                // must hold each artifact AmtId once; the same holds for every AmtId map below.
                Dictionary<string, Artifact> artifactsAmtIdMap = new Dictionary<string, Artifact>(dbArtifacts.Count);
                List<string> allArtifactAmtIds = new List<string>(dbArtifacts.Count);
                foreach (var artifact in dbArtifacts)
                {
                    artifactsAmtIdMap.Add(artifact.AmtId, artifact);
                    allArtifactAmtIds.Add(artifact.AmtId);
                }

                // A null or empty project artifact list leaves this list empty, which the branch
                // below reads as no artifact kept.
                List<string> projArtifactAmtIds = new List<string>();
                if (_project.Artifacts != null && _project.Artifacts.Count > 0)
                {
                    foreach (var projArtifact in _project.Artifacts)
                    {
                        projArtifactAmtIds.Add(projArtifact.AmtId);
                    }
                }

                List<Artifact> deleteArtifactList = new List<Artifact>();
                if (projArtifactAmtIds.Count > 0)
                {
                    // Except yields the sync AmtIds absent from the project, without duplicates.
                    // Example: sync holds A, B, C and the project holds A and C, so only B is
                    // looked up in the map and deleted.
                    foreach (var missedAmtId in allArtifactAmtIds.Except(projArtifactAmtIds))
                    {
                        deleteArtifactList.Add(artifactsAmtIdMap[missedAmtId]);
                    }
                }
                else
                {
                    // With no project artifacts every sync artifact counts as removed; the same
                    // list instance is reused, so the sync objects themselves get marked below.
                    deleteArtifactList = dbArtifacts;
                }

                if (deleteArtifactList.Count > 0)
                {
                    foreach (var artifact in deleteArtifactList)
                    {
                        int mediaFileId; // ClientID already mapped to personalID
                        // A ClientId that does not parse as an integer skips the personal restamp,
                        // but the artifact is still recorded and deleted.
                        if (int.TryParse(artifact.ClientId, out mediaFileId))
                        {
                            UpdateFtmDbObject(_ftmDatabase.DbMediaFileManager.Get(mediaFileId));
                        }

                        // The Contains check keeps each AmtId once in validatedMedias.
                        if (!validatedMedias.Contains(artifact.AmtId))
                        {
                            validatedMedias.Add(artifact.AmtId);
                        }

                        // The operation is set on the sync object itself, and that same object is
                        // added to the delete project.
                        artifact.Operation = OperationType.Delete;
                        _deleteProject.Artifacts.Add(artifact);
                    }
                }
            }

            // Repositories
            var dbRepositories = _syncManager.GetRepositories();
            // Repositories follow the artifact pattern: map by AmtId, diff against the project,
            // and an empty project list deletes them all.
            if (dbRepositories != null && dbRepositories.Count > 0)
            {
                Dictionary<string, DfRepository> repoMap = new Dictionary<string, DfRepository>(dbRepositories.Count);
                List<string> allAmtIds = new List<string>(dbRepositories.Count);
                foreach (var repo in dbRepositories)
                {
                    repoMap.Add(repo.AmtId, repo);
                    allAmtIds.Add(repo.AmtId);
                }

                List<string> projAmtIds = new List<string>();
                if (_project.Repositories != null && _project.Repositories.Count > 0)
                {
                    foreach (var projRepo in _project.Repositories)
                    {
                        projAmtIds.Add(projRepo.AmtId);
                    }
                }

                List<DfRepository> deleteRepos = new List<DfRepository>();
                if (projAmtIds.Count > 0)
                {
                    foreach (var missedAmtId in allAmtIds.Except(projAmtIds))
                    {
                        deleteRepos.Add(repoMap[missedAmtId]);
                    }
                }
                else
                {
                    deleteRepos = dbRepositories;
                }

                if (deleteRepos.Count > 0)
                {
                    foreach (var dbRepo in deleteRepos)
                    {
                        // The personal repository with this FtmId gets new create and update
                        // dates; if Get returns null, nothing is saved.
                        UpdateFtmDbObject(_ftmDatabase.DbRepositoryManager.Get((int)dbRepo.FtmId));

                        // The delete entry carries only identity fields: Id and ClientId are both
                        // the FtmId as text, e.g. FtmId 42 gives "42" for each.
                        var projRepo = new Repository();
                        projRepo.AmtId = dbRepo.AmtId;
                        projRepo.Id = dbRepo.FtmId.ToString();
                        projRepo.ClientId = projRepo.Id;
                        projRepo.Operation = OperationType.Delete;

                        _deleteProject.Repositories.Add(projRepo);
                    }
                }
            }

            // Sources
            var dbSources = _syncManager.GetSources();
            // Sources follow the same pattern as repositories.
            if (dbSources != null && dbSources.Count > 0)
            {
                Dictionary<string, DfSource> sourceMap = new Dictionary<string, DfSource>(dbSources.Count);
                List<string> allAmtIds = new List<string>(dbSources.Count);
                foreach (var source in dbSources)
                {
                    sourceMap.Add(source.AmtId, source);
                    allAmtIds.Add(source.AmtId);
                }

                List<string> projAmtIds = new List<string>();
                if (_project.Sources != null && _project.Sources.Count > 0)
                {
                    foreach (var projSource in _project.Sources)
                    {
                        projAmtIds.Add(projSource.AmtId);
                    }
                }

                List<DfSource> deleteSources = new List<DfSource>();
                if (projAmtIds.Count > 0)
                {
                    foreach (var missedAmtId in allAmtIds.Except(projAmtIds))
                    {
                        deleteSources.Add(sourceMap[missedAmtId]);
                    }
                }
                else
                {
                    deleteSources = dbSources;
                }

                if (deleteSources.Count > 0)
                {
                    foreach (var dbSource in deleteSources)
                    {
                        // The personal record for a source is fetched through DbCitationManager by
                        // the source's FtmId and restamped.
                        UpdateFtmDbObject(_ftmDatabase.DbCitationManager.Get((int)dbSource.FtmId));

                        Source projSource = new Source();
                        projSource.AmtId = dbSource.AmtId;
                        projSource.Id = dbSource.FtmId.ToString();
                        projSource.ClientId = projSource.Id;
                        projSource.Operation = OperationType.Delete;

                        _deleteProject.Sources.Add(projSource);
                    }
                }
            }

            // People
            var dbPeople = _syncManager.GetPeople();
            // People are diffed like the other kinds, then each person kept in the project is
            // compared part by part.
            if (dbPeople != null && dbPeople.Count > 0)
            {
                Dictionary<string, DfPerson> personMap = new Dictionary<string, DfPerson>(dbPeople.Count);
                List<string> allPersonAmtIds = new List<string>(dbPeople.Count);
                foreach (var person in dbPeople)
                {
                    personMap.Add(person.AmtId, person);
                    allPersonAmtIds.Add(person.AmtId);
                }

                // People in project (AMT Ids)
                List<string> projPersonAmtIds = new List<string>();
                if (_project.People != null && _project.People.Count > 0)
                {
                    foreach (var projPerson in _project.People)
                    {
                        projPersonAmtIds.Add(projPerson.AmtId);
                    }
                }

                // Which personal data does not exist in project - will be deleted
                List<DfPerson> deletePersonList = new List<DfPerson>();
                if (projPersonAmtIds.Count > 0)
                {
                    foreach (var missedAmtId in allPersonAmtIds.Except(projPersonAmtIds))
                    {
                        deletePersonList.Add(personMap[missedAmtId]);
                    }
                }
                else
                {
                    // An empty project people list marks every sync person for deletion, which
                    // also makes the per-person comparison below skip everyone.
                    deletePersonList = dbPeople;
                }

                // This is for delete project
                if (deletePersonList.Count > 0)
                {
                    foreach (var dbPerson in deletePersonList)
                    {
                        // Restamps both the create and update dates of the personal person record
                        // before the delete entry is emitted.
                        UpdateFtmDbObject(_ftmDatabase.DbPersonManager.Get((int)dbPerson.FtmId));

                        var projPerson = new Person();
                        projPerson.AmtId = dbPerson.AmtId;
                        projPerson.Id = dbPerson.FtmId.ToString();
                        projPerson.ClientId = projPerson.Id;
                        projPerson.Operation = OperationType.Delete;

                        _deleteProject.People.Add(projPerson);
                    }
                }

                // Person in project but data in other table isn't. This is for project importing on PC.
                foreach (var dbPerson in dbPeople)
                {
                    // Only persons not chosen for deletion are compared here. Their AmtIds are all
                    // in the non-empty project list, so the project lookup below finds a match for
                    // each.
                    if (!deletePersonList.Contains(dbPerson))
                    {
                        // Set by any part that yields a delete; only then is the person restamped
                        // and added to the delete project.
                        bool modified = false;
                        // Personal person record, fetched once and reused for the note fallback
                        // and for media links.
                        var personal = _ftmDatabase.DbPersonManager.Get((int)dbPerson.FtmId);

                        // Starts with Operation None and collects the part deletes; it becomes an
                        // Update only if modified ends true.
                        var projDeletePerson = new Person();
                        projDeletePerson.Operation = OperationType.None;
                        projDeletePerson.AmtId = dbPerson.AmtId;
                        projDeletePerson.Id = dbPerson.FtmId.ToString();
                        projDeletePerson.ClientId = projDeletePerson.Id;

                        // A. Matched person
                        Person projPerson = _project.People.Where((p) => { return p.AmtId == dbPerson.AmtId; }).FirstOrDefault();

                        // 1. Note
                        DfNote dbNote = _syncManager.GetNote(dbPerson.FtmId, NoteOwnerType.Person, false); // Get DBObject won't work for family note
                        // A sync note counts as removed when the project person has no note or has
                        // a note with a different AmtId.
                        if (dbNote != null)
                        {
                            bool deleteNote = false;
                            if (projPerson.Note != null)
                            {
                                if (projPerson.Note.AmtId != dbNote.AmtID)
                                {
                                    deleteNote = true;
                                }
                            }
                            else
                            {
                                deleteNote = true;
                            }

                            if (deleteNote)
                            {
                                modified = true;
                                int noteId;
                                // A note FtmID that parses to a positive integer restamps that one
                                // note; otherwise every note on the personal record is restamped.
                                if (int.TryParse(dbNote.FtmID, out noteId) && noteId > 0)
                                {
                                    IDbNote personalNote = _ftmDatabase.DbNoteManager.Get((int)noteId);
                                    if (personalNote != null)
                                    {
                                        UpdateFtmDbObject(personalNote);
                                    }
                                }
                                else if (personal.Notes != null && personal.Notes.Count > 0)
                                {
                                    foreach (var note in personal.Notes)
                                    {
                                        UpdateFtmDbObject(note);
                                    }
                                }

                                // The delete note reuses the sync note's FtmID as both Id and
                                // ClientId.
                                Note projDeleteNote = new Note();
                                projDeleteNote.AmtId = dbNote.AmtID;
                                projDeleteNote.Id = dbNote.FtmID;
                                projDeleteNote.ClientId = projDeleteNote.Id;
                                projDeleteNote.Operation = OperationType.Delete;

                                projDeletePerson.Note = projDeleteNote;
                            }
                        }

                        // 2. Facts
                        List<Fact> dbFacts = _syncManager.GetFacts(dbPerson.FtmId);
                        // Maps fact ClientId to AmtId across this person's sync facts, with the
                        // first entry winning on a repeated ClientId; the media step reads it to
                        // resolve fact references without asking the sync manager.
                        Dictionary<string, string> factClientIdAmtIdMap = new Dictionary<string, string>();
                        if (dbFacts != null && dbFacts.Count > 0)
                        {
                            Dictionary<string, Fact> factAmtIdMap = new Dictionary<string, Fact>(dbFacts.Count);
                            List<string> allAmtIds = new List<string>(dbFacts.Count);
                            foreach (var fact in dbFacts)
                            {
                                factAmtIdMap.Add(fact.AmtId, fact);
                                allAmtIds.Add(fact.AmtId);

                                if (!factClientIdAmtIdMap.ContainsKey(fact.ClientId))
                                {
                                    factClientIdAmtIdMap.Add(fact.ClientId, fact.AmtId);
                                }
                            }

                            List<string> projAmtIds = new List<string>();
                            // Fact AmtIds come from the matched project person; no facts there
                            // means every sync fact of this person is deleted.
                            if (projPerson.Facts != null && projPerson.Facts.Count > 0)
                            {
                                foreach (var projFact in projPerson.Facts)
                                {
                                    projAmtIds.Add(projFact.AmtId);
                                }
                            }

                            List<Fact> deleteFacts = new List<Fact>();
                            if (projAmtIds.Count > 0)
                            {
                                foreach (var missedAmtId in allAmtIds.Except(projAmtIds))
                                {
                                    deleteFacts.Add(factAmtIdMap[missedAmtId]);
                                }
                            }
                            else
                            {
                                deleteFacts = dbFacts;
                            }

                            if (deleteFacts.Count > 0)
                            {
                                modified = true;

                                foreach (var dbFact in deleteFacts)
                                {
                                    FactComposite factComposite = new FactComposite();
                                    // ParseFact splits the composite ClientId. The personal fact
                                    // is restamped only when parsing succeeds with a positive
                                    // numeric Id, but the delete entry is added either way.
                                    if (factComposite.ParseFact(dbFact.ClientId))
                                    {
                                        int factId;
                                        if (int.TryParse(factComposite.Id, out factId) && factId > 0)
                                        {
                                            UpdateFtmDbObject(_ftmDatabase.DbFactManager.Get(factId));
                                        }
                                    }

                                    Fact projFact = new Fact();
                                    projFact.AmtId = dbFact.AmtId;
                                    // The fact delete carries the sync ClientId as Id and
                                    // ClientId, whereas people and repositories use FtmId.
                                    projFact.Id = dbFact.ClientId;
                                    projFact.ClientId = projFact.Id;
                                    projFact.Operation = OperationType.Delete;

                                    projDeletePerson.Facts.Add(projFact);
                                }
                            }
                        }

                        // 3. Relationships
                        List<Relationship> dbRels = _syncManager.GetRelationships(dbPerson.FtmId);
                        // Relationships are diffed the same way against the project person's
                        // relationships.
                        if (dbRels != null && dbRels.Count > 0)
                        {
                            Dictionary<string, Relationship> dbRelMap = new Dictionary<string, Relationship>(dbRels.Count);
                            List<string> allAmtIds = new List<string>(dbRels.Count);
                            foreach (var rel in dbRels)
                            {
                                dbRelMap.Add(rel.AmtId, rel);
                                allAmtIds.Add(rel.AmtId);
                            }

                            List<string> projAmtIds = new List<string>();
                            if (projPerson.Relationships != null && projPerson.Relationships.Count > 0)
                            {
                                foreach (var projRel in projPerson.Relationships)
                                {
                                    projAmtIds.Add(projRel.AmtId);
                                }
                            }

                            List<Relationship> deleteRelationships = new List<Relationship>();
                            if (projAmtIds.Count > 0)
                            {
                                foreach (var missedAmtId in allAmtIds.Except(projAmtIds))
                                {
                                    deleteRelationships.Add(dbRelMap[missedAmtId]);
                                }
                            }
                            else
                            {
                                deleteRelationships = dbRels;
                            }

                            if (deleteRelationships.Count > 0)
                            {
                                modified = true;

                                foreach (var dbRel in deleteRelationships)
                                {
                                    RelationshipComposite relComposite = new RelationshipComposite();
                                    // ParseFtmRelationship decodes the ClientId into an Id and a
                                    // Role, and the role picks the manager. A role other than the
                                    // four handled restamps nothing, yet still yields a delete
                                    // entry.
                                    if (relComposite.ParseFtmRelationship(dbRel.ClientId))
                                    {
                                        int relId;
                                        if (int.TryParse(relComposite.Id, out relId) && relId > 0)
                                        {
                                            // Spouse and Sibling are looked up in
                                            // DbRelationshipManager; Parent and Child in
                                            // DbChildRelationshipManager.
                                            if (relComposite.Role == Role.Spouse || relComposite.Role == Role.Sibling)
                                            {
                                                UpdateFtmDbObject(_ftmDatabase.DbRelationshipManager.Get(relId));
                                            }
                                            else if (relComposite.Role == Role.Parent || relComposite.Role == Role.Child)
                                            {
                                                UpdateFtmDbObject(_ftmDatabase.DbChildRelationshipManager.Get(relId));
                                            }
                                        }
                                    }

                                    Relationship projRel = new Relationship();
                                    projRel.AmtId = dbRel.AmtId;
                                    projRel.Id = dbRel.ClientId;
                                    projRel.ClientId = projRel.Id;
                                    projRel.Operation = OperationType.Delete;

                                    projDeletePerson.Relationships.Add(projRel);
                                }
                            }
                        }

                        // 4. Citations
                        List<DfCitation> dbCites = _syncManager.GetCitationsByPerson(dbPerson.FtmId);
                        // Map for facts that linked Citation
                        Dictionary<string, string> citeClientIdAmtIdMap = new Dictionary<string, string>();
                        // Citations are keyed by AmtID, and the client-id map is keyed by FtmID
                        // with the first one winning; the media step uses that map for citation
                        // references.
                        if (dbCites != null && dbCites.Count > 0)
                        {
                            Dictionary<string, DfCitation> dbCiteMap = new Dictionary<string, DfCitation>(dbCites.Count);
                            List<string> allAmtIds = new List<string>(dbCites.Count);
                            foreach (var cite in dbCites)
                            {
                                dbCiteMap.Add(cite.AmtID, cite);
                                allAmtIds.Add(cite.AmtID);

                                if (!citeClientIdAmtIdMap.ContainsKey(cite.FtmID))
                                {
                                    citeClientIdAmtIdMap.Add(cite.FtmID, cite.AmtID);
                                }
                            }

                            List<string> projAmtIds = new List<string>();
                            if (projPerson.Citations != null && projPerson.Citations.Count > 0)
                            {
                                foreach (var cite in projPerson.Citations)
                                {
                                    projAmtIds.Add(cite.AmtId);
                                }
                            }

                            List<DfCitation> deleteCitations = new List<DfCitation>();
                            if (projAmtIds.Count > 0)
                            {
                                foreach (var missedAmtId in allAmtIds.Except(projAmtIds))
                                {
                                    deleteCitations.Add(dbCiteMap[missedAmtId]);
                                }
                            }
                            else
                            {
                                // An empty project citation list deletes every sync citation,
                                // which also leaves no citation for the reference check below.
                                deleteCitations = dbCites;
                            }

                            if (deleteCitations.Count > 0)
                            {
                                modified = true;

                                foreach (var dbCite in deleteCitations)
                                {
                                    // A deleted citation carries its FtmID as Id and ClientId; its
                                    // references are not listed separately.
                                    Citation projCite = new Citation();
                                    projCite.AmtId = dbCite.AmtID;
                                    projCite.Id = dbCite.FtmID;
                                    projCite.ClientId = projCite.Id;
                                    projCite.Operation = OperationType.Delete;

                                    // References
                                    projDeletePerson.Citations.Add(projCite);
                                }
                            }

                            // Which citations do not delete, check citation reference
                            foreach (DfCitation dbCite in dbCites)
                            {
                                // Kept citations are checked one level down. Their references are
                                // diffed by AmtId, and if any is removed, the citation is added as
                                // an Update holding only those reference deletes.
                                if (!deleteCitations.Contains(dbCite))
                                {
                                    bool citeTag = false;

                                    // Finds this person's project citation by AmtID; a null result
                                    // is handled below by treating all its references as removed.
                                    Citation projCite = _project.People.Where((p) => { return p.AmtId == dbPerson.AmtId; }).FirstOrDefault().Citations.Where((c) => { return c.AmtId == dbCite.AmtID; }).FirstOrDefault();

                                    // Citation reference
                                    Citation delProjCite = new Citation();
                                    // This copy uses FtmID for both Id and ClientId and gets an
                                    // operation only if a reference is deleted.
                                    delProjCite.AmtId = dbCite.AmtID;
                                    delProjCite.Id = dbCite.FtmID;
                                    delProjCite.ClientId = dbCite.FtmID;

                                    // Check citation references
                                    List<DfCitationReference> dbCiteRefs = _syncManager.GetCitationReferences(dbCite.CitationID, dbCite.OwnerID);
                                    // References are fetched from the sync table by citation id
                                    // and owner id.
                                    if (dbCiteRefs != null && dbCiteRefs.Count > 0)
                                    {
                                        Dictionary<string, DfCitationReference> dbCiteRefMap = new Dictionary<string, DfCitationReference>(dbCiteRefs.Count);
                                        List<string> allCiteRefAmtIds = new List<string>(dbCiteRefs.Count);
                                        foreach (var citeRef in dbCiteRefs)
                                        {
                                            dbCiteRefMap.Add(citeRef.AmtId, citeRef);
                                            allCiteRefAmtIds.Add(citeRef.AmtId);
                                        }

                                        List<string> projCiteRefAmtIds = new List<string>();
                                        // A missing project citation, or one without references,
                                        // leaves this list empty, so every sync reference of the
                                        // citation is deleted.
                                        if (projCite != null && projCite.References != null && projCite.References.Count > 0)
                                        {
                                            foreach (var projCiteRef in projCite.References)
                                            {
                                                projCiteRefAmtIds.Add(projCiteRef.AmtId);
                                            }
                                        }

                                        List<DfCitationReference> deleteCiteRefs = new List<DfCitationReference>();
                                        if (projCiteRefAmtIds.Count > 0)
                                        {
                                            foreach (var missedAmtId in allCiteRefAmtIds.Except(projCiteRefAmtIds))
                                            {
                                                deleteCiteRefs.Add(dbCiteRefMap[missedAmtId]);
                                            }
                                        }
                                        else
                                        {
                                            deleteCiteRefs = dbCiteRefs;
                                        }

                                        // citeTag marks that this citation needs an update entry,
                                        // while modified marks the person.
                                        if (deleteCiteRefs.Count > 0)
                                        {
                                            modified = true;
                                            citeTag = true;

                                            foreach (var dbCiteRef in deleteCiteRefs)
                                            {
                                                CitationReference projDelCiteRef = new CitationReference();
                                                projDelCiteRef.AmtId = dbCiteRef.AmtId;
                                                projDelCiteRef.Id = dbCiteRef.FtmId;
                                                projDelCiteRef.ClientId = projDelCiteRef.Id;
                                                projDelCiteRef.Operation = OperationType.Delete;

                                                delProjCite.References.Add(projDelCiteRef);
                                            }
                                        }
                                    }

                                    if (citeTag)
                                    {
                                        delProjCite.Operation = OperationType.Update;

                                        projDeletePerson.Citations.Add(delProjCite);
                                    }
                                }
                            }
                        }

                        // 5. Media files
                        List<ArtifactReference> dbArtifactRefs = _syncManager.GetMediaReferences(dbPerson.FtmId);
                        // Media references of this person are compared per artifact, skipping
                        // artifacts already deleted in the media step.
                        if (dbArtifactRefs != null && dbArtifactRefs.Count > 0)
                        {
                            foreach (var dbArtifactRef in dbArtifactRefs)
                            {
                                // Validated, avoid reading DB
                                if (!validatedMedias.Contains(dbArtifactRef.AmtId))
                                {
                                    // Find mediafile in personal database
                                    var personalMediaFileId = _syncManager.GetArtifactFtmIdByAmtId(dbArtifactRef.AmtId);
                                    // Stays null when the sync table gives no positive numeric
                                    // FtmId for the artifact; then no media link is restamped,
                                    // though references are still emitted as deletes.
                                    IDbMediaFile dbMediaFile = null;
                                    int id;
                                    if (personalMediaFileId != null && int.TryParse(personalMediaFileId, out id) && id > 0)
                                    {
                                        dbMediaFile = _ftmDatabase.DbMediaFileManager.Get(id);
                                    }

                                    // Does media file match media reference
                                    bool artifactTag = false;

                                    // Looks up the artifact by AmtId among the matched project
                                    // person's artifacts; none found means the person no longer
                                    // links this artifact at all.
                                    var projArtifactRef = _project.People.Where((p) => { return p.AmtId == dbPerson.AmtId; }).FirstOrDefault()
                                                    .Artifacts.Where((a) => { return a.AmtId == dbArtifactRef.AmtId; }).FirstOrDefault();

                                    if (projArtifactRef == null)
                                    {
                                        // With artifactTag set, every person, fact and citation
                                        // reference below is deleted without checking the project.
                                        artifactTag = true;
                                    }

                                    // Some or all artifact's references need delete
                                    bool referenceTag = false;

                                    // The entry is always an Update holding just the removed
                                    // references, and it is added only if referenceTag ends true.
                                    ArtifactReference projDelArtifactRef = new ArtifactReference();
                                    projDelArtifactRef.AmtId = dbArtifactRef.AmtId;
                                    projDelArtifactRef.Id = dbArtifactRef.Id;
                                    projDelArtifactRef.ClientId = dbArtifactRef.ClientId;
                                    projDelArtifactRef.Operation = OperationType.Update;

                                    // a) PersonReferences
                                    if (dbArtifactRef.PersonReferences != null && dbArtifactRef.PersonReferences.Count > 0)
                                    {
                                        foreach (var personRef in dbArtifactRef.PersonReferences)
                                        {
                                            if (!artifactTag)
                                            {
                                                // The test looks for the current person's AmtId
                                                // among the project artifact's person references, so
                                                // if that link exists, every person reference of
                                                // this artifact is kept; otherwise every one is
                                                // deleted.
                                                if (projArtifactRef.PersonReferences.Where((ar) => { return ar.AmtId == dbPerson.AmtId; }).FirstOrDefault() != null)
                                                {
                                                    continue;
                                                }
                                            }

                                            // The media link between the media file and the
                                            // personal person is restamped only when both records
                                            // were found.
                                            if (dbMediaFile != null && personal != null)
                                            {
                                                UpdateFtmDbObject(_ftmDatabase.DbMediaLinkManager.GetMediaLink(dbMediaFile.ID, personal));
                                            }

                                            referenceTag = true;
                                            // The sync reference object itself is marked and added
                                            // to the update entry.
                                            personRef.Operation = OperationType.Delete;
                                            projDelArtifactRef.PersonReferences.Add(personRef);
                                        }
                                    }

                                    // b) FactReferences
                                    if (dbArtifactRef.FactReferences != null && dbArtifactRef.FactReferences.Count > 0)
                                    {
                                        foreach (var factRef in dbArtifactRef.FactReferences)
                                        {
                                            // If artifact(media) deleted 
                                            string factAmtId;
                                            // Fact AmtIds come first from the map built in the
                                            // facts step; a client id not found there is resolved
                                            // through the sync manager.
                                            if (!factClientIdAmtIdMap.TryGetValue(factRef.ClientId, out factAmtId))
                                            {
                                                factAmtId = _syncManager.GetFactAmtId(factRef.ClientId);
                                            }

                                            // A fact reference is deleted when the artifact is
                                            // gone, its AmtId can't be resolved, or the project
                                            // artifact has no fact reference with that AmtId.
                                            // Short-circuiting keeps projArtifactRef, which is
                                            // null when artifactTag is set, from being read.
                                            if (artifactTag || string.IsNullOrEmpty(factAmtId) || projArtifactRef.FactReferences.Where((ar) => { return ar.AmtId == factAmtId; }).FirstOrDefault() == null)
                                            {
                                                // deleted in personal database
                                                if (dbMediaFile != null)
                                                {
                                                    int factId;
                                                    // The fact link is restamped only with a found media
                                                    // file, a positive numeric FactId and a found
                                                    // personal fact.
                                                    if (int.TryParse(factRef.FactId, out factId) && factId > 0)
                                                    {
                                                        IDbFact dbFact = _ftmDatabase.DbFactManager.Get(factId);
                                                        if (dbFact != null)
                                                        {
                                                            UpdateFtmDbObject(_ftmDatabase.DbMediaLinkManager.GetMediaLink(dbMediaFile.ID, dbFact));
                                                        }
                                                    }
                                                }

                                                referenceTag = true;
                                                factRef.Operation = OperationType.Delete;
                                                projDelArtifactRef.FactReferences.Add(factRef);
                                            }
                                        }
                                    }

                                    // c) CitationReferences
                                    if (dbArtifactRef.CitationReferences != null && dbArtifactRef.CitationReferences.Count > 0)
                                    {
                                        foreach (var citeRef in dbArtifactRef.CitationReferences)
                                        {
                                            // If project artifact delete (serial delete occurs in citation and citation reference data leading)
                                            string citeAmtId;
                                            // Citation AmtIds are resolved from the FtmID-keyed
                                            // map built in the citations step, falling back to the
                                            // sync manager.
                                            if (!citeClientIdAmtIdMap.TryGetValue(citeRef.ClientId, out citeAmtId))
                                            {
                                                citeAmtId = _syncManager.GetFactAmtId(citeRef.ClientId); // the same SQL command as fact. Strange but use same method here because of json column search with ClientId folloewed by Fact/cite_'n'
                                            }

                                            // This is the same three-way test as for facts;
                                            // short-circuiting again avoids reading
                                            // projArtifactRef when the artifact is gone.
                                            if (artifactTag || string.IsNullOrEmpty(citeAmtId) || projArtifactRef.CitationReferences.Where((a) => { return a.AmtId == citeAmtId; }).FirstOrDefault() == null)
                                            {
                                                // Delete personal data, but not sync table
                                                if (dbMediaFile != null)
                                                {
                                                    int citeId;
                                                    if (int.TryParse(citeRef.CitationId, out citeId) && citeId > 0)
                                                    {
                                                        // CitationId is looked up in DbCitationManager,
                                                        // which returns an IDbSource whose media link to the
                                                        // file is then restamped.
                                                        IDbSource cite = _ftmDatabase.DbCitationManager.Get(citeId);
                                                        if (cite != null)
                                                        {
                                                            UpdateFtmDbObject(_ftmDatabase.DbMediaLinkManager.GetMediaLink(dbMediaFile.ID, cite));
                                                        }
                                                    }
                                                }

                                                referenceTag = true;
                                                citeRef.Operation = OperationType.Delete;
                                                projDelArtifactRef.CitationReferences.Add(citeRef);
                                            }
                                        }
                                    }

                                    // Any removed reference marks the person modified and adds
                                    // this artifact reference update to the person.
                                    if (referenceTag)
                                    {
                                        modified = true;
                                        projDeletePerson.Artifacts.Add(projDelArtifactRef);
                                    }
                                }
                            }
                        }

                        // B. Unmatched person
                        if (modified)
                        {
                            // Passing true restamps only the update date and keeps the person's
                            // create date, unlike the person deletes above.
                            UpdateFtmDbObject(_ftmDatabase.DbPersonManager.Get((int)dbPerson.FtmId), true);

                            // The person goes into the delete project as an Update carrying only
                            // its removed parts.
                            projDeletePerson.Operation = OperationType.Update;
                            _deleteProject.People.Add(projDeletePerson);
                        }
                    }
                }
            }

            // Last one to send delete project
            try
            {
                // Writes the delete project through a writer for the FenberaDB schema, passing an
                // empty string to the data provider; this runs even when no entries were added.
                if (_deleteProject != null)
                {
                    ITreesDataWriter writer = DataWriterCreator.Create(FTM.Sync.Shared.SchemaType.FenberaDB);
                    IProvideData dataProvider = ProvideDataCreator.Create(_deleteProject, "");
                    writer.WriteData(dataProvider);
                }
            }
            catch
            {
                // Ignore - Delete project won't be sent, but DB is right!!!
            }
        }

        /// <summary>
        /// Restamps a personal record so that it counts as changed. Null is ignored; the create
        /// date is set to the current UTC time unless onlyUpdateDate is true; the update date is
        /// always set; then the record is saved. DateTime.UtcNow is read separately for each date,
        /// so the two can differ slightly.
        /// </summary>
        private void UpdateFtmDbObject(IDbDataObject dbDataObject, bool onlyUpdateDate = false)
        {
            if (dbDataObject != null)
            {
                if (!onlyUpdateDate)
                {
                    dbDataObject.CreateDate = DateTime.UtcNow;
                }

                dbDataObject.UpdateDate = DateTime.UtcNow;
                dbDataObject.Save();
            }
        }
    }
}
