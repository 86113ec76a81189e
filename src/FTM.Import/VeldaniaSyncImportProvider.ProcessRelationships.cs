/*
 * Reconciles a downloaded sync project's relationships with the local database in three passes
 * over the people. The first pass turns AMT person ids in each changed relationship into local
 * ids, marks relationships whose people cannot both be resolved as Ignore, and indexes spouse and
 * parent relationships by a "first|second" id key. The second pass finds, completes or creates
 * couple records for Husband relationships and queues Wife ones, which are then matched through
 * _mrgLookup or resolved the same way. The last pass links each child to its parents' couple
 * records through child relationships, writes the resulting composite ids back into ClientId, and
 * can queue relationships for upload in _projectToUpload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Data;
using FTM.Data.DB;
using FTM.Export;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Shared;

namespace FTM.Import
{
	public partial class VeldaniaSyncImportProvider
    {
        /// <summary>
        /// First gets all relationship info and translates FtmIds
        ///     Must do for entire project first because for partial projects we don't know the Ids
        /// Then creates the spousal relationships
        /// Then gets the Person Id for the relationships that point to ftmIds that don't exist because
        ///     we didn't create them yet
        /// Then afterwards determine the parents
        /// </summary>
        private void ProcessRelationships()
        {
            // Shared cursor reused by every loop below; it always refers to the relationship
            // currently being examined, never to a saved result.
            Relationship relationship;
            // Index filled in step one and read in the parents pass. Spouse entries use
            // "Source|Target" and Father/Mother entries use "Target|Source", so a Father
            // relationship with Source "12" and Target "7" is stored as "7|12", which is exactly
            // the key the parents pass builds from parent 7 and child 12.
            Dictionary<string, Relationship> parentRelationships = new Dictionary<string, Relationship>();
            Person sharedPerson;
            // Reassigned before the parents pass to the number of available children, so the
            // progress text there counts children rather than all people.
            int numSharedPeople = _project.People.Count;
            int updatedPeopleCount = 0;
            // Progress text is refreshed only every notificationLimit people and at the last one,
            // keeping notifications sparse on large trees.
            int notificationLimit = GetNotificationLimitForTreeSize(numSharedPeople);
            // The step total is twice the people count because each of the first two passes
            // advances _recordsProcesed once per person, skipped people included.
            NotifyRecordsProcessed(0);
            NotifyProcessingStepChanged(GlobalStrings.ProcessRelationships, numSharedPeople * 2);

            //step one
            try
            {
                // Runs over the whole project, even in incremental syncs, because later passes
                // need every relationship's ids translated before any person is linked.
                for (int i = 0; i < numSharedPeople; i++)
                {
                    // Counted before any skip so the progress total is reached even when people
                    // are ignored or deleted.
                    NotifyRecordsProcessed(++_recordsProcesed);

                    sharedPerson = _project.People[i];
                    // People removed locally since the last sync, or already marked Ignore, keep
                    // their relationships untouched and are skipped the same way in every later
                    // pass.
                    if(WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonHash(sharedPerson.AmtId)) || sharedPerson.Operation == OperationType.Ignore)
                    {
                        continue;
                    }

                    for (int j = 0; j < sharedPerson.Relationships.Count; j++)
                    {
                        relationship = sharedPerson.Relationships[j];
                        // None marks an unchanged relationship and Ignore one already rejected;
                        // both, and relationships deleted locally, are left out of translation and
                        // indexing.
                        if(relationship.Operation == OperationType.None ||
                            relationship.Operation == OperationType.Ignore ||
                            WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedRelationshipHash(relationship.AmtId)))
                        {
                            continue;
                        }
                        // Since this runs before the ClientId test below, every relationship that
                        // passes the filter above leaves this pass with a non-empty Id, even if it
                        // is then marked Ignore.
                        if(String.IsNullOrEmpty(relationship.Id))
                        {
                            relationship.Id = "0";
                        }

                        //amt really off this can hit if we modified a parent, its getting changes as ADD
                        if (!String.IsNullOrEmpty(relationship.AmtId))
                        {
                            // When Source or Target is missing, all three of Source, Target and
                            // Role are refilled from the parsed AmtId composite, so an existing
                            // Role is replaced too.
                            if (String.IsNullOrEmpty(relationship.Source)
                                || String.IsNullOrEmpty(relationship.Target))
                            {
                                RelationshipComposite relComposite = new RelationshipComposite();
                                relComposite.ParseAmtRelationship(relationship.AmtId);
                                relationship.Source = relComposite.Source;
                                relationship.Target = relComposite.Target;
                                relationship.Role = relComposite.Role;
                            }
                        }

                        // Only relationships without a ClientId are translated; ones that already
                        // carry a ClientId keep Source and Target as they are.
                        if (String.IsNullOrEmpty(relationship.ClientId)
                            && relationship.Operation != OperationType.Ignore
                            && !String.IsNullOrEmpty(relationship.Source)
                            && !String.IsNullOrEmpty(relationship.Target))
                        {
                            bool foundBothIndividuals = false;
                            MyFamily.Shared.Interfaces.PersonID ftmId;
                            // Target is looked up only after Source succeeds, so a miss on either
                            // side leaves foundBothIndividuals false.
                            if (_indAmtToFtmLookup.TryGetValue(relationship.Source, out ftmId))
                            {
                                // Later passes convert Source and Target with Convert.ToInt32 and
                                // int.Parse, so these strings must be the numeric local ids
                                // produced here.
                                relationship.Source = ftmId.ToString();
                                if (_indAmtToFtmLookup.TryGetValue(relationship.Target, out ftmId))
                                {
                                    relationship.Target = ftmId.ToString();
                                    foundBothIndividuals = true;
                                }
                            }
                            // An unresolvable relationship becomes Ignore and skips indexing;
                            // every later pass filters out Ignore, so it is never linked locally.
                            if(!foundBothIndividuals)
                            {
                                relationship.Operation = OperationType.Ignore;
                                continue;
                            }
                        }

                        // For a duplicate spouse key the first relationship stays unless a later
                        // one has an AmtId whose parsed role is Spouse, in which case the later
                        // one replaces it.
                        if(relationship.Role == Role.Spouse)
                        {
                            string parentId = string.Format("{0}|{1}", relationship.Source, relationship.Target);
                            if (!parentRelationships.ContainsKey(parentId))
                            {
                                parentRelationships.Add(parentId, relationship);
                            }
                            else if (!String.IsNullOrEmpty(relationship.AmtId))
                            {
                                RelationshipComposite relComposite = new RelationshipComposite();
                                relComposite.ParseAmtRelationship(relationship.AmtId);
                                //if this is a change replace it if its of type spouse
                                if (relComposite.Role == Role.Spouse)
                                {
                                    parentRelationships[parentId] = relationship;
                                }
                            }
                        }
                        else if(relationship.Role == Role.Father || relationship.Role == Role.Mother)
                        {
                            // The swapped placeholders put Target first, so the key reads
                            // "parent|child" when Source is the child and Target the parent.
                            string childId = string.Format("{1}|{0}", relationship.Source, relationship.Target);
                            // For Father and Mother the first relationship seen for a key is kept
                            // and later duplicates are ignored.
                            if (!parentRelationships.ContainsKey(childId))
                            {
                                parentRelationships.Add(childId, relationship);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with the full exception and rethrown; changes already made
                // to relationship objects in memory stay as they are.
                SyncLog.AddLogEntry(string.Format("Relationship: resolve ids and gather children relationships fail with exception {0}", ex.ToString()));
                throw;
            }

            //step 2: find spouses and add relations
            //for now ignore any unknown operations
            List<Relationship> noOwnerSpouseRelationships = new List<Relationship>();
            //step two
            IDbPerson dbSelf, hb, wf, dbSpouse;
            // All four start null; dbSelf and dbSpouse are later reassigned by the spouse queue
            // and the parents pass, so they hold no value across passes.
            dbSelf = hb = wf = dbSpouse = null;
            // Created fresh for each child in the parents pass; it stays null here.
            Dictionary<string, int> createdRelationships = null;
            // In an incremental sync these two lists collect people that have a local record,
            // existing ones and added ones apart, so added people come last in the parents pass.
            List<Person> availableChildren = new List<Person>();
            List<Person> newAvailableChildren = new List<Person>();
            try
            {
             
                // Second pass: only Husband relationships create or complete couple records here;
                // Wife relationships are queued so the Husband side of a pair is handled first.
                for (int i = 0; i < numSharedPeople; i++)
                {
                    NotifyRecordsProcessed(++_recordsProcesed);
                    sharedPerson = _project.People[i];
                    if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonHash(sharedPerson.AmtId)) ||
                        sharedPerson.Operation == OperationType.Ignore)
                    {
                        continue;
                    }
                    // A person with no local record is skipped and, in an incremental sync, never
                    // reaches the children lists collected just below.
                    dbSelf = GetFtmPerson(sharedPerson, 0);
                    if(dbSelf == null)
                    {
                        continue;
                    }
                    hb = wf = null;
                    // Full syncs do not collect children here; the parents pass then uses the
                    // whole project list instead.
                    if (_isIncrementalSync)
                    {
                        if(sharedPerson.Operation == OperationType.Added)
                        {
                            newAvailableChildren.Add(sharedPerson);
                        }
                        else
                        {
                            availableChildren.Add(sharedPerson);
                        }
                    }

                    for (int j = 0; j < sharedPerson.Relationships.Count; j++)
                    {
                        relationship = sharedPerson.Relationships[j];
                        // Same filter as step one, so relationships made Ignore there are dropped
                        // here as well.
                        if (relationship.Operation == OperationType.None ||
                            relationship.Operation == OperationType.Ignore ||
                            WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedRelationshipHash(relationship.AmtId)))
                        {
                            continue;
                        }
                        // In an incremental sync a relationship with both ClientId and Id is
                        // treated as already linked: only Modified Husband or Wife ones are
                        // updated, and every such relationship skips creation below.
                        if (_isIncrementalSync && !String.IsNullOrEmpty(relationship.ClientId) && !String.IsNullOrEmpty(relationship.Id))
                        {
                            if (relationship.Operation == OperationType.Modified && (relationship.Role == Role.Husband || relationship.Role == Role.Wife))
                            {
                                // Looks up the person whose Id equals the Target. If that is
                                // someone else and their own relationship back to Source is an
                                // unchanged Husband or Wife, this change is demoted to None and
                                // skipped, so the side that did not change wins.
                                var spAmtToAttach = _project.People.FirstOrDefault(p => p.Id == relationship.Target);
                                if(spAmtToAttach != null && spAmtToAttach.AmtId != sharedPerson.AmtId)
                                {
                                    //different husband, wife
                                    var spouseSpouseModified = spAmtToAttach.Relationships.FirstOrDefault(r => r.Target == relationship.Source);
                                    if(spouseSpouseModified != null)
                                    {
                                        if(spouseSpouseModified.Role == Role.Husband || spouseSpouseModified.Role == Role.Wife)
                                        {
                                            if(spouseSpouseModified.Operation == OperationType.None)
                                            {
                                                relationship.Operation = OperationType.None;
                                                continue;
                                            }
                                        }
                                    }
                                }
                                
                                //spouse relationship modified
                                int rId;
                                // Only a numeric Id reaches the database; when the record exists
                                // its note is merged and its nature is overwritten from the sync
                                // value and saved.
                                if (Int32.TryParse(relationship.Id, out rId))
                                {
                                    IDbRelationship dbRelationship = FtmDatabase.DbRelationshipManager.Get(rId);
                                    if (dbRelationship != null)
                                    {
                                        if (relationship.RtfNote != null)
                                        {
                                            ProcessNote(relationship.RtfNote, NoteOwnerType.Relationship, dbRelationship.Notes, dbRelationship);
                                        }
                                        dbRelationship.Nature = (int)SyncTransforms.Default.GetFtmRelationshipNature(relationship.Nature);
                                        dbRelationship.Save();
                                    }
                                }
                            }
                            // Every already-linked relationship in an incremental sync ends here,
                            // whatever its role, so none of them creates a new couple record.
                            continue;
                        }
                        // For a Husband relationship Source is read as the other parent and Target
                        // as the owner; a non-numeric id throws and is logged and rethrown by the
                        // handler below.
                        if (relationship.Role == Role.Husband)
                        {
                            int hRelationshipId = 0;
                            IDbRelationship dbHusbWifRel = null;
                            int otherParentId = Convert.ToInt32(relationship.Source);
                            int ownerId = Convert.ToInt32(relationship.Target);
                            // When either id is the current person, the already loaded dbSelf
                            // object is reused instead of fetching the record again.
                            IDbPerson hbOtherParent = otherParentId == dbSelf.ID ? dbSelf : FtmDatabase.DbPersonManager.Get(otherParentId);
                            IDbPerson hbOwner = ownerId == dbSelf.ID ? dbSelf : FtmDatabase.DbPersonManager.Get(ownerId);
                            if (hbOtherParent != null && hbOwner != null)
                            {
                                bool gotRelationship = false;
                                bool relationshipMerged = false;
                                // The union key names the pair; when GetDbRelationshipId already
                                // maps it to a record, that record is reused and
                                // relationshipMerged keeps the key from being added to _mrgLookup
                                // a second time.
                                string mergedRelationshipXref = GenerateUnionXref(otherParentId, ownerId);
                                if(GetDbRelationshipId(mergedRelationshipXref, out hRelationshipId))
                                {
                                    dbHusbWifRel = FtmDatabase.DbRelationshipManager.Get(hRelationshipId);
                                    gotRelationship = true;
                                    relationshipMerged = true;
                                }
                                if(!gotRelationship)
                                {
                                    // Searches the other parent's records for one holding both
                                    // people in either order, stopping at the first; a record with
                                    // this parent on one side and 0 on the other is kept as a
                                    // candidate, the last one seen winning.
                                    foreach (IDbRelationship dbR in hbOtherParent.Relationships)
                                    {
                                        if ((dbR.Person1ID > 0 && dbR.Person1ID == hbOtherParent.ID && dbR.Person2ID > 0 && dbR.Person2ID == hbOwner.ID) ||
                                            (dbR.Person2ID > 0 && dbR.Person2ID == hbOtherParent.ID && dbR.Person1ID > 0 && dbR.Person1ID == hbOwner.ID))
                                        {
                                            dbHusbWifRel = dbR;
                                            gotRelationship = true;
                                            break;
                                        }
                                        //check for unfinished relationship, called fix missing spouse in ftm
                                        if((dbR.Person1ID > 0 && dbR.Person1ID == hbOtherParent.ID && dbR.Person2ID == 0) ||
                                            (dbR.Person2ID > 0 && dbR.Person2ID == hbOtherParent.ID && dbR.Person1ID == 0))
                                        {
                                            dbHusbWifRel = dbR;
                                        }
                                    }
                                    // The owner's records are searched only when the other parent
                                    // gave neither a full match nor a half-filled candidate, using
                                    // the same two tests with the owner as the half-filled side.
                                    if(!gotRelationship && dbHusbWifRel == null)
                                    {
                                        foreach (IDbRelationship dbR in hbOwner.Relationships)
                                        {
                                            if ((dbR.Person1ID > 0 && dbR.Person1ID == hbOtherParent.ID && dbR.Person2ID > 0 && dbR.Person2ID == hbOwner.ID) ||
                                                (dbR.Person2ID > 0 && dbR.Person2ID == hbOtherParent.ID && dbR.Person1ID > 0 && dbR.Person1ID == hbOwner.ID))
                                            {
                                                dbHusbWifRel = dbR;
                                                gotRelationship = true;
                                                break;
                                            }
                                            //check for unfinished relationship, called fix missing spouse in ftm
                                            if ((dbR.Person1ID > 0 && dbR.Person1ID == hbOwner.ID && dbR.Person2ID == 0) ||
                                                (dbR.Person2ID > 0 && dbR.Person2ID == hbOwner.ID && dbR.Person1ID == 0))
                                            {
                                                dbHusbWifRel = dbR;
                                            }
                                        }
                                    }
                                }

                                if (!gotRelationship)
                                {
                                    // A half-filled candidate is dropped when
                                    // CanAttachSpouseToNullRelationship refuses it, which sends
                                    // the code to create a new record instead.
                                    if (dbHusbWifRel != null && !CanAttachSpouseToNullRelationship(hbOtherParent, hbOwner, dbHusbWifRel, true))
                                    {
                                        //cannot attach, or prompt user, will create new
                                        dbHusbWifRel = null;
                                    }
                                    if (dbHusbWifRel != null)
                                    {
                                        //found unfinished one, to be attached with spouse that was pulled down
                                        IDbPerson dbSpouseAttach = null;
                                        IDbPerson dbSpouseUploaded = null;
                                        // Fills whichever side is empty. Example: a candidate with
                                        // Person1ID 5 (the other parent) and Person2ID 0 gets
                                        // Person2ID set to the owner; the final else covers the
                                        // other parent sitting in Person2ID, so the owner goes
                                        // into Person1ID.
                                        if (dbHusbWifRel.Person1ID == hbOtherParent.ID)
                                        {
                                            dbHusbWifRel.Person2ID = hbOwner.ID;
                                            dbSpouseAttach = hbOwner;
                                            dbSpouseUploaded = hbOtherParent;
                                        }
                                        else if (dbHusbWifRel.Person1ID == hbOwner.ID)
                                        {
                                            dbHusbWifRel.Person2ID = hbOtherParent.ID;
                                            dbSpouseAttach = hbOtherParent;
                                            dbSpouseUploaded = hbOwner;
                                        }
                                        else if (dbHusbWifRel.Person2ID == hbOwner.ID)
                                        {
                                            dbHusbWifRel.Person1ID = hbOtherParent.ID;
                                            dbSpouseAttach = hbOtherParent;
                                            dbSpouseUploaded = hbOwner;
                                        }
                                        else
                                        {
                                            dbHusbWifRel.Person1ID = hbOwner.ID;
                                            dbSpouseAttach = hbOwner;
                                            dbSpouseUploaded = hbOtherParent;
                                        }
                                        dbHusbWifRel.Save();
                                        // After saving, SyncUpNewAmtSpouseToFtmChildren receives
                                        // the record, the person just attached, the person already
                                        // in it and this relationship's AmtId.
                                        SyncUpNewAmtSpouseToFtmChildren(dbHusbWifRel, dbSpouseAttach, dbSpouseUploaded, relationship.AmtId, false);
                                    }
                                    else
                                    {
                                        dbHusbWifRel = CreateRelationship(hbOtherParent, hbOwner);
                                    }
                                }
                                // Every branch above leaves dbHusbWifRel set, whether found,
                                // completed or created, so its local id becomes the relationship's
                                // Id.
                                relationship.Id = dbHusbWifRel.ID.ToString();
                                if (relationship.RtfNote != null)
                                {
                                    ProcessNote(relationship.RtfNote, NoteOwnerType.Relationship, dbHusbWifRel.Notes, dbHusbWifRel);
                                }

                                // Nature is written, and Status set to 1, only when the converted
                                // sync nature differs from the stored one, so unchanged records
                                // are not saved again.
                                int nature = (int)SyncTransforms.Default.GetFtmRelationshipNature(relationship.Nature);
                                if(nature != dbHusbWifRel.Nature)
                                {
                                    dbHusbWifRel.Status = 1;
                                    dbHusbWifRel.Nature = nature;
                                    dbHusbWifRel.Save();
                                }

	                            //Update the Sync Only Data
								String generatedCompositeId = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(relationship, dbHusbWifRel.ID);
								// ClientId now carries a composite built from the sync
								// relationship and the local record id, which is what the upload
								// side reads back.
								relationship.ClientId = generatedCompositeId;
                                // Recording the pair here lets queued Wife relationships for the
                                // same couple find this record. Example: Husband with Source 5 and
                                // Target 9 stores GenerateUnionXref(5, 9), and the Wife entry for
                                // the same couple looks up that key.
                                if (!relationshipMerged)
                                {
                                    _mrgLookup.Add(mergedRelationshipXref, dbHusbWifRel.ID);
                                }
                                // The other parent takes this record as preferred when it has none
                                // or the sync relationship is marked Preferred; the owner takes it
                                // only when it has none.
                                if (hbOtherParent.PreferredRelationshipId == 0 || relationship.Preferred)
                                {
                                    SetPreferredRelationship(hbOtherParent, dbHusbWifRel);
                                    hbOtherParent.Save();
                                }
                                if (hbOwner.PreferredRelationshipId == 0)
                                {
                                    SetPreferredRelationship(hbOwner, dbHusbWifRel);
                                    hbOwner.Save();
                                }
                            }
                         }
                        else if (relationship.Role == Role.Wife)
                        {
                            // Deferred until every Husband relationship has been processed, so the
                            // queue loop can reuse the couple records they produced.
                            noOwnerSpouseRelationships.Add(relationship);
                        }
                    }

                    NotifyRecordsProcessed(++updatedPeopleCount);

                    // Example: with a limit of 50 and 120 people the text is refreshed after
                    // people 50, 100 and 120.
                    if (((i + 1)%notificationLimit) == 0 || (i + 1) == numSharedPeople)
                    {
                        NotifyProcessingTextChanged(
                            string.Format(GlobalStrings.ProcessRelationshipsCreateSpousalFormatting,
                                (i + 1), numSharedPeople));
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown like step one, so a failure here also stops the queue and
                // the parents pass.
                SyncLog.AddLogEntry(string.Format("Relationship: create spousal relationships fail with exception {0}", ex.ToString()));
                throw;
            }

            //second pass at new relationships
            if (_isIncrementalSync)
            {
                // Existing people come first and added ones after, so added people are linked once
                // the existing family is in place; the list of added people is then released.
                availableChildren.AddRange(newAvailableChildren);
                newAvailableChildren.Clear();
                newAvailableChildren = null;
            }
            else
            {
                // A full sync uses the project's own list, not a copy, and includes people without
                // a local record; those are skipped by GetFtmPerson below.
                availableChildren = _project.People;
            }
            // Returning here skips both the queued Wife relationships and the parents pass.
            if(availableChildren.Count == 0)
            {
                //illogical condition
                return;
            }

            //for all relationships where we aren;t the owner, and where there is a relationship in the db, resolve it
            //for the case where there are two spouse relationships sent from AMT (on the projects we see this now)
            try
            {
                // Each queued relationship is resolved from _mrgLookup when its pair was handled
                // from the Husband side, and otherwise by the same search, attach or create steps
                // used above.
                if (noOwnerSpouseRelationships.Count > 0)
                {
                    int source = 0;
                    int target = 0;
                    int rId = -1;
                    foreach (Relationship sr in noOwnerSpouseRelationships)
                    {

                        // int.Parse throws on a non-numeric id; the handler below logs and
                        // rethrows it.
                        source = int.Parse(sr.Source);
                        target = int.Parse(sr.Target);
                        string mergedRelationshipXref = GenerateUnionXref(source, target);
                        // A pair already recorded by the Husband side only needs its Id and
                        // ClientId updated, and the record made preferred for the Source person
                        // when the relationship is Preferred and it is not already.
                        if (_mrgLookup.TryGetValue(mergedRelationshipXref, out rId))
                        {
                            sr.Id = rId.ToString();
                            String updatedCompositeId = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(sr, rId);
                            sr.ClientId = updatedCompositeId;
                            if (sr.Preferred)
                            {
                                IDbPerson preferringSpouse = FtmDatabase.DbPersonManager.Get(source);
                                if(preferringSpouse != null && preferringSpouse.PreferredRelationshipId != rId)
                                {
                                    IDbRelationship dbRel = FtmDatabase.DbRelationshipManager.Get(rId);
                                    SetPreferredRelationship(preferringSpouse, dbRel);
                                    preferringSpouse.Save();
                                }
                            }
                        }
                        else
                        {
                            // dbSelf and dbSpouse are overwritten here; the parents pass reassigns
                            // dbSelf for each child, so nothing leaks across passes.
                            dbSelf = FtmDatabase.DbPersonManager.Get(source);
                            dbSpouse = FtmDatabase.DbPersonManager.Get(target);
                            if (dbSelf == null || dbSpouse == null)
                                continue;
                            IDbRelationship nullRel = null;
                            bool foundRelationship = false;
                            // Same two tests as the Husband branch: a complete pair in either
                            // order stops the search, and a record with dbSelf on one side and 0
                            // on the other is remembered as a candidate.
                            foreach (IDbRelationship dbR in dbSelf.Relationships)
                            {
			                    if ((dbR.Person1ID > 0 && dbR.Person1ID == dbSelf.ID && dbR.Person2ID > 0 && dbR.Person2ID == dbSpouse.ID) ||
				                    (dbR.Person2ID > 0 && dbR.Person2ID == dbSelf.ID && dbR.Person1ID > 0 && dbR.Person1ID == dbSpouse.ID))
                                {
                                    nullRel = dbR;
                                    foundRelationship = true;
                                    break;
                                }
			                    //check for unfinished relationship, called fix missing spouse in ftm
			                    if((dbR.Person1ID > 0 && dbR.Person1ID == dbSelf.ID && dbR.Person2ID == 0) ||
				                    (dbR.Person2ID > 0 && dbR.Person2ID == dbSelf.ID && dbR.Person1ID == 0))
			                    {
				                    nullRel = dbR;
			                    }
                            }

                            // The spouse's records are searched only when no complete match
                            // exists; unlike the Husband branch this also runs after a candidate
                            // was already found on dbSelf, and may replace it.
                            if(!foundRelationship)
                            {
                                foreach (IDbRelationship dbR in dbSpouse.Relationships)
                                {
			                        if ((dbR.Person1ID > 0 && dbR.Person1ID == dbSelf.ID && dbR.Person2ID > 0 && dbR.Person2ID == dbSpouse.ID) ||
				                        (dbR.Person2ID > 0 && dbR.Person2ID == dbSelf.ID && dbR.Person1ID > 0 && dbR.Person1ID == dbSpouse.ID))
                                    {
                                        nullRel = dbR;
                                        foundRelationship = true;
                                        break;
			                        }
			                        //check for unfinished relationship, called fix missing spouse in ftm
			                        if((dbR.Person1ID > 0 && dbR.Person1ID == dbSpouse.ID && dbR.Person2ID == 0) ||
				                        (dbR.Person2ID > 0 && dbR.Person2ID == dbSpouse.ID && dbR.Person1ID == 0))
			                        {
				                        nullRel = dbR;
			                        }
                                }	
                            }
			                if (!foundRelationship)
			                {
                                // A candidate that CanAttachSpouseToNullRelationship refuses is
                                // dropped, so a new record is created instead.
                                if (nullRel != null && !CanAttachSpouseToNullRelationship(dbSelf, dbSpouse, nullRel, true))
                                {
                                    nullRel = null;
				                }
				                if (nullRel != null)
				                {
					                IDbPerson dbSpouseAttach = null;
					                IDbPerson dbSpouseUploaded = null;
					                // Same four cases as the Husband branch, with dbSelf in the
					                // role of the other parent and dbSpouse in the role of the
					                // owner.
					                if (nullRel.Person1ID == dbSelf.ID)
					                {
						                nullRel.Person2ID = dbSpouse.ID;
						                dbSpouseAttach = dbSpouse;
						                dbSpouseUploaded = dbSelf;
					                }
					                else if (nullRel.Person1ID == dbSpouse.ID)
					                {
						                nullRel.Person2ID = dbSelf.ID;
						                dbSpouseAttach = dbSelf;
						                dbSpouseUploaded = dbSpouse;
					                }
					                else if (nullRel.Person2ID == dbSpouse.ID)
					                {
						                nullRel.Person1ID = dbSelf.ID;
						                dbSpouseAttach = dbSelf;
						                dbSpouseUploaded = dbSpouse;
					                }
					                else
					                {
						                nullRel.Person1ID = dbSpouse.ID;
						                dbSpouseAttach = dbSpouse;
						                dbSpouseUploaded = dbSelf;
					                }
					                nullRel.Save();
                                    SyncUpNewAmtSpouseToFtmChildren(nullRel, dbSpouseAttach, dbSpouseUploaded, sr.AmtId, false);
				                }
				                else
				                {
                                    // For a new record, each person without a preferred
                                    // relationship gets its id written directly rather than
                                    // through SetPreferredRelationship.
                                    nullRel = CreateRelationship(dbSelf, dbSpouse);
					                if (dbSelf != null && dbSelf.PreferredRelationshipId == 0)
					                {
						                dbSelf.PreferredRelationshipId = nullRel.ID;
						                dbSelf.Save();
					                }
					                if (dbSpouse != null && dbSpouse.PreferredRelationshipId == 0)
					                {
						                dbSpouse.PreferredRelationshipId = nullRel.ID;
						                dbSpouse.Save();
					                }
				                }
			                }
			                // nullRel is set on every path that reaches here, whether matched,
			                // completed or created.
			                rId = nullRel.ID;
                    	
			                // Nature and Status follow the same rule as the Husband branch: they
			                // are written only when the nature differs.
			                int nature = (int)SyncTransforms.Default.GetFtmRelationshipNature(sr.Nature);
                            if(nature != nullRel.Nature)
                            {
                                nullRel.Status = 1;
                                nullRel.Nature = nature;
                                nullRel.Save();
                            }
			                sr.Id = rId.ToString();
                            String generatedCompositeId = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(sr, rId);
                            sr.ClientId = generatedCompositeId;
                            // The new record id is stored under the pair's union key through
                            // AddDbRelationshipId.
                            AddDbRelationshipId(mergedRelationshipXref, nullRel.ID);
                        }
                    }
                    // The queue is released once every entry has been handled.
                    noOwnerSpouseRelationships = null;
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown, which stops the parents pass.
                SyncLog.AddLogEntry(string.Format(" Add the OwnerId to the husband relationships fail with exception {0}", ex.ToString()));
                throw;
            }
            
	        //Now we Should have all the existing Relationships.  We can go through and create parents-child relationships
	        //Spouses are created with One Parent.  If we find more then one we'll have to Merge Them
            Dictionary<int, IDbPerson> availableParents = null;
            // Maps a parent id to the child relationship id made for the current child, so the
            // final loop can rewrite that child's Father and Mother ClientIds.
            Dictionary<int, int> peopleWhoWillBeParents = null;
            // Holds the last changed Father or Mother relationship seen for the current child;
            // later checks compare its Target and use its Nature and AmtId.
            Relationship parentRelationship = null;
            // Collects ids of parents named in Preferred Father or Mother relationships; it is
            // never cleared, so it accumulates across every child of this pass.
            List<int> preferredChildren = new List<int>();

            // From here the progress count is the number of children rather than all people.
            numSharedPeople = availableChildren.Count;
            NotifyProcessingTextChanged(string.Format(GlobalStrings.ProcessRelationshipsDetermineParentsFormatting, 0, numSharedPeople));
            for (int i = 0; i < numSharedPeople; i++)
            {
                sharedPerson = availableChildren[i];
                if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonHash(sharedPerson.AmtId)) || sharedPerson.Operation == OperationType.Ignore)
                {
                    continue;
                }
                dbSelf = GetFtmPerson(sharedPerson, 0);
                if (dbSelf == null)
                {
                    continue;
                }
                hb = wf = null;
                parentRelationship = null;
                // Sized to the child's relationship count and keyed by local person id, so the
                // same parent from Father and Mother relationships appears once.
                availableParents = new Dictionary<int, IDbPerson>(sharedPerson.Relationships.Count);
                bool onlyOneAvailableParent = false; //one parent may be null
                for (int j = 0; j < sharedPerson.Relationships.Count; j++)
                {
                    relationship = sharedPerson.Relationships[j];
                    // The AmtId is parsed before filtering so the composite's Target can be
                    // checked against people deleted locally.
                    RelationshipComposite relComposite = new RelationshipComposite();
                    relComposite.ParseAmtRelationship(relationship.AmtId);
                    if (relationship.Operation == OperationType.None ||
                        relationship.Operation == OperationType.Ignore ||
                        WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedRelationshipHash(relationship.AmtId)) ||
                        WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonHash(relComposite.Target)))
                    {
                        continue;
                    }
                    // Father and Mother targets are read as local ids; a target with no record
                    // adds nothing, but still becomes parentRelationship.
                    if (relationship.Role == Role.Father)
                    {
                        parentRelationship = relationship;
                        hb = FtmDatabase.DbPersonManager.Get(Convert.ToInt32(relationship.Target));
                        if (hb != null)
                        {
                            if (!availableParents.ContainsKey(hb.ID))
                            {
                                availableParents.Add(hb.ID, hb);
                            }
                            if (relationship.Preferred)
                            {
                                if (!preferredChildren.Contains(hb.ID))
                                    preferredChildren.Add(hb.ID);
                            }
                            // ClientId gets a composite with relationship id 0 here; the final
                            // loop overwrites it when a child relationship is found for this
                            // parent.
                            var generatedParentCompId = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(relationship, 0);
                            relationship.ClientId = generatedParentCompId;
                        }
                    }
                    else if (relationship.Role == Role.Mother)
                    {
                        parentRelationship = relationship;
                        wf = FtmDatabase.DbPersonManager.Get(Convert.ToInt32(relationship.Target));
                        if (wf != null)
                        {
                            if (!availableParents.ContainsKey(wf.ID))
                            {
                                availableParents.Add(wf.ID, wf);
                            }
                            if (relationship.Preferred)
                            {
                                if (!preferredChildren.Contains(wf.ID))
                                    preferredChildren.Add(wf.ID);
                            }
                            var generatedParentCompId = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(relationship, 0);
                            relationship.ClientId = generatedParentCompId;
                        }
                    }
                }
                // Computed before existing local parents are merged in below, so it reflects only
                // the parents named in the download.
                onlyOneAvailableParent = availableParents.Count == 1;
                // In an incremental sync, parents from the child's existing local child records
                // are merged in so those links are kept.
                if (_isIncrementalSync && availableParents.Count > 0)
                {
                    var parentSoleParent = onlyOneAvailableParent ? availableParents.Values.First() : null;
                    // Only the sole parent's first record is checked; when both of its sides are
                    // filled, no attachment to a half-filled record is attempted below.
                    var parentHasNoFatherAndMotherTwo = parentSoleParent != null && parentSoleParent.Relationships.Count > 0 && parentSoleParent.Relationships[0].Person1ID > 0 && parentSoleParent.Relationships[0].Person2ID > 0;
                    var dbExistingChildRels = FtmDatabase.DbChildRelationshipManager.GetChildRelationships(dbSelf);
                    if (dbExistingChildRels != null && dbExistingChildRels.Count > 0)
                    {
                        foreach (IDbChildRelationship cr in dbExistingChildRels)
                        {
                            var existinRel = FtmDatabase.DbRelationshipManager.Get(cr.RelationshipId);
                            if (existinRel != null)
                            {
                                // The sex value held in unknownParent rules out attaching when
                                // either person has it.
                                string unknownParent = "2";
                                bool hasPerson1 = existinRel.Person1ID > 0;
                                bool hasPerson1Upload = availableParents.ContainsKey(existinRel.Person1ID);
                                // A Person1 missing from the download is added as a parent. When
                                // there is a sole parent, the record's Person2 is empty, both
                                // sexes are known and differ, and the person is new since the last
                                // sync, the sole parent fills Person2 if allowed, or else the
                                // child record is removed.
                                if (hasPerson1 && !hasPerson1Upload)
                                {
                                    IDbPerson dbP1 = FtmDatabase.DbPersonManager.Get(existinRel.Person1ID);
                                    if (dbP1 != null)
                                    {
                                        availableParents.Add(existinRel.Person1ID, dbP1);
                                        if (!parentHasNoFatherAndMotherTwo && parentSoleParent != null)
                                        {
                                            if ( existinRel.Person2ID == 0 && dbP1.Sex != parentSoleParent.Sex && dbP1.Sex != unknownParent && parentSoleParent.Sex != unknownParent && IsObjectNewSinceLastSync(dbP1.SyncVersion, _syncManager.GetPersonAmtId(dbP1.ID)))
											{
												if (CanAttachSpouseToNullRelationship(dbP1, parentSoleParent, existinRel, false))
												{
													existinRel.Person2ID = parentSoleParent.ID;
													existinRel.Save();
													parentHasNoFatherAndMotherTwo = true;
													if (parentSoleParent.PreferredRelationshipId == 0)
													{
														SetPreferredRelationship(parentSoleParent, existinRel);
														parentSoleParent.Save();
													}
													// parentRelationship is set here because
													// availableParents could only be non-empty after a
													// Father or Mother relationship was read for this
													// child.
													SyncUpNewAmtSpouseToFtmChildren(existinRel, parentSoleParent, dbP1, parentRelationship.AmtId, true);
												}
												else
												{
													FtmDatabase.DbChildRelationshipManager.RemoveObject(cr);
												}
											}
                                        }
                                    }
                                }
                                // Mirrors the Person1 check for Person2: a missing Person2 is
                                // added as a parent, and the sole parent may be placed into an
                                // empty Person1.
                                bool hasPerson2 = existinRel.Person2ID > 0;
                                bool hasPerson2Upload = availableParents.ContainsKey(existinRel.Person2ID);
                                if (hasPerson2 && !hasPerson2Upload)
                                {
                                    IDbPerson dbP2 = FtmDatabase.DbPersonManager.Get(existinRel.Person2ID);
                                    if (dbP2 != null)
                                    {
                                        availableParents.Add(existinRel.Person2ID, dbP2);
                                        if (!parentHasNoFatherAndMotherTwo && parentSoleParent != null)
                                        {
                                            if (existinRel.Person1ID == 0  && dbP2.Sex != parentSoleParent.Sex && dbP2.Sex != unknownParent && parentSoleParent.Sex != unknownParent && IsObjectNewSinceLastSync(dbP2.SyncVersion, _syncManager.GetPersonAmtId(dbP2.ID)))
                                            {
												if (CanAttachSpouseToNullRelationship(dbP2, parentSoleParent, existinRel, false))
												{
													existinRel.Person1ID = parentSoleParent.ID;
													existinRel.Save();
													parentHasNoFatherAndMotherTwo = true;
													if (parentSoleParent.PreferredRelationshipId == 0)
													{
														SetPreferredRelationship(parentSoleParent, existinRel);
														parentSoleParent.Save();
													}
													SyncUpNewAmtSpouseToFtmChildren(existinRel, parentSoleParent, dbP2, parentRelationship.AmtId, true);
												}
												else
												{
													FtmDatabase.DbChildRelationshipManager.RemoveObject(cr);
												}
											}
                                        }
                                    }
                                }
                                // With a single downloaded parent, a record holding the father in
                                // Person2 or the mother in Person1 has its sides swapped. Example:
                                // Person1 8, Person2 3 and father 3 becomes Person1 3, Person2 8.
                                if (onlyOneAvailableParent)
                                {
                                    bool fatherIsPerson2 = hasPerson2 && hasPerson2Upload && hb != null && existinRel.Person2ID == hb.ID;
                                    bool motherIsPerson1 = hasPerson1 && hasPerson1Upload && wf != null && existinRel.Person1ID == wf.ID;
                                    if (fatherIsPerson2 || motherIsPerson1)
                                    {
                                        int owner1Id = fatherIsPerson2 ? parentSoleParent.ID : existinRel.Person2ID;
                                        int owner2Id = motherIsPerson1 ? parentSoleParent.ID : existinRel.Person1ID;
                                        existinRel.Person1ID = owner1Id;
                                        existinRel.Person2ID = owner2Id;
                                        existinRel.Save();
                                        if (parentSoleParent.PreferredRelationshipId == 0)
                                        {
                                            SetPreferredRelationship(parentSoleParent, existinRel);
                                            parentSoleParent.Save();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Only children with at least one parent reach this block; the rest just advance
                // progress.
                if (availableParents.Count > 0)
                {
                    IList<IDbRelationship> relationships;
                    Relationship parentRelationShip;
                    IDbRelationship HusbWifeRelationship = null;
                    IDbRelationship HusbWifeNullRelationship = null;
                    // A local copy used inside the lambdas below, because dbSelf is the shared
                    // method-level variable.
                    IDbPerson dbSelfYet = dbSelf;
                    List<IDbRelationship> dbRelationships = null;
                    // Keyed "coupleRecordId|childId", so two parents that share a couple record
                    // produce a single child relationship.
                    createdRelationships = new Dictionary<string, int>(availableParents.Count);
                    peopleWhoWillBeParents = new Dictionary<int, int>(availableParents.Count);
                    foreach (IDbPerson parent in availableParents.Values)
                    {
                        // A parent whose "parent|child" key was not indexed in step one gets no
                        // child relationship here.
                        string createdRelsParentAdd = string.Format("{0}|{1}", parent.ID, dbSelf.ID);
                        if (parentRelationships.TryGetValue(createdRelsParentAdd, out parentRelationShip))
                        {
			                //Epp-1327 We must post this person back to upload, because the AMT ID is going to be different since we have two Amt ids for the child. We don't want to send back the one we didnt Match
                            Relationship syncUpRelationship = null;
                            Person syncUpPerson = null;
                            bool parentHasRelationship = true;
                            bool uploadRelationshipAdded = true;
                            bool syncUpMarriedPersonID = false;
                            bool nullRelationshipHaveSpouse = false;
                            // With one parent and an upload project present, the child's upload
                            // entry is found or built and marked Modified; parentHasRelationship
                            // false lets the check below run for this parent.
                            if(onlyOneAvailableParent && _projectToUpload != null)
                            {
                                syncUpPerson = _projectToUpload.People.Where(p => p.ClientId == dbSelfYet.ID.ToString()).FirstOrDefault();
                                if (syncUpPerson == null)
                                {
                                    // A newly built upload person is added to _projectToUpload
                                    // only when a relationship is actually attached to it.
                                    syncUpPerson = new Person {AmtId = sharedPerson.AmtId, Id = dbSelfYet.ID.ToString()};
                                    syncUpPerson.ClientId = syncUpPerson.Id;
                                    syncUpMarriedPersonID = true;
                                }

                                syncUpPerson.Operation = OperationType.Modified;
                                parentHasRelationship = false;
                            }

							HusbWifeNullRelationship = null;
							// Each of the parent's records is tested; one holding the parent and
							// another available parent becomes the record for this child, and a
							// record with the other side empty is remembered as a fallback, the
							// last one winning.
							relationships = FtmDatabase.DbRelationshipManager.GetRelationships(parent);
							dbRelationships = new List<IDbRelationship>(availableParents.Count);
							foreach (IDbRelationship parentRel in relationships)
							{
								HusbWifeRelationship = null;
								if (parentRel.Person1ID > 0 && parentRel.Person1ID == parent.ID)
								{
									if (parentRel.Person2ID > 0 && availableParents.ContainsKey(parentRel.Person2ID))
									{
										HusbWifeRelationship = parentRel;
									}
									else if (_isIncrementalSync && onlyOneAvailableParent && relationships.Count == 1 && !IsObjectNewSinceThisSyncStarted(parentRel.SyncVersion, parentRel.ID, DbRelationship.Table.LinkTableID))
									{
										// this is in case of parent with multiple marriage, where research didn't merge old relationship to one with more children to merge
										// old relationship that doesn't have this parent as mother or father of child
										if (parentRel.Person2ID == 0)
										{
											//only one parent without more relationships
											HusbWifeRelationship = parentRel;
										}
										else
										{
											// only one parent without more relationships and this child is not one of their children
											Person fancyPants = _project.People.Where(p => p.Id == parent.ID.ToString()).FirstOrDefault();
											// The downloaded entry for the parent is looked up by
											// local id; when none exists the record is not used.
											if (fancyPants != null)
											{
												// Unchanged relationships get their Role refilled
												// from their AmtId before the Husband and Wife test,
												// so the project data itself is changed.
												var existingRelationships = fancyPants.Relationships.Where(r => r.Operation == OperationType.None).ToList();
												if (existingRelationships != null && existingRelationships.Count > 0)
												{
													foreach (var rel in existingRelationships)
													{
														RelationshipComposite relComposite = new RelationshipComposite();
														relComposite.ParseAmtRelationship(rel.AmtId);
														rel.Role = relComposite.Role;
													}
												}

												// verify this parent is not a child in any of his relationships
												var childInRelationship = fancyPants.Relationships.Where(r =>
			                                            r.Role == Role.Wife || r.Role == Role.Husband).ToList();
												// Used only when the parent has no Husband or Wife
												// relationship in the download.
												if(childInRelationship == null || childInRelationship.Count == 0)
												{
													HusbWifeRelationship = parentRel;
												}
											}
										}
									}
									else if(parentRel.Person2ID == 0)
									{
										// The parent sits in Person1 with Person2 empty.
										HusbWifeNullRelationship = parentRel;
									}
								}
								else if (parentRel.Person2ID > 0 && parentRel.Person2ID == parent.ID)
								{
									// Mirrors the Person1 branch for a parent stored in Person2.
									if (parentRel.Person1ID > 0 && availableParents.ContainsKey(parentRel.Person1ID))
									{
										HusbWifeRelationship = parentRel;
									}
									else if (_isIncrementalSync && onlyOneAvailableParent && relationships.Count == 1 && !IsObjectNewSinceThisSyncStarted(parentRel.SyncVersion, parentRel.ID, DbRelationship.Table.LinkTableID))
									{
										// this is in case of parent with multiple marriage, where research didn't merge old relationship to one with more children to merge
										// old relationship that doesn't have this parent as mother or father of child
										if (parentRel.Person1ID == 0)
										{
											//only one parent without more relationships
											HusbWifeRelationship = parentRel;
										}
										else
										{
											// only one parent without more relationships and this child is not one of their children
											Person fancyPants = _project.People.Where(p => p.Id == parent.ID.ToString()).FirstOrDefault();
											// Same lookup and Role refill as the Person1 side.
											if (fancyPants != null)
											{

												var existingRelationships = fancyPants.Relationships.Where(r => r.Operation == OperationType.None).ToList();
												if (existingRelationships != null && existingRelationships.Count > 0)
												{
													foreach (var rel in existingRelationships)
													{
														RelationshipComposite relComposite = new RelationshipComposite();
														relComposite.ParseAmtRelationship(rel.AmtId);
														rel.Role = relComposite.Role;
													}
												}

												// verify this parent is not a child in any of his relationships
												var childInRelationship = fancyPants.Relationships.Where(r =>
			                                            r.Role == Role.Wife || r.Role == Role.Husband).ToList();
												if (childInRelationship == null || childInRelationship.Count == 0)
												{
													HusbWifeRelationship = parentRel;
												}
											}
										}
									}
									else if(parentRel.Person1ID == 0)
									{
										// The parent sits in Person2 with Person1 empty.
										HusbWifeNullRelationship = parentRel;
									}
								}

                                // Runs at most once per parent: testParent is the other person on
                                // the matched record, or the parent itself when no person comes
                                // back for that side and there is only one parent.
                                if (!parentHasRelationship && syncUpPerson != null && HusbWifeRelationship != null && parentRelationship != null)
                                {
									var testParent = FtmDatabase.DbPersonManager.Get(HusbWifeRelationship.Person1ID == parent.ID ? HusbWifeRelationship.Person2ID : HusbWifeRelationship.Person1ID);
									if (testParent == null && onlyOneAvailableParent)
									{
										testParent = FtmDatabase.DbPersonManager.Get(HusbWifeRelationship.Person1ID == parent.ID ? HusbWifeRelationship.Person1ID : HusbWifeRelationship.Person2ID);
									}

									// Acts only when that person differs from the downloaded
									// parent's Target.
									if (testParent != null && !testParent.ID.ToString().Equals(parentRelationship.Target))
									{
								        // When testParent is not the child, an Added, Preferred
								        // relationship from the child to testParent is prepared,
								        // with the role chosen from testParent.Sex; it is attached
								        // only after a child relationship id is known.
								        if (dbSelfYet.ID != testParent.ID)
								        {
								            //for single parent families in AMT where you have persons that are in the same family but are the mother or father of different families
								            //inthe case where they are one of the mothers, they could be the slave, so its okay if one of their mothers or fathers have a relationship, send it back
								            syncUpRelationship = new Relationship();
								            syncUpRelationship.Operation = OperationType.Added;
								            syncUpRelationship.Preferred = true;
								            syncUpRelationship.Nature = parentRelationship.Nature;
								            syncUpRelationship.Source = dbSelfYet.ID.ToString();
								            syncUpRelationship.Target = testParent.ID.ToString();
								            syncUpRelationship.Role = (testParent.Sex == "0" ? Role.Father : Role.Mother);
								            uploadRelationshipAdded = false;
								        }
								        else
								        {
								            // this is the case of mother with one father amt is out of date and doesn't have still the original
								            // the originaln mother of the child is now giving origanla relationship part of his shared tree

								            var otherParent = testParent.ID == HusbWifeRelationship.Person1ID ? HusbWifeRelationship.Person2ID : HusbWifeRelationship.Person1ID;
								            // When the child itself sits on the parent's record,
								            // the child's downloaded Father or Mother relationship
								            // to the other person is sent back as Ignore, the
								            // record is dropped, and nullRelationshipHaveSpouse
								            // stops a new single-parent record from being created.
								            var outOfSyncRelationship = sharedPerson.Relationships.FirstOrDefault(r => (r.Role == Role.Father || r.Role == Role.Mother) && r.Target == otherParent.ToString());
								            if (outOfSyncRelationship != null)
								            {
								                // send back the out of sync relationship 
								                syncUpRelationship = new Relationship();
								                syncUpRelationship.Operation = OperationType.Ignore;
								                syncUpRelationship.AmtId = outOfSyncRelationship.AmtId;
								                syncUpRelationship.Source = outOfSyncRelationship.Source;
								                syncUpRelationship.Target = outOfSyncRelationship.Target;
								                syncUpRelationship.Role = outOfSyncRelationship.Role;
								                syncUpRelationship.ClientId = outOfSyncRelationship.ClientId;
								                syncUpPerson.Relationships.Add(syncUpRelationship);
								                if (syncUpMarriedPersonID)
								                {
								                    _projectToUpload.People.Add(syncUpPerson);
								                }
								                uploadRelationshipAdded = true;
								            }
								            nullRelationshipHaveSpouse = true;
								            HusbWifeRelationship = null;
								        }
	                                    parentHasRelationship = true;
									}
                                }

                                // The same record reached from several parents is kept once.
                                if (HusbWifeRelationship != null && !dbRelationships.Contains(HusbWifeRelationship))
                                {
                                    dbRelationships.Add(HusbWifeRelationship);
                                }
                            }
							// With no usable record, no half-filled fallback and no dropped record
							// as above, a new record with only this parent is created for the
							// child and made preferred when the parent has none.
							if (dbRelationships.Count == 0 && HusbWifeNullRelationship == null && !nullRelationshipHaveSpouse)
							{
								HusbWifeRelationship = CreateRelationship(parent, null, sharedPerson);
								if (parent.PreferredRelationshipId == 0)
								{
									SetPreferredRelationship(parent, HusbWifeRelationship);
								}
								dbRelationships.Add(HusbWifeRelationship);
							}
							else if (dbRelationships.Count == 0 && HusbWifeNullRelationship != null)
							{
								dbRelationships.Add(HusbWifeNullRelationship);
							}

							foreach (IDbRelationship dbHusbWifRel in dbRelationships)
							{
								int crId = 0;
								bool newInMemoryChildRelationship = true;
								IDbChildRelationship childRelationship = null;
								// Example: father 3 and mother 8 share record 40 for child 12; the
								// first parent creates the child relationship under "40|12" and
								// the second reuses it.
								string generatedChildRelId = string.Format("{0}|{1}", dbHusbWifRel.ID, dbSelf.ID);
								if (!createdRelationships.TryGetValue(generatedChildRelId, out crId))
								{
									// In an incremental sync, an existing child relationship for
									// this child on the record is reused rather than duplicated.
									if (_isIncrementalSync)
									{
										if (dbHusbWifRel.ChildRelationships != null)
										{
											foreach (IDbChildRelationship cr in dbHusbWifRel.ChildRelationships)
											{
												if (cr.PersonId == dbSelfYet.ID)
												{
													childRelationship = cr;
													crId = cr.ID;
													break;
												}
											}
										}
									}
								}
								else
								{
									newInMemoryChildRelationship = false;
								}

								// A crId of 0 means no child relationship was found or recorded,
								// so one is created on the record.
								if (crId == 0)
								{
									childRelationship = dbHusbWifRel.CreateChildRelationship(dbSelfYet);
									crId = childRelationship.ID;
								}
								// A crId reused from createdRelationships has no loaded object
								// yet, so it is fetched by id.
								if (childRelationship == null)
								{
									childRelationship = FtmDatabase.DbChildRelationshipManager.Get(crId);
								}
								bool isResolvedHusbWife = false;
								// The nature comes from the indexed parentRelationShip; the other
								// parent's id is Source for a Spouse entry and Target otherwise,
								// and it decides whether Nature1 or Nature2 is set.
								int ftmNature = (int)SyncTransforms.Default.GetFtmRelationshipNature(parentRelationShip.Nature);
								int otherRelParentId;
								if (Int32.TryParse(parentRelationShip.Role == Role.Spouse
													? parentRelationShip.Source
													: parentRelationShip.Target, out otherRelParentId))
								{
									if (otherRelParentId > 0)
									{
										if (dbHusbWifRel.Person1ID == otherRelParentId)
										{
											if (childRelationship.Nature1 != ftmNature)
											{
												childRelationship.Nature1 = ftmNature;
											}
										}
										else if (dbHusbWifRel.Person2ID == otherRelParentId)
										{
											if (childRelationship.Nature2 != ftmNature)
											{
												childRelationship.Nature2 = ftmNature;
											}
										}
										childRelationship.Save();
										// True when any child processed so far named this parent
										// in a Preferred relationship.
										isResolvedHusbWife = preferredChildren.Contains(otherRelParentId);
									}
								}
								// When the id does not parse, TryParse leaves it 0 and that is the
								// key recorded.
								if (!peopleWhoWillBeParents.ContainsKey(otherRelParentId))
								{
									peopleWhoWillBeParents.Add(otherRelParentId, crId);
								}
								// Both ClientId and Id now point at the child relationship rather
								// than the couple record.
								String crCompositeId = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(parentRelationShip, crId);
								parentRelationShip.ClientId = crCompositeId;
								parentRelationShip.Id = crId.ToString();
                                // The child gets this child relationship as preferred when it has
                                // none; in an incremental sync a preferred parent can also move
                                // the preference to it.
                                if (dbSelfYet.PreferredChildRelationshipId == 0)
                                {
                                    dbSelfYet.PreferredChildRelationshipId = crId;
                                    dbSelfYet.Save();
                                }
                                else if (_isIncrementalSync && isResolvedHusbWife && dbSelfYet.PreferredChildRelationshipId != crId)
                                {
                                    dbSelfYet.PreferredChildRelationshipId = crId;
                                    dbSelfYet.Save();
                                }
                                // Recorded only when new, so a second parent sharing the record
                                // does not add the key twice.
                                if (newInMemoryChildRelationship)
								{
									createdRelationships.Add(generatedChildRelId, crId);
								}

								// The prepared upload relationship gets its id from this child
								// relationship and is attached once, unless the upload person
								// already has it or the download already holds the same AMT
								// relationship for this child and parent.
								if(!uploadRelationshipAdded && syncUpRelationship != null)
								{
									uploadRelationshipAdded = true;
                                    syncUpRelationship.Id = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(syncUpRelationship, crId);
                                    if(syncUpPerson.Relationships.Where(r => r.Id == syncUpRelationship.Id.ToString()).FirstOrDefault() == null)
                                    {
                                        //make sure we don't already have this relationship from the AMT offline tree
                                        bool isUploaded = true;
                                        Person otherParentInDownload = _project.People.Where(p => p.Id == syncUpRelationship.Target).FirstOrDefault();
                                        if(otherParentInDownload != null && !String.IsNullOrEmpty(syncUpPerson.AmtId) && !String.IsNullOrEmpty(otherParentInDownload.AmtId))
                                        {
                                            var targetObjRef = SyncTransforms.Default.GetAmtRelationshipCompositeId(syncUpPerson.AmtId, otherParentInDownload.AmtId, syncUpRelationship.Role);
                                            var parentinLastSyncDown = _project.People.Where(p => p.AmtId == syncUpPerson.AmtId).FirstOrDefault();
                                            if(parentinLastSyncDown != null && parentinLastSyncDown.Relationships.Where(r => r.AmtId == targetObjRef).FirstOrDefault() != null)
                                            {
                                                isUploaded = false;
                                            }
                                        }
                                        if(isUploaded)
                                        {
                                            AddPeopleReferencedForUpload(syncUpRelationship);
                                            syncUpPerson.Relationships.Add(syncUpRelationship);
                                            if (syncUpMarriedPersonID)
                                            {
                                                _projectToUpload.People.Add(syncUpPerson);
                                            }
                                        }
                                    }
								}
							}
                        }
                    }

                    // After all parents are linked, every changed Father or Mother relationship
                    // whose target became a parent gets its ClientId rebuilt with the child
                    // relationship id, replacing the id 0 composite set earlier.
                    for (int j = 0; j < sharedPerson.Relationships.Count; j++)
                    {
                        relationship = sharedPerson.Relationships[j];
                        if (relationship.Operation == OperationType.None ||
                            relationship.Operation == OperationType.Ignore ||
                            WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedRelationshipHash(relationship.AmtId)))
                        {
                            continue;
                        }

                        if (relationship.Role == Role.Father || relationship.Role == Role.Mother)
                        {
                            int parentId = Convert.ToInt32(relationship.Target);
                            int relId;
                            if (peopleWhoWillBeParents.TryGetValue(parentId, out relId))
                            {
                                String relCompositeId = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(relationship, relId);
                                relationship.ClientId = relCompositeId;
                            }
                        }
                    }
                }
                // Counted for every child, skipped ones included, like the earlier passes.
                NotifyRecordsProcessed(++updatedPeopleCount);
                if (((i + 1) % notificationLimit) == 0 || (i + 1) == numSharedPeople)
                {
                    NotifyProcessingTextChanged(string.Format(GlobalStrings.ProcessRelationshipsDetermineParentsFormatting, (i + 1), numSharedPeople));
                }
            }
        }

    }
}
