/*
 * Builds the pieces of a sync export that concern facts, media links and dates: key strings for
 * objects recorded as deleted on amt, artifact references that tie media to facts, sources and
 * persons, fact records with their sync operation, BET date strings, and a source object built
 * from a master source. GetMediaReferences fills a per-person dictionary of ArtifactReference
 * keyed by media Guid. DeleteMediaReferences then compares that dictionary with the references
 * _syncManager reports for the person and adds delete entries to the same dictionary, so it has to
 * run after every GetMediaReferences call for that person. The methods share _isIncrementalSync,
 * _syncableMedia, _deletedMedia, _mediaReferenced and _mediaFilesCache, and call WasDeletedOnAmt
 * with the keys built here so they don't resend what amt already removed.
 */
using FTM.Data.DB;
using FTM.Sync.Data;
using MyFamily.Shared;
using MyFamily.Shared.Data;
using MyFamily.Shared.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using static FTM.Sync.Manager.SyncManager;
using FTM.Sync.Manager;
using System.Collections;
using FTM.Sync.Shared;
using System.Runtime.InteropServices;
using Identity = FTM.Sync.Data.Identity;

namespace FTM.Export
{
    public partial class VeldaniaSyncExportProvider : ExportProvider
    {
        /// <summary>
        /// The letter prefix marks the kind of object, so equal amt IDs of a source and a person
        /// give different keys, for example "S12" and "P12".
        /// </summary>
        public static string GetDeletedSourceHash(string sourceAmtID)
        {
            return string.Format("S{0}", sourceAmtID);
        }

        public static string GetDeletedPersonHash(string personAmtID)
        {
            return string.Format("P{0}", personAmtID);
        }

        public static string GetDeletedWebLinkHash(string webLinkAmtID)
        {
            return string.Format("W{0}", webLinkAmtID);
        }

        /// <summary>
        /// Fact keys also carry the owner, so the same fact amt ID under two owners gives two keys:
        /// ("12", 7) gives "F12O7".
        /// </summary>
        public static string GetDeletedFactHash(string factAmtID, long ownerId)
        {
            return string.Format("F{0}O{1}", factAmtID, ownerId.ToString());
        }

        public static string GetDeletedRelationshipHash(string relationshipAmtID)
        {
            return string.Format("Rel{0}", relationshipAmtID);
        }

        public static string GetDeletedPersonNoteHash(string noteAmtID)
        {
            return string.Format("PN{0}", noteAmtID);
        }

        public static string GetDeletedPersonCitationHash(string citationAmtID)
        {
            return string.Format("PC{0}", citationAmtID);
        }

        public static string GetDeletedCitationReferenceHash(string citationRefAmtID)
        {
            return string.Format("CRef{0}", citationRefAmtID);
        }

        /// <summary>
        /// Returns null when either ID is null or empty; otherwise ("A1", "B2") gives "A1|B2", the
        /// key under which a single media-to-owner link is checked with WasDeletedOnAmt.
        /// </summary>
        public static string GetDeletedMediaReferenceHash(string objectAmtId, string refAmtId)
        {
            if (string.IsNullOrEmpty(objectAmtId) || string.IsNullOrEmpty(refAmtId)) return null;
            //media reference hash = objectId!objectAmtId|linkId!refAmtId
            return string.Format("{0}|{1}", objectAmtId, refAmtId);
        }

        /// <summary>
        /// For one owner object, finds its linked media files and, for each media file that is
        /// syncable and not deleted, gets or creates the ArtifactReference for that media's Guid
        /// and adds a fact, citation or person reference to it, depending on ownerType. ownerID is
        /// the person the link is filed under, and amtId and ftmClientId identify the owner itself.
        /// </summary>
        private void GetMediaReferences(IDbDataObject dbObject,
                                     string ftmClientId, string amtId, OwnerType ownerType,
                                     int ownerID,
                                     Dictionary<Guid, ArtifactReference> _currentArtifactReferences)
        {
            var objectId = dbObject.ID;
            var tableName = dbObject.Table.TableName;

            // The key pairs the row ID with the table name because IDs from different tables can
            // be equal.
            var key = new MediaFileCacheKey(objectId, tableName);
            List<MediaFileCacheItem> mediaFiles = null;
            if (!_mediaFilesCache.TryGetValue(key, out mediaFiles))
            {
                IList<IDbMediaFile> dbMediaFiles = null;

                // Owner types without a case leave dbMediaFiles null, and that null is cached like
                // any other result.
                switch (ownerType)
                {
                    case OwnerType.Fact:
                        dbMediaFiles = ((IDbFact)dbObject).MediaFiles;
                        break;

                    case OwnerType.Source:
                        dbMediaFiles = ((IDbSource)dbObject).MediaFiles;
                        break;

                    case OwnerType.MasterSource:
                        dbMediaFiles = ((IDbMasterSource)dbObject).MediaFiles;
                        break;

                    case OwnerType.Person:
                        dbMediaFiles = ((IDbPerson)dbObject).MediaFiles;
                        break;

                    case OwnerType.Relationship:
                        dbMediaFiles = ((IDbRelationship)dbObject).MediaFiles;
                        break;

                    default:
                        break;
                }

                //we need to get all data into memory for performance
                mediaFiles = dbMediaFiles?.Where(dbFile => dbFile != null)
                                         .Select(dbFile => MediaFileCacheItem.Create(dbFile))
                                         .ToList();

                //like this even if null we do not have to go to db again
                _mediaFilesCache.Add(key, mediaFiles);
            }

            // The owner person ID is pooled once here and reused for every person reference made
            // in the loop.
            string ownerIdStr = this.GetStringFromPool(ownerID.ToString());

            if (mediaFiles != null && mediaFiles.Count > 0)
            {
                foreach (MediaFileCacheItem mediaFile in mediaFiles)//db media link
                {
                    // In an incremental sync, media that was deleted gets no references at all.
                    if (_isIncrementalSync && _deletedMedia.Contains(mediaFile.ID))
                    {
                        continue;
                    }
                    string objAmtId;
                    // Media missing from _syncableMedia is skipped; the value found is the
                    // artifact's amt ID, used as AmtId on the reference.
                    if (_syncableMedia.TryGetValue(mediaFile.ID, out objAmtId))//media reference added or modified, because media was added before anyway
                    {
                        // The media link is read only in an incremental sync; in a full sync it
                        // stays null and GetMediaLinkOperation returns Insert before reading it.
                        IDbMediaLink dbMediaLink = _isIncrementalSync ? _dataManager.NextDB.DbMediaLinkManager.GetMediaLink(mediaFile.ID, dbObject) : null;

                        // Records the artifact amt ID as referenced so it is counted once, except
                        // for links owned by a master source.
                        if (_isIncrementalSync &&
                            ownerType != FTM.Sync.Manager.SyncManager.OwnerType.MasterSource &&//do not send duplicated media on amt (object id with amt id can have mant mediaref!!!)
                            !_mediaReferenced.Contains(objAmtId))
                        {
                            _mediaReferenced.Add(objAmtId);
                        }
                        ArtifactReference mediaRef = null;
                        // Every owner linked to the same media file adds its reference to this one
                        // shared ArtifactReference, found by the media Guid.
                        if (!_currentArtifactReferences.TryGetValue(mediaFile.Guid, out mediaRef))
                        {
                            mediaRef = new ArtifactReference() { Id = (mediaFile.ID).ToString(), AmtId = objAmtId, CreateDate = mediaFile.CreateDate, UpdateDate = mediaFile.UpdateDate };
                            _currentArtifactReferences.Add(mediaFile.Guid, mediaRef);
                        }
                        // Finds the artifact with this amt ID by scanning the project's artifacts;
                        // it is always null in a full sync.
                        Artifact syncObject = _isIncrementalSync ? _syncProject.Artifacts.Where(a => a.AmtId == objAmtId).FirstOrDefault() : null;
                        if (ownerType == OwnerType.Fact)
                        {
                            FactReference factMediaRef = new FactReference()
                            {
                                Id = ftmClientId,
                                AmtId = amtId,
                                Operation = this.GetMediaLinkOperation(amtId, dbMediaLink, syncObject, ftmClientId, ownerType),
                                PersonId = ownerIdStr,
                                FactId = dbObject.ID.ToString(),
                                ClientId = ftmClientId
                            };
                            // In a full sync the link is always added; in an incremental sync it
                            // is dropped when this artifact-to-fact link was deleted on amt.
                            if (!_isIncrementalSync || !this.WasDeletedOnAmt(GetDeletedMediaReferenceHash(objAmtId, factMediaRef.AmtId)))
                                mediaRef.AddFactReference(factMediaRef);
                            // A fact link also files the media under the owning person, adding
                            // that person reference only once per person ID.
                            if (mediaRef.PersonReferences.FirstOrDefault(item => item.Id == ownerIdStr) == null)
                            {
                                PersonReference pr = new PersonReference() { Id = ownerIdStr };//it can only be owner's referenceid, not citation referenceid
                                mediaRef.AddPersonReference(pr);
                            }
                        }
                        else if (ownerType == OwnerType.Source)
                        {
                            CitationReference citationMediaRef = new CitationReference()
                            {
                                Id = ftmClientId,
                                AmtId = amtId,
                                Operation = this.GetMediaLinkOperation(amtId, dbMediaLink, syncObject, ftmClientId, ownerType),
                                ClientId = ftmClientId
                            };
                            // Same rule as for facts, keyed by the artifact amt ID and the
                            // citation's amt ID.
                            if (!_isIncrementalSync || !this.WasDeletedOnAmt(GetDeletedMediaReferenceHash(objAmtId, citationMediaRef.AmtId)))
                                mediaRef.AddCitationReference(citationMediaRef);
                            // As with facts, the owner person gets one plain reference with only
                            // its Id set.
                            if (mediaRef.PersonReferences.FirstOrDefault(item => item.Id == ownerIdStr) == null)
                            {
                                PersonReference pr = new PersonReference() { Id = ownerIdStr };//it can only be owner's referenceid, not citation referenceid
                                mediaRef.AddPersonReference(pr);
                            }
                        }
                        else if (ownerType == OwnerType.Person || ownerType == OwnerType.Relationship)
                        {
                            PersonReference ownerMediaRef = new PersonReference()
                            {
                                Id = ftmClientId,
                                AmtId = amtId,
                                Operation = this.GetMediaLinkOperation(amtId, dbMediaLink, syncObject, ftmClientId, ownerType),
                                ClientId = ftmClientId
                            };
                            // For person and relationship owners the owner reference itself is the
                            // person reference, so no second entry is added.
                            if (!_isIncrementalSync || !this.WasDeletedOnAmt(GetDeletedMediaReferenceHash(objAmtId, ownerMediaRef.AmtId)))
                                mediaRef.AddPersonReference(ownerMediaRef);
                        }
                    }
                }
            }
        }

        /// <param name="_currentPerson">amt person</param>
        private void DeleteMediaReferences(MyFamily.Shared.Interfaces.IPerson _currentPerson, Dictionary<System.Guid, ArtifactReference> _currentArtifactReferences, FTM.Sync.Data.Person _currentSyncPerson)
        {
            // Finds links that exist on amt for this person but were not rebuilt locally, and adds
            // them as delete operations to _currentArtifactReferences. A full sync resends
            // everything, so there is nothing to delete and it returns at once.
            if (!_isIncrementalSync) return;

            // Reads the artifact references amt holds for the current person.
            List<ArtifactReference> amtArtifactRefs = _syncManager.GetMediaReferences((long)(int)_currentPerson.ID);//gets artifactrefs from amt
            if (amtArtifactRefs != null && amtArtifactRefs.Count > 0)
            {
                // Builds lookup lists of what GetMediaReferences produced: (artifact amt ID, fact
                // ID) pairs, (artifact amt ID, citation ID) pairs, and the artifact amt IDs that
                // have any person reference.
                List<KeyValuePair<string, string>> factIDRefs = new List<KeyValuePair<string, string>>();
                List<KeyValuePair<string, string>> citationIDRefs = new List<KeyValuePair<string, string>>();
                List<string> personIDRefs = new List<string>();
                foreach (FTM.Sync.Data.ArtifactReference artifactRef in _currentArtifactReferences.Values)
                {
                    if (artifactRef.FactReferences != null && artifactRef.FactReferences.Count > 0)
                    {
                        foreach (FTM.Sync.Data.FactReference factRefItem in artifactRef.FactReferences)
                        {
                            factIDRefs.Add(new KeyValuePair<string, string>(artifactRef.AmtId, factRefItem.Id));
                        }
                    }
                    if (artifactRef.CitationReferences != null && artifactRef.CitationReferences.Count > 0)
                    {
                        foreach (FTM.Sync.Data.CitationReference citationRefItem in artifactRef.CitationReferences)
                        {
                            citationIDRefs.Add(new KeyValuePair<string, string>(artifactRef.AmtId, citationRefItem.Id));
                        }
                    }
                    if (artifactRef.PersonReferences != null && artifactRef.PersonReferences.Count > 0)
                    {
                        foreach (FTM.Sync.Data.PersonReference personRefItem in artifactRef.PersonReferences)
                        {
                            // One entry is added per person reference, so an amt ID can appear
                            // more than once; only Contains is used later, so repeats don't
                            // matter.
                            personIDRefs.Add(artifactRef.AmtId);
                        }
                    }
                }
                foreach (FTM.Sync.Data.ArtifactReference amtArtifactRef in amtArtifactRefs)
                {
                    // The amt artifact is mapped to a local media file ID; artifacts with no ID, a
                    // non-numeric ID or no local media file are skipped.
                    string ftmId = _syncManager.GetArtifactFtmIdByAmtId(amtArtifactRef.AmtId);
                    int mediaId;
                    if (!string.IsNullOrEmpty(ftmId) && int.TryParse(ftmId, out mediaId))
                    {
                        IDbMediaFile mediaFile=_dataManager.NextDB.DbMediaFileManager.Get(mediaId);
                        if(mediaFile!=null)

                        {
                            Boolean wasReferenceAdded = false; //we need this in order to access _currentArtifactReferences only once per record
                            ArtifactReference currentArtifactRef = null;
                            // If no local link to this media was built, an empty ArtifactReference
                            // is created so that delete entries have a place to go.
                            if (!_currentArtifactReferences.TryGetValue(mediaFile.Guid, out currentArtifactRef))
                            {
                                currentArtifactRef = new ArtifactReference() { Id = ftmId, AmtId = amtArtifactRef.AmtId, ClientId = ftmId };
                                _currentArtifactReferences.Add(mediaFile.Guid, currentArtifactRef);
                                wasReferenceAdded = true;
                            }

                            if (amtArtifactRef.FactReferences != null && amtArtifactRef.FactReferences.Count > 0)
                            {
                                foreach (FTM.Sync.Data.FactReference factRef in amtArtifactRef.FactReferences)
                                {
                                    // A fact link on amt whose client ID has no local pair under
                                    // the same artifact becomes a delete: Id takes the client ID
                                    // and AmtId is looked up again from it.
                                    if (!factIDRefs.Contains(new KeyValuePair<string, string>(amtArtifactRef.AmtId, factRef.ClientId)))
                                    {
                                        factRef.Id = factRef.ClientId;
                                        factRef.AmtId = _syncManager.GetFactAmtId(factRef.ClientId);
                                        factRef.Operation = OperationType.Delete;
                                        // The delete is sent only when the fact's amt ID is known
                                        // and neither the link nor the fact itself is already
                                        // recorded as deleted on amt; the artifact still counts as
                                        // referenced either way.
                                        if (!string.IsNullOrEmpty(factRef.AmtId) &&
                                            !this.WasDeletedOnAmt(GetDeletedMediaReferenceHash(amtArtifactRef.AmtId, factRef.AmtId)) &&
                                            !this.WasDeletedOnAmt(GetDeletedFactHash(factRef.AmtId, (int)_currentPerson.ID)))
                                            currentArtifactRef.AddFactReference(factRef);
                                        wasReferenceAdded = true;
                                    }
                                }
                            }
                            if (amtArtifactRef.CitationReferences != null && amtArtifactRef.CitationReferences.Count > 0)
                            {
                                foreach (FTM.Sync.Data.CitationReference citRef in amtArtifactRef.CitationReferences)
                                {
                                    // Citation links are handled like fact links, with client IDs
                                    // compared under the same artifact amt ID.
                                    if (!citationIDRefs.Contains(new KeyValuePair<string, string>(amtArtifactRef.AmtId, citRef.ClientId)))
                                    {
                                        citRef.Id = citRef.ClientId;
                                        citRef.AmtId = _syncManager.GetCitationAmtId(citRef.ClientId);
                                        citRef.Operation = OperationType.Delete;
                                        if (!string.IsNullOrEmpty(citRef.AmtId) &&
                                            !this.WasDeletedOnAmt(GetDeletedMediaReferenceHash(amtArtifactRef.AmtId, citRef.AmtId)) &&
                                            !this.WasDeletedOnAmt(GetDeletedPersonCitationHash(citRef.AmtId)))//dont send delete for person's citation (for example for father)
                                            currentArtifactRef.AddCitationReference(citRef);
                                        wasReferenceAdded = true;
                                    }
                                }
                            }
                            /*Person references are used for person reference in sync_evidence_ref table*/
                            if (amtArtifactRef.PersonReferences != null && amtArtifactRef.PersonReferences.Count > 0)
                            {
                                foreach (FTM.Sync.Data.PersonReference personRef in amtArtifactRef.PersonReferences)
                                {
                                    // Person links are compared only by artifact amt ID, so any
                                    // local person link to this artifact keeps all of amt's person
                                    // links for it.
                                    if (!personIDRefs.Contains(amtArtifactRef.AmtId))
                                    {
                                        // These fact and citation loops run first, so their
                                        // deletes are already in currentArtifactRef; the person
                                        // link is deleted only if no fact or citation link stays.
                                        // Example: one fact link marked Delete and nothing else
                                        // gives Delete, while one fact link kept with None gives
                                        // None.
                                        OperationType op = OperationType.Delete;
                                        if (currentArtifactRef.FactReferences.Count > 0 && currentArtifactRef.FactReferences.FirstOrDefault(fr => fr.Operation != OperationType.Delete) != null)
                                        {
                                            op = OperationType.None;
                                        }
                                        else if (currentArtifactRef.CitationReferences.Count > 0 && currentArtifactRef.CitationReferences.FirstOrDefault(cr => cr.Operation != OperationType.Delete) != null)
                                        {
                                            op = OperationType.None;
                                        }
                                        // The amt person reference is re-pointed at the current
                                        // person's amt ID before it is queued.
                                        personRef.AmtId = _currentSyncPerson.AmtId;
                                        personRef.Operation = op;
                                        currentArtifactRef.PersonReferences.Add(personRef);
                                        // When the person link to the artifact used as the
                                        // person's image is deleted, the person's ImageId is
                                        // cleared so it doesn't point at media no longer linked.
                                        if (op == OperationType.Delete && !string.IsNullOrEmpty(currentArtifactRef.Id) &&
                                            !string.IsNullOrEmpty(_currentSyncPerson.ImageId) && _currentSyncPerson.ImageId.Equals(currentArtifactRef.AmtId)) //remove image id in case that last artifactreference is being removed - but only if current sync object is person
                                        {
                                            _currentSyncPerson.ImageId = null;
                                        }
                                        wasReferenceAdded = true;
                                    }
                                }
                            }
                            // Any artifact that got an entry here is recorded as referenced, like
                            // the ones GetMediaReferences records.
                            if (wasReferenceAdded && !_mediaReferenced.Contains(amtArtifactRef.AmtId))
                                _mediaReferenced.Add(amtArtifactRef.AmtId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks the operation for one media link: Insert when no comparison is possible or the
        /// artifact itself is new, otherwise None unless the link changed or, for fact and source
        /// owners, amt has no mapping for it yet.
        /// </summary>
        private FTM.Sync.Data.OperationType GetMediaLinkOperation(string amtId, IDbMediaLink dbMediaLink,
                                                                   Artifact syncObject, string ftmClientId,
                                                                   OwnerType ownerType)
        {
            // Owners without an amt ID don't exist on amt yet, so their links, like every link in
            // a full sync, are inserted.
            if (!_isIncrementalSync || string.IsNullOrEmpty(amtId))//event sources or for non incremental sync
            {
                return OperationType.Insert;
            }
            else if (syncObject != null && syncObject.Operation == OperationType.Insert)//we added media on device, so we won't add mediarefs
            {
                return OperationType.Insert;
            }
            else
            {
                OperationType operation = OperationType.None;
                // A changed sync version on the link is sent as an Insert, not as an Update.
                if (HasObjectChanged(dbMediaLink.SyncVersion))//update
                {
                    operation = OperationType.Insert;
                }
                else if (ownerType == OwnerType.Source || ownerType == OwnerType.Fact)//new artifactref - we add a new citation reference to citation or a new factreference to fact
                {
                    // The artifact amt ID comes from syncObject when it was found, else from
                    // _syncableMedia by the link's media file ID; the mapping is checked for that
                    // ID, the client ID, the linked object's ID and the owner type as an int.
                    if (!_syncManager.ExistsMediaReferenceMapping(syncObject?.AmtId ?? _syncableMedia[dbMediaLink.MediaFileID], ftmClientId, dbMediaLink.LinkedDataObject.ID, (int)ownerType))
                        operation = OperationType.Insert;
                }
                return operation;
            }
        }

        /// <summary>
        /// Builds the sync record for one fact, or returns null for facts that must not be sent. In
        /// a full sync every fact is an Insert with no AmtId; in an incremental sync the operation
        /// comes from the fact's sync version, its amt copy and relationship changes.
        /// </summary>
        private FTM.Sync.Data.Fact WriteFact(FTM.Data.DB.IDbFact dbFact, string compositeId, int spouseId, bool relationshipHasChanged, FTM.Sync.Data.Person newSyncPersonFromAmt, MyFamily.Shared.Interfaces.IPerson _currentPerson, FTM.Sync.Data.Person _currentSyncPerson)
        {
            // The fact's data is loaded by the database fact's ID and gives its type, text, date
            // and place.
            MyFamily.Shared.Interfaces.IFact factData = _dataManager.Facts.Get((MyFamily.Shared.Interfaces.FactID)dbFact.ID);

            // Facts with these three type IDs are never exported.
            if ((int)factData.Type.ID == 85 || (int)factData.Type.ID == 53 ||
                (int)factData.Type.ID == 64)
                return null;
            FTM.Sync.Data.Fact fact = new FTM.Sync.Data.Fact();
            fact.Operation = OperationType.Insert;
            fact.Id = compositeId;
            fact.ClientId = fact.Id;
            fact.Preferred = dbFact.IsPreferred;
            // The amt ID is looked up by composite ID and is empty when the fact was never synced,
            // which affects the new-fact check below.
            string factAmtID = _syncManager.GetFactAmtId(compositeId);
            bool isNewFact = IsObjectNewSinceLastSync(dbFact.SyncVersion,factAmtID);
            // A new fact never counts as changed, so the two flags are never both true.
            bool hasFactBeenChanged = !isNewFact && HasObjectChanged(dbFact.SyncVersion);

            if (_isIncrementalSync)
            {               
                fact.AmtId = factAmtID;
                if (isNewFact)
                {
                    // If the amt copy of the person already holds this fact, an update more than
                    // one second after creation makes it an Update: created 10:00:00 and updated
                    // 10:00:05 gives Update, updated 10:00:00.5 stays Insert. An Insert on the amt
                    // copy is also turned into Update.
                    if (newSyncPersonFromAmt != null)
                    {
                        FTM.Sync.Data.Fact currentFact = newSyncPersonFromAmt.Facts.Where(pf => pf.AmtId == fact.AmtId).FirstOrDefault();
                        if (currentFact != null && dbFact.CreateDate.AddSeconds(1).Ticks < dbFact.UpdateDate.Ticks)
                        {
                            fact.Operation = OperationType.Update;
                        }
                        if (currentFact != null && currentFact.Operation == OperationType.Insert)
                        {
                            currentFact.Operation = OperationType.Update;
                        }
                    }
                }
                else
                {
                    // A fact deleted on amt returns null so it isn't sent again.
                    if (WasDeletedOnAmt(GetDeletedFactHash(fact.AmtId, (int)_currentPerson.ID)))
                        return null;
                    // A changed relationship forces an Update whenever the fact has an amt ID,
                    // even if the fact itself did not change.
                    if (relationshipHasChanged)
                    {
                        if (!string.IsNullOrEmpty(fact.AmtId))
                        {
                            fact.Operation = OperationType.Update;
                        }
                        if (!hasFactBeenChanged)
                        {
                            fact.IgnoreInChangeLog = true;//why? because spouse fact based on relationship has changed, then relationship changed spouse in _dbPersonsChangeTrackingOnAmt and we have fetched media refs - we shouldn't add them if they weren't added locally and modified on amt for this person
                        }
                    }
                    else if(hasFactBeenChanged)
                    {
                        fact.Operation = OperationType.Update;
                    }
                    else
                    {
                        // Unchanged facts return here with operation None and without value, date
                        // or place filled in.
                        fact.Operation = OperationType.None;
                        return fact;
                    }
                }
                // The non-short-circuit | is harmless here; sending a new or changed fact clears
                // the person's IgnoreInChangeLog so the person shows in the change log too.
                if (_currentSyncPerson.IgnoreInChangeLog && (isNewFact | hasFactBeenChanged))//if some fact has to be sent
                {
                    _currentSyncPerson.IgnoreInChangeLog = false;
                }
            }
            fact.Value = this.GetStringFromPool(factData.Text);
            // The sync token is mapped from the fact type ID and decides which of the branches
            // below fills the fact.
            fact.Token = FTM.Sync.Shared.SyncTransforms.Default.GetFactTokenName(factData.Type.ID);
            // The spouse ID is set only when positive; zero or less means no spouse.
            if (spouseId > 0)
                fact.Spouse = this.GetStringFromPool(spouseId.ToString());
            if (fact.Token == FTM.Sync.Data.FactTokenName.Name)
            {
                // The name is parsed from the database fact's text; if parsing returns null, Value
                // keeps the raw fact text.
                TaldaTor.Shared.Interfaces.IPersonName personName = this._nameAuth.ParseName(dbFact.Text);//name divided
                if (personName != null)
                {
                    fact.Value = this.GetStringFromPool(personName.ToString());
                    fact.Given = this.GetStringFromPool(personName.GivenName);
                    fact.Family = this.GetStringFromPool(personName.FamilyName);
                    fact.Suffix = this.GetStringFromPool(personName.NameSuffix);
                    // After parsing, the name is carried only in Given, Family and Suffix, and
                    // Value ends up null.
                    fact.Value = null;
                }
            }
            else if (fact.Token == FTM.Sync.Data.FactTokenName.Sex)
            {
                // Sex is sent as the first character of the person's Sex value in string form.
                fact.Value = this.GetStringFromPool(_currentPerson.Sex.ToString().Substring(0, 1));           
            }     
            else
            {
                // Date parts that are unknown are sent as 0: a date with only the year 1860 gives
                // Year 1860, Month 0, Day 0.
                if (factData.Date != null)
                {
                    fact.Date = new FTM.Sync.Data.Date()
                    {
                        Value = factData.Date.ToString(),
                        Year = factData.Date.Year ?? 0,
                        Month = factData.Date.Month ?? 0,
                        Day = factData.Date.Day ?? 0
                    };
                }
                // A place is sent only when it has a parsed name; Geo3, Geo2 and Geo1 fill city,
                // county and state.
                if (factData.Place != null && factData.Place.Name != null)
                {
                    fact.Place = new FTM.Sync.Data.Place()
                    {
                        Value = this.GetStringFromPool(factData.Place.ToString()),
                        City = this.GetStringFromPool(factData.Place.Name.Geo3),
                        County = this.GetStringFromPool(factData.Place.Name.Geo2),
                        State = this.GetStringFromPool(factData.Place.Name.Geo1),
                        Country = this.GetStringFromPool(factData.Place.Name.Country)
                    };
                }
                // Only the Other token carries the fact type's label, since other tokens already
                // name their type.
                if (fact.Token == FTM.Sync.Data.FactTokenName.Other)
                    fact.Type = factData.Type.Label;
            }
            return fact;
        }

        /// <summary>
        /// if output is like BET 1860-00-00 AND ... , then we don't want to display that part between 1860 and 0000
        /// </summary>
        private string GetDateString(IDate date)
        {
            string dateStr = string.Empty;
            // Only date ranges are rebuilt; any other date is formatted with _dateFormat.
            if (date is DateRange)
            {
                DateRange dr = (DateRange)date;
                IDate beginDate = dr.Begin;
                int? year = beginDate.Year as int?;
                int? month = beginDate.Month as int?;
                int? day = beginDate.Day as int?;
                DateModifier modifier = beginDate.Modifier;
                // When the begin date has the Before modifier, it is kept whole.
                if ((modifier & DateModifier.Before) == 0)
                {
                    // The begin year is dropped along with its Year modifier bit when it equals
                    // the end year, and the begin month is dropped only when the years match too,
                    // so the begin date keeps just the parts that differ from the end date.
                    if (year == dr.End.Year)
                    {
                        year = null;
                        modifier = modifier & ~DateModifier.Year;
                        if (month == dr.End.Month)
                        {
                            month = null;
                            modifier = modifier & ~DateModifier.Month;
                        }
                    }
                }
                // The shortened begin date is encoded again with the adjusted modifier before it
                // is formatted.
                TaldaTor.Shared.Date resultDate = TaldaTor.Shared.Date.CreateInstance(SDNDate.Encode(year,
                                      month, day, modifier));
                dateStr = String.Format(null, "BET {0} AND {1}", resultDate, dr.End);
            }
            else
            {
                dateStr = date.ToString(_dateFormat);
            }
            // The result is upper-cased and its periods removed: "Abt. 1860" becomes "ABT 1860".
            return dateStr.ToUpper().Replace(".", "");
        }

        /// <summary>
        /// Copies a master source's fields into a MasterSourceData and wraps it in a
        /// TemplatizedSourceData with no source or template data, setting the raw template data
        /// array and taking SourceType as the template ID. RepositoryID is always wrapped in a
        /// Nullable that holds a value.
        /// </summary>
        private MyFamily.Shared.Data.Source CreateMasterSourceFormatter(FTM.Data.DB.IDbMasterSource master)
        {
            MyFamily.Shared.MasterSourceData mData = new MyFamily.Shared.MasterSourceData();
            mData.ID = (FTM.Data.DB.SourceID)master.ID;
            mData.RepositoryID = new Nullable<FTM.Data.DB.RepositoryID>((FTM.Data.DB.RepositoryID)master.RepositoryID);
            mData.Title = master.Title;
            mData.Author = master.Author;
            mData.PublisherName = master.PublisherName;
            mData.PublisherLocation = master.PublisherLocation;
            mData.PublishDate = master.PublishDate;
            mData.CallNumber = master.CallNumber;
            mData.Comment = master.Comments;
            mData.PID=(FTM.Data.DB.SourceID)master.PID;
            return new MyFamily.Shared.Data.Source(new MyFamily.Shared.TemplatizedSourceData((MyFamily.Shared.SourceData)null, (MyFamily.Shared.TemplateData)null, mData)
           {
               Data = (object[])master.TemplateData,
               TemplateId = master.SourceType
           });
        }
    }
}
