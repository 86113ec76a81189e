/*
 * Builds a sync Project for a set of media items by reading each one from the database and turning
 * it into a Create artifact with tags, metadata and its first note. It then follows the item's
 * media links to persons, facts, citations and relationships, and records an artifact reference on
 * every person reached. A single dictionary keyed by person ID string is shared across all media
 * items, so each person appears once in Project.People however many media point to it. The private
 * helpers are get-or-create lookups that keep those references free of duplicates. Cancellation at
 * any checkpoint discards the partial project and returns null.
 */
using FTM.Data;
using FTM.Data.DB;
using FTM.Sync.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FTM.Sync.Data;
using FTM.Sync.Manager;
using FTM.Data.NextDB.Objects;

namespace FTM.Export
{
    /// <summary>
    /// Provides Veldania smart sync data exporting capability.
    /// </summary>
    public partial class VeldaniaSyncExportProvider : ExportProvider
    {
        /// <summary>
        /// Initialize Veldania smart sync project artifacts from database.
        /// </summary>
        /// <param name="dbManager">Database manager</param>
        /// <param name="syncManager">Veldania sync manager</param>
        /// <param name="mediaItemsDict">Media item IDs and media item AMT IDs</param>
        /// <param name="token">Cancellation token</param>
        /// <returns>Initialized Veldania smart sync project</returns>
        public static Project InitializeProjectArtifactsForMedia(DataManager dbManager, SyncManager syncManager, Dictionary<int, string> mediaItemsDict, CancellationToken token)
        {
            // Return null if no media items to initialize
            if (dbManager == null || mediaItemsDict == null || mediaItemsDict.Count == 0)
                return null;

            // Project identity comes from the open database: its stored project ID and the
            // database file name without extension.
            var project = new Project();
            project.Id = dbManager.NextDB.DbSettingsManager.ProjectId;
            project.Name = Path.GetFileNameWithoutExtension(dbManager.NextDB.FileName);

            // Lives for the whole call, so a person linked to several media items gets all their
            // artifact references on one Person object.
            var peoples = new Dictionary<string, Person>(); //PersonKey - DBPerson.ID, syncData

            foreach (var kvp in mediaItemsDict)
            {
                // Checked at the start of each media item; a cancelled run returns null rather
                // than a partly filled project.
                if (token.IsCancellationRequested)
                    return null;

                var mediaID = kvp.Key;
                var amtId = kvp.Value;
                // The media ID as a string becomes the artifact's Id and ClientId, and the Id of
                // every ArtifactReference created for it.
                var strKey = mediaID.ToString();

                //Get media item
                var dbMediaFile = dbManager.NextDB.DbMediaFileManager.Get(mediaID);

                //Get media file referenced by media item
                string fName = dbMediaFile.FileName;
                // A leading "~\" marks a path relative to the database's media folder:
                // "~\photos\a.jpg" becomes MediaDirectory combined with "photos\a.jpg". Other
                // names are kept as they are.
                if (fName.IndexOf("~\\").Equals(0))
                {
                    // Substring(2) drops exactly the two characters "~\" before combining.
                    fName = Path.Combine(dbManager.NextDB.MediaDirectory, fName.Substring(2));
                }

                // Update project artifact
                var t = new Artifact();
                // The caller supplies the AMT ID for each media ID through the dictionary value.
                t.AmtId = amtId;
                t.Operation = OperationType.Create;

                var linkedObjs = dbManager.NextDB.DbMediaLinkManager.GetMediaLinks(mediaID);
                // The artifact counts as tree-owned when the media has no links, or exactly one
                // link and that link is a master source.
                t.IsTreeOwned = linkedObjs == null || linkedObjs.Count == 0 || (linkedObjs.Count == 1 && linkedObjs[0].LinkedDataObject is IDbMasterSource);
                // A second rule makes it tree-owned in one more case: its only link is a source
                // that has no source links of its own.
                if (!t.IsTreeOwned && linkedObjs != null && linkedObjs.Count == 1)
                {
                    var linkedSrc = linkedObjs[0].LinkedDataObject as IDbSource;

                    if (linkedSrc != null && !linkedSrc.HasSourceLinks)
                        t.IsTreeOwned = true;
                }

                //Clinet categoty
                var tags = dbManager.NextDB.DbTagManager.GetTags(dbMediaFile);
                // Tag names become client categories, and a tag name that repeats is added only
                // once.
                if (tags != null && tags.Count > 0)
                {
                    if (t.ClientCategories == null)
                        t.ClientCategories = new List<string>();
                    foreach (var tag in tags)
                    {
                        if (token.IsCancellationRequested)
                            return null;
                        if (!t.ClientCategories.Contains(tag.Name))
                            t.ClientCategories.Add(tag.Name);
                    }
                }

                // A null caption is stored as an empty string, so Name is never null.
                t.Name = string.IsNullOrEmpty(dbMediaFile.Caption) ? string.Empty : dbMediaFile.Caption;
                t.Date = new Date { Value = dbMediaFile.FileDate };
                t.Description = dbMediaFile.Description;
                t.Id = strKey;
                t.ClientId = t.Id;
                t.IsPrivate = dbMediaFile.IsPrivate;

                // The extension is read from the stored file name. The "~\" rewrite above changes
                // only the folder part, so the extension is the same either way.
                var mediaFileExtension = Path.GetExtension(dbMediaFile.FileName);
                t.ClientFileName = Path.GetFileNameWithoutExtension(fName);
                // The leading dot is dropped and the text lowercased, so ".JPG" gives "jpg". A
                // name with no extension gives an empty SubType.
                t.SubType = string.IsNullOrEmpty(mediaFileExtension) ? string.Empty : mediaFileExtension.Substring(1).ToLower();

                // Further cancellation point after the artifact's basic fields are set and before
                // the note is built.
                if (token.IsCancellationRequested)
                    return null;

                // Add RTF note attached to media
                if (dbMediaFile.Notes != null && dbMediaFile.Notes.Count > 0)
                {
                    // Only the first note attached to the media is exported, as the artifact's RTF
                    // note.
                    var dbNote = dbMediaFile.Notes[0];
                    var noteDm = new Note();
                    noteDm.OwnerType = NoteOwnerType.Media;
                    noteDm.IsResearchNote = false;
                    noteDm.OwnerId = dbMediaFile.ID;
                    noteDm.Operation = OperationType.Create;
                    noteDm.Value = dbNote.Text;
                    noteDm.Id = dbNote.ID.ToString();
                    // The note's AMT ID is a composite of owner type, owner ID and note ID, so it
                    // depends on which media owns the note.
                    noteDm.AmtId = SyncTransforms.Default.GetNoteCompositeId(noteDm.OwnerType, noteDm.OwnerId, dbNote.ID);
                    noteDm.IsPrivate = dbNote.Private;
                    t.RtfNote = noteDm;
                }

                // Update media file extension
                UpdateMediaExtenstion(ref t);
                // The artifact is added before its links are walked. The person references built
                // below point to it by media ID and AMT ID, not by object.
                project.Artifacts.Add(t);

                //Import into Person object according to the link objects
                foreach (var dbLinkedObject in linkedObjs ?? new List<IDbMediaLink>())
                {
                    // Direct person link: the person gets an artifact reference for this media,
                    // and that reference gets a person reference back to the same person.
                    if (dbLinkedObject.TableId == NextDbPersonMetaData.Table.LinkTableID)
                    {
                        //Create person object
                        var dbPerson = dbManager.NextDB.DbPersonManager.Get(dbLinkedObject.LinkId);
                        // Links to persons that no longer exist are skipped.
                        if (dbPerson == null)
                            continue;

                        //Person object
                        var syncPerson = GetPersonFromDictionary(dbPerson, syncManager, ref peoples);
                        if (syncPerson == null)
                            continue;

                        var mediaId = strKey;
                        //Artifact object
                        var posArtifact = GetArtifactReference(mediaId, amtId, ref syncPerson);

                        // GetArtifactReference always returns an entry here, since it adds one if
                        // none is missing. The null check is only a guard.
                        if (posArtifact != null)
                        {
                            var dbPerson1IdStr = dbPerson.ID.ToString();

                            //Person reference
                            if (posArtifact.PersonReferences.FirstOrDefault(item => item.Id == dbPerson1IdStr) == null)
                            {
                                var pCiteRef = new PersonReference();
                                pCiteRef.AmtId = syncManager.GetPersonAmtId(dbPerson.ID);
                                pCiteRef.Id = dbPerson1IdStr;
                                posArtifact.AddPersonReference(pCiteRef);
                            }
                        }

                        // If this media file is the person's preferred media, its ID becomes the
                        // person's ImageId.
                        if (dbPerson.PreferredMediaFileId == dbLinkedObject.MediaFileID)
                        {
                            syncPerson.ImageId = mediaId;
                        }
                    }
                    else if (dbLinkedObject.TableId == NextDbFactMetaData.Table.LinkTableID)
                    {
                        // Fact link: the fact's owning object decides the next step. A
                        // person-owned fact gives one fact reference, and a relationship-owned
                        // fact gives one for each partner.
                        var dbFact = dbManager.NextDB.DbFactManager.Get(dbLinkedObject.LinkId);
                        if (dbFact == null)
                            continue;

                        // Owners that are neither a person nor a relationship with a positive ID
                        // add nothing for this link.
                        var dbFactOwn = dbManager.NextDB.DbFactManager.GetAssociatedObject(dbFact);
                        if (dbFactOwn is IDbPerson)
                        {
                            var dbPerson = dbFactOwn as IDbPerson;
                            var syncPerson = GetPersonFromDictionary(dbPerson, syncManager, ref peoples);
                            if (syncPerson == null)
                                continue;

                            //Media artifact
                            var mediaId = strKey;
                            //Artifact object
                            var posArtifact = GetArtifactReference(mediaId, amtId, ref syncPerson);

                            if (posArtifact == null)
                                continue;

                            var dbPerson1IdStr = dbPerson.ID.ToString();

                            //Fact Reference
                            var sFase = new FactReference();
                            bool isPerson1 = false;
                            // For a person-owned fact the composite ID is built with isPerson1
                            // false and the owning person's ID. This same string is used as
                            // ClientId, Id and the key for the AMT ID lookup.
                            sFase.ClientId = SyncTransforms.Default.GetFactCompositeId(dbFact.ID, isPerson1, dbPerson.ID);
                            sFase.Id = sFase.ClientId;
                            sFase.AmtId = syncManager.GetFactAmtId(sFase.Id);
                            sFase.FactId = dbFact.ID.ToString();
                            sFase.PersonId = dbPerson1IdStr;
                            // The fact's numeric type ID is cast to the shared FactTypeID enum to
                            // get the token name.
                            sFase.Token = SyncTransforms.Default.GetFactTokenName((TaldaTor.Shared.Interfaces.FactTypeID)(dbFact.FactTypeId));

                            posArtifact.AddFactReference(sFase);

                            //Person reference
                            if (posArtifact.PersonReferences.FirstOrDefault(item => item.Id == dbPerson1IdStr) == null)
                            {
                                var pCiteRef = new PersonReference();
                                pCiteRef.AmtId = syncManager.GetPersonAmtId(dbPerson.ID);
                                pCiteRef.Id = dbPerson1IdStr;
                                posArtifact.AddPersonReference(pCiteRef);
                            }
                        }
                        else if (dbFactOwn is IDbRelationship && dbFactOwn.ID > 0)
                        {
                            var dbRelat = dbFactOwn as IDbRelationship;

                            //Person 1
                            var dbPerson = dbManager.NextDB.DbPersonManager.Get(dbRelat.Person1ID);
                            //Person 2
                            var dbPerson2 = dbManager.NextDB.DbPersonManager.Get(dbRelat.Person2ID);
                            // Both partners must exist in the database, otherwise this fact link
                            // is skipped for both.
                            if (dbPerson == null || dbPerson2 == null)
                                continue;
                            var dbPerson1IdStr = dbPerson.ID.ToString();
                            var dbPerson2IdStr = dbPerson2.ID.ToString();

                            //Add relationship to person object
                            var syncPerson1 = GetPersonFromDictionary(dbPerson, syncManager, ref peoples);
                            var syncPerson2 = GetPersonFromDictionary(dbPerson2, syncManager, ref peoples);

                            // Both partners' fact references are built with isPerson1 true. They
                            // differ only by the person ID passed to the composite ID.
                            bool isPerson1 = true;
                            // If either partner cannot be resolved to a sync person, neither gets
                            // a reference from this fact.
                            if (syncPerson1 != null && syncPerson2 != null)
                            {
                                //Media artifact
                                var mediaId = strKey;
                                //Artifact object
                                var posArtifact1 = GetArtifactReference(mediaId, amtId, ref syncPerson1);
                                if (posArtifact1 != null)
                                {
                                    //Fact Reference
                                    var sFase = new FactReference();
                                    // Partner one: the composite ID is built from fact ID,
                                    // isPerson1 and Person1's ID.
                                    sFase.ClientId = SyncTransforms.Default.GetFactCompositeId(dbFact.ID, isPerson1, dbPerson.ID);
                                    sFase.Id = sFase.ClientId;
                                    sFase.AmtId = syncManager.GetFactAmtId(sFase.Id);
                                    sFase.FactId = dbFact.ID.ToString();
                                    sFase.PersonId = dbPerson1IdStr;

                                    posArtifact1.AddFactReference(sFase);

                                    //Person reference
                                    if (posArtifact1.PersonReferences.FirstOrDefault(item => item.Id == dbPerson1IdStr) == null)
                                    {
                                        var pCiteRef = new PersonReference();
                                        pCiteRef.AmtId = syncManager.GetPersonAmtId(dbPerson.ID);
                                        pCiteRef.Id = dbPerson1IdStr;
                                        posArtifact1.AddPersonReference(pCiteRef);
                                    }
                                }

                                //Media artifact
                                var posArtifact2 = GetArtifactReference(mediaId, amtId, ref syncPerson2);
                                if (posArtifact2 != null)
                                {
                                    //Fact Reference
                                    var sFase = new FactReference();
                                    // Partner two: the same fact ID, this time with Person2's ID,
                                    // so each partner's reference has its own ID and AMT ID.
                                    sFase.ClientId = SyncTransforms.Default.GetFactCompositeId(dbFact.ID, isPerson1, dbPerson2.ID);
                                    sFase.Id = sFase.ClientId;
                                    sFase.AmtId = syncManager.GetFactAmtId(sFase.Id);
                                    sFase.FactId = dbFact.ID.ToString();
                                    sFase.PersonId = dbPerson2IdStr;

                                    posArtifact2.AddFactReference(sFase);

                                    //Person reference
                                    if (posArtifact2.PersonReferences.FirstOrDefault(item => item.Id == dbPerson2IdStr) == null)
                                    {
                                        var pCiteRef = new PersonReference();
                                        pCiteRef.AmtId = syncManager.GetPersonAmtId(dbPerson2.ID);
                                        pCiteRef.Id = dbPerson2IdStr;
                                        posArtifact2.AddPersonReference(pCiteRef);
                                    }
                                }
                            }
                        }
                    }
                    else if (dbLinkedObject.TableId == NextDbSourceMetaData.Table.LinkTableID)
                    {
                        // Citation link: the citation's source links are walked, and only links to
                        // facts owned by a person add anything. Other link targets are ignored.
                        var dbCitation = dbManager.NextDB.DbCitationManager.Get(dbLinkedObject.LinkId);
                        if (dbCitation == null)
                            continue;

                        // One media item can reach several persons here, one for each fact the
                        // citation is attached to.
                        var dbSourceLinks = dbManager.NextDB.DbCitationLinkManager.GetSourceLinks(dbCitation.ID);
                        foreach (var dbSourceLink in dbSourceLinks)
                        {
                            if (dbSourceLink.TableId == NextDbFactMetaData.Table.LinkTableID)
                            {
                                var dbFact = dbManager.NextDB.DbFactManager.Get(dbSourceLink.LinkId);
                                if (dbFact == null)
                                    continue;

                                var dbObject = dbManager.NextDB.DbFactManager.GetAssociatedObject(dbFact);
                                if (dbObject is IDbPerson)
                                {
                                    var dbPerson = dbObject as IDbPerson;
                                    var syncPerson = GetPersonFromDictionary(dbPerson, syncManager, ref peoples);
                                    if (syncPerson == null)
                                        continue;

                                    //Media artifact
                                    var mediaId = strKey;
                                    //Artifact object
                                    var posArtifact = GetArtifactReference(mediaId, amtId, ref syncPerson);
                                    if (posArtifact == null)
                                        continue;

                                    //Citation Reference
                                    var sCite = new CitationReference();
                                    //Add CitationRef object to artifact refernece
                                    sCite.Id = SyncTransforms.Default.GetCitationCompositeId(dbCitation.ID, dbPerson.ID);
                                    sCite.AmtId = syncManager.GetCitationAmtId(sCite.Id);

                                    posArtifact.AddCitationReference(sCite);

                                    //Person reference
                                    if (posArtifact.PersonReferences.FirstOrDefault(item => item.Id == dbPerson.ID.ToString()) == null)
                                    {
                                        var pCiteRef = new PersonReference();
                                        pCiteRef.AmtId = syncManager.GetPersonAmtId(dbPerson.ID);
                                        pCiteRef.Id = dbPerson.ID.ToString();
                                        posArtifact.AddPersonReference(pCiteRef);
                                    }
                                }
                            }
                        }
                    }
                    else if (dbLinkedObject.TableId == NextDbRelationshipMetaData.Table.LinkTableID)
                    {
                        // Relationship link: each partner independently gets the artifact
                        // reference and a person reference, with no fact reference. Unlike the
                        // fact branch, a missing partner does not block the other.
                        var dbRelat = dbManager.NextDB.DbRelationshipManager.Get(dbLinkedObject.LinkId);
                        if (dbRelat == null)
                            continue;

                        var dbPerson = dbManager.NextDB.DbPersonManager.Get(dbRelat.Person1ID);
                        if (dbPerson != null)
                        {
                            var syncPerson = GetPersonFromDictionary(dbPerson, syncManager, ref peoples);

                            if (syncPerson != null)
                            {
                                //Media artifact
                                var mediaId = strKey;
                                //Artifact object
                                var posArtifact = GetArtifactReference(mediaId, amtId, ref syncPerson);

                                //Person reference
                                if (posArtifact != null && posArtifact.PersonReferences.FirstOrDefault(item => item.Id == dbPerson.ID.ToString()) == null)
                                {
                                    var pCiteRef = new PersonReference();
                                    pCiteRef.AmtId = syncManager.GetPersonAmtId(dbPerson.ID);
                                    pCiteRef.Id = dbPerson.ID.ToString();
                                    posArtifact.AddPersonReference(pCiteRef);
                                }
                            }
                        }

                        // The same local variable is reused for Person2, after the Person1
                        // handling above is finished.
                        dbPerson = dbManager.NextDB.DbPersonManager.Get(dbRelat.Person2ID);
                        if (dbPerson != null)
                        {
                            var syncPerson = GetPersonFromDictionary(dbPerson, syncManager, ref peoples);

                            if (syncPerson != null)
                            {
                                //Media artifact
                                var mediaId = strKey;
                                //Artifact object
                                var posArtifact = GetArtifactReference(mediaId, amtId, ref syncPerson);

                                //Person reference
                                if (posArtifact != null && posArtifact.PersonReferences.FirstOrDefault(item => item.Id == dbPerson.ID.ToString()) == null)
                                {
                                    var pCiteRef = new PersonReference();
                                    pCiteRef.AmtId = syncManager.GetPersonAmtId(dbPerson.ID);
                                    pCiteRef.Id = dbPerson.ID.ToString();
                                    posArtifact.AddPersonReference(pCiteRef);
                                }
                            }
                        }
                    }
                }
            }

            // Only persons reached through some link appear in the project. Media with no person
            // path add an artifact but no people.
            project.People = peoples.Values.ToList();
            return project;
        }

        #region Media item don't need export, RTF Text
        //Media extentions
        private static readonly List<string> _supportedMediaExtensions =
            new List<string>(new[] {"bmp", "tif", "tiff", "gif", "png", "jpg", "jpeg", "j2k",
                "doc", "docx", "rtf", "txt", "pdf", "ftms", "wpd", "wps", "wks", "pps", "ppt", "xls", "xlsx", "psd", "ai", "psp", "raw",
                "emf", "wmf", "eps", "mp3", "wav", "wma", "avi", "flv", "mp4", "mpg", "mov", "rm", "wmv",
                "indd", "pages", "pct", "pict", "mac", "pnt", "mcw"});

        #endregion

        #region Helper functions

        /// <summary>
        /// Get or create new Artifact reference
        /// </summary>
        /// <param name="mediaID">Attached media ID</param>
        /// <param name="amtId">Attached media AMT ID</param>
        /// <param name="person">Person contains Artifact reference</param>
        /// <returns>Artifact reference</returns>
        private static ArtifactReference GetArtifactReference(string mediaID, string amtId, ref Person person)
        {
            //Get Artifact reference
            if (person.Artifacts.FirstOrDefault(t => t.Id == mediaID) == null)
            {
                // A new reference carries only the media's AMT ID and ID. The caller fills in the
                // rest afterwards.
                var newArt = new ArtifactReference();
                newArt.AmtId = amtId;
                // mediaID is already a string, so ToString returns the same text.
                newArt.Id = mediaID.ToString();

                person.Artifacts.Add(newArt);
            }

            // Looked up again after the possible insert, so both the new and the existing case
            // return the entry held in the person's list.
            return person.Artifacts.FirstOrDefault(t => t.Id == mediaID);
        }

        /// <summary>
        /// Get or create new Person reference
        /// </summary>
        /// <param name="dbPerson">Database Person</param>
        /// <param name="peoples">Person dictionary</param>
        /// <returns>A Person corresponding to database Person</returns>
        private static Person GetPersonFromDictionary(IDbPerson dbPerson, SyncManager syncManager, ref Dictionary<string, Person> peoples)
        {
            // Keyed by the person ID as a string, the same form used for Person.Id and for person
            // reference IDs.
            var strKey = dbPerson.ID.ToString();

            //Get Person object for person
            if (!peoples.ContainsKey(strKey))
            {
                // A person is created on first use only, so repeat calls for the same ID return
                // the same object and keep its artifact list growing.
                Person newPerson = new Person();
                newPerson.Id = strKey;
                newPerson.AmtId = syncManager.GetPersonAmtId(dbPerson.ID);
                // Marked Update because the person is being changed with media references, not
                // created by this export.
                newPerson.Operation = OperationType.Update;
                
                // Initialised here so GetArtifactReference can read and add to Artifacts without a
                // null check.
                newPerson.Artifacts = new List<ArtifactReference>();

                peoples.Add(strKey, newPerson);
            }

            return peoples[strKey];
        }
        #endregion

        /// <summary>
        /// Holds a media file's ID, Guid, creation and update times, copied out of the database
        /// object so it can be kept after the object is released.
        /// </summary>
        private struct MediaFileCacheItem
        {
            public int ID;
            public Guid Guid;
            public DateTime CreateDate;
            public DateTime UpdateDate;

            /// <summary>
            /// Copies the four fields at call time. Later changes to the media file are not seen in
            /// the item.
            /// </summary>
            public static MediaFileCacheItem Create(IDbMediaFile mediaFile)
            {
                return new MediaFileCacheItem
                {
                    ID = mediaFile.ID,
                    Guid = mediaFile.Guid,
                    CreateDate = mediaFile.CreateDate,
                    UpdateDate = mediaFile.UpdateDate
                };
            }
        }

        /// <summary>
        /// Pairs an object ID with a table name. As a struct its default equality compares both
        /// fields, so two keys are equal when both values match.
        /// </summary>
        private struct MediaFileCacheKey
        {
            public MediaFileCacheKey(int objectId, String tableName)
                : this()
            {
                ObjectId = objectId;
                TableName = tableName;
            }
            /// <summary>
            /// The private setters leave the values fixed after construction. The chained this()
            /// call clears the struct before the property setters run.
            /// </summary>
            public Int32 ObjectId { get; private set; }
            public String TableName { get; private set; }
        }

        /// <summary>
        /// Makes the operation agree with whether an AMT ID is present: Create with an AMT ID
        /// becomes Update. Update with a null or empty AMT ID becomes Create. The other two
        /// combinations stay as they are.
        /// </summary>
        private void ValidateOperation(Identity item)
        {
            //API will issue a server error if Create on client item without an assigned amtId.
            if (item.Operation == OperationType.Create && !string.IsNullOrEmpty(item.AmtId))
                item.Operation = OperationType.Update;
            else if (item.Operation == OperationType.Update && string.IsNullOrEmpty(item.AmtId))
                item.Operation = OperationType.Create;
        }
    }
}
