/*
 * Builds the sync project for an export by first deciding which persons, media, master sources and
 * repositories to include and with which data operation, then writing them and post-processing the
 * result. A partial incremental sync reads these IDs from the change log between two sync
 * versions. A full sync or full incremental sync takes every stored ID, and the full incremental
 * case also adds deletes from that version range. The list and dictionary fields are filled before
 * the write steps run, and every write step is skipped once _isCancelling is set. Afterwards,
 * artifacts are pruned, one-sided spouse relationships are repaired, the project is stamped with a
 * version, and privacy is pushed from facts up to citations, sources and repositories.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using FTM.Data.DB;
using FTM.Data.NextDB.Managers;
using FTM.Sync.Data;
using FTM.Sync.Manager;
using FTM.Sync.Shared;
using MyFamily.Shared;
using FTM.Shared;
using Newtonsoft.Json;
using FTM.Data.NextDB;
using FTM.Data;


namespace FTM.Export
{
    public partial class VeldaniaSyncExportProvider : ExportProvider
    {
        #region protected methods

        /// <summary>
        /// Runs in a fixed order: gather info, pick IDs, write media, write people, write master
        /// sources, write repositories, then post-process. The relationship repair and privacy
        /// steps read the people that the write steps placed in _syncProject, so they must come
        /// last.
        /// </summary>
        protected void ExportProject()
        {
            // An incremental sync gathers the range from the last sync version to the start of the
            // current one. Otherwise both ends are NextSyncVersion.
            if (IsIncrementalSync)
            {
                GatherInfo(LastSyncVersion, CurrentSyncVersionStart);
            }
            else
            {
                GatherInfo(NextSyncVersion, NextSyncVersion);
            }

            #region Persons
            // Only a partial incremental sync takes its IDs from the change log. A full
            // incremental sync also has IsIncrementalSync set, but it falls through to the else
            // branch that loads all IDs.
            if (IsIncrementalSync && !IsFullIncrementalSync)
            {
                #region person changed or added
                // This one change set is filtered by item type for persons, relationships, media,
                // repositories and master sources below.
                var changes = _dataManager.NextDB.GetChanges(LastSyncVersion, CurrentSyncVersionStart);
                _listPersons = new List<int>();
                _changedPeopleIds = new Dictionary<long, DataOperation>();
                var allPersonsChanges = changes.Where(c => typeof(IDbPerson).IsAssignableFrom(c.ItemType)).ToList();
                if (allPersonsChanges.Count > 0)
                {
                    foreach (var personChange in allPersonsChanges)
                    {
                        var itemId = personChange.ItemID;
                        // When a person appears twice in the change log, the first operation
                        // recorded is kept and each later entry is only logged.
                        if (_changedPeopleIds.ContainsKey(itemId))
                        {
                            SyncLog.AddLogEntry($"!Changed people list generation problem - DataChangeEntry with ID-{itemId} has already been added. File name : [{_dataManager.NextDB.FileName}]");
                            continue;
                        }
                        _changedPeopleIds.Add(itemId, personChange.Operation);
                        _listPersons.Add(itemId);
                    }
                }
                #endregion

                #region relationship changed or added
                // A changed relationship adds no entry of its own. It marks both partners and
                // every child as Update, but only when the relationship can still be fetched and
                // HasObjectChanged accepts its SyncVersion. When Get yields null, the change is
                // skipped.
                var allRelationshipChanges = changes.Where(c => typeof(IDbRelationship).IsAssignableFrom(c.ItemType)).ToList();
                if (allRelationshipChanges.Count > 0)
                {
                    foreach (var relationChange in allRelationshipChanges)
                    {
                        IDbRelationship relationship = _dataManager.NextDB.DbRelationshipManager.Get(relationChange.ItemID);
                        if (relationship != null && HasObjectChanged(relationship.SyncVersion))
                        {
                            if (relationship.ChildRelationships != null && relationship.ChildRelationships.Count > 0)
                            {
                                var allChildPersons = relationship.ChildRelationships;
                                foreach (var child in allChildPersons)
                                {
                                    AddPersonToChangeList((int)child.PersonId, DataOperation.Update);
                                }

                            }
                            // A partner ID of zero or below is treated as no partner and is not
                            // queued.
                            if (relationship.Person1ID > 0)
                            {
                                AddPersonToChangeList(relationship.Person1ID, DataOperation.Update);
                            }
                            if (relationship.Person2ID > 0)
                            {
                                AddPersonToChangeList(relationship.Person2ID, DataOperation.Update);
                            }
                        }
                    }
                }
                #endregion

                #region Add new/home Person
                // The new or home person is queued when not already listed. It gets Add when no
                // other person change was recorded so far (count 0), and Update otherwise.
                if (NewHomePerson != null && !_changedPeopleIds.ContainsKey(NewHomePerson.ID))
                {
                    _changedPeopleIds.Add(NewHomePerson.ID, _changedPeopleIds.Count == 0 ? DataOperation.Add : DataOperation.Update);
                    _listPersons.Add(NewHomePerson.ID);
                }
                #endregion

                #endregion

                #region Media
                // Even in a partial sync, every stored media ID is listed first with Add.
                // Change-log entries then overwrite that operation or append IDs that are not
                // stored. For example, stored media 5 with a logged Update ends as Update, while a
                // logged ID 9 that is not stored is added with its logged operation and appended
                // to _listMedia.
                _listMedia = _dataManager.NextDB.DbMediaFileManager.GetAllIDs().ToList();
                _changedMediaIds = new Dictionary<long, DataOperation>();
                if (_listMedia.Count > 0)
                {
                    foreach (var mediaId in _listMedia)
                    {
                        if (!_changedMediaIds.ContainsKey(mediaId))
                        {
                            _changedMediaIds.Add(mediaId, DataOperation.Add);
                        }
                        else
                        {
                            SyncLog.AddLogEntry($"!Media list generation problem - media with ID-{mediaId} has already been added");
                        }
                    }

                }
                var allMediaChanges = changes.Where(c => typeof(IDbMediaFile).IsAssignableFrom(c.ItemType)).ToList();
                if (allMediaChanges.Count > 0)
                {
                    foreach (var mediaChange in allMediaChanges)
                    {
                        if (_changedMediaIds.ContainsKey(mediaChange.ItemID))
                        {
                            _changedMediaIds[mediaChange.ItemID] = mediaChange.Operation;
                        }
                        else
                        {
                            _changedMediaIds.Add(mediaChange.ItemID, mediaChange.Operation);
                            _listMedia.Add(mediaChange.ItemID);
                        }
                    }
                }
                #endregion


                #region Repository
                // Only repositories in the change log are listed, each with its logged operation.
                _listRepositories = new List<int>();
                _changedRepoIds = new Dictionary<long, DataOperation>();
                var allRepoChanges = changes.Where(c => typeof(IDbRepository).IsAssignableFrom(c.ItemType)).ToList();
                if (allRepoChanges.Count > 0)
                {
                    foreach (var repoChange in allRepoChanges)
                    {
                        _changedRepoIds.Add(repoChange.ItemID, repoChange.Operation);
                        _listRepositories.Add(repoChange.ItemID);
                    }
                }
                #endregion

                #region Master Source
                // Master sources follow the same pattern as repositories. The block also pulls in
                // people who are tied to changed sources through citations that have no fact.
                _listMasterSources = new List<int>();
                _changedMasterSourceIds = new Dictionary<long, DataOperation>();
                var allMasterSourceChanges = changes.Where(c => typeof(IDbMasterSource).IsAssignableFrom(c.ItemType)).ToList();
                if (allMasterSourceChanges.Count > 0)
                {
                    foreach (var masterSourceChange in allMasterSourceChanges)
                    {
                        _changedMasterSourceIds.Add(masterSourceChange.ItemID, masterSourceChange.Operation);
                        _listMasterSources.Add(masterSourceChange.ItemID);
                    }
                    // The citation scan only runs when at least one master source changed.
                    var notLinkedCitationRefs = _syncManager.GetCitationsNotLinkedToAFact();
                    if (notLinkedCitationRefs != null && notLinkedCitationRefs.Count > 0)
                    {

                        // Maps each citation ID to its distinct person IDs. For example, the refs
                        // (c10,p1), (c10,p2) and (c10,p1) give c10 → [p1, p2].
                        var dicAssociatedPerson = new Dictionary<long, List<long>>();
                        foreach (var notLinkedCitationRef in notLinkedCitationRefs)
                        {
                            List<long> personList;
                            if (!dicAssociatedPerson.TryGetValue(notLinkedCitationRef.CitationId, out personList))
                            {
                                personList = new List<long>();
                                dicAssociatedPerson.Add(notLinkedCitationRef.CitationId, personList);
                            }
                            if (!personList.Contains(notLinkedCitationRef.PersonId))
                            {
                                personList.Add(notLinkedCitationRef.PersonId);
                            }
                        }
                        // Only master sources that were updated or deleted are examined. Each
                        // associated source ID is looked up in the citation-keyed map, and the
                        // people found there are queued as Update.
                        foreach (var masterSourceChange in allMasterSourceChanges)
                        {
                            if (masterSourceChange.Operation == DataOperation.Delete || masterSourceChange.Operation == DataOperation.Update)
                            {
                                var masterSource = _dataManager.NextDB.DbMasterSourceManager.Get(masterSourceChange.ItemID);
                                if (masterSource != null)
                                {
                                    var associatedSources = masterSource.AssociatedSources;
                                    if (associatedSources != null && associatedSources.Count > 0)
                                    {
                                        foreach (var associatedSource in associatedSources)
                                        {
                                            List<long> personList;
                                            if (dicAssociatedPerson.TryGetValue(associatedSource.ID, out personList))
                                            {
                                                foreach (var personId in personList)
                                                {
                                                    // A person is skipped when already queued or when
                                                    // DbPersonManager no longer holds that ID.
                                                    if (!_changedPeopleIds.ContainsKey(personId) && _dataManager.NextDB.DbPersonManager.ContainsObject((int)personId))
                                                    {
                                                        _changedPeopleIds.Add(personId, DataOperation.Update);
                                                        _listPersons.Add((int)personId);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                #endregion
            }
            else
            {
                // Full and full incremental syncs take every ID. Persons are read from _dbFrom,
                // and the other types are read from _dataManager.NextDB.
                _listPersons = _dbFrom.DbPersonManager.GetAllIDs().ToList();
                _listMedia = _dataManager.NextDB.DbMediaFileManager.GetAllIDs().ToList();
                _listMasterSources = _dataManager.NextDB.DbMasterSourceManager.GetAllIDs().ToList();
                _listRepositories = _dataManager.NextDB.DbRepositoryManager.GetAllIDs().ToList();
                // In a full incremental sync every existing item is marked Update. Deletes
                // recorded in the version range are then appended with their own logged operation.
                if (IsFullIncrementalSync)
                {
                    #region SetValues
                    _changedPeopleIds = new Dictionary<long, DataOperation>();
                    if (_listPersons != null)
                    {
                        foreach (var personId in _listPersons)
                        {
                            _changedPeopleIds.Add(personId, DataOperation.Update);
                        }
                    }
                    _changedMediaIds = new Dictionary<long, DataOperation>();
                    foreach (var mediaId in _listMedia)
                    {
                        _changedMediaIds.Add(mediaId, DataOperation.Update);
                    }

                    _changedMasterSourceIds = new Dictionary<long, DataOperation>();
                    foreach (var sourceId in _listMasterSources)
                    {
                        _changedMasterSourceIds.Add(sourceId, DataOperation.Update);
                    }

                    _changedRepoIds = new Dictionary<long, DataOperation>();
                    foreach (var repoId in _listRepositories)
                    {
                        _changedRepoIds.Add(repoId, DataOperation.Update);
                    }
                    #endregion

                    #region Get Deleted Ids

                    // Each delete is routed by its item type to the matching dictionary and list.
                    // A delete whose type matches none of the four interfaces is ignored.
                    var allDeletesDefault = _dataManager.NextDB.DbDeletedManager.GetDeletesBetweenSyncVersion(LastSyncVersion, CurrentSyncVersionStart);
                    if (allDeletesDefault != null && allDeletesDefault.Count > 0)
                    {
                        foreach (var deleted in allDeletesDefault)
                        {
                            if (typeof(IDbPerson).IsAssignableFrom(deleted.ItemType))
                            {
                                _changedPeopleIds.Add(deleted.ItemID, deleted.Operation);
                                if (_listPersons != null)
                                {
                                    _listPersons.Add(deleted.ItemID);
                                }
                            }
                            else if (typeof(IDbMediaFile).IsAssignableFrom(deleted.ItemType))
                            {
                                _changedMediaIds.Add(deleted.ItemID, deleted.Operation);
                                _listMedia.Add(deleted.ItemID);
                            }
                            else if (typeof(IDbMasterSource).IsAssignableFrom(deleted.ItemType))
                            {
                                _changedMasterSourceIds.Add(deleted.ItemID, deleted.Operation);
                                _listMasterSources.Add(deleted.ItemID);
                            }
                            else if (typeof(IDbRepository).IsAssignableFrom(deleted.ItemType))
                            {
                                _changedRepoIds.Add(deleted.ItemID, deleted.Operation);
                                _listRepositories.Add(deleted.ItemID);
                            }
                        }
                    }
                    #endregion
                }
            }

            // Progress is reported in two stages. This stage uses the media count, and the second
            // uses the master source count plus the repository count, reported after people are
            // written.
            int processedAmount = 0;
            processedAmount += _dbFrom.DbMediaFileManager.MediaCount;
            NotifyPreProcessCompleted(processedAmount);

            // These per-run collections are created fresh before the write steps, so nothing
            // carries over from an earlier export.
            _syncableMedia = new Dictionary<long, string>();
            _deletedMedia = new List<long>();

            _masterSourcesReferenced = new ConcurrentBag<long>();

            _reposReferenced = new ConcurrentBag<long>();
            _mediaReferenced = new ConcurrentBag<string>();

            if (!_isCancelling)
            {
                WriteMedia();
            }
            // The home country is saved before WritePeople and restored after it, so a change made
            // to PlaceNameFormatInfo.HomeCountry while writing people does not outlast this
            // method.
            var homeCountry = PlaceNameFormatInfo.HomeCountry;
            if (!_isCancelling)
            {
                WritePeople();
            }
            processedAmount = 0;
            processedAmount += _dbFrom.DbMasterSourceManager.MasterSourceCount;
            processedAmount += _dbFrom.DbRepositoryManager.RepositoryCount;
            NotifyPreProcessCompleted(processedAmount);
            NotifyProcessingTextChanged(GlobalStrings.PreparingDataToBeUploadedToAncestry);
            PlaceNameFormatInfo.HomeCountry = homeCountry;
            if (!_isCancelling)
            {
                WriteMasterSources();
            }
            if (!_isCancelling)
            {
                WriteRepositories();
            }

            // A cancel seen by this point ends the export before pruning, relationship repair,
            // version stamping and privacy processing.
            if (_isCancelling)
            {
                return;
            }

            if (_isIncrementalSync)
            {
                // Remove any artifacts not attached to persons (avoid things like source media being uploaded unless they are actually associated with people being uploaded)
                var keepers = new List<Artifact>();
                foreach (var artifact in _syncProject.Artifacts)
                {
                    // An artifact is kept when it carries an operation or when its AmtId was
                    // recorded as referenced. An artifact with OperationType.None that nobody
                    // references is dropped.
                    if (artifact.Operation != OperationType.None || _mediaReferenced.Contains(artifact.AmtId))
                    {
                        keepers.Add(artifact);
                    }
                }
                _syncProject.Artifacts = keepers;
            }


            // Process asymmetric spouse relationships for export project
            if (_isIncrementalSync)
            {
                RelationshipPostProcessing();
            }

            // Finalize sync project
            if (!_isCancelling && _syncProject != null)
            {
                _syncProject.ProjectModificationDate = DateTime.UtcNow;
                // An incremental project takes NextSyncVersion. Any other project takes the larger
                // of the database's latest version and NextSyncVersion; for example, latest 42 and
                // next 40 give 42.
                _syncProject.ProjectSyncVersion = IsIncrementalSync ? NextSyncVersion : Math.Max(_dataManager.NextDB.GetLatestVersion(), NextSyncVersion);
            }
            #region Redo the places and citation, repo and sources IsPrivate tags
            // Privacy propagates upward. A citation becomes private when all its references point
            // to private facts, a source when all its citations are private, and a repository when
            // all its sources are private. Flags are only ever set to true here, never cleared.
            var projectForProcessing = _syncProject;
            var citationPrivate = new HashSet<string>();
            var sourcePrivate = new HashSet<string>();
            var repoPrivate = new HashSet<string>();
            var dicCitationSource = new Dictionary<string, List<string>>();
            var dicSourceRepo = new Dictionary<string, List<string>>();
            foreach (var person in projectForProcessing.People)
            {
                // A citation needs at least one reference, and every reference must match a
                // private fact of the same person. For example, references to facts F1 and F2 that
                // are both private make it private, but if F2 is public the citation is left
                // unchanged.
                var privateFacts = person.Facts.Where(x => x.IsPrivate).ToList();
                foreach (var citation in person.Citations)
                {
                    // Citation IDs are grouped per source across all people, so a source is judged
                    // on every citation that points to it.
                    if (!string.IsNullOrEmpty(citation.SourceId))
                    {
                        if (!dicCitationSource.ContainsKey(citation.SourceId))
                        {
                            dicCitationSource.Add(citation.SourceId, new List<string>());
                        }
                        dicCitationSource[citation.SourceId].Add(citation.Id);
                    }
                    if ((citation.References?.Count ?? 0) > 0)
                    {
                        if (citation.References.All(x => privateFacts.Any(y => y.Id.Equals(x.FactId))))
                        {
                            citation.IsPrivate = true;
                            citation.SkipMapping = true;
                            citationPrivate.Add(citation.Id);
                        }
                    }
                }
            }
            // Sources and repositories are only revisited when at least one citation turned
            // private.
            if (citationPrivate.Count > 0)
            {
                foreach (var sourceKey in dicCitationSource.Keys)
                {
                    var source = projectForProcessing.Sources.Where(x => x.Id == sourceKey).FirstOrDefault();
                    if (source != null)
                    {
                        // dicSourceRepo is filled only from sources found in the project. A
                        // repository is therefore judged on those sources alone.
                        if (!string.IsNullOrEmpty(source.RepositoryId))
                        {
                            if (!dicSourceRepo.ContainsKey(source.RepositoryId))
                            {
                                dicSourceRepo.Add(source.RepositoryId, new List<string>());
                            }
                            dicSourceRepo[source.RepositoryId].Add(source.Id);
                        }
                        // For example, source S cited by c1 and c2 stays public when only c1 is
                        // private, and it becomes private when both are.
                        if (dicCitationSource[sourceKey].All(y => citationPrivate.Any(z => z == y)))
                        {
                            source.IsPrivate = true;
                            source.SkipMapping = true;
                            sourcePrivate.Add(sourceKey);
                        }
                    }
                }
                if (sourcePrivate.Count > 0)
                {
                    foreach (var repoKey in dicSourceRepo.Keys)
                    {
                        var repo = projectForProcessing.Repositories.Where(x => x.Id == repoKey).FirstOrDefault();
                        // A repository is marked private only when it exists in the project and
                        // every source grouped under it became private in the step above.
                        var allAssociatedSources =  dicSourceRepo[repoKey].All(y => sourcePrivate.Any(z => z == y));
                        if (repo != null && allAssociatedSources)
                        {
                            repo.IsPrivate = true;
                            repo.SkipMapping = true;
                            repoPrivate.Add(repoKey);
                        }
                    }
                }
            }
            #endregion
            
        }

        /// <summary>
        /// Returns early when there is no project or no person. Otherwise it builds the relation
        /// caches and then repairs pairs.
        /// </summary>
        private void RelationshipPostProcessing()
        {
            if ((_syncProject?.People?.Count ?? 0) == 0)
            {
                return;
            }

            // Maps each person ID to an inner map, and the inner map goes from each spouse or
            // partner target ID to that person's relationships to the target.
            // PersonsDictionaryRelations maps each person ID to the person's Relationships value.
            var dicRelationsCache = new Dictionary<string, Dictionary<string, List<Relationship>>>();
            _syncProject.PersonsDictionaryRelations = new Dictionary<string, List<Relationship>>();
            //next method need to be called before removal of any relation (even the pair one)
            CalculateAndUpdateRelationsDictionary(dicRelationsCache, _syncProject.PersonsDictionaryRelations, _syncProject);
            
            //method that fix the spuses relations that have been broken, ex select person(X) for OD/AMT, Add some relations there, remove some spouse(Y) acording to remove that were made in sync after day 1, and if spouse (Y) same as spouse(X)
            //now this spouse Y become broken thanks to removal/change of relation to the person
            //something need the fix relation for the spouse Y as it exists in uploaded collection
            FixRelationshipsByCount(dicRelationsCache, _syncProject.PersonsDictionaryRelations);
        }

        /// <summary>
        /// For each person A and target B where A holds exactly two relationships to B, one Remove
        /// and one Add, it checks what B holds back to A. If B holds exactly one, it appends a
        /// mirrored relation with operation Remove: A's removed relation is mirrored when B's entry
        /// is an Add, and A's added relation when B's entry is a Remove. The relation is appended
        /// to B's list in both caches.
        /// </summary>
        private void FixRelationshipsByCount(Dictionary<string, Dictionary<string, List<Relationship>>> relationCache, Dictionary<string, List<Relationship>> realProjectCache)
        {
            foreach (var relationCache1 in relationCache)
            {
                var mainPersonId = relationCache1.Key;
                foreach (var relationCache2 in relationCache1.Value)
                {
                    if (relationCache2.Value.Count == 2)
                    {
                        var removedRelation = relationCache2.Value.FirstOrDefault(x => x.Operation == OperationType.Remove);
                        var addedRelation = relationCache2.Value.FirstOrDefault(x => x.Operation == OperationType.Add);
                        if (removedRelation != null && addedRelation != null)
                        {
                            Dictionary<string, List<Relationship>> dicRelationsReference;
                            List<Relationship> listRelationsReference;
                            // The count of one is required so a list that was already repaired,
                            // and now holds two entries, is not extended again when the loop
                            // reaches B.
                            if (relationCache.TryGetValue(relationCache2.Key, out dicRelationsReference)
                                && dicRelationsReference.TryGetValue(mainPersonId, out listRelationsReference)
                                && listRelationsReference.Count == 1)
                            {
                                Relationship relationToBeAdded = null;
                                //prepare to replace the existing reference with complement
                                if (listRelationsReference[0].Operation == OperationType.Add)
                                {
                                    relationToBeAdded = GetPairSpouseRelation(removedRelation, OperationType.Remove);
                                }
                                else if (listRelationsReference[0].Operation == OperationType.Remove)
                                {
                                    relationToBeAdded = GetPairSpouseRelation(addedRelation, OperationType.Remove);
                                }
                                if (relationToBeAdded != null)//and add it back
                                {
                                    listRelationsReference.Add(relationToBeAdded);
                                    List<Relationship> listRelationReal;
                                    if (realProjectCache.TryGetValue(relationCache2.Key, out listRelationReal))
                                    {
                                        listRelationReal.Add(relationToBeAdded);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Only Spouse and Partner relationships are grouped by target. Person IDs must be unique,
        /// because Dictionary.Add throws ArgumentException on a repeated key.
        /// </summary>
        private void CalculateAndUpdateRelationsDictionary(Dictionary<string, Dictionary<string, List<Relationship>>> relationCache, Dictionary<string, List<Relationship>> realProjectCache, Sync.Data.Project syncProject)
        {
            foreach (var person in _syncProject.People)
            {
                var personRelationsCache = new Dictionary<string, List<Relationship>>();
                realProjectCache.Add(person.Id, person.Relationships);
                foreach (var relationWithSpouses in person.Relationships.Where(x => x.Role == Role.Spouse || x.Role == Role.Partner))
                {
                    List<Relationship> personSpouseRelations;
                    if (!personRelationsCache.TryGetValue(relationWithSpouses.Target, out personSpouseRelations))
                    {
                        personSpouseRelations = new List<Relationship>();
                        personRelationsCache.Add(relationWithSpouses.Target, personSpouseRelations);
                    }
                    personSpouseRelations.Add(relationWithSpouses);
                }
                relationCache.Add(person.Id, personRelationsCache);
            }
        }

        /// <summary>
        /// Builds the reverse side of a relationship. It swaps Source and Target and turns Spouse
        /// into Partner, with any other role becoming Spouse. IDs, nature, self-closing flag and
        /// dates are copied, and the operation comes from the argument. For example, A→B Spouse
        /// gives B→A Partner.
        /// </summary>
        private Relationship GetPairSpouseRelation(Relationship pairRelation, OperationType operationType = OperationType.Remove)
        {
            return new Relationship()
            {
                Source = pairRelation.Target,
                Target = pairRelation.Source,
                Operation = operationType,
                Nature = pairRelation.Nature,
                Id = pairRelation.Id,
                AmtId = pairRelation.AmtId,
                ClientId = pairRelation.ClientId,
                IsSelfClosing = pairRelation.IsSelfClosing,
                Role = pairRelation.Role == Role.Spouse ? Role.Partner : Role.Spouse,
                CreateDate = pairRelation.CreateDate,
                UpdateDate = pairRelation.UpdateDate
            };
        }
        /// <summary>
        /// Processed people are tracked only during an incremental sync. In any other sync this is
        /// a no-op.
        /// </summary>
        private void RecordPersonProcessed(int id)
        {
            if (!_isIncrementalSync)
            {
                return;
            }
            _processedPeople.Add(id);
        }
        /// <summary>
        /// Returns true only when the deleted list exists, the ID is non-empty and the list
        /// contains it. A null or empty ID always yields false.
        /// </summary>
        private bool WasDeletedOnAmt(string amtId)
        {
            if (_deletedAmtList != null && !string.IsNullOrEmpty(amtId) && _deletedAmtList.Contains(amtId))
            {
                return true;
            }

            return false;
        }
        #endregion
    }
}
