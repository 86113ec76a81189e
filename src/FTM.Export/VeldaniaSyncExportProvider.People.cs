/*
 * Builds the people part of a sync export. It turns each person from an explicit id list, or from
 * the whole database, into a Person sync record carrying sex, preferred image, relationships,
 * facts, FamilySearch id, notes, media references and citations. It also builds crop-rectangle
 * records for the person's preferred media. WritePeople drives the run: it writes the home person
 * first, then every id in turn, then on incremental runs the referenced people not yet handled,
 * and finally stores the lists on _syncProject. On incremental runs, _changedPeopleIds and the ids
 * and media tags the sync manager already holds decide whether records are Create, Update,
 * UpdateNoObjectstate, NoChanges or Delete rather than always Create.
 */
using FTM.Shared;
using FTM.Sync.Manager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using FTM.Data.DB;
using FTM.Sync.Data;
using FTM.Data.NextDB;
using FTM.Shared.Controls;
using FTM.Sync.Shared;
using MyFamily.Shared.Interfaces;
using System.Collections.Concurrent;
using System.Data;
using MyFamily.Shared;
using CropRect = FTM.Sync.Data.CropRect;

namespace FTM.Export
{
    public partial class VeldaniaSyncExportProvider : ExportProvider
    {
        /// <summary>
        /// Returns one Create, Update or UpdateNoObjectstate crop for the preferred media, plus a
        /// Delete record for each stored media tag that no longer applies. A null person gives an
        /// empty list. When there is no usable crop, an incremental run turns every stored tag for
        /// the person into a Delete, and a full export returns an empty list.
        /// </summary>
        private List<CropRect> GetCropRectFromDbPerson(FTM.Data.DB.IDbPerson person)
        {
            List<CropRect> cropRects = new List<CropRect>();

            if (person == null)
                return cropRects;

            if (person.PreferredMediaFileId >= 0)
            {
                // The as-cast yields null when the crop is missing or of another type, which skips
                // to the delete-only path after this block.
                var crop = person.PreferredMediaFileCrop as MyFamily.Shared.CropRect;

                if (crop != null)
                {
                    CropRect the_cropRect = new CropRect();
                    // Id and ClientId both hold the local person id, so crop records are keyed by
                    // person, not by media file.
                    the_cropRect.Id = the_cropRect.ClientId = person.ID.ToString();
                    the_cropRect.FtmPreferredMediaId = person.PreferredMediaFileId.ToString();
                    the_cropRect.X = crop.X;
                    the_cropRect.Y = crop.Y;
                    the_cropRect.Width = crop.Width;
                    the_cropRect.Height = crop.Height;
                    // Full exports always send Create. Incremental runs start at
                    // UpdateNoObjectstate, which survives only when a stored tag for the same
                    // media has identical coordinates.
                    if (_isIncrementalSync)
                    {
                        the_cropRect.Operation = OperationType.UpdateNoObjectstate;
                        string currentPersonID = _syncManager.GetPersonAmtId(the_cropRect.Id);
                        if (!string.IsNullOrEmpty(currentPersonID))
                        {
                            the_cropRect.AmtId = currentPersonID;
                        }

                        var amtPreferredMediaId = _syncManager.GetArtifactAmtIdByFtmId(person.PreferredMediaFileId.ToString());
                        if (!string.IsNullOrEmpty(amtPreferredMediaId))
                        {
                            the_cropRect.AmtPreferredMediaId = amtPreferredMediaId;
                        }

                        // A person with no AmtId has never been synced, so its crop can only be
                        // new.
                        if (!string.IsNullOrEmpty(the_cropRect.AmtId))
                        {
                            List<FTM.Data.DF.Sync.DataObjects.MediaTag> mediaTags = _syncManager.GetMediaTagListByPerson(the_cropRect.AmtId);
                            // A null tag list means nothing is stored for this person yet.
                            if (mediaTags == null)
                            {
                                // New
                                the_cropRect.Operation = OperationType.Create;
                            }
                            else
                            {
                                var mediaTag = mediaTags.FirstOrDefault(t => t.MediaAmtId == the_cropRect.AmtPreferredMediaId);

                                if (mediaTag != null)
                                {
                                    // Example: the stored tag for the preferred media has x=10,
                                    // y=20, w=30, h=40. The same crop keeps UpdateNoObjectstate,
                                    // while a crop 31 wide becomes Update.
                                    if (!(mediaTag.x == the_cropRect.X && mediaTag.y == the_cropRect.Y && mediaTag.w == the_cropRect.Width && mediaTag.h == the_cropRect.Height))
                                    {
                                        // Changed
                                        the_cropRect.Operation = OperationType.Update;
                                    }

                                    // Removing the matched tag leaves only tags for other media,
                                    // and the loop below sends each as a Delete. With stored tags
                                    // for media M1 and M2 and M1 preferred, one Delete for M2 is
                                    // added.
                                    mediaTags.Remove(mediaTag);
                                }
                                else
                                {
                                    // New
                                    the_cropRect.Operation = OperationType.Create;
                                }

                                foreach (var t in mediaTags)
                                {
                                    CropRect deletedCropRect = new CropRect();
                                    deletedCropRect.Id = deletedCropRect.ClientId = person.ID.ToString();
                                    deletedCropRect.AmtId = t.PersonAmtId; // Person identifier is needed to identify legacy records.
                                    deletedCropRect.AmtPreferredMediaId = t.MediaAmtId;
                                    deletedCropRect.Operation = OperationType.Delete;
                                    cropRects.Add(deletedCropRect);
                                }
                            }
                        }
                        else
                        {
                            // New
                            the_cropRect.Operation = OperationType.Create;
                        }
                    }
                    else
                    {
                        the_cropRect.Operation = OperationType.Create;
                    }

                    // This early return means the delete-everything path below runs only when the
                    // person has no usable crop.
                    cropRects.Add(the_cropRect);
                    return cropRects;
                }
            }

            // No crop exists locally, so every tag stored for an already synced person is sent as
            // a Delete, clearing crops removed on this side.
            if (_isIncrementalSync)
            {
                var currentPersonID = _syncManager.GetPersonAmtId(person.ID.ToString());
                if (!string.IsNullOrEmpty(currentPersonID))
                {
                    var mediaTags = _syncManager.GetMediaTagListByPerson(currentPersonID);

                    if (mediaTags != null)
                    {
                        foreach (var t in mediaTags)
                        {
                            CropRect deletedCropRect = new CropRect();
                            deletedCropRect.Id = deletedCropRect.ClientId = person.ID.ToString();
                            deletedCropRect.AmtId = t.PersonAmtId; // Person identifier is needed to identify legacy records.
                            deletedCropRect.AmtPreferredMediaId = t.MediaAmtId;
                            deletedCropRect.Operation = OperationType.Delete;
                            cropRects.Add(deletedCropRect);
                        }
                    }
                }
            }

            return cropRects;
        }
        /// <summary>
        /// Emits Delete crop records for each stored media tag, but only on incremental runs where
        /// the person is flagged Deleted in _changedPeopleIds. In every other case it returns an
        /// empty list. WritePeople calls it when the person can no longer be loaded.
        /// </summary>
        private List<CropRect> GetDeletedCropRect(int personID)
        {
            List<CropRect> cropRects = new List<CropRect>();

            long lPersonID = personID;
            DataOperation op;
            if (_isIncrementalSync && _changedPeopleIds.TryGetValue(lPersonID, out op))
            {
                if (op == DataOperation.Deleted)
                {
                    var currentPersonID = _syncManager.GetPersonAmtId(lPersonID);
                    if (!string.IsNullOrEmpty(currentPersonID))
                    {
                        var mediaTags = _syncManager.GetMediaTagListByPerson(currentPersonID);
                        if (mediaTags != null)
                        {
                            foreach (var t in mediaTags)
                            {
                                CropRect deletedCropRect = new CropRect();
                                deletedCropRect.Id = deletedCropRect.ClientId = personID.ToString();
                                deletedCropRect.AmtId = t.PersonAmtId; // Person identifier is needed to identify legacy records.
                                deletedCropRect.AmtPreferredMediaId = t.MediaAmtId;
                                deletedCropRect.Operation = OperationType.Delete;
                                cropRects.Add(deletedCropRect);
                            }
                        }
                    }
                }
            }

            return cropRects;
        }

        /// <summary>
        /// Fills _syncProject.People and _syncProject.CropRects. Any exception is logged and
        /// rethrown. The finally block turns the sync manager's performance helpers back off, and a
        /// failure there is only logged, so it never replaces the original exception.
        /// </summary>
        private void WritePeople()
        {
            // Each run gets a fresh NameAuthority; its ParseFailure handler has an empty body, so
            // parse failures have no effect here.
            _nameAuth = new NameAuthority();
            _nameAuth.ParseFailure += _nameAuth_ParseFailure;

            var people = new List<Person>();
            List<CropRect> cropRects = new List<CropRect>();

            // Reset per run, so the referenced-people pass below only sees ids handled in this
            // export.
            _processedPeople = new ConcurrentBag<int>();

            // With a count of zero the main loop is skipped, but the incremental referenced-people
            // pass still runs.
            int p_count = _listPersons != null ? _listPersons.Count : _dbFrom.DbPersonManager.PersonCount;

            try
            {
                if (_isIncrementalSync)
                {
                    // These helpers stay on for the whole run and are paired with the Disable
                    // calls in the finally block.
                    _syncManager.ImprovePerformanceOfGetFacts();
                    _syncManager.ImprovePerformanceOfGetRelationships();
                }

                if (p_count > 0)
                {
                    Person homePerson = null;
                    bool homeDone = false;
                    MyFamily.Shared.Interfaces.PersonID home = (MyFamily.Shared.Interfaces.PersonID)_dataManager.HomePerson;
                    // The home person is written first only when one exists (id above 0) and
                    // either the whole file is exported or its id is in the change set. Example:
                    // home 12 on an incremental run without 12 in _changedPeopleIds is not written
                    // here, but it still becomes RootPerson below.
                    if ((int)home > 0 && (_doEntireFile || (_changedPeopleIds?.ContainsKey((int)home) ?? false)))
                    {
                        IDbPerson person = _dbFrom.DbPersonManager.Get((int)_dataManager.HomePerson);
                        if (person != null)
                        {
                            MyFamily.Shared.Interfaces.IPerson _currentPerson = null;
                            Person _currentSyncPerson = null;
                            Person _currentSyncPersonFromAmt = null;
                            Dictionary<Guid, ArtifactReference> _currentArtifactReferences = null;
                            // The null locals are passed by value and reassigned inside
                            // WritePerson, so these caller copies stay null.
                            homePerson = WritePerson(_dbFrom, person, true, _currentPerson, _currentSyncPerson, _currentSyncPersonFromAmt, _currentArtifactReferences);
                            if (homePerson != null)
                            {
                                // homeDone is set only when a record came back, so the main loop
                                // skips the home id exactly once.
                                homeDone = true;
                            }
                        }
                        else
                        {
                            // The home person can no longer be loaded, so it is handled as a
                            // possible deletion.
                            homePerson = WriteDeletedPerson((int)_dataManager.HomePerson);
                        }
                        if (homePerson != null)
                        {
                            people.Add(homePerson);
                        }
                    }
                    // RootPerson and the reference are set even when the home person was not
                    // written, so an unchanged home person can still get a stub record in the
                    // incremental pass.
                    if ((int)home > 0)
                    {
                        _syncProject.RootPerson = home.ToString();
                        _peopleReferenced.Add((int)home);
                    }

                    IList<int> pids = (_listPersons ?? _dbFrom.DbPersonManager.GetAllIDs());

                    NotifyPreProcessCompleted(pids.Count);

                    int updateStep = NotificationThresholdSmall;
                    int count = 0;

                    foreach (int id in pids)
                    {
                        if (_isCancelling)
                        {
                            break;
                        }

                        IDbPerson person = _dbFrom.DbPersonManager.Get(id);

                        // Crops are gathered before the null check. For a missing person this call
                        // returns nothing, and the deletion crops come from GetDeletedCropRect
                        // instead.
                        cropRects.AddRange(GetCropRectFromDbPerson(person));

                        if (person == null)
                        {
                            // homePerson is reused here as a scratch holder for any written
                            // record, not only the home person.
                            homePerson = WriteDeletedPerson(id);

                            if (homePerson != null)
                            {
                                people.Add(homePerson);
                            }

                            cropRects.AddRange(GetDeletedCropRect(id));
                            continue;
                        }

                        // The home id is skipped on its first match only; homeDone is then
                        // cleared, so a repeated home id in pids would be written again.
                        if (!homeDone || (PersonID)person.ID != home)
                        {
                            MyFamily.Shared.Interfaces.IPerson _currentPerson = null;
                            Person _currentSyncPerson = null;
                            Person _currentSyncPersonFromAmt = null;
                            Dictionary<Guid, ArtifactReference> _currentArtifactReferences = null;
                            homePerson = WritePerson(_dbFrom, person, false, _currentPerson, _currentSyncPerson, _currentSyncPersonFromAmt, _currentArtifactReferences);
                            if (homePerson != null)
                            {
                                people.Add(homePerson);
                            }
                        }
                        else
                        {
                            homeDone = false;
                        }

                        // count only grows for people that load, because the null branch continues
                        // before reaching this line. Progress is reported when
                        // CheckCurrentReachThreshold signals the NotificationThresholdSmall step.
                        if (CheckCurrentReachThreshold(updateStep, ++count, pids.Count))
                        {
                            NotifyRecordsProcessed(count);
                            NotifyProcessingTextChanged(string.Format(GlobalStrings.ProcessPeopleFormatting, count, pids.Count));
                        }


                    }
                }

                // Handles people that were referenced during this run but never processed. It
                // takes two passes over one snapshot of _peopleReferenced, and ids added to it
                // later are not visited.
                if (_isIncrementalSync)
                {
                    List<int> referencedPeople = _peopleReferenced.ToList();
                    for (int i = 0; i < referencedPeople.Count; i++)
                    {
                        int pid = referencedPeople[i];
                        if (!_processedPeople.Contains(pid))
                        {
                            // First pass: a never-synced person (no AmtId) is loaded from NextDB
                            // and forced to Changed, so WritePerson does not return null for a
                            // missing or NotChanged entry and the full record is written.
                            if (string.IsNullOrEmpty(_syncManager.GetPersonAmtId(pid)))
                            {
                                IDbPerson person = this._dataManager.NextDB.DbPersonManager.Get(pid);
                                if (person != null)
                                {
                                    if (!_changedPeopleIds.ContainsKey(pid))
                                    {
                                        _changedPeopleIds.Add(pid, DataOperation.Changed);
                                    }
                                    else
                                    {
                                        _changedPeopleIds[pid] = DataOperation.Changed;
                                    }

                                    MyFamily.Shared.Interfaces.IPerson _currentPerson = null;
                                    Person _currentSyncPerson = null;
                                    Person _currentSyncPersonFromAmt = null;
                                    Dictionary<Guid, ArtifactReference> _currentArtifactReferences = null;
                                    var p = WritePerson(_dataManager.NextDB, person, false, _currentPerson, _currentSyncPerson, _currentSyncPersonFromAmt, _currentArtifactReferences);
                                    if (p != null)
                                    {
                                        people.Add(p);
                                    }
                                }
                            }
                        }
                    }

                    // Second pass: any referenced id still not marked processed gets a stub record
                    // with just its ids and UpdateNoObjectstate. Its AmtId may be empty when the
                    // person was never synced and could not be written.
                    for (int i = 0; i < referencedPeople.Count; i++)
                    {
                        int id = referencedPeople[i];
                        if (_processedPeople.Contains(id) == false)
                        {
                            Person p1 = new Person()
                            {
                                Id = GetStringFromPool(id.ToString()),
                                ClientId = null,
                                AmtId = _syncManager.GetPersonAmtId(id),
                                Operation = OperationType.UpdateNoObjectstate
                            };

                            p1.ClientId = p1.Id;
                            people.Add(p1);
                        }
                    }

                    referencedPeople.Clear();
                    referencedPeople = null;
                }

                // The lists are only assigned when non-empty; otherwise _syncProject keeps
                // whatever it already held.
                if (people.Count > 0)
                {
                    _syncProject.People = people;
                }

                if (cropRects.Count > 0)
                {
                    _syncProject.CropRects = cropRects;
                }
            }
            catch (Exception ex)
            {
                SyncLog.AddLogEntry(ex, "VeldaniaSyncExportProvider crash");
                throw;
            }
            finally
            {
                // The nested try keeps a failure here from masking an exception thrown in the try
                // block above.
                if (_isIncrementalSync)
                {
                    try
                    {
                        _syncManager.DisablePerformanceOfGetFacts();
                        _syncManager.DisablePerformanceOfGetRelationships();
                    }
                    catch (Exception ex)
                    {
                        SyncLog.AddLogEntry(ex, "Can't Drop Sync Index");
                    }
                }
            }
        }

        private void _nameAuth_ParseFailure(object sender, NameParseEventArgs e)
        {
        }

        /// <summary>
        /// Returns a Delete record only on incremental runs where the id is flagged Deleted, the
        /// person has an AmtId, and its deletion hash is not already recorded as deleted remotely.
        /// The person is marked processed and counted before that last check, so one already
        /// deleted remotely is counted but emits no record.
        /// </summary>
        private Person WriteDeletedPerson(int id)
        {
            long lId = id;
            DataOperation op;
            if (_isIncrementalSync && _changedPeopleIds.TryGetValue(lId, out op))
            {
                if (op == DataOperation.Deleted)
                {
                    Person p = new Person();
                    p.Id = lId.ToString();
                    p.ClientId = p.Id;
                    p.AmtId = _syncManager.GetPersonAmtId(lId);
                    p.Operation = OperationType.Delete;

                    RecordPersonProcessed(id);

                    NotifyIncrementedIndividuals();
                    NotifyIncrementRecordsProcessed();
                    if (!string.IsNullOrEmpty(p.AmtId) && WasDeletedOnAmt(GetDeletedPersonHash(p.AmtId)) == false)
                    {
                        return p;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds one sync Person. On incremental runs it returns null when the person is not in
        /// the change set, is NotChanged or Deleted, or was already deleted remotely; it also
        /// returns null on cancellation. Those null exits skip RecordPersonProcessed. The four
        /// trailing parameters are overwritten at the start, so incoming values are ignored.
        /// </summary>
        private Person WritePerson(IFtmDatabaseNext db, IDbPerson person, bool isHomePerson, MyFamily.Shared.Interfaces.IPerson _currentPerson, Person _currentSyncPerson, Person _currentSyncPersonFromAmt,
            Dictionary<Guid, ArtifactReference> _currentArtifactReferences)
        {
            Person p = null;

            #region Profile
            // The per-person artifact dictionary is shared by the relationship, fact, media and
            // citation steps, then copied into Artifacts at the end.
            _currentArtifactReferences = new Dictionary<Guid, ArtifactReference>(); // cache so we don't get duplicates, but have to create it here
            _currentPerson = _dataManager.People.Get(person.ID);
            _currentSyncPerson = new Person();
            _currentSyncPersonFromAmt = null;
            _currentSyncPerson.Operation = OperationType.Create;
            _currentSyncPerson.Id = person.ID.ToString();
            _currentSyncPerson.ClientId = _currentSyncPerson.Id;
            _currentSyncPerson.Sex = SyncTransforms.Default.GetSyncSex(_currentPerson.Sex);
            List<IDbRelationship> relationships = new List<IDbRelationship>();

            // An image is attached only when the preferred media id is above 0, is in
            // _syncableMedia, is not private, and the person has a media link to it.
            if (person.PreferredMediaFileId > 0 && _syncableMedia.ContainsKey(person.PreferredMediaFileId))
            {
                IDbMediaFile pmf = _dataManager.NextDB.DbMediaFileManager.Get(person.PreferredMediaFileId);
                if (pmf != null && !pmf.IsPrivate)
                {
                    IDbMediaLink fessTagLink = person.GetMediaLink(pmf.ID);
                    if (fessTagLink != null)
                    {
                        string mediaId = _syncableMedia[person.PreferredMediaFileId];
                        // When the mapped id is empty or Guid.Empty, the local media file id is
                        // used instead.
                        if (string.IsNullOrEmpty(mediaId) || mediaId == Guid.Empty.ToString())
                        {
                            mediaId = person.PreferredMediaFileId.ToString();
                        }

                        _currentSyncPerson.ImageId = mediaId;
                        _currentSyncPerson.ImagePath = pmf.FileName;

                        // With no current state, LastSync falls back to DateTime.MinValue. A link
                        // whose SyncVersion has reached the database's current version gets
                        // LastSync plus one second, so it sorts after the last sync; otherwise it
                        // gets LastSync itself.
                        DateTime lastSync = _syncManager.GetCurrentState()?.LastSync ?? DateTime.MinValue;
                        _currentSyncPerson.ImageIdDateStamp = fessTagLink.SyncVersion >= _dataManager.NextDB.SyncVersionManager.Version ? lastSync.AddSeconds(1) : lastSync;
                    }
                }
            }

            if (_isIncrementalSync)
            {
                _currentSyncPerson.AmtId = _syncManager.GetPersonAmtId(person.ID);
                if (!string.IsNullOrEmpty(_currentSyncPerson.AmtId) && _projectFromAmt != null && _projectFromAmt.People != null && _projectFromAmt.People.Count > 0)
                {
                    // The matching remote person is found by AmtId in _projectFromAmt and is used
                    // below only for new-since-last-sync people.
                    _currentSyncPersonFromAmt = _projectFromAmt.People.Where(amtPerson => amtPerson.AmtId == _currentSyncPerson.AmtId).FirstOrDefault();
                }

                DataOperation op;
                // An id missing from the change set, or a person whose deletion hash is recorded
                // remotely, produces nothing.
                if (!_changedPeopleIds.TryGetValue(person.ID, out op) || WasDeletedOnAmt(GetDeletedPersonHash(_currentSyncPerson.AmtId)))
                {
                    return null;
                }

                if (op == DataOperation.NotChanged || op == DataOperation.Deleted)
                {
                    return null;
                }
                else
                {
                    // For a person new since the last sync with a remote project loaded, p becomes
                    // the remote record, with Create downgraded to UpdateNoObjectstate. p is only
                    // passed to LoopThroughFacts; the method still returns _currentSyncPerson.
                    // Without a remote project, both Created and Changed give Create.
                    if (IsObjectNewSinceLastSync(person.SyncVersion, _currentSyncPerson.AmtId))
                    {
                        if (_projectFromAmt != null && _projectFromAmt.People != null && _projectFromAmt.People.Count > 0)
                        {
                            p = _currentSyncPersonFromAmt;
                            if (p != null)
                            {
                                if (p.Operation == OperationType.Create)
                                {
                                    p.Operation = OperationType.UpdateNoObjectstate;
                                }
                            }
                        }
                        else if (op == DataOperation.Created)
                        {
                            _currentSyncPerson.Operation = OperationType.Create;
                        }
                        else if (op == DataOperation.Changed)
                        {
                            _currentSyncPerson.Operation = OperationType.Create;
                        }
                    }
                    else
                    {
                        // A person that was synced before is sent as Update, but it is hidden from
                        // the change log when its SyncVersion shows no change.
                        _currentSyncPerson.Operation = OperationType.Update;
                        if (HasObjectChanged(person.SyncVersion) == false)
                        {
                            _currentSyncPerson.IgnoreInChangeLog = true;
                        }
                    }
                }
            }

            ValidateOperation(_currentSyncPerson);
            // The relationships list passed here is the one whose facts are collected in the facts
            // region below.
            _currentSyncPerson.Relationships = GetRelationships(_currentPerson, person, _currentSyncPerson, _currentArtifactReferences, relationships);

            #endregion

            #region Facts
           
            // Shared by every LoopThroughFacts call and by WriteSourceCitations, so source
            // references found in facts are available when citations are written.
            Dictionary<long, string> ftmSourceReferences = new Dictionary<long, string>();

            List<Fact> listFacts = new List<Fact>();

            listFacts.AddRange(LoopThroughFacts(person.Facts, person.ID, null, p, _currentPerson, _currentSyncPerson, _currentArtifactReferences, ftmSourceReferences));

            // Cancellation is checked after person facts and again after relationship facts; a
            // cancelled person returns null and is never marked processed.
            if (_isCancelling)
            {
                return null;
            }
            if (relationships != null)
            {
                if (relationships.Count > 0)
                {
                    foreach (IDbRelationship rel in relationships)
                    {
                        listFacts.AddRange(LoopThroughFacts(rel.Facts, person.ID, rel, p, _currentPerson, _currentSyncPerson, _currentArtifactReferences, ftmSourceReferences));
                    }
                }
            }

            relationships = null;

            if (_isCancelling)
            {
                return null;
            }


            #region Non-destructive sync
            // Detect deleted facts from another source
            LookForDeletedFacts(listFacts, _currentPerson, _currentSyncPerson, null, null);
            #endregion

            _currentSyncPerson.Facts = listFacts;
            #endregion

            #region Family Search

            // Only the first FamilySearchId fact is used.
            IDbFact fsFact = person.GetFacts(KnownFactType.FamilySearchId).FirstOrDefault();

            if (fsFact != null)
            {
                // A full export always sends the id. An incremental run sends it only if the fact
                // changed: Create when the fact is new since the last sync, else Update.
                if (_isIncrementalSync == false || HasObjectChanged(fsFact.SyncVersion))
                {
                    FamilySearch fs = new FamilySearch();
                    fs.Operation = _isIncrementalSync == false || IsObjectNewSinceLastSync(fsFact.SyncVersion, _syncManager.GetPersonAmtId(person.ID)) ? OperationType.Create : OperationType.Update;
                    fs.FamilySearchId = fsFact.Text;
                    _currentSyncPerson.FamilySearch = fs;
                }
            }
            else if (_isIncrementalSync)
            {
                // No local fact, but the stored person had a FamilySearch id, so a Delete is sent
                // to clear it.
                Person personFromAmt = _syncManager.GetPerson(person.ID);

                if (personFromAmt != null && !string.IsNullOrEmpty(personFromAmt.FamilySearchStored))
                {
                    FamilySearch fs = new FamilySearch();
                    fs.Operation = OperationType.Delete;
                    _currentSyncPerson.FamilySearch = fs;
                }
            }

            #endregion

            #region Notes
            if (person.Notes != null && person.Notes.Count > 0)
            {
                foreach (IDbNote n in person.Notes)
                {
                    int cat = 0;
                    // An empty or non-numeric Category parses to 0 and counts as the person note.
                    // Any other number makes a research note.
                    int.TryParse(n.Category, out cat);

                    if (cat == 0)
                    {
                        // Only the first category-0 note becomes the person note; later ones are
                        // ignored.
                        if (_currentSyncPerson.Note == null)
                        {
                            Note sn = CreateNewMySyncNote(person, n);

                            sn.ClientId = sn.Id;

                            if (_isIncrementalSync)
                            {
                                // With a stored AmtId the note becomes Update or NoChanges
                                // depending on its version; without one it stays Create.
                                sn.AmtId = _syncManager.GetNoteAmtId(sn.Id);
                                if (!string.IsNullOrEmpty(sn.AmtId))
                                {
                                    sn.Operation = HasObjectChanged(n.SyncVersion) ? OperationType.Update : OperationType.NoChanges;
                                }
                            }
                            // On incremental runs a note whose deletion is recorded remotely is
                            // not attached.
                            if (!_isIncrementalSync || !WasDeletedOnAmt(GetDeletedPersonNoteHash(sn.AmtId)))
                            {
                                _currentSyncPerson.Note = sn;
                            }
                        }
                    }
                    else
                    {
                        // Every research note overwrites ResearchNote, so when a person has
                        // several, the last one in the list is kept.
                        Note nt = CreateNewMySyncNote(person, n);

                        nt.IsResearchNote = true;

                        // The research note's AmtId is built from owner type, person id and note
                        // id rather than looked up.
                        nt.AmtId = SyncTransforms.Default.GetNoteCompositeId(NoteOwnerType.Person, person.ID, n.ID);

                        // Update or NoChanges is used only when a research note is already stored
                        // for the person; otherwise it stays Create.
                        if(IsIncrementalSync && _syncManager.GetNote(person.ID, NoteOwnerType.Person, true) != null)
                        {
                            nt.Operation = HasObjectChanged(n.SyncVersion) ? OperationType.Update : OperationType.NoChanges;
                        }

                        _currentSyncPerson.ResearchNote = nt;
                    }
                }
            }

            // On incremental runs, a stored note with no local counterpart becomes a deletion
            // record. The person note takes its ClientId from the stored FtmID and the research
            // note from the stored AmtID.
            if (_isIncrementalSync)
            {
                if(_currentSyncPerson.Note == null)
                {
                    FTM.Data.DF.Sync.DataObjects.Note soldNote = _syncManager.GetNote(person.ID, NoteOwnerType.Person, false);
                    if(soldNote != null)
                    {
                        Note note = CreateDeletedMySyncdNote(person, soldNote);

                        note.ClientId = soldNote.FtmID;

                        _currentSyncPerson.Note = note;
                    }
                }

                if (_currentSyncPerson.ResearchNote == null)
                {
                    FTM.Data.DF.Sync.DataObjects.Note soldNote = _syncManager.GetNote(person.ID, NoteOwnerType.Person, true);
                    if (soldNote != null)
                    {
                        Note note = CreateDeletedMySyncdNote(person, soldNote);
                        note.IsResearchNote = true;
                        note.ClientId = soldNote.AmtID;

                        _currentSyncPerson.ResearchNote = note;
                    }
                }
            }

            #endregion

            // Media references and citations fill _currentArtifactReferences before the person is
            // recorded as processed and counted.
            GetMediaReferences(person, _currentSyncPerson.Id, _currentSyncPerson.AmtId, SyncManager.OwnerType.Person, person.ID, _currentArtifactReferences);

            WriteSourceCitations(person, _currentSyncPerson, _currentArtifactReferences, ftmSourceReferences);

            RecordPersonProcessed(person.ID);

            NotifyIncrementedIndividuals();
            NotifyIncrementRecordsProcessed();

            // DeleteMediaReferences runs after every reference for this person has been gathered,
            // and the collected artifacts are then appended to the record.
            DeleteMediaReferences(_currentPerson, _currentArtifactReferences, _currentSyncPerson);

            if (_currentArtifactReferences.Count > 0)
            {
                foreach (var vArf in _currentArtifactReferences.Values)
                {
                    _currentSyncPerson.Artifacts.Add(vArf);
                }
            }

            return _currentSyncPerson;
        }

        /// <summary>
        /// Builds a Create note owned by the person, with RTF text converted to plain text and Id
        /// set to the local note id. The callers set ClientId, AmtId and any change of operation.
        /// </summary>
        private Note CreateNewMySyncNote(IDbPerson person, IDbNote n)
        {
            bool isRtf = Utils.IsRtfPlainText(n.Text);
            string value = n.Text;
            if (isRtf)
            {
                value = Utils.FastRtfToText(n.Text);
            }

            Note note = new Note();
            note.OwnerType = NoteOwnerType.Person;
            note.Operation = OperationType.Create;
            note.IsPrivate = n.Private;
            note.Id = n.ID.ToString();
            note.OwnerId = person.ID;
            note.Value = value;



            return note;
        }
    }
}
