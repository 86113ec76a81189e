using System;
using System.Collections.Generic;
using System.Linq;

using FTM.Data;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Sync.Data;
using FTM.Sync.Manager;
using FTM.Sync.Shared;
using FTM.Shared;
using FTM.Shared.Controls;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using MyFamily.Shared;
using MyFamily.Shared.Data;
using System.Threading;
using FTMA = Ancestry.PersonModel;
using Newtonsoft.Json;
using Sync.ATM3.Model;
using Sync.ATM3;
using MyFamily.Shared.LocationConfiguration;
using System.Web;
using System.Collections.Concurrent;
using FTM.Data.DB.SQLite;
using System.Threading.Tasks;
using FTM.Data.DF;

namespace FTM.Import
{
    /// <summary>
    /// FTM Desktop implementation of ImportProvider.
    /// </summary>
    public partial class VeldaniaSyncImportProvider : ImportProvider
    {
        void ProcessCitationImageUrls()
        {
            // Maps a Media URL to an existing FTM media file
            Dictionary<string, IDbMediaFile> urlLookup = new Dictionary<string, IDbMediaFile>();

            // Progress text is shown only above the threshold; per-record notifications below are
            // sent either way.
            bool showProgress = (_mediaFileDownloadList.Count > CitationMediaCountToShowProgress);
            int updateCountLimit = GetNotificationLimitForCitationMediaCount(_mediaFileDownloadList.Count);

            // An empty list does nothing, not even the step notification.
            if (_mediaFileDownloadList.Count > 0)
            {
                NotifyProcessingStepChanged(GlobalStrings.AnalyzingCitationMedia, _mediaFileDownloadList.Count);

                ParallelOptions parallelOptions = new ParallelOptions();
                // At most ten citations are processed at once, each making a web request.
                parallelOptions.MaxDegreeOfParallelism = 10;
                // Cancelling this token stops Parallel.ForEach from starting more items and makes
                // it throw OperationCanceledException, which is caught below.
                CancellationTokenSource cancTokenSrc = new CancellationTokenSource();
                parallelOptions.CancellationToken = cancTokenSrc.Token;

                int currentIndex = 0;
                int analyzedCitationMedia = 0;

                try
                {
                    Parallel.ForEach(_mediaFileDownloadList, parallelOptions, dbSourceKVP =>
                    {
                        // Returning here skips the analyzed counter, so after a cancel the
                        // reported count stays below the total.
                        if (IsCancelling)
                        {
                            cancTokenSrc.Cancel();
                            return;
                        }

                        Interlocked.Increment(ref currentIndex);

                        IDbSource dbSrc = dbSourceKVP.Key;
                        Citation citation = dbSourceKVP.Value;

                        List<string> ids = null;
                        string componentTitle = null;

                        // Example: record 12 in database 345 gives "12:345".
                        string gid = $"{citation.RecordId}:{citation.DatabaseId}";
                        // Any request or parse failure leaves ids null; the citation is still
                        // counted as analyzed, with no media.
                        try
                        {
                            var er = new WebServiceProxies.API3.ServiceProvider.GetImageIdProvider();
                            er.AddGid(gid);

                            string resp = er.SendRequest();

                            GetImageIdResponse imgIdResp = null;
                            if (resp != null)
                                imgIdResp = JsonConvert.DeserializeObject<GetImageIdResponse>(resp);

                            // Only a non-empty ImageId yields an image.
                            if (imgIdResp != null && !string.IsNullOrEmpty(imgIdResp.ImageId))
                                ids = new List<string>() { imgIdResp.ImageId };
                        }
                        catch (Exception)
                        {
                        }

                        if (ids != null)
                        {
                            foreach (string id in ids)
                            {
                                if (IsCancelling)
                                {
                                    cancTokenSrc.Cancel();
                                    break;
                                }

                                try
                                {
                                    // The absolute media URL is the key used to share media files
                                    // across citations.
                                    string mediaURL = LocationProvider.Current.GetGetMediaURL(citation.DatabaseId, id).AbsoluteUri;

                                    // One lock covers lookup, creation, save and linking, so two
                                    // citations that resolve to the same image share one media
                                    // file instead of each creating its own.
                                    lock (urlLookup)
                                    {
                                        // Check to see if we already have a mediaFile for this url
                                        if (!urlLookup.Keys.Contains(mediaURL))
                                        {
                                            // Look up the component
                                            IDbMasterSource ftmMasterSrc = FtmDatabase.DbMasterSourceManager.Get(dbSrc.MasterSourceID);

                                            // Title fallback: master source title, then
                                            // componentTitle, then the image id, then "Unknown".
                                            String componentTitle2 = (ftmMasterSrc != null) 
                                                                     ? ftmMasterSrc.Title 
                                                                     : (!String.IsNullOrEmpty(componentTitle) 
                                                                        ? componentTitle 
                                                                        : (!String.IsNullOrEmpty(id) ? id : "Unknown"));

                                            IDbMediaFile mediaFile = FtmDatabase.DbMediaFileManager.CreateMediaFile();
                                            mediaFile.PID = dbSrc.PID;
                                            // Caption stays empty when the master source is
                                            // missing, even though the file name uses a fallback
                                            // title.
                                            mediaFile.Caption = (ftmMasterSrc != null) ? ftmMasterSrc.Title : "";
                                            mediaFile.Description = citation.Page;

                                            mediaFile.FileName = AddMediaFileToDownload(componentTitle2, true, ".jpg", mediaURL, Guid.NewGuid(), mediaFile.ID, null, false);
                                            // Saved before being linked to the source and recorded
                                            // in the lookup.
                                            mediaFile.Save();

                                            dbSrc.AddMediaFile(mediaFile);

                                            // Added only after the save and link succeed; if
                                            // anything above throws, a later citation with the
                                            // same URL tries creation again.
                                            urlLookup.Add(mediaURL, mediaFile);
                                        }
                                        else
                                        {
                                            // Just link the media file to the source
                                            IDbMediaFile mediaFile;
                                            if (urlLookup.TryGetValue(mediaURL, out mediaFile))
                                            {
                                                dbSrc.AddMediaFile(mediaFile);
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }

                            if (IsCancelling)
                            {
                                cancTokenSrc.Cancel();
                            }
                        }

                        // Counts every citation that passed the cancel check, with or without an
                        // image.
                        int analyzed = Interlocked.Increment(ref analyzedCitationMedia);

                        if (showProgress)
                        {
                            // updateCountLimit must be non-zero for the modulo. Example: a limit
                            // of 50 with 120 citations updates the text at 50, 100 and 120.
                            // Workers run concurrently, so updates may arrive out of order.
                            if ((analyzed % updateCountLimit == 0) || (analyzed == _mediaFileDownloadList.Count))
                            {
                                NotifyProcessingTextChanged(String.Format(GlobalStrings.AnalyzeCitationMediaFormatting, analyzed, _mediaFileDownloadList.Count));
                            }
                        }

                        NotifyRecordsProcessed(analyzed);
                    });
                }
                catch (OperationCanceledException)
                {

                }
            }
        }

        /// <summary>
        /// Determines whether [is person a relationship role] [the specified database parent].
        /// </summary>
        /// <param name="dbParent">The database parent.</param>
        /// <param name="child">The child.</param>
        /// <param name="role">The role.</param>
        /// <returns></returns>
        bool IsPersonARelationshipRole(IDbPerson dbParent, Person child, Role role)
        {
            bool retVal = false;
            if (child != null && child.Relationships != null && child.Relationships.Count > 0)
            {
                // Only the first relationship targeting the parent's ID is checked; a later one
                // with the same target but another role is ignored. dbParent must be non-null when
                // the child has relationships.
                Relationship sRel = child.Relationships.FirstOrDefault(r => r.Target == dbParent.ID.ToString());
                if (sRel != null && sRel.Role == role)
                    retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// This function will create a relationship wiht the information passed
        /// done by changing 'ImportApp_Person.CreateRelationship'
        /// </summary>
        /// <param name="person"></param>
        /// <param name="spouse"></param>
        /// <param name="childPerson"></param>
        /// <returns>new relationship</returns>
        IDbRelationship CreateRelationship(IDbPerson person, IDbPerson spouse, Person childPerson = null)
        {
            IDbRelationship dbRelationship;

            if (person != null)
            {
                bool isPersonParent = false;
                bool isPersonSpouse = false;

                if (childPerson != null && spouse == null)
                {
                    isPersonParent = IsPersonARelationshipRole(person, childPerson, Role.Parent);

                    if (!isPersonParent)
                        isPersonSpouse = IsPersonARelationshipRole(person, childPerson, Role.Spouse);
                }

                // Argument order decides which slot each person takes: a parent of the child, or a
                // non-spouse with Sex "1", goes second.
                if (isPersonParent || (!isPersonSpouse && !string.IsNullOrEmpty(person.Sex) && person.Sex == "1"))
                    dbRelationship = this.FtmDatabase.DbRelationshipManager.CreateRelationship(spouse, person);
                else
                    dbRelationship = this.FtmDatabase.DbRelationshipManager.CreateRelationship(person, spouse);
            }
            else if (spouse != null)
            {
                bool isPersonParent = false;
                bool isPersonSpouse = false;

                if (childPerson != null)
                {
                    isPersonParent = IsPersonARelationshipRole(spouse, childPerson, Role.Parent);

                    if (!isPersonParent)
                        isPersonSpouse = IsPersonARelationshipRole(spouse, childPerson, Role.Spouse);
                }

                // Mirror of the branch above with person null, so this chooses between (null,
                // spouse) and (spouse, null).
                if (isPersonParent || (!isPersonSpouse && !string.IsNullOrEmpty(spouse.Sex) && spouse.Sex == "1"))
                    dbRelationship = this.FtmDatabase.DbRelationshipManager.CreateRelationship(person, spouse);
                else
                    dbRelationship = this.FtmDatabase.DbRelationshipManager.CreateRelationship(spouse, person);
            }
            else
                dbRelationship = this.FtmDatabase.DbRelationshipManager.CreateRelationship(person, spouse);

            // Every relationship created here gets these fixed Nature and Status codes and is
            // saved before return.
            dbRelationship.Nature = 7;
            dbRelationship.Status = 1;

            dbRelationship.Save();

            return dbRelationship;
        }

        /// <summary>
        /// This function will set a preffered relationship for a person
        /// done by chaghing 'ImportApp_Person.SetPreferredRelationWithMarriage'
        /// </summary>
        /// <param name="person">person is the target</param>
        /// <param name="relationship">relationship is using for change</param>
        /// <param name="marriageFact">marriageFact is using for decide</param>
        void SetPreferredRelationship(IDbPerson person, IDbRelationship relationship, IDbFact marriageFact = null)
        {
            if (person == null) return;

            // Incremental sync assigns directly; a full sync lets the person's method weigh
            // marriageFact, which may be null.
            if (this._isIncrementalSync)
            {
                // if Incremental syncing, just set the preferred relationship
                person.PreferredRelationship = relationship;
            }
            else
            {
                person.SetPreferredRelationship(relationship, marriageFact);
            }
        }

        /// <summary>
        /// Adds the people referenced for upload.
        /// </summary>
        /// <param name="sRel">The s rel.</param>
        void AddPeopleReferencedForUpload(Relationship sRel)
        {
            // sRel must be non-null; empty targets are skipped and duplicates suppressed.
            if (!string.IsNullOrEmpty(sRel.Target) && !_peopleReferencedForUpload.Contains(sRel.Target))
                _peopleReferencedForUpload.Add(sRel.Target);
        }

        /// <summary>
        /// This function will add a person to the upload list.
        /// </summary>
        /// <param name="ftmId">The FTM identifier.</param>
        /// <returns></returns>
        Person AddPersonToUpload(string ftmId)
        {
            Person sPerson = _project.People.Where(p => p.Id == ftmId).FirstOrDefault();
            // Prefers the project's AmtId and falls back to the sync manager when the person is
            // missing or has none.
            string amtId = sPerson?.AmtId;

            if (string.IsNullOrEmpty(amtId))
                amtId = _syncManager.GetPersonAmtId(ftmId);

            // A stub carrying only identifiers with Operation None; each call adds a new entry
            // without a duplicate check.
            Person sPerUpload = new Person() { Id = ftmId };
            sPerUpload.ClientId = sPerUpload.Id;
            sPerUpload.AmtId = amtId;
            sPerUpload.Operation = OperationType.None;

            _projectToUpload.People.Add(sPerUpload);

            SyncLog.AddLogEntry("Implied person: " + sPerUpload.ToString("f"));

            return sPerUpload;
        }

        /// <summary>
        /// This function will check to see if the dbRelationship passed should have its second person attached to one of the nulls in the
        /// parents in its ChildrenRelationships list.
        /// If true, an updated record will be sent back down from AMTS and the second person ID will be attached there.
        /// The amt remains SAFE!
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="dbRelationship"></param>
        /// <param name="detachChildrenLinkedToNewSpouse"></param>
        /// <returns>
        /// True if the relationship just added should be attached to the NULL person reference in a children relationship
        /// </returns>
        bool CanAttachSpouseToNullRelationship(IDbPerson p1, IDbPerson p2, IDbRelationship dbRelationship, bool detachChildrenLinkedToNewSpouse = false)
        {
            // check if the second person is new
            IDbPerson newSpouse = IsObjectNewSinceThisSyncStarted(p1.SyncVersion, p1.ID, 5) ? p1 : (IsObjectNewSinceThisSyncStarted(p2.SyncVersion, p2.ID, 5) ? p2 : null);
            // p1 is tested first, so if both are new p1 becomes newSpouse. p1 and p2 must be
            // non-null, since their fields are read above.
            IDbPerson spouse = (newSpouse == p1) ? p2 : p1;

            if (newSpouse == null || spouse == null)
                return false;

            // is newSpouse.Relationships[0] representing a NULL relationship?
            if (newSpouse.Relationships != null && newSpouse.Relationships.Count > 0 && newSpouse.Relationships[0].Person1ID > 0 && newSpouse.Relationships[0].Person2ID > 0)
                return false; // it should be the first member of Relationships

            // if the candidate spouse already has relationships, don't add the new person to
            // the NULL relationship
            bool candidateSpouseAlreadyHasRelationships = false;
            // Any count above one disqualifies; a count of one still passes.
            if (spouse.Relationships.Count > 1)
                candidateSpouseAlreadyHasRelationships = true;

            if (candidateSpouseAlreadyHasRelationships)
                return false;

            // Ok - if there's a list of ChildRelationships in the NULL relationship bag who show the NULL person as their parents and all children
            // listed as parents consist of NEW people, we should be able to add the new person to the NULL relationship bag and send the updated amt
            // back down to AMTS to attach the new person correctly.

            bool candidateSpouseFitsAllChildren = true;

            // hardening for P8PUP-7996
            if (newSpouse.ID > 0 && dbRelationship.ChildRelationships != null && dbRelationship.ChildRelationships.Count > 0)
            {
                // With children present the answer defaults to false; without them, or with a
                // non-positive ID, it stays true unchecked.
                candidateSpouseFitsAllChildren = false;

                // No matching project person leaves the result false.
                Person sPerson = _project.People.Where(p => p.Id == newSpouse.ID.ToString()).FirstOrDefault();
                if (sPerson != null)
                {
                    // check child relationship count
                    List<Relationship> childRelationships = sPerson.Relationships.Where(r => r.Role == Role.Child).ToList();
                    // No Child-role relationships leaves the result false.
                    if (childRelationships != null && childRelationships.Count > 0)
                    {
                        Dictionary<string, IDbChildRelationship> childDict = new Dictionary<string, IDbChildRelationship>(dbRelationship.ChildRelationships.Count);
                        List<IDbChildRelationship> childRelationship2Remove = new List<IDbChildRelationship>();

                        foreach (IDbChildRelationship childRelationship in dbRelationship.ChildRelationships)
                        {
                            IDbPerson child = FtmDatabase.DbPersonManager.Get(childRelationship.PersonId);
                            if (child == null)
                                continue;

                            // Children new since the last sync are skipped and never counted.
                            if (IsObjectNewSinceLastSync(child.SyncVersion, _syncManager.GetPersonAmtId(child.ID)))
                                continue;

                            string dbChildId = child.ID.ToString();
                            // Keyed by child ID so a child linked twice counts once.
                            if (childDict.ContainsKey(dbChildId) == false)
                            {
                                childDict.Add(dbChildId, childRelationship);

                                // if the child is in the new spouse's children relationships, it may need to be detached
                                if (detachChildrenLinkedToNewSpouse && childRelationships.Where(r => r.Target == dbChildId).FirstOrDefault() != null)
                                {
                                    if (childRelationship2Remove.Contains(childRelationship) == false)
                                        childRelationship2Remove.Add(childRelationship);
                                }
                            }
                        }

                        // Counts only, not identity: the new spouse fits when the distinct,
                        // already-synced children here match the number of its Child-role
                        // relationships. Example: three child links, one child new since the last
                        // sync, leaves 2; a new spouse with 2 Child roles gives true.
                        candidateSpouseFitsAllChildren = childDict.Count == childRelationships.Count;

                        // Detachments are only recorded here when the fit fails and the flag is
                        // set; removal happens later in RemoveChildrenFromNullRelationships.
                        // Entries accumulate across calls without duplicates.
                        if (candidateSpouseFitsAllChildren == false && detachChildrenLinkedToNewSpouse && childRelationship2Remove.Count > 0)
                        {
                            foreach (IDbChildRelationship childRelationship in childRelationship2Remove)
                            {
                                if (_childrenToRemoveFromNullRelationships.Contains(childRelationship) == false)
                                    _childrenToRemoveFromNullRelationships.Add(childRelationship);
                            }
                        }
                    }
                }
            }

            return candidateSpouseFitsAllChildren;
        }

        /// <summary>
        /// Removes the children from null relationships.
        /// </summary>
        void RemoveChildrenFromNullRelationships()
        {
            if (_childrenToRemoveFromNullRelationships != null && _childrenToRemoveFromNullRelationships.Count > 0)
            {
                foreach (IDbChildRelationship dbChildRelationship in _childrenToRemoveFromNullRelationships)
                {
                    this.FtmDatabase.DbChildRelationshipManager.RemoveObject(dbChildRelationship);
                }
            }
        }

        /// <summary>
        /// Processes the note.
        /// </summary>
        /// <param name="note">The note.</param>
        /// <param name="ownerType">Type of the owner.</param>
        /// <param name="dbNotes">The database notes.</param>
        /// <param name="dbDataObject">The database data object.</param>
        void ProcessNote(Note note, NoteOwnerType ownerType, IList<IDbNote> dbNotes, IDbDataObject dbDataObject)
        {
            if (note == null || note.Operation == OperationType.None)
                return;

            // Person notes use category "1" and are matched on it; other owners take the first
            // note whatever its category.
            string noteCat = (ownerType == NoteOwnerType.Person) ? "1" : "0";
            IDbNote dbNote = null;

            if (dbNotes != null && dbNotes.Count > 0)
            {
                dbNote = ((ownerType == NoteOwnerType.Person)) ? dbNotes.FirstOrDefault(n => n.Category == noteCat) : dbNotes[0];
            }

            if (note.Operation == OperationType.Remove)
            {
                // Private notes are never removed.
                if (dbNote != null && dbNote.Private == false)
                    FtmDatabase.DbNoteManager.RemoveObject(dbNote);
            }
            else if (note.Operation != OperationType.None)
            {
                // Reset here; each branch below decides the final operation.
                note.Operation = OperationType.None;

                if (dbNote == null)
                {
                    if (!string.IsNullOrEmpty(note.Value))
                    {
                        // Add the note
                        dbNote = FtmDatabase.DbNoteManager.CreateNote(dbDataObject);
                        dbNote.Category = noteCat;
                        // The new note gets its text and is saved in the block at the end.
                        note.Operation = OperationType.Add;
                    }
                    else
                        note.SkipMapping = true;
                }
                else
                {
                    // Sets an existing note ID, from a given AMT ID
                    note.AmtId = SyncTransforms.Default.GetNoteCompositeId(ownerType, dbDataObject.ID, dbNote.ID);
                    // A non-empty FTM id means this note was mapped in an earlier sync.
                    string noteFtmId = this._syncManager.GetNoteFtmId(note.AmtId);

                    // check last sync version
                    if (dbNote.SyncVersion > this.LastSyncVersion)
                    {
                        // the row was new or changed since the last sync
                        if (string.IsNullOrEmpty(note.Value))
                        {

                            // DESKTOP HAS THE NOTE
                            // But the incoming note is empty, so remove locally
                            note.Operation = OperationType.Remove;

                            if (dbNote != null && dbNote.Private == false)
                                FtmDatabase.DbNoteManager.RemoveObject(dbNote);
                        }
                        else
                        {
                            // Keep the local changes
                            note.Operation = OperationType.None;
                            note.SkipMapping = true;
                        }
                    }
                    else
                    {
                        // the row did not change since the last sync
                        if (!string.IsNullOrEmpty(noteFtmId))
                        {
                            // Local note unchanged and mapped: an empty incoming value removes it,
                            // otherwise it is updated.
                            if (string.IsNullOrEmpty(note.Value))
                            {

                                // DESKTOP HAS THE NOTE
                                // The incoming note is empty, so remove locally
                                note.Operation = OperationType.Remove;

                                if (dbNote != null && dbNote.Private == false)
                                    FtmDatabase.DbNoteManager.RemoveObject(dbNote);
                            }
                            else
                            {
                                // Update the existing note
                                note.Operation = OperationType.Update;
                            }
                        }
                        else if (string.IsNullOrEmpty(note.Value))
                        {
                            // Nothing to do
                            note.SkipMapping = true;
                        }
                        else
                        {
                            // Unchanged and never mapped, with a value: treated as new.
                            note.Operation = OperationType.Add;
                        }
                    }
                }

                // The Remove paths never write, even though dbNote is still non-null.
                if (dbNote != null && !note.SkipMapping)
                {
                    if (note.Operation == OperationType.Update || note.Operation == OperationType.Add)
                    {
                        // The existing-note path already set AmtId; this fills it for a newly
                        // created note.
                        if((string.IsNullOrEmpty(note.AmtId)))
                        {
                            note.AmtId = SyncTransforms.Default.GetNoteCompositeId(ownerType, dbDataObject.ID, dbNote.ID);
                        }
                        // Update the note
                        dbNote.Private = note.IsPrivate;
                        dbNote.Text = GetRTFFormat(note.Value);
                        dbNote.Save();
                    }
                }
            }
        }

        /// <summary>
        /// Gets the RTF format.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        private string GetRTFFormat(string value)
        {
            // Null becomes an empty string; text already in RTF is stored unchanged.
            var noteVal = value ?? string.Empty;
            if (!noteVal.StringIsRtf())
            {
                noteVal = noteVal.StringToRtf();
            }
            return noteVal;
        }

    }
}
