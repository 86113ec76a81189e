/*
 * Imports the media part of a downloaded sync project into the local database and records
 * preferred-photo changes for the return upload. ProcessMedia walks the project's artifacts first.
 * It creates, updates or removes local media files, fills _mediaAmtFtmLookup with
 * AmtId-to-local-id pairs, writes metadata-only artifacts as small HTML files and queues remote
 * files in _mediaToDownload through AddMediaFileToDownload. ProcessMediaReferences then runs per
 * person: it resolves artifacts through that lookup, falling back to the sync manager, links media
 * to the person, facts and citations, and decides the preferred photo. During incremental syncs,
 * preferred-photo changes are copied into _projectToUpload by SendUpPreferredPhoto. The artifact
 * part of ProcessMediaReferences is skipped while _mediaAmtFtmLookup is null, and ProcessMedia is
 * where the shown code creates it, so ProcessMedia has to run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using FTM.Sync.Data;
using FTM.Data.DB;
using FTM.Sync.Manager;
using FTM.Data;
using FTM.Shared;
using FTM.Sync.Shared;
using FTM.Services;
using FTM.Sync.Composite;
using FTM.Data.NextDB.Objects;
using FTM.Export;
using CommandDescription = FTM.Data.CommandDescription;

namespace FTM.Import
{       
    public partial class VeldaniaSyncImportProvider: ImportProvider
    {
        /// <summary>
        /// Acts only during an incremental sync that has an upload project, and only if that
        /// project holds a person whose ClientId equals the local person ID. It points the upload
        /// person's ImageId at the local media id. If the upload project has no artifact for
        /// imageAmtId, it adds a Create artifact whose ClientId and Id are both that local id. For
        /// example, ftmId 42 gives ImageId "42" and a new artifact with Id "42". An existing
        /// artifact is left as it is.
        /// </summary>
        private void SendUpPreferredPhoto(IDbPerson dbPerson, string imageAmtId, int ftmId)
        {
            if (_isIncrementalSync && _projectToUpload != null)
            {
                var pPerson = _projectToUpload.People.Where(p => p.ClientId == dbPerson.ID.ToString()).FirstOrDefault();
                if (pPerson != null)
                {
                    pPerson.ImageId = ftmId.ToString();

                    var pMedia = _projectToUpload.Artifacts.Where(a => a.AmtId == imageAmtId).FirstOrDefault();
                    if (pMedia == null)
                    {
                        pMedia = new Artifact();
                        pMedia.AmtId = imageAmtId;
                        pMedia.Operation = OperationType.Create;
                        pMedia.ClientId = ftmId.ToString();
                        pMedia.Id = pMedia.ClientId;
                        _projectToUpload.Artifacts.Add(pMedia);
                    }
                }
            }
        }

        //this should prevent syncs to apply media links at all if the incoming amt version is greater then the link version
        private bool DateTimeVersionCompare(DateTime dateTime, long syncVersion)
        {
            // With no current sync state the threshold falls to DateTime.MinValue, so any real
            // timestamp compares as newer.
            DateTime uploadSyncTime = _syncManager.GetCurrentState()?.LastSync ?? DateTime.MinValue;
            // When the local link carries a sync version newer than LastSyncVersion, the threshold
            // moves one second past the last sync. For example, with LastSync at 10:00:00 and a
            // newer link version, a stamp of 10:00:00.5 returns false and 10:00:02 returns true.
            DateTime onlineSyncVersion = syncVersion > LastSyncVersion ? uploadSyncTime.AddSeconds(1) : uploadSyncTime;

            // The comparison is strict, so a timestamp equal to the threshold does not count as
            // newer.
            return dateTime.Ticks > onlineSyncVersion.Ticks;
        }

        

        /// <summary>
        /// Works in three stages for one person. First it may clear a local preferred photo that
        /// the online person no longer has. Then it builds AmtId-to-ClientId maps for the online
        /// facts and citations. Last, it handles the preferred image when no artifacts are listed,
        /// and otherwise maps each artifact reference onto local media links and fills in their
        /// ids. prefferedMediaLink is read once, before any change, so later tests compare against
        /// the link as it was on entry.
        /// </summary>
        private void ProcessMediaReferences(IDbPerson dbPerson, Sync.Data.Person pPerson)
        {
            // --- Photo ----
            IDbMediaLink prefferedMediaLink = dbPerson.PreferredMediaFile != null ? dbPerson.GetMediaLink(dbPerson.PreferredMediaFile.ID) : null;

            //only remove if everything else fails, like person sync increment there will be a preferred id but it doesn't exist
            if (_isIncrementalSync && string.IsNullOrEmpty(pPerson.ImageId))
            {
                //ignore private
                if (dbPerson.PreferredMediaFile?.IsPrivate != true && prefferedMediaLink != null)
                {
                    //check to make sure its ok to remove, cant be removed by media sync version
                    if (prefferedMediaLink.SyncVersion <= LastSyncVersion 
                        || pPerson.ImageIdDateStamp > (_syncManager.GetCurrentState()?.LastSync ?? DateTime.MaxValue))
                    {
                        // Reached only when the online person has no image, the local preferred
                        // file is not private, and a link to it exists. Removal is also allowed
                        // only if the link has not changed since LastSyncVersion, or if the online
                        // stamp is later than the last sync. With no current state the MaxValue
                        // fallback makes the stamp test fail, so only the version test can allow
                        // clearing.
                        dbPerson.PreferredMediaFileId = 0;
                        dbPerson.Save();
                    }
                }
            }

            // Artifact mapping needs both the online artifact list and the lookup built by
            // ProcessMedia; without either, only the preferred-photo clearing above has taken
            // effect.
            if (pPerson.Artifacts != null && _mediaAmtFtmLookup != null)
            {
                // These maps hand each fact or citation reference the ClientId that the online
                // person already uses for that fact or citation. When AmtIds repeat, the first
                // entry wins and the repeat is only logged.
                Dictionary<string, string> amtToFtmCitationDict = new Dictionary<string, string>();
                Dictionary<string, string> amtToFtmFactDict = new Dictionary<string, string>();

                #region create facts/citation dictionaries
                // Facts without an AmtId cannot be referenced by AmtId, so they are left out of
                // the map.
                foreach (Fact fact in pPerson.Facts)
                {
                    if (!string.IsNullOrEmpty(fact.AmtId))
                    {
                        if (amtToFtmFactDict.ContainsKey(fact.AmtId))
                        {
                            SyncLog.AddLogEntry("Dictionary already contains items with AmtId " + fact.AmtId);
                        }
                        else
                        {
                            amtToFtmFactDict.Add(fact.AmtId, fact.ClientId);
                        }
                    }
                }

                // Citations go in by AmtId with the same first-wins rule, and duplicates are only
                // logged.
                foreach (Citation citation in pPerson.Citations)
                {
                    if (amtToFtmCitationDict.ContainsKey(citation.AmtId))
                    {
                        SyncLog.AddLogEntry("Dictionary already contains items with AmtId " + citation.AmtId);
                    }
                    else
                    {
                        amtToFtmCitationDict.Add(citation.AmtId, citation.ClientId);
                    }
                }
                #endregion
                                
                // person level photo references
                if (pPerson.Artifacts.Count == 0 && !string.IsNullOrEmpty(pPerson.ImageId))
                {
                    // how do we know how to get this artifact?
                    if (pPerson.ImageIdDateStamp > (_syncManager.GetCurrentState()?.LastSync ?? DateTime.MaxValue))
                    {
                        // Only an online image stamped after the last sync is applied, and a
                        // missing sync state blocks it through the MaxValue fallback. With no
                        // artifact in the list, the sync manager is the only way to resolve
                        // ImageId to a local media id.
                        string mediaFtmId = _syncManager.GetArtifactFtmIdByAmtId(pPerson.ImageId);

                        int mediaId;

                        // Nothing changes unless the mapping exists, parses as an int and differs
                        // from the current preferred file.
                        if (!string.IsNullOrEmpty(mediaFtmId) && Int32.TryParse(mediaFtmId, out mediaId) && dbPerson.PreferredMediaFileId != mediaId)
                        {
                            // The online choice replaces the local one if there is no local
                            // preferred file or no link to it. During an incremental sync it also
                            // replaces it when DateTimeVersionCompare finds the online stamp newer
                            // than the link's sync time.
                            if (dbPerson.PreferredMediaFileId == 0 || prefferedMediaLink == null || (_isIncrementalSync && DateTimeVersionCompare(pPerson.ImageIdDateStamp, prefferedMediaLink.SyncVersion)))
                            {
                                dbPerson.PreferredMediaFileId = mediaId;
                                dbPerson.Save();

                                // Echoes the choice into the upload project so both sides agree on
                                // the preferred photo.
                                SendUpPreferredPhoto(dbPerson, pPerson.ImageId, mediaId);

                                IDbMediaFile dbMediaFile = FtmDatabase.DbMediaFileManager.Get(mediaId);

                                // A media link is added only if the person does not already have
                                // one for this file, which avoids duplicate links.
                                if (dbMediaFile != null && FtmDatabase.DbMediaLinkManager.GetMediaLink(dbMediaFile.ID, dbPerson) == null)
                                {
                                    dbPerson.AddMediaFile(dbMediaFile);
                                }
                            }
                        }
                    }
                }

                // person level photo references with non empty artifacts

                foreach (ArtifactReference artifact in pPerson.Artifacts)
                {
                    // An artifact deleted locally since the last sync is flagged SkipMapping and
                    // not linked again.
                    if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedArtifactHash(artifact.AmtId)))
                    {
                        artifact.SkipMapping = true; //this photo was deleted, skip it
                        continue;
                    }

                    //incremental operations add this key
                    long mediaFtmId;
                    IDbMediaFile dbMediaFile;

                    // The lookup is tried first, then the sync manager, and a resolved id is
                    // cached in the lookup. If neither yields an id, mediaFtmId ends as 0, because
                    // a failed TryGetValue or TryParse sets its out value to the default.
                    if (!_mediaAmtFtmLookup.TryGetValue(artifact.AmtId, out mediaFtmId))
                    {
                        string mediaId = _syncManager.GetArtifactFtmIdByAmtId(artifact.AmtId);
                        if (!string.IsNullOrEmpty(mediaId))
                        {
                            if (long.TryParse(mediaId, out mediaFtmId))
                            {
                                _mediaAmtFtmLookup.Add(artifact.AmtId, mediaFtmId);
                            }
                        }
                    }

                    // Zero means the artifact could not be resolved, and its reference is left
                    // untouched.
                    if (mediaFtmId != 0)
                    {

                        dbMediaFile = FtmDatabase.DbMediaFileManager.Get((int)mediaFtmId);

                        //the media file its self no longer exists, remove this artifact and all references.
                        if (dbMediaFile == null)
                        {
                            // The stale mapping is removed from the lookup and from the sync
                            // manager only when the lookup held it. An id found only through the
                            // sync manager was already cached above, so that case is covered too.
                            if (_mediaAmtFtmLookup.ContainsKey(artifact.AmtId))
                            {
                                _mediaAmtFtmLookup.Remove(artifact.AmtId);
                                _syncManager.DeleteArtifact(artifact.AmtId);
                            }

                            mediaFtmId = 0;
                        }
                        else
                        {
                            // Setting both ids to the local media id lets the upload side match
                            // this reference to the local file.
                            artifact.Id = mediaFtmId.ToString();
                            artifact.ClientId = mediaFtmId.ToString();

                            // this is the preferred for the person
                            if (pPerson.ImageId == artifact.AmtId)
                            {
                                // Unlike the artifact-less path above, this test compares which
                                // file each side points at through IsOnlinePersonImageChanged, not
                                // timestamps.
                                if (dbPerson.PreferredMediaFileId == 0 || prefferedMediaLink == null || (_isIncrementalSync && IsOnlinePersonImageChanged(pPerson, prefferedMediaLink)))
                                {
                                    if (FtmDatabase.DbMediaLinkManager.GetMediaLink(dbMediaFile.ID, dbPerson) == null)
                                    {
                                        dbPerson.AddMediaFile(dbMediaFile);
                                    }

                                    dbPerson.PreferredMediaFileId = dbMediaFile.ID;
                                    // Any stored crop is cleared along with the switch, so an old
                                    // crop is not applied to a different picture.
                                    dbPerson.PreferredMediaFileCrop = null;
                                    dbPerson.Save();

                                    // Looks in the downloaded project, not the upload project. The
                                    // choice is sent up unless that artifact is flagged
                                    // IsMissingInFtm.
                                    Artifact uploadedArtifact = _project.Artifacts.FirstOrDefault(a => a.AmtId == artifact.AmtId);
                                    if (uploadedArtifact == null || !uploadedArtifact.IsMissingInFtm)
                                    {
                                        SendUpPreferredPhoto(dbPerson, pPerson.ImageId, dbMediaFile.ID);
                                    }
                                }
                            }

                            // update person reference
                            if (artifact.PersonReferences != null && artifact.PersonReferences.Count > 0)
                            {
                                foreach (PersonReference personReference in artifact.PersonReferences)
                                {
                                    // Only references that are neither new nor deleted online are
                                    // applied, and only if the media link for this person was not
                                    // deleted locally. The deletion hash is built from the
                                    // person's AmtId, not from the reference.
                                    if (personReference.Operation!= OperationType.Delete && personReference.Operation != OperationType.Create && !WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedMediaReferenceHash(artifact.AmtId,pPerson.AmtId)))
                                    {
                                        if (FtmDatabase.DbMediaLinkManager.GetMediaLink(dbMediaFile.ID, dbPerson) == null)
                                        {
                                            dbPerson.AddMediaFile(dbMediaFile);
                                        }
                                     
                                        // Person references take the media id as both Id and
                                        // ClientId.
                                        personReference.Id = mediaFtmId.ToString();
                                        personReference.ClientId = mediaFtmId.ToString();
                                    }
                                }
                            }

                            // update fact reference 
                            if (artifact.FactReferences != null && artifact.FactReferences.Count > 0)
                            {
                                foreach (FactReference factReference in artifact.FactReferences)
                                {
                                    if (factReference.Operation != OperationType.Delete && !WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedMediaReferenceHash(artifact.AmtId,factReference.AmtId))) //if it was deleted we should should not import it
                                    {
                                        int factId;

                                        //this might not be found, if this is a tagged person we don't want just facts attached to them
                                        if (_currentPersonFactLookup.TryGetValue(factReference.AmtId, out factId))
                                        {
                                            IDbFact fact = FtmDatabase.DbFactManager.Get(factId);

                                            // A fact that no longer exists gets no link, but the
                                            // reference ids below are still filled in from the
                                            // lookup.
                                            if (fact != null && FtmDatabase.DbMediaLinkManager.GetMediaLink(dbMediaFile.ID, fact) == null)
                                            {
                                                fact.AddMediaFile(dbMediaFile);
                                            }

                                            // The reference prefers the online fact's ClientId and
                                            // otherwise uses the local fact id. For example, for
                                            // AmtId "a" with ClientId "17" and local id 300,
                                            // FactId is "300" and Id and ClientId are "17".
                                            // Without a map entry, all three are "300".
                                            string clientFactId;
                                            if (!amtToFtmFactDict.TryGetValue(factReference.AmtId, out clientFactId))
                                            {
                                                clientFactId = factId.ToString();
                                            }

                                            factReference.FactId = factId.ToString();
                                            factReference.Id = clientFactId;
                                            factReference.ClientId = factReference.Id;
                                        }
                                    }
                                }
                            }

                            // update citation reference 
                            if (artifact.CitationReferences != null && artifact.CitationReferences.Count > 0)
                            {
                                foreach (CitationReference citationReference in artifact.CitationReferences)
                                {
                                    if (citationReference.Operation != OperationType.Delete && !WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedMediaReferenceHash(artifact.AmtId,citationReference.AmtId))) //if it was deleted we should should not import it
                                    {                           
                                        int citationId;
                                        //_currentPersonCiteLookup contains all citations for this person, but not media citations, thus this might not find them.
                                        if (_currentPersonCiteLookup.TryGetValue(citationReference.AmtId, out citationId))
                                        {
                                            IDbSource citation = FtmDatabase.DbCitationManager.Get(citationId);

                                            // As with facts, a missing citation skips the link but
                                            // still gets its reference ids set.
                                            if (citation != null && FtmDatabase.DbMediaLinkManager.GetMediaLink(dbMediaFile.ID, citation) == null)
                                            {
                                                citation.AddMediaFile(dbMediaFile);
                                            }

                                            string clientCitationId;
                                            if (!amtToFtmCitationDict.TryGetValue(citationReference.AmtId, out clientCitationId))
                                            {
                                                clientCitationId = citationId.ToString();
                                            }

                                            // CitationId is always the local id, while Id and
                                            // ClientId prefer the online citation's ClientId,
                                            // following the same rule as facts.
                                            citationReference.CitationId = citationId.ToString();
                                            citationReference.Id = clientCitationId;
                                            citationReference.ClientId = citationReference.Id;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the online person has no image, and true when there is no local
        /// preferred link. Otherwise the image's AmtId is mapped to a local id through the sync
        /// manager and compared with the link's media file id as text. For example, a mapping of
        /// "42" against MediaFileID 42 is unchanged, while "43" or no mapping counts as changed.
        /// </summary>
        private bool IsOnlinePersonImageChanged(Sync.Data.Person onlinePerson, IDbMediaLink preferredMediaLink)
        {
            if (string.IsNullOrEmpty(onlinePerson?.ImageId))
            {
                return false;
            }

            if (preferredMediaLink == null)
            {
                return true;
            }
            string imageLocalId = _syncManager.GetMediaFtmId(onlinePerson.ImageId);
            return string.IsNullOrEmpty(imageLocalId) || imageLocalId != preferredMediaLink.MediaFileID.ToString();
        }

        /// <summary>
        /// Copies media from each parent citation, the key in _currentPersonReplicatedCitations, to
        /// its replicated citation, the value. Pairs with a missing citation, or where both sides
        /// are the same record, are skipped.
        /// </summary>
        private void ProcessReplicatedCitations(IDbPerson dbPerson, Sync.Data.Person pPerson)
        {
            if (_currentPersonReplicatedCitations == null || _currentPersonReplicatedCitations.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<int, int> links in _currentPersonReplicatedCitations)
            {
                IDbSource parentCitation = FtmDatabase.DbCitationManager.Get(links.Key);
                IDbSource replicatedCitation = FtmDatabase.DbCitationManager.Get(links.Value);

                //both or citations exist and like when citations are created it does the same thing
                //just safety check to make sure they are not the same object.
                if (parentCitation != null && replicatedCitation != null && parentCitation.ID != replicatedCitation.ID)
                {
                    var mediaFiles = parentCitation.MediaFiles;

                    if (mediaFiles != null && mediaFiles.Count > 0)
                    {
                        foreach (var mediaFile in mediaFiles)
                        {
                            replicatedCitation.AddMediaFile(mediaFile);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes a media file's tags match the artifact's ClientCategories. The _mediaTags cache of
        /// media tags by name is loaded from the database on the first call and shared by later
        /// calls. Tags created here are added to it so later artifacts reuse them.
        /// </summary>
        private void ProcessMediaTags(IDbMediaFile dbMediaFile, Artifact pArtifact)
        {
            if (_mediaTags == null)
            {
                _mediaTags = new Dictionary<string, IDbTag>();

                var currentTags = FtmDatabase.DbTagManager.GetAllTags(NextDbMediaFileMetaData.Table.LinkTableID);

                if (currentTags != null && currentTags.Count > 0)
                {
                    foreach (var tag in currentTags)
                    {
                        // Tags with a duplicate name keep the first one loaded.
                        if (!_mediaTags.ContainsKey(tag.Name))
                        {
                            _mediaTags.Add(tag.Name, tag);
                        }
                    }
                }
            }

            List<IDbTag> validatedTags = new List<IDbTag>();

            if (pArtifact.ClientCategories != null && pArtifact.ClientCategories.Count > 0)
            {
                foreach (var category in pArtifact.ClientCategories)
                {
                    IDbTag existingTag;

                    //in memory first
                    if (!_mediaTags.TryGetValue(category, out existingTag))
                    {
                        //in database second
                        existingTag = FtmDatabase.DbTagManager.CreateTag(0, category, false, null, false, NextDbMediaFileMetaData.Table.LinkTableID);
                        // If CreateTag returns null, the category is dropped and nothing is
                        // attached for it.
                        if (existingTag != null)
                        {
                            _mediaTags.Add(category, existingTag);
                        }
                    }

                    // Repeated categories resolve to the same tag and are added only once.
                    if (existingTag != null && !validatedTags.Contains(existingTag))
                    {
                        validatedTags.Add(existingTag);
                    }
                }
            }

            // Holds the tags the file already has. It is only filled during an incremental sync,
            // so on a full sync every listed tag is attached.
            List<IDbTag> validatedRemovedTags = new List<IDbTag>();

            if (_isIncrementalSync)
            {
                var currentMediaTags = FtmDatabase.DbTagManager.GetTags(dbMediaFile);

                if (currentMediaTags != null && currentMediaTags.Count > 0)
                {
                    foreach (var tag in currentMediaTags)
                    {
                        if (!validatedRemovedTags.Contains(tag))
                        {
                            validatedRemovedTags.Add(tag);
                        }

                        if (!validatedTags.Contains(tag))
                        {
                            // A tag on the file that the artifact no longer lists is detached.
                            FtmDatabase.DbTagLinkManager.DetachTag(dbMediaFile, tag);
                        }
                    }
                }

            }

            if (validatedTags.Count > 0)
            {
                foreach (var tag in validatedTags)
                {
                    // Only listed tags not already on the file are attached. For example, current
                    // tags {A,B} and listed tags {B,C} detach A, keep B and attach C.
                    if (!validatedRemovedTags.Contains(tag))
                    {
                        FtmDatabase.DbTagLinkManager.AttachTag(dbMediaFile, tag);
                    }
                }
            }
        }

        /// <summary>
        /// Builds _mediaAmtFtmLookup for the person pass and applies every artifact of the
        /// downloaded project to the local media files.
        /// </summary>
        private void ProcessMedia()
        {
            // The lookup is rebuilt from scratch each run, so mappings from earlier runs are only
            // found again through the sync manager.
            _mediaAmtFtmLookup = new Dictionary<string, long>();

            #region process artifacts
      
            if (_project.Artifacts != null && _project.Artifacts.Count > 0)
            {        
                foreach (var pArtifact in _project.Artifacts)
                {
                    // Artifacts deleted locally since the last sync are not restored.
                    if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedArtifactHash(pArtifact.AmtId)))
                    {
                        continue;
                    }

                    // AmtId must be a GUID string; otherwise Guid.Parse throws and the exception
                    // leaves ProcessMedia.
                    Guid amtKey = Guid.Parse(pArtifact.AmtId);

                    IDbMediaFile dbMediaFile = null;

                    // Only incremental syncs look for an existing local file. A mapping whose file
                    // is gone turns the artifact into a Delete, and that Delete has no local file
                    // left to remove.
                    if (_isIncrementalSync)
                    {
                        string mediaId = _syncManager.GetArtifactFtmIdByAmtId(pArtifact.AmtId);
                        int mediaFtmId;
                        if (mediaId != null && int.TryParse(mediaId, out mediaFtmId))
                        {
                            dbMediaFile = FtmDatabase.DbMediaFileManager.Get(mediaFtmId);

                            //does this artifact exist anymore
                            if (dbMediaFile != null)
                            { 
                                if(!_mediaAmtFtmLookup.ContainsKey(pArtifact.AmtId))
                                {
                                    _mediaAmtFtmLookup.Add(pArtifact.AmtId, dbMediaFile.ID);
                                }
                            }
                            else
                            {
                                //tell merge code to delete it
                                pArtifact.Operation = OperationType.Delete;
                            }
                        }
                    }

                    // Artifacts marked Create are not handled in this loop.
                    if (pArtifact.Operation != OperationType.Create)
                    {

                        if (pArtifact.Operation == OperationType.Delete)
                        {
                            // Private files are never removed, and an unmapped artifact has
                            // nothing local to delete.
                            if (dbMediaFile != null && !dbMediaFile.IsPrivate)
                            {
                                FtmDatabase.DbMediaFileManager.RemoveObject(dbMediaFile);

                                //remove media file?
                                if (dbMediaFile.IsInMediaDirectory)
                                {
                                    try
                                    {
                                        // The file is recycled only when it sits in the media
                                        // directory. Failures are ignored, so the database removal
                                        // still stands.
                                        ShellUtils.Recycle(dbMediaFile.FileName, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        //do nothing;
                                    }
                                }
                            }
                        }
                        else
                        {
                            IDisposable op = null;
                            try
                            {
                                bool newMedia = false;

                                // A missing local file means new media, unless this run already
                                // created one for the same AmtId.
                                if (dbMediaFile == null)
                                {                                  

                                    long existingId;

                                    //did we create this already?
                                    if (_mediaAmtFtmLookup.TryGetValue(pArtifact.AmtId, out existingId))
                                    { 
                                        // The skip happens before any scope is opened, so the
                                        // finally block has nothing to dispose.
                                        continue;
                                    }

                                    // The command scope is opened only for new media and disposed
                                    // in the finally block, even if a later step throws.
                                    op = CommandDescription.DefaultCommandOwnerTitleScope.OpenMediaScope(pArtifact.Name);
                                    dbMediaFile = FtmDatabase.DbMediaFileManager.CreateMediaFile();
                                    newMedia = true;

                                    // The mapping is registered at once, so a repeated AmtId later
                                    // in the list is skipped instead of creating a second file.
                                    _mediaAmtFtmLookup.Add(pArtifact.AmtId, dbMediaFile.ID);
                                }

                                pArtifact.Id = dbMediaFile.ID.ToString();
                                pArtifact.ClientId = dbMediaFile.ID.ToString();
                                                              
                                dbMediaFile.Caption = pArtifact.Name;

                                dbMediaFile.IsPrivate = pArtifact.IsPrivate;

                                ProcessMediaTags(dbMediaFile, pArtifact);

                                if (pArtifact.Date != null)
                                {
                                    dbMediaFile.FileDate = pArtifact.Date.Value;
                                }

                                dbMediaFile.Description = pArtifact.Description;

                                if (pArtifact.RtfNote != null)
                                {
                                    ProcessNote(pArtifact.RtfNote, NoteOwnerType.MediaFile, dbMediaFile.Notes, dbMediaFile);
                                }

                                // An artifact with metadata and no Location is stored as a local
                                // HTML file holding that metadata.
                                if (!string.IsNullOrEmpty(pArtifact.Metadata) && string.IsNullOrEmpty(pArtifact.Location))
                                {
                                    try
                                    {
                                        // A file name is picked only for new media or a record
                                        // without one; an existing file is overwritten in place.
                                        if (newMedia || string.IsNullOrEmpty(dbMediaFile.FileName))
                                        {
                                            string fileName = !string.IsNullOrEmpty(pArtifact.ClientFileName) ? pArtifact.ClientFileName : pArtifact.Name.CleanFileName();
                                            if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                                            {
                                                fileName = fileName.CleanFileName();
                                            }

                                            // Probes names until one is free. For example, with
                                            // "Note.htm" taken it tries "Note (2).htm", then "Note
                                            // (3).htm", all in the media directory.
                                            int modifier = 1;
                                            do
                                            {
                                                if (modifier > 1)
                                                {
                                                    dbMediaFile.FileName = string.Format(@"{0}\{1} ({2}).htm", FtmDatabase.MediaDirectory, fileName, modifier);
                                                }
                                                else
                                                {
                                                    dbMediaFile.FileName = string.Format(@"{0}\{1}.htm", FtmDatabase.MediaDirectory, fileName);
                                                }
                                                modifier++;
                                            }
                                            while (File.Exists(dbMediaFile.FileName));
                                        }

                                        try
                                        {
                                            // A failure to create the directory is ignored here;
                                            // the write below would then fail and be swallowed by
                                            // the outer catch.
                                            if (!Directory.Exists(FtmDatabase.MediaDirectory))
                                            {
                                                Directory.CreateDirectory(FtmDatabase.MediaDirectory);
                                            }
                                        }
                                        catch
                                        {
                                        }

                                        string start = "<metadataxml><content>";
                                        string end = "</content></metadataxml>";
                                        string brStart = "<line>";
                                        string brEnd = "</line>";

                                        // Removes the wrapper and line tags, so lines are joined
                                        // with no separator.
                                        string metadata = pArtifact.Metadata.Replace(start, string.Empty).Replace(end, string.Empty).Replace(brStart, string.Empty).Replace(brEnd, string.Empty);
                                        if (!string.IsNullOrEmpty(metadata))
                                        {
                                            // Only &lt;, &gt; and &amp;nbsp; are decoded; the last
                                            // becomes "&nbsp" without a semicolon. For example,
                                            // "&lt;b&gt;x&lt;/b&gt;" becomes "<b>x</b>".
                                            metadata = metadata.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;nbsp;", "&nbsp");                                           
                                        }
                                        metadata = string.Format("<html><body>{0}</body></html>", metadata);
                                        File.WriteAllText(dbMediaFile.FileName, metadata);
                                    }
                                    catch { }
                                }
                                else if (!string.IsNullOrEmpty(pArtifact.Location) & newMedia)
                                {
                                    // ClientFileName is used as given, and only the artifact Name
                                    // is cleaned.
                                    string name = !string.IsNullOrEmpty(pArtifact.ClientFileName) ? pArtifact.ClientFileName : pArtifact.Name;                                 
                                    bool doCleanFileName = string.IsNullOrEmpty(pArtifact.ClientFileName);
                                    // Only a Size of exactly "0" sets getFileNameOnly.
                                    bool getFileNameOnly = pArtifact.Size == "0";
                                    // Only new media with a remote Location is queued. The
                                    // extension comes from FExt, then SubType, then the URL.
                                    dbMediaFile.FileName = AddMediaFileToDownload(name, doCleanFileName, !string.IsNullOrEmpty(pArtifact.FExt)? pArtifact.FExt: pArtifact.SubType, pArtifact.Location, amtKey, dbMediaFile.ID, null, getFileNameOnly);
                                }
                                // Saved in every branch, so a failed metadata write still leaves
                                // the record with its caption, tags and any file name already
                                // picked.
                                dbMediaFile.Save();

                                // Records the artifact in the general AmtId-to-object lookup
                                // alongside the media-specific one.
                                _objAmtToFtmLookup.Add(pArtifact.AmtId, dbMediaFile.ID);
                            }
                            finally
                            {
                                if (op != null)
                                {
                                    op.Dispose();
                                }
                            }
                        }
                    }
                }
            }
   
            #endregion
        }

        /// <summary>
        /// Does not download anything. It picks a unique local file name, queues a
        /// MediaDownloadInfo in _mediaToDownload under that name in lower case, and returns the
        /// name's path in the media folder. An empty name becomes "Media Item".
        /// </summary>
        private string AddMediaFileToDownload(string name, bool doCleanFileName, string ext, string url, Guid objGuid, int dbMediaFileId, Endpoint endpoint = null, bool getFileNameOnly = false)
        {
            string defaultMediaName = "Media Item";

            if (string.IsNullOrEmpty(name))
            {
                name = defaultMediaName;
            }

            char[] invalidFileChars = Path.GetInvalidFileNameChars();

            // Names with invalid file characters are always cleaned. Names that fail
            // IsFileNameValid for other reasons are cleaned only when doCleanFileName is set.
            if (!name.IsFileNameValid() || invalidFileChars.Any(a => name.Contains(a)) )
            {
                //name is bad fix it.
                if (doCleanFileName || invalidFileChars.Any(a => name.Contains(a)))
                {
                    name = name.CleanFileName();
                }
            }

            if (string.IsNullOrEmpty(ext))
            {
                // GetExtension returns the extension with its leading dot, which the next step
                // strips.
                ext = GetExtension(url);
            }

            if (!string.IsNullOrEmpty(ext) && ext.IndexOf('.') == 0)
            {
                ext = ext.Substring(1); //getting rid of the '.'
            }

            if (!string.IsNullOrEmpty(ext) && ext.IndexOfAny(invalidFileChars) >= 0)
            {
                ext = ext.CleanFileName();
            }

            MediaDownloadInfo info = new MediaDownloadInfo();
            info.AmtId = objGuid;
            info.Endpoint = null; //All We Had was obj amt id
            info.DownloadUrl = url;
            info.FtmMediaId = dbMediaFileId;
            int counter = 1;
            // With no extension at all, the path ends in a bare dot, as in "Media Item.".
            info.LocalFilePath = string.Concat(name, ".", ext);

            //TIOLI-8341 -- key in _mediaToDownload is LocalPath in LOWER CASE
            bool isDefaultName = name == defaultMediaName;
            // Checks both queued downloads and files already in the media directory. For example,
            // with "Photo.jpg" taken it tries "Photo(1).jpg", then "Photo(2).jpg". Default-named
            // items draw from _defaultNameMediaCounter, which keeps counting across calls, while
            // other names restart at 1 on each call.
            while (_mediaToDownload.ContainsKey(info.LocalFilePath.ToLower()) || File.Exists(Path.Combine(FtmDatabase.MediaDirectory, info.LocalFilePath)))
            {
                //if default media name, need to use different counter as well as filters for mediafilemanager (TIOLI-7340)
                info.LocalFilePath = string.Format("{0}({1}).{2}", name, isDefaultName ? _defaultNameMediaCounter++ : counter++, ext);
            }

            // Keys are lower case, so names that differ only in case count as the same entry.
            _mediaToDownload.Add(info.LocalFilePath.ToLower(), info);

            return FileUtils.GetMediaPathInMediaFolder(info.LocalFilePath);
        }

        private string GetExtension(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                int extStart;

                int extEnd = url.Length;
                int query = url.IndexOf('?');

                for (extStart = url.Length - 1; extStart >= 0; extStart--)
                {
                    if (url[extStart] == '?' || url[extStart] == '&')
                    {
                        extEnd = extStart;
                    }
                    else if (url[extStart] == '.' && (query < 0 || extStart < query))
                    {
                        break;
                    }
                }

                if (extStart >= 0)
                {
                    return url.Substring(extStart, extEnd - extStart);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Runs only for full syncs with instrumentation on. It reports the project's counts, taken
        /// from its Statistics or computed if absent, plus earlier bulk attempt and success counts
        /// from TreeStatistics. Those two stay 0 when AmtId is not a number or no record is found,
        /// and any exception drops the whole event.
        /// </summary>
        private void DoInstrumentDetails()
        {
            if (!Utils.InstrumentationTracer.InstrumentationOn || _project == null || _isIncrementalSync)
            {
                return;
            }

            try
            {
                Statistics stats = _project.Statistics ?? Statistics.CalculateStatistics(_project);

                Dictionary<string, string> info = new Dictionary<string, string>();
                info.Add("SBDD_People", stats.People.ToString());
                info.Add("SBDD_Facts", stats.Facts.ToString());
                info.Add("SBDD_Citations", stats.Citations.ToString());
                info.Add("SBDD_Relationships", stats.Relationships.ToString());
                info.Add("SBDD_Notes", stats.Notes.ToString());
                info.Add("SBDD_Sources", stats.Sources.ToString());
                info.Add("SBDD_Repositories", stats.Repositories.ToString());
                info.Add("SBDD_Media", stats.Artifacts.ToString());

                int bulkAttempts = 0;
                int bulkPassed = 0;
                using (TreeStatistics treeStats = new TreeStatistics())
                {
                    long amtId = 0;
                    if (long.TryParse(_project.AmtId, out amtId))
                    {
                        Sync.Shared.TreeStats stat = treeStats.FindProject(amtId, true);
                        if (stat != null)
                        {
                            bulkAttempts = stat.BulkAttemptCount;
                            bulkPassed = stat.BulkSuccessCount;
                        }
                    }
                }

                info.Add("SBDD_PreviousBulkAttempts", bulkAttempts.ToString());
                info.Add("SBDD_PreviousBulkSuccesses", bulkPassed.ToString());

                FTM.Shared.Utils.InstrumentationTracer.TraceEvent(TraceEventType.Information, 9, "Sync.BulkDownDetails", info);
            }
            catch 
            {
            }
        }
    }
}
