/*
 * Walks a synced project's object graph and collects one hash string for each item whose Operation
 * is Delete, so the deletions can be handled as a single list. The constructor stores the project
 * and sync manager, and GetDeletesList runs the traversal in DoAmtDeletesList. Each hash comes
 * from a static helper on VeldaniaSyncExportProvider, keyed by the item's AmtId. Facts also need
 * the person's FTM id from the sync manager, and media references need the owning artifact
 * reference's AmtId. Any exception is stored on the sync manager instead of being thrown.
 */
using FTM.Export;
using FTM.Sync.Data;
using FTM.Sync.Manager;
using FTM.Data.NextDB;
using System.Collections.Generic;

namespace FTM.Import
{
    public class VeldaniaSyncDetectAMTDeletes
    {
        private Project _project;
        /// <summary>
        /// Used in two ways: as the place where a traversal failure is recorded, and as the lookup
        /// from a person's AmtId to the FTM person id that fact hashes need.
        /// </summary>
        private SyncManager _syncManager;
        private IFtmDatabaseNext _ftmDatabase;

        public Project Project { get { return _project; } }

        public VeldaniaSyncDetectAMTDeletes(Project project, SyncManager syncManager, IFtmDatabaseNext ftmDatabase)
        {
            _project = project;
            _syncManager = syncManager;
            _ftmDatabase = ftmDatabase;
        }

        /// <summary>
        /// Returns the collected hashes, or null. Null means either that nothing is marked for
        /// deletion or that the traversal threw, so a caller has to check the sync manager's Error
        /// to tell which.
        /// </summary>
        public List<string> GetDeletesList()
        {
            try
            {
                return DoAmtDeletesList();
            }
            catch (System.Exception exc)
            {
                // The exception is not rethrown. Any hashes collected before the failure are
                // discarded along with the list.
                _syncManager.Error = exc;
            }
            return null;
        }

        private List<string> DoAmtDeletesList()
        {
            // Hashes are appended in traversal order: top-level artifacts, repositories, sources,
            // then each person and that person's children. No duplicate check is made.
            List<string> hashList = new List<string>();
            // Each collection is optional, and a null or empty one adds nothing. The same guard
            // pattern repeats for every collection below.
            if (_project.Artifacts != null && _project.Artifacts.Count > 0)
            {
                foreach (Artifact artifact in _project.Artifacts)
                {
                    if (artifact.Operation == OperationType.Delete)
                    {
                        hashList.Add(VeldaniaSyncExportProvider.GetDeletedArtifactHash(artifact.AmtId));
                    }
                }
            }

            if (_project.Repositories != null && _project.Repositories.Count > 0)
            {
                foreach (Repository repository in _project.Repositories)
                {
                    if (repository.Operation == OperationType.Delete)
                    {
                        hashList.Add(VeldaniaSyncExportProvider.GetDeletedRepositoryHash(repository.AmtId));
                    }
                }
            }

            if (_project.Sources != null && _project.Sources.Count > 0)
            {
                foreach (Source source in _project.Sources)
                {
                    if (source.Operation == OperationType.Delete)
                    {
                        hashList.Add(VeldaniaSyncExportProvider.GetDeletedSourceHash(source.AmtId));
                    }
                }
            }

            if (_project.People != null && _project.People.Count > 0)
            {
                foreach (Person person in _project.People)
                {
                    // A deleted person adds only its own hash. Its weblinks, facts, relationships,
                    // note, citations and artifact references are visited only in the else branch,
                    // for people that are not deleted.
                    if (person.Operation == OperationType.Delete)
                    {
                        hashList.Add(VeldaniaSyncExportProvider.GetDeletedPersonHash(person.AmtId));
                    }
                    else
                    {
                        //weblinks
                        if (person.Weblinks != null && person.Weblinks.Count > 0)
                        {
                            foreach (Weblink weblink in person.Weblinks)
                            {
                                if (weblink.Operation == OperationType.Delete)
                                {
                                    hashList.Add(VeldaniaSyncExportProvider.GetDeletedWebLinkHash(weblink.AmtId));
                                }
                            }
                        }

                        // If the sync manager is null or has no mapping for this AmtId, personId
                        // becomes 0.
                        long personId = _syncManager?.GetPersonFtmId(person.AmtId) ?? 0;

                        // A fact hash is built from both the fact's AmtId and the person's FTM id.
                        // When personId is 0, every deleted fact of this person is skipped rather
                        // than hashed with a zero id.
                        if (person.Facts != null && person.Facts.Count > 0 && personId != 0)
                        {
                            foreach (Fact fact in person.Facts)
                            {
                                if (fact.Operation == OperationType.Delete)
                                {
                                    hashList.Add(VeldaniaSyncExportProvider.GetDeletedFactHash(fact.AmtId, personId));
                                }
                            }
                        }

                        if (person.Relationships != null && person.Relationships.Count > 0)
                        {
                            foreach (Relationship relationship in person.Relationships)
                            {
                                if (relationship.Operation == OperationType.Delete)
                                {
                                    hashList.Add(VeldaniaSyncExportProvider.GetDeletedRelationshipHash(relationship.AmtId));
                                }
                            }
                        }

                        // The note is a single object rather than a collection, so only its own
                        // Operation is checked.
                        if (person.Note != null && person.Note.Operation == OperationType.Delete)
                        {
                            hashList.Add(VeldaniaSyncExportProvider.GetDeletedPersonNoteHash(person.Note.AmtId));
                        }

                        if (person.Citations != null && person.Citations.Count > 0)
                        {
                            foreach (Citation citation in person.Citations)
                            {
                                // A deleted citation adds one hash, and its References are not
                                // examined. References are scanned only on citations that are not
                                // themselves deleted, through the else-if.
                                if (citation.Operation == OperationType.Delete)
                                {
                                    hashList.Add(VeldaniaSyncExportProvider.GetDeletedPersonCitationHash(citation.AmtId));
                                }
                                else if (citation.References != null && citation.References.Count > 0)
                                {
                                    foreach (CitationReference citationReference in citation.References)
                                    {
                                        if (citationReference.Operation == OperationType.Delete)
                                        {
                                            hashList.Add(VeldaniaSyncExportProvider.GetDeletedCitationReferenceHash(citationReference.AmtId));
                                        }
                                    }
                                }
                            }

                        }

                        if (person.Artifacts != null && person.Artifacts.Count > 0)
                        {
                            // Each artifact reference can hold person, fact and citation
                            // references. All three kinds go through GetDeletedMediaReferenceHash
                            // with the artifact reference's AmtId first and the inner reference's
                            // AmtId second. For example, a deleted PersonReference under artifact
                            // reference A yields the hash of (A, that person reference's AmtId).
                            foreach (ArtifactReference artifactReference in person.Artifacts)
                            {
                                //person references
                                if (artifactReference.PersonReferences != null && artifactReference.PersonReferences.Count > 0)
                                {
                                    // The artifact reference's own Operation is never checked.
                                    // Only the deleted inner references in its three lists add
                                    // hashes.
                                    foreach (PersonReference personReference in artifactReference.PersonReferences)
                                    {
                                        if (personReference.Operation == OperationType.Delete)
                                        {
                                            hashList.Add(VeldaniaSyncExportProvider.GetDeletedMediaReferenceHash(artifactReference.AmtId, personReference.AmtId));
                                        }
                                    }
                                }

                                //fact references
                                if (artifactReference.FactReferences != null && artifactReference.FactReferences.Count > 0)
                                {
                                    foreach (FactReference factReference in artifactReference.FactReferences)
                                    {
                                        if (factReference.Operation == OperationType.Delete)
                                        {
                                            hashList.Add(VeldaniaSyncExportProvider.GetDeletedMediaReferenceHash(artifactReference.AmtId, factReference.AmtId));
                                        }
                                    }
                                }

                                //citation references
                                if (artifactReference.CitationReferences != null && artifactReference.CitationReferences.Count > 0)
                                {
                                    // These are the citation references attached to the artifact
                                    // reference, separate from the References lists under the
                                    // person's Citations handled above.
                                    foreach (CitationReference citationReference in artifactReference.CitationReferences)
                                    {
                                        if (citationReference.Operation == OperationType.Delete)
                                        {
                                            hashList.Add(VeldaniaSyncExportProvider.GetDeletedMediaReferenceHash(artifactReference.AmtId, citationReference.AmtId));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // An empty result is turned into null, so callers never receive an empty list. A
            // non-null return always holds at least one hash.
            if (hashList.Count > 0)
            {
                return hashList;
            }

            return null;
        }
    }
}
