/*
 * Converts one person's facts and relationships from the local database into sync data objects,
 * each marked Create, Update, None or Delete. LoopThroughFacts builds sync facts through WriteFact
 * and fills a fact-id lookup used later for citation references. In incremental syncs,
 * LookForDeletedFacts then appends Delete entries for mapped facts that this pass did not produce.
 * GetRelationships builds spouse relationships and then parent relationships, drops repeats
 * through HasRelationshipBeenDone, and in incremental syncs appends Deletes for mapped
 * relationships that are gone. Change detection compares each object's sync version with
 * LastSyncVersion and CurrentSyncVersionStart, and shared fields such as _isIncrementalSync,
 * _syncManager and _peopleReferenced carry state between these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyFamily.Shared.Interfaces;
using FTM.Data.DB;
using FTM.Sync.Data;
using FTM.Sync.Manager;
using FTM.Sync.Shared;
using Person = FTM.Sync.Data.Person;
using RelationshipNature = MyFamily.Shared.Interfaces.RelationshipNature;
using Sex = MyFamily.Shared.Interfaces.Sex;
using Fact = FTM.Sync.Data.Fact;
using Relationship = FTM.Sync.Data.Relationship;

namespace FTM.Export
{
    public partial class VeldaniaSyncExportProvider : ExportProvider
    {
        /// <summary>
        /// Builds a Delete note owned by the person from a stored note mapping: the mapping's AmtID
        /// becomes AmtId, its FtmID becomes Id, and OwnerId is the person's ID.
        /// </summary>
        private FTM.Sync.Data.Note CreateDeletedMySyncdNote(IDbPerson person, FTM.Data.DF.Sync.DataObjects.Note mapping)
        {
            var deletedSyncNote = new FTM.Sync.Data.Note()
            {
                Operation = OperationType.Delete,
                OwnerType = NoteOwnerType.Person,
                AmtId = mapping.AmtID,
                OwnerId = person.ID,
                Id = mapping.FtmID
            };

            return deletedSyncNote;
        }

        /// <summary>
        /// Returns one sync fact for each fact that WriteFact does not return as null, in input
        /// order. When rel is non-null the facts belong to that relationship and id is the
        /// relationship's id; otherwise id identifies the person. A null facts list yields an empty
        /// list. Each produced fact is also added to _factLookupForCitationRefs and has its media
        /// collected into _currentArtifactReferences.
        /// </summary>
        private List<Sync.Data.Fact> LoopThroughFacts(IList<IDbFact> facts, int id, IDbRelationship rel, Person newSyncPersonFromAmt, IPerson _currentPerson, Person _currentSyncPerson, Dictionary<Guid, ArtifactReference> _currentArtifactReferences, Dictionary<long, string> _factLookupForCitationRefs)
        {
            // The capacity matches the input count, or 0 when facts is null, because the loop
            // below is skipped in that case.
            var list = new List<Fact>(facts != null ? facts.Count : 0);
            bool isRelFact = rel != null;
            if (facts != null)
            {
                foreach (FTM.Data.DB.IDbFact fact in facts)
                {
                    // On cancellation the loop stops, and only the facts converted so far are
                    // returned.
                    if (_isCancelling)
                        break;

                    // The composite id is built from the fact ID, the relationship flag and id.
                    // The same value is stored in the citation lookup below, so citations resolve
                    // to this key.
                    string sFactId = SyncTransforms.Default.GetFactCompositeId(fact.ID, isRelFact, id);
                    int personId = 0;
                    // For a relationship fact, personId becomes the partner of the current person.
                    // It stays 0 when the current person is in neither slot or the partner id is
                    // not positive.
                    if (isRelFact)
                    {
                        if (rel.Person1ID == (int)_currentPerson.ID && rel.Person2ID > 0)
                            personId = rel.Person2ID;
                        else if (rel.Person2ID == (int)_currentPerson.ID && rel.Person1ID > 0)
                            personId = rel.Person1ID;
                    }
                    Fact sFact = null;
                    try
                    {
                        // The changed flag is true only for relationship facts whose relationship
                        // version falls in the HasObjectChanged window. For a person's own facts
                        // it is false.
                        sFact = WriteFact(fact, sFactId, personId, isRelFact && HasObjectChanged(rel.SyncVersion), newSyncPersonFromAmt, _currentPerson, _currentSyncPerson);
                    }
                    catch (Exception)
                    {
                        // a fact left out would be taken for deleted and deleted online
                        throw;
                    }
                    if (sFact != null)
                    {
                        sFact.IsPrivate = fact.Private;
                        sFact.IsUnion = isRelFact;

                        // In an incremental sync, a new outgoing fact that already carries an
                        // AmtId is matched against the incoming person's facts. If the incoming
                        // fact with that AmtId is still marked Create, it is set to None, so only
                        // this outgoing Create remains for that AmtId.
                        if (_isIncrementalSync && sFact.Operation == OperationType.Create && !String.IsNullOrEmpty(sFact.AmtId) && newSyncPersonFromAmt != null)
                        {
                            var sFactMatch = newSyncPersonFromAmt.Facts.Where(f => f.AmtId == sFact.AmtId).FirstOrDefault();
                            if (sFactMatch != null)
                            {
                                if (sFactMatch.Operation == OperationType.Create)
                                    sFactMatch.Operation = OperationType.None;
                            }


                        }
                        ValidateOperation(sFact);

                        // The lookup maps the local fact ID to its composite id. If a fact ID
                        // repeats, the change is logged and the later composite id replaces the
                        // earlier one.
                        if (!_factLookupForCitationRefs.ContainsKey(fact.ID))
                            _factLookupForCitationRefs.Add(fact.ID, sFactId);
                        else
                        {
                            SyncLog.AddLogEntry(string.Format("LoopThroughFacts: FactLookupForCitationRefs already had contained {0} = {1} - Updated to {2}", fact.ID, _factLookupForCitationRefs[fact.ID], sFactId));
                            _factLookupForCitationRefs[fact.ID] = sFactId;
                        }

                        // Media attached to the fact are registered with owner type Event under
                        // the fact's sync Id and AmtId.
                        GetMediaReferences(fact, sFact.Id, sFact.AmtId, FTM.Sync.Manager.SyncManager.OwnerType.Event, id, _currentArtifactReferences);
                        list.Add(sFact);

                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Runs only in incremental syncs and appends Delete entries to sFacts in place. Example:
        /// if sFacts has AmtIds {a, b} and the mapped facts are {a, b, c}, then c is marked Delete
        /// and appended, unless its deleted-fact hash shows it was already deleted on Amt. AmtIds
        /// listed as deleted are then handled the same way, as new bare Fact objects.
        /// </summary>
        private void LookForDeletedFacts(List<Fact> sFacts, IPerson _currentPerson, Person _currentSyncPerson, List<Fact> factMappings = null, List<string> deletedAmtFactIds = null)
        {
            if (!_isIncrementalSync)
                return;

            // This list is filled only when mapped facts exist. If there are none, it stays empty
            // and every id in the deleted list passes the Contains check below.
            List<string> sFactAmtIds = new List<string>();

            // Callers can pass factMappings or deletedAmtFactIds to avoid querying the sync
            // manager for this person.
            List<Fact> existingFacts = factMappings ?? _syncManager.GetFacts((int)_currentPerson.ID);
            if (existingFacts != null && existingFacts.Count > 0)
            {
                foreach (var sFact in sFacts)
                {
                    if( !string.IsNullOrEmpty(sFact.AmtId))
                        sFactAmtIds.Add(sFact.AmtId);
                }
                foreach (var fact in existingFacts)
                {
                    if (!sFactAmtIds.Contains(fact.AmtId) && !WasDeletedOnAmt(GetDeletedFactHash(fact.AmtId, (int)_currentPerson.ID)))
                    {
                        // The mapped fact object itself is set to Delete and added, so sFacts and
                        // the mapping list now share that object.
                        fact.Operation = OperationType.Delete;
                        sFacts.Add(fact);
                    }

                }
            }
            var deletedFactAmtIds = deletedAmtFactIds ?? _syncManager.GetFactsDeleted((int)_currentPerson.ID);
            if (deletedFactAmtIds != null && deletedFactAmtIds.Count > 0)
            {
                foreach (var amtId in deletedFactAmtIds)
                {
                    if (!sFactAmtIds.Contains(amtId) && !WasDeletedOnAmt(GetDeletedFactHash(amtId, (int)_currentPerson.ID)))
                    {
                        var sFact = new Fact();
                        sFact.AmtId = amtId;
                        sFact.Operation = OperationType.Delete;
                        // If the Amt project holds the same person with an Update for this fact,
                        // that update is flagged IgnoreInChangeLog, and its Token and Type are
                        // copied onto the delete entry.
                        if (_projectFromAmt != null && _currentSyncPerson != null && !String.IsNullOrEmpty(_currentSyncPerson.AmtId))
                        {
                            var person = _projectFromAmt.People.FirstOrDefault(p => p.AmtId == _currentSyncPerson.AmtId);
                            if (person != null && person.Facts != null)
                            {
                                var matchingFactFromAmt = person.Facts.FirstOrDefault(f => f.AmtId == amtId);
                                if (matchingFactFromAmt != null && matchingFactFromAmt.Operation == OperationType.Update)
                                {
                                    matchingFactFromAmt.IgnoreInChangeLog = true;
                                    sFact.Token = matchingFactFromAmt.Token;
                                    sFact.Type = matchingFactFromAmt.Type;
                                }
                            }
                        }
                        sFacts.Add(sFact);
                    }
                }
            }
        }

        /// <summary>
        /// Builds Relationship objects with the current person as Source. Spouse relationships come
        /// first, with the preferred one processed first. Parent links follow, taken from the child
        /// relationship entries that name this person. Every distinct spouse record is appended to
        /// _marriages. In incremental syncs, mapped relationships not produced here are appended as
        /// Deletes at the end.
        /// </summary>
        private List<Relationship> GetRelationships(IPerson iperson, IDbPerson dbPerson, Person _currentSyncPerson, Dictionary<Guid, ArtifactReference> _currentArtifactReferences, List<IDbRelationship> _marriages)
        {
            // Holds "Target|Source|Role" keys that HasRelationshipBeenDone uses to drop repeats
            // within this call.
            var _relationshipProcessedHash = new List<string>(15); //allocate for relationship ids but no more than 3
            List<Relationship> _sourceRelationships = new List<Relationship>();
            PersonID targetPersonId;
            IDbRelationship rel = null;
            // The preferred relationship is queued first so it is processed before the others. If
            // there is none, the first relationship from the loop becomes prefRel, and that one
            // sets the Preferred flag.
            IRelationship prefRel = iperson.GetPreferredRelationship() as IRelationship;
            List<IDbChildRelationship> _childrelationships = new List<IDbChildRelationship>();
            IList<MyFamily.Shared.Interfaces.IRelationship> iRelationships = new List<MyFamily.Shared.Interfaces.IRelationship>();
            if (prefRel != null)
                iRelationships.Add(prefRel);

            foreach (MyFamily.Shared.Interfaces.IRelationship relationship in iperson.GetRelationships(false))
            {
                if (prefRel != null && prefRel.ID == relationship.ID)
                    continue;
                else if (prefRel == null)
                    prefRel = relationship;

                iRelationships.Add(relationship);
            }
            // Keys are "self_other" with the current person first, whichever slot they occupy.
            // Example: person 5 with partner 9 gives "5_9" from either record order, so a second
            // record for the same couple is skipped.
            var processedHashOfMarriagesIds = new HashSet<string>();
            foreach (MyFamily.Shared.Interfaces.IRelationship iRelationship in iRelationships)
            {
                rel = _dbFrom.DbRelationshipManager.Get(iRelationship.ID);

                _childrelationships.AddRange(rel.ChildRelationships);

                if (dbPerson.ID == rel.Person1ID)
                {
                    var s = string.Format("{0}_{1}", rel.Person1ID, rel.Person2ID);
                    if (processedHashOfMarriagesIds.Contains(s))
                        continue;
                    processedHashOfMarriagesIds.Add(s);
                }
                else
                {
                    var s = string.Format("{0}_{1}", rel.Person2ID, rel.Person1ID);
                    if (processedHashOfMarriagesIds.Contains(s))
                        continue;
                    processedHashOfMarriagesIds.Add(s);
                }

                // Only the first record for a couple reaches this point. Duplicates skip the rest
                // of the body, including the media lookup at the end.
                _marriages.Add(rel);
                // A relationship missing either partner produces no Relationship object, but its
                // media are still collected below.
                if (iRelationship.Primary != null && iRelationship.Secondary != null)
                {
                    Relationship relationship = new FTM.Sync.Data.Relationship()
                    {
                        Source = GetStringFromPool(iperson.ID.ToString()),
                        Nature = SyncTransforms.Default.GetSyncRelationshipNature(iRelationship.Nature),
                        Preferred = (iRelationship.ID == prefRel.ID),
                        Operation = OperationType.Create,
                    };
                    // When the current person is Primary, the role follows Primary's sex: Male
                    // gives Husband, otherwise Wife. Otherwise the role is the opposite. Example:
                    // Primary is male and the current person is Secondary, so the role is Wife.
                    if (iRelationship.Primary.ID == iperson.ID)
                    {
                        relationship.Role = iRelationship.Primary.Sex == Sex.Male ? FTM.Sync.Data.Role.Husband : FTM.Sync.Data.Role.Wife;
                        targetPersonId = iRelationship.Secondary.ID;
                        relationship.Target = GetStringFromPool(targetPersonId.ToString());
                    }
                    else
                    {
                        relationship.Role = iRelationship.Primary.Sex == Sex.Male ? FTM.Sync.Data.Role.Wife : FTM.Sync.Data.Role.Husband;
                        targetPersonId = iRelationship.Primary.ID;
                        relationship.Target = GetStringFromPool(targetPersonId.ToString());
                    }


                    // Id and ClientId both hold the composite built from this relationship and the
                    // interface relationship's ID.
                    relationship.Id = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(relationship, iRelationship.ID);
                    relationship.ClientId = relationship.Id;

                    if (_isIncrementalSync)
                    {
                        // The AmtId lookup tries up to three keys in turn: the composite with the
                        // interface ID, then with the database relationship ID, then the paired
                        // spouse relationship's composite.
                        relationship.AmtId = _syncManager.GetRelationshipAmtId(relationship.Id);
                        if (string.IsNullOrEmpty(relationship.AmtId))
                        {
                            string _id = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(relationship, (int)rel.ID);
                            relationship.AmtId = _syncManager.GetRelationshipAmtId(_id);
                        }
                        if (string.IsNullOrEmpty(relationship.AmtId))
                        {
                            if (relationship.Role == FTM.Sync.Data.Role.Husband || relationship.Role == FTM.Sync.Data.Role.Wife)
                            {
                                Relationship pairedPerson = GetPairSpouseRelation(relationship, relationship.Operation);
                                string _id = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(pairedPerson, iRelationship.ID);
                                relationship.AmtId = _syncManager.GetRelationshipAmtId(_id);
                            }
                        }

                        // No AmtId and a version above LastSyncVersion gives Create. A preferred
                        // or changed relationship gives Update, with IgnoreInChangeLog set when it
                        // is only preferred and unchanged. Anything else gives None.
                        if (IsObjectNewSinceLastSync(rel.SyncVersion, relationship.AmtId))
                            relationship.Operation = OperationType.Create;
                        else if (relationship.Preferred || HasObjectChanged(rel.SyncVersion))
                        {
                            relationship.Operation = OperationType.Update;
                            relationship.IgnoreInChangeLog = !HasObjectChanged(rel.SyncVersion);
                        }
                        else
                            relationship.Operation = OperationType.None;

                    }


                    // The local person ids are mapped to Amt person ids so the deletion checks
                    // below can build person hashes.
                    string sourcePersAmtId = _syncManager.GetPersonAmtId(relationship.Source);
                    string targetPersAmtId = _syncManager.GetPersonAmtId(relationship.Target);

                    // HasRelationshipBeenDone may itself set Operation to Delete when either
                    // person was deleted on Amt. It is therefore called before Operation is
                    // tested, and such relationships are dropped here.
                    if (!HasRelationshipBeenDone(relationship, _relationshipProcessedHash) && relationship.Operation != OperationType.Delete)
                    {
                        // A full sync skips the deletion checks. In an incremental sync the
                        // relationship is kept only if neither it nor either person was deleted on
                        // Amt.
                        if (!_isIncrementalSync || !WasDeletedOnAmt(GetDeletedRelationshipHash(relationship.AmtId)) && !WasDeletedOnAmt(GetDeletedPersonHash(sourcePersAmtId)) && !WasDeletedOnAmt(GetDeletedPersonHash(targetPersAmtId)))
                        {


                            // Only the first note of the relationship is exported, as RtfNote. Its
                            // AmtId is composed from the Spouse owner type, the relationship ID
                            // and the note ID.
                            if (rel.Notes != null && rel.Notes.Count > 0)
                            {
                                var eNote = rel.Notes[0];
                                var note = new Sync.Data.Note
                                {
                                    OwnerType = NoteOwnerType.Spouse,
                                    IsResearchNote = false,
                                    OwnerId = rel.ID,
                                    Operation = OperationType.Create,
                                    Value = eNote.Text,
                                    Id = eNote.ID.ToString(),
                                    AmtId = SyncTransforms.Default.GetNoteCompositeId(NoteOwnerType.Spouse, rel.ID, eNote.ID),
                                    IsPrivate = eNote.Private
                                };

                                // When a note mapping already exists, the operation becomes Update
                                // if the note changed and None otherwise. Without a mapping it
                                // stays Create.
                                if (IsIncrementalSync)
                                {
                                    var noteLookup = _syncManager.GetNote(note.OwnerId, note.OwnerType, false);
                                    if (noteLookup != null)
                                    {
                                        if (HasObjectChanged(eNote.SyncVersion))
                                            note.Operation = OperationType.Update;
                                        else
                                            note.Operation = OperationType.None;
                                    }
                                }
                                relationship.RtfNote = note;
                            }
                            //if there is no note in ftm, check for a matching Note in the sync mapping table
                            if (_isIncrementalSync && relationship.RtfNote == null)
                            {
                                var map = _syncManager.GetNote(rel.ID, NoteOwnerType.Spouse, false);
                                if (map != null)
                                {
                                    var note = new Sync.Data.Note() { IsResearchNote = false, OwnerType = NoteOwnerType.Spouse, OwnerId = rel.ID, AmtId = map.AmtID, Id = map.FtmID, ClientId = map.AmtID, Operation = OperationType.Delete };
                                    relationship.RtfNote = note;
                                }
                            }

                            _sourceRelationships.Add(relationship);
                        }
                    }
                }
                // Relationship media are registered under the current sync person's Id and AmtId
                // with owner type Relationship. This also happens when no Relationship object was
                // built for a record missing a partner.
                GetMediaReferences(rel, _currentSyncPerson.Id, _currentSyncPerson.AmtId, FTM.Sync.Manager.SyncManager.OwnerType.Relationship, rel.ID, _currentArtifactReferences);
            }

            // prefRel is reused for the preferred parents. If there are none, the first parent
            // relationship becomes preferred.
            prefRel = iperson.GetPreferredParents() as MyFamily.Shared.Interfaces.IRelationship;
            foreach (MyFamily.Shared.Interfaces.IRelationship r in iperson.GetParents())
            {
                if (prefRel == null)
                    prefRel = r;

                IPerson primaryPerson = r.Primary;
                IPerson secondaryPerson = r.Secondary;
                rel = _dbFrom.DbRelationshipManager.Get(r.ID);

                bool isPreferred = prefRel != null ? r.ID == prefRel.ID : false;

                // Finds this person's entry among the family's children. Nature1 gives the link to
                // the primary parent and Nature2 the link to the secondary parent.
                foreach (IDbChildRelationship childRelationship in rel.ChildRelationships)
                {

                    if (childRelationship.PersonId == (int)iperson.ID)
                    {
                        if (primaryPerson != null)
                        {
                            // The primary parent link gets role Parent, and its Id is the
                            // composite with the child relationship ID.
                            Relationship relationship =
                        new Relationship()
                        {
                            Target = GetStringFromPool(primaryPerson.ID.ToString()),
                            Source = GetStringFromPool(iperson.ID.ToString()),
                            Nature = SyncTransforms.Default.GetSyncRelationshipNature((RelationshipNature)childRelationship.Nature1),
                            Preferred = isPreferred,
                            Operation = OperationType.Create,
                            Role = FTM.Sync.Data.Role.Parent
                        };
                            relationship.Id = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(relationship, childRelationship.ID);
                            relationship.ClientId = relationship.Id;

                            if (_isIncrementalSync)
                            {
                                relationship.AmtId = _syncManager.GetRelationshipAmtId(relationship.Id);
                                // Newness uses the larger of the child and family versions, while
                                // change detection uses only the child version. Example: child
                                // 120, family 150, LastSyncVersion 100 gives newness tested with
                                // 150.
                                if (IsObjectNewSinceLastSync((childRelationship.SyncVersion > rel.SyncVersion) ? childRelationship.SyncVersion : rel.SyncVersion, _syncManager.GetRelationshipAmtId(relationship.Id)))
                                    relationship.Operation = OperationType.Create;
                                else if (isPreferred || HasObjectChanged(childRelationship.SyncVersion))
                                {
                                    relationship.Operation = OperationType.Update;
                                    relationship.IgnoreInChangeLog = !HasObjectChanged(childRelationship.SyncVersion);
                                }
                                else
                                    relationship.Operation = OperationType.None;
                            }

                            string sourcePersAmtId = _syncManager.GetPersonAmtId(relationship.Source);
                            string targetPersAmtId = _syncManager.GetPersonAmtId(relationship.Target);
                            if (!HasRelationshipBeenDone(relationship, _relationshipProcessedHash))
                            {
                                if (!_isIncrementalSync || !WasDeletedOnAmt(GetDeletedRelationshipHash(relationship.AmtId)) && !WasDeletedOnAmt(GetDeletedPersonHash(sourcePersAmtId)) && !WasDeletedOnAmt(GetDeletedPersonHash(targetPersAmtId)))
                                {
                                    _sourceRelationships.Add(relationship);
                                }
                            }
                        }
                        if (secondaryPerson != null)
                        {
                            // The secondary parent link gets role ParentSecondary and the same
                            // child relationship ID, and its Target key differs from the primary
                            // link's.
                            Relationship relationship =
                                new Relationship()
                                {
                                    Target = GetStringFromPool(secondaryPerson.ID.ToString()),
                                    Source = GetStringFromPool(iperson.ID.ToString()),
                                    Nature = SyncTransforms.Default.GetSyncRelationshipNature((RelationshipNature)childRelationship.Nature2),
                                    Preferred = isPreferred,
                                    Operation = OperationType.Create,
                                    Role = FTM.Sync.Data.Role.ParentSecondary
                                };
                            relationship.Id = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(relationship, childRelationship.ID);
                            relationship.ClientId = relationship.Id;

                            if (_isIncrementalSync)
                            {
                                relationship.AmtId = _syncManager.GetRelationshipAmtId(relationship.Id);
                                if (IsObjectNewSinceLastSync((childRelationship.SyncVersion > rel.SyncVersion) ? childRelationship.SyncVersion : rel.SyncVersion, relationship.AmtId))
                                    relationship.Operation = OperationType.Create;
                                else if (isPreferred || HasObjectChanged(childRelationship.SyncVersion))
                                {
                                    relationship.Operation = OperationType.Update;
                                    relationship.IgnoreInChangeLog = !HasObjectChanged(childRelationship.SyncVersion);
                                }
                                else
                                    relationship.Operation = OperationType.None;
                            }
                            string sourcePersAmtId = _syncManager.GetPersonAmtId(relationship.Source);
                            string targetPersAmtId = _syncManager.GetPersonAmtId(relationship.Target);
                            if (!HasRelationshipBeenDone(relationship, _relationshipProcessedHash))
                            {
                                if (!_isIncrementalSync || !WasDeletedOnAmt(GetDeletedRelationshipHash(relationship.AmtId)) && !WasDeletedOnAmt(GetDeletedPersonHash(sourcePersAmtId)) && !WasDeletedOnAmt(GetDeletedPersonHash(targetPersAmtId)))
                                {
                                    _sourceRelationships.Add(relationship);
                                }
                            }
                            // The loop stops only after a secondary parent is handled. When there
                            // is no secondary parent, it keeps scanning the remaining child
                            // entries.
                            break; //break out of child rels loop if we found our person in the list
                        }
                    }
                }
            }

            // Any mapped relationship whose AmtId was not produced above becomes a Delete unless
            // it was deleted on Amt. Example: produced {r1}, mapped {r1, r2} sends r2 as Delete.
            if (_isIncrementalSync)
            {
                List<string> amtIds = new List<string>();
                if (_sourceRelationships.Count > 0)
                {
                    foreach (var relationship in _sourceRelationships)
                    {
                        if (!string.IsNullOrEmpty(relationship.AmtId))
                            amtIds.Add(relationship.AmtId);
                    }
                }
                foreach (Relationship relation in _syncManager.GetRelationships((int)iperson.ID))
                {
                    // Mappings with role None are never turned into deletes.
                    if (relation.Role == FTM.Sync.Data.Role.None) continue;
                    if (!amtIds.Contains(relation.AmtId))
                    {
                        bool wasDeleted = WasDeletedOnAmt(GetDeletedRelationshipHash(relation.AmtId));
                        if (!wasDeleted)
                        {
                            // The delete is suppressed only when both the target and the source
                            // person were deleted on Amt. If a lookup throws, wasDeleted stays
                            // false and the delete is still sent.
                            try
                            {
                                string targetPersAmtId = _syncManager.GetPersonAmtId(relation.Target);
                                string sourcePersAmtId = _syncManager.GetPersonAmtId(relation.Source);
                                wasDeleted = WasDeletedOnAmt(GetDeletedPersonHash(targetPersAmtId)) && WasDeletedOnAmt(GetDeletedPersonHash(sourcePersAmtId));
                            }
                            catch (Exception)
                            {
                                //Ignore this.
                            }

                        }
                        if (!wasDeleted)
                        {
                            // Id is reset to ClientId before the mapped relationship is sent as a
                            // Delete.
                            relation.Id = relation.ClientId;
                            relation.Operation = OperationType.Delete;
                            _sourceRelationships.Add(relation);
                        }
                    }
                }
            }

            return _sourceRelationships;
        }

        /// <summary>
        /// True only when the version falls strictly between LastSyncVersion and
        /// CurrentSyncVersionStart. Example: with Last 100 and Start 200, 150 is true while 100 and
        /// 200 are false.
        /// </summary>
        private bool HasObjectChanged(long syncVersion)
        {
            return (syncVersion > LastSyncVersion && syncVersion < CurrentSyncVersionStart);
        }

        /// <summary>
        /// New means a version above LastSyncVersion with no AmtId. Example: version 150 with AmtId
        /// "x" is false.
        /// </summary>
        private bool IsObjectNewSinceLastSync(long syncVersion, string amtId)
        {
            return (syncVersion > LastSyncVersion && string.IsNullOrEmpty(amtId));
        }

        /// <summary>
        /// Returns true for a self relationship or a repeated Target/Source/Role key. The first
        /// occurrence records its key and returns false. As side effects it can set Operation to
        /// Delete and adds the target id to _peopleReferenced.
        /// </summary>
        private bool HasRelationshipBeenDone(Relationship rel, List<string> _relationshipProcessedHash)
        {
            if (_isIncrementalSync && _deletedAmtList != null && !String.IsNullOrEmpty(rel.AmtId))
            {
                var comp = new RelationshipComposite();
                // If the AmtId parses into source and target people and either was deleted on Amt,
                // the relationship is marked Delete. It returns false without recording a key.
                if (comp.ParseAmtRelationship(rel.AmtId))
                {
                    if (WasDeletedOnAmt(GetDeletedPersonHash(comp.Source))
                        || WasDeletedOnAmt(GetDeletedPersonHash(comp.Target)))
                    {
                        rel.Operation = OperationType.Delete;
                        return false;
                    }
                }
            }
            int intTarget = 0;
            // In incremental syncs, numeric targets are collected once each into
            // _peopleReferenced. This happens before the duplicate test, so repeats are recorded
            // too.
            if (_isIncrementalSync && int.TryParse(rel.Target, out intTarget) && !_peopleReferenced.Contains(intTarget))
                _peopleReferenced.Add(intTarget);
            if (rel.Target == rel.Source)
                return true;

            string hashKeyValue = null;
            // The key includes Role, so the same pair under Parent and ParentSecondary counts
            // twice. Example: "9|5|Husband".
            hashKeyValue = String.Format("{0}|{1}|{2}", rel.Target, rel.Source, rel.Role);

            if (_relationshipProcessedHash.Contains(hashKeyValue))
                return true;

            _relationshipProcessedHash.Add(hashKeyValue);
            return false;

        }

        /// <summary>
        /// The "A" prefix keeps artifact keys apart from repository keys built from the same AmtID.
        /// </summary>
        public static string GetDeletedArtifactHash(string artifactAmtID)
        {
            return string.Format("A{0}", artifactAmtID);
        }

        /// <summary>
        /// The "Rep" prefix marks a repository key. Example: AmtID "x" gives "Repx".
        /// </summary>
        public static string GetDeletedRepositoryHash(string repositoryAmtID)
        {
            return string.Format("Rep{0}", repositoryAmtID);
        }

    }
}
