/*
 * Turns tree data into sync objects for the export: WriteSourceCitation builds one Citation per
 * citation and person, and WriteMedia builds Artifact entries from _listMedia. Both choose Add,
 * Modify, None or Delete by comparing each object's sync version and the mappings kept by
 * _syncManager from the last sync, and they skip anything the remote side has already deleted.
 * WriteSourceCitation records referenced people and master sources in _peopleReferenced and
 * _masterSourcesReferenced. WriteMedia fills _syncProject.Artifacts, _syncableMedia, _deletedMedia
 * and _mediaToUpload, and stops early when _isCancelling is set.
 */
namespace FTM.Export
{
	#region Usings

	using FTM.Data;
	using FTM.Data.DB;
	using FTM.Data.NextDB;
	using FTM.Sync.Composite;
	using FTM.Sync.Data;
	using FTM.Sync.Manager;
	using FTM.Sync.Shared;
	using FTM.Shared;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;

	#endregion

	/// <summary>
	/// An export provider that writes data to the VELDANIA sync file format.
	/// </summary>
	public partial class VeldaniaSyncExportProvider : ExportProvider
	{
		/// <summary>
		/// Sends the citation rules in the ATMv3 format.
		/// </summary>
		/// <param name="citationMapping">The citation mapping.</param>
		/// <param name="citation">The citation.</param>
		/// <param name="personId">The person id.</param>
		/// <param name="evidences">The list of evidences</param>
		/// <param name="_factLookupForCitationRefs">Used to lookup fact Ids from AmtIds</param>
		/// <returns>Returns the newly written sync citation object</returns>
		private Citation WriteSourceCitation(
			Data.DF.Sync.DataObjects.Citation citationMapping,
			IDbSource citation,
			int personId,
			IList<IDbSourceLink> evidences,
			IDictionary<long, string> _factLookupForCitationRefs)
		{
			// Each person is recorded at most once in the shared set, however many citations point
			// at them.
			if (!_peopleReferenced.Contains(personId))
			{
				_peopleReferenced.Add(personId);
			}

			// Operation is Add when there is no mapping from the last sync or the version marks
			// the citation as new, Modify when its version changed, otherwise None. ReadOnly is
			// set only for a master source type above zero, and only the first web link is sent.
			Citation sCitation = new Citation
			{
				Id = SyncTransforms.Default.GetCitationCompositeId(citation.ID, personId),
				PersonId = GetStringFromPool(personId.ToString()),
				AmtId = citationMapping?.AmtID,
				Operation = (citationMapping == null || IsObjectNewSinceLastSync(citation.SyncVersion, citationMapping?.AmtID))
					? OperationType.Add
					: (HasObjectChanged(citation.SyncVersion)
						? OperationType.Modify
						: OperationType.None),
				Text = GetStringFromPool(citation.Comment),
				Page = GetStringFromPool(citation.PageNumber),
				ReadOnly = citation.MasterSource != null && citation.MasterSource.SourceType > 0,
				Link = GetStringFromPool(citation.WebLinks != null && citation.WebLinks.Count > 0
																	? citation.WebLinks[0].Url
																	: null),
				Tag = $"{Environment.MachineName}_{FileUtils.FtmProjectId}_{citation.ID}"
			};

			// The client id reuses the composite id. An Add that already carries an AmtId is known
			// remotely, so it is downgraded to Modify; for example, a mapped citation whose
			// version looks new goes out as Modify.
			sCitation.ClientId = sCitation.Id;
			if (!string.IsNullOrEmpty(sCitation.AmtId) && sCitation.Operation == OperationType.Add)
			{
				sCitation.Operation = OperationType.Modify;
			}

			#region RTF Note

			// Only the first note is sent. It starts as Add, and in incremental sync it becomes
			// Modify or None by its sync version if a note mapping already exists for this
			// citation.
			if (citation.Notes != null && citation.Notes.Count > 0)
			{
				IDbNote citationNote = citation.Notes[0];
				var sRtfNote = new Note
				{
					OwnerType = NoteOwnerType.Citation,
					IsResearchNote = false,
					OwnerId = citation.ID,
					Operation = OperationType.Add,
					Value = citationNote.Text,
					Id = citationNote.ID.ToString(),
					IsPrivate = citationNote.Private
				};

				sRtfNote.AmtId = SyncTransforms.Default.GetNoteCompositeId(sRtfNote.OwnerType, sRtfNote.OwnerId, citationNote.ID);

				if (_isIncrementalSync && _syncManager.GetNote(sRtfNote.OwnerId, sRtfNote.OwnerType) != null)
				{
					sRtfNote.Operation = this.HasObjectChanged(citationNote.SyncVersion) ? OperationType.Modify : OperationType.None;
				}

				sCitation.RtfNote = sRtfNote;
			}
			else if (_isIncrementalSync)
			{
				// The citation has no note now, but a note mapped at the last sync means the note
				// was removed, so a Delete carrying the recorded AmtID and FtmID is sent.
				Data.DF.Sync.DataObjects.Note noteMapping = _syncManager.GetNote(citation.ID, NoteOwnerType.Citation);
				if (noteMapping != null)
				{
					var sRtfNote = new Note
					{
						IsResearchNote = false,
						OwnerType = NoteOwnerType.Citation,
						OwnerId = citation.ID,
						AmtId = noteMapping.AmtID,
						Id = noteMapping.FtmID,
						ClientId = noteMapping.AmtID,
						Operation = OperationType.Delete
					};

					sCitation.RtfNote = sRtfNote;
				}
			}

			#endregion

			#region Master Source

			// A master source id above zero means the citation is linked to a source.
			int fTemp = citation.MasterSourceID;
			if (fTemp > 0)
			{
				bool writeMasterSource = true;
				string srcAmtGuid = _syncManager.GetSourceAmtId(fTemp);
				// In incremental sync the source link is left off if the source's AmtId hash is in
				// the remote deleted list.
				if (_isIncrementalSync && _deletedAmtList != null && WasDeletedOnAmt(GetDeletedSourceHash(srcAmtGuid)))
				{
					writeMasterSource = false;
				}

				if (writeMasterSource)
				{
					sCitation.SourceId = GetStringFromPool(fTemp.ToString());
					sCitation.SourceAmtId = srcAmtGuid;

					if (!_masterSourcesReferenced.Contains(fTemp))
					{
						_masterSourcesReferenced.Add(fTemp);
					}
				}
			}

			#endregion

			#region PID

			if (!string.IsNullOrEmpty(citation.PID))
			{
				// Every "1," is removed and the rest is split on ':'. For example, "1,123:456:789"
				// gives DatabaseId 123, TreeId 456 and RecordId 789. It needs exactly three parts
				// with numeric first and third parts and a database id that IsValidDbId accepts.
				string[] elements = citation.PID.Replace("1,", string.Empty)
												.Split(':');
				if (elements != null
					&& elements.Length == 3
					&& long.TryParse(elements[0], out long _pidDbId)
					&& long.TryParse(elements[2], out long _pidRecId)
					&& IsValidDbId(GetStringFromPool(elements[0])))
				{
					sCitation.DatabaseId = GetStringFromPool(elements[0]);
					sCitation.RecordId = GetStringFromPool(elements[2]);
					// A non-numeric middle part leaves TreeId unset, but the database and record
					// ids are still kept.
					if (long.TryParse(elements[1], out long _pidTreeId))
					{
						sCitation.TreeId = GetStringFromPool(elements[1]);
					}
				}
			}
			#endregion

			// In incremental sync this holds the last sync's references for this citation and
			// person, keyed by fact id. For duplicate fact ids the first entry is kept and the
			// rest are only logged.
			Dictionary<long, Data.DF.Sync.DataObjects.CitationReference> citRefMapping = null;
			if (_isIncrementalSync)
			{
				citRefMapping = new Dictionary<long, Data.DF.Sync.DataObjects.CitationReference>();
				List<Data.DF.Sync.DataObjects.CitationReference> crList = _syncManager.GetCitationReferences(citation.ID, personId);
				if (crList != null)
				{
					foreach (Data.DF.Sync.DataObjects.CitationReference item in crList)
					{
						if (!citRefMapping.ContainsKey(item.FactId))
						{
							citRefMapping.Add(item.FactId, item);
						}
						else
						{
							SyncLog.AddLogEntry($"GetCitationReferences duplicate problem with FactID = {item.FactId} / CitationID = {citation.ID} / personId = {personId}");
						}
					}
				}
			}

			#region ADD EVIDENCES

			// The flag turns true once any current reference carries an operation other than None.
			// The list collects the ids of earlier references still matched by current evidence,
			// and the removal step below uses it.
			var hasContainerAtLeastAsInOriginalData = false;
			var refListCitRefIds = new List<long>();
			if (evidences != null && evidences.Count > 0)
			{
				foreach (IDbSourceLink link in evidences)
				{
					// Evidence whose fact has no lookup entry is dropped. Because it is never
					// matched, an earlier reference for that fact is treated as removed below.
					if (!_factLookupForCitationRefs.TryGetValue(link.AssociatedFactID, out string factAmtId))
					{
						continue;
					}

					var sEvidence = new CitationReference();
					sEvidence.Id = SyncTransforms.Default.GetCitationReferenceCompositeId(citation.ID, personId, link.AssociatedFactID);
					sEvidence.ClientId = sEvidence.Id;

					/* due to a difference in the EvidenceLink ID between the business objects and the database,
					 * we must calculate the lookup sets and insertions/deletions manually
					 * by the actual evidence link's fact ID (which relates it to a citation reference)
					 * as opposed to actually using the two sets' internal key sets
					 * to determine what's been added & removed
					 */
					sEvidence.Operation = OperationType.Add;
					sEvidence.FactId = factAmtId;

					// A reference matched from the last sync reuses its AmtId and takes Add,
					// Modify or None from the link's sync version, the same way the citation
					// itself does.
					if (_isIncrementalSync && citRefMapping != null && citRefMapping.TryGetValue(link.AssociatedFactID, out var existingCitationRef))
					{
						sEvidence.AmtId = existingCitationRef.AmtId;
						var isNewlyCreatedCitationRef = IsObjectNewSinceLastSync(link.SyncVersion, sEvidence.AmtId);
						sEvidence.Operation = isNewlyCreatedCitationRef
							? OperationType.Add
							: HasObjectChanged(link.SyncVersion)
								? OperationType.Modify
								: OperationType.None;
						refListCitRefIds.Add(existingCitationRef.Id);

						// When the sync manager reports the reference as person-only on the remote
						// side, the fact id is cleared so it is sent without a fact.
						if (_syncManager.IsCitationReferenceToPersonOnlyOnAMT(sEvidence.AmtId))
						{
							sEvidence.FactId = null;
						}
					}

					// Full sync writes every reference; incremental sync drops references whose
					// AmtId hash is in the remote deleted list. Quality and PersonId are filled
					// only for references that carry an operation.
					if (!_isIncrementalSync || !WasDeletedOnAmt(GetDeletedCitationReferenceHash(sEvidence.AmtId)))
					{
						if (sEvidence.Operation != OperationType.None)
						{
							hasContainerAtLeastAsInOriginalData = true;
							sEvidence.Quality = GetStringFromPool(link.Stars.ToString());
							sEvidence.PersonId = GetStringFromPool(sCitation.PersonId);
						}

						sCitation.References.Add(sEvidence);
					}

				}
			}

			#endregion

			#region REMOVE EVIDENCES

			// Earlier references with no matching current evidence are sent as removals, but only
			// when there are more earlier mappings than matched ones.
			if (_isIncrementalSync && citRefMapping != null)
			{
				int relartionshipCitRefsCount = 0;
				if (citRefMapping.Count > refListCitRefIds.Count)
				{
					foreach (Data.DF.Sync.DataObjects.CitationReference mapping in citRefMapping.Values)
					{
						if (!refListCitRefIds.Contains(mapping.Id))
						{
							var evidence = new CitationReference();
							sCitation.References.Add(evidence);
							evidence.Id = SyncTransforms.Default.GetCitationReferenceCompositeId(citation.ID, personId, mapping.FactId);
							evidence.ClientId = evidence.Id;
							evidence.AmtId = mapping.AmtId;

							// A mapping with a positive fact id becomes a Delete, otherwise None.
							// Deleted references to relationship facts in which this person is
							// neither partner are counted.
							if (mapping.FactId > 0)
							{
								IDbFact relFact = _dataManager.NextDB.DbFactManager.Get((int)mapping.FactId);
								if (relFact != null && (relFact.FactType.FactClass & FactClassRelationship) == FactClassRelationship)
								{
									IDbRelationship dbRelationship = relFact.LinkedDataObject as IDbRelationship;
									if (dbRelationship != null && dbRelationship.Person1ID != personId && dbRelationship.Person2ID != personId)
									{
										relartionshipCitRefsCount++;
									}
								}

								evidence.Operation = OperationType.Delete;
							}
							else
							{
								evidence.Operation = OperationType.None;
							}
						}
					}

					// If every reference on the citation is such a relationship reference, the
					// whole citation is deleted. For example, two earlier references, no current
					// evidence and both pointing at other people's relationships gives 2 == 2, so
					// the citation becomes Delete.
					if (relartionshipCitRefsCount > 0 && relartionshipCitRefsCount == sCitation.References.Count)
					{
						sCitation.Operation = OperationType.Delete;
					}
				}
				else if (citRefMapping.Count == refListCitRefIds.Count 
					&& sCitation.Operation != OperationType.Add 
					&& !hasContainerAtLeastAsInOriginalData 
					&& !HasObjectChanged(citation.SyncVersion))
				{
					sCitation.Operation = OperationType.None;
				}
			}

			#endregion

			return sCitation;
		}

		private bool IsValidDbId(string dbid)
		{
			// Only these four database ids are rejected; any other string, including an empty one,
			// is accepted.
			if (dbid == "1006" || dbid == "1093" || dbid == "1094" || dbid == "1095")
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Writes the media.
		/// </summary>
		private void WriteMedia()
		{
			// Artifacts from the last sync are keyed by their numeric ClientId. Non-numeric or
			// repeated ids are skipped, and among several reference entries the last one holding a
			// person or fact reference wins.
			Dictionary<long, Artifact> existingArtifacts = null;
			if (_isIncrementalSync)
			{
				List<Artifact> artifacts = _syncManager.GetArtifacts();
				if (artifacts != null && artifacts.Count > 0)
				{
					existingArtifacts = new Dictionary<long, Artifact>(artifacts.Count);
					foreach (Artifact a in artifacts)
					{
						if (long.TryParse(a.ClientId, out long mediaId) && !existingArtifacts.ContainsKey(mediaId))
						{
							var artifactReferences = _syncManager.GetArtifactReferences(a.AmtId);
							foreach (var aref in artifactReferences)
							{
								if (aref.PersonReferences.Count > 0)
								{
									a.PersonReference = aref.PersonReferences.First();
								}

								if (aref.FactReferences.Count > 0)
								{
									a.FactReference = aref.FactReferences.First();
								}
							}

							existingArtifacts.Add(mediaId, a);
						}
					}
				}
			}

			if (_listMedia != null && _listMedia.Count > 0)
			{
				// The upload queue is rebuilt on each call, sized to the media list.
				_mediaToUpload = new Dictionary<int, MediaUploadInfo>(_listMedia.Count);
				foreach (var id in _listMedia)
				{
					// Cancelling returns at once and leaves the remaining media unprocessed.
					if (_isCancelling)
					{
						return;
					}

					IDbMediaFile media = _dataManager.NextDB.DbMediaFileManager.Get(id);
					Artifact mArtifact = null;
					if (_isIncrementalSync)
					{
						DataOperation op;
						// Incremental sync handles only media that appear in the changed set.
						if (!_changedMediaIds.TryGetValue(id, out op))
						{
							continue;
						}

						if (op != DataOperation.Delete &&(media == null))
						{
							SyncLog.AddLogEntry($"!Media list problem - media with ID-{id} was not found - skip it");
							continue;
						}

						// Deleted or private media go to _deletedMedia. Their earlier artifact is
						// sent as Delete with an empty name unless the remote side has already
						// deleted it.
						if (op == DataOperation.Delete || (media.IsPrivate))
						{
							_deletedMedia.Add(id);
							if (existingArtifacts != null && existingArtifacts.TryGetValue(id, out mArtifact) && !WasDeletedOnAmt(GetDeletedArtifactHash(mArtifact.AmtId)))
							{
								mArtifact.Operation = OperationType.Delete;
								mArtifact.Name = string.Empty;
								_syncProject.Artifacts.Add(mArtifact);
							}
							continue;
						}
					}

					else
					{
						// Full sync leaves private media out entirely.
						if (media.IsPrivate)
						{
							continue;
						}
					}

					// Only media with no PID and a non-empty Guid become artifacts.
					if (string.IsNullOrEmpty(media.PID) && media.Guid != Guid.Empty)
					{
						string sPath = media.FileName;
						// A leading "~\" marks a path relative to the original media directory;
						// "~\photos\a.jpg" becomes that directory combined with "photos\a.jpg".
						if (sPath.IndexOf("~\\").Equals(0))
						{
							sPath = Path.Combine(_origMediaDirectory, sPath.Substring(2));
						}

						var removeArtifact = false;
						var fileName = FileUtils.GetFileName(sPath);


						var shouldReplaceArtifactUponDeletion = false;
						var shouldSkip = false;
						mArtifact = null;
						// shouldSkip marks media already known from the last sync. It is later
						// passed inverted, so the size check applies only to media not synced
						// before.
						if (_isIncrementalSync && existingArtifacts != null && existingArtifacts.TryGetValue(media.ID, out mArtifact))
						{
							shouldSkip = true;
							mArtifact.Operation = IsObjectNewSinceLastSync(media.SyncVersion, mArtifact.AmtId)
								? OperationType.Add
								: HasObjectChanged(media.SyncVersion)
									? OperationType.Modify
									: OperationType.None;
							// As with citations, an Add whose AmtId parses to a non-empty Guid is
							// already known remotely and goes out as Modify.
							if (mArtifact.Operation == OperationType.Add)
							{
								if (!string.IsNullOrEmpty(mArtifact.AmtId))
								{
									Guid amtId;
									if (Guid.TryParse(mArtifact.AmtId, out amtId))
									{
										if (amtId != Guid.Empty)
										{
											mArtifact.Operation = OperationType.Modify;
										}
									}
								}
							}

							// If the artifact was deleted remotely, the media is only recorded in
							// _deletedMedia and nothing else is written for it.
							removeArtifact = WasDeletedOnAmt(GetDeletedArtifactHash(mArtifact.AmtId));

							// check if artifact became private since the last sync
							if (!removeArtifact && media.IsPrivate)
							{
								mArtifact.Operation = OperationType.Delete;
							}
						}

						// A new artifact starts with the empty Guid as AmtId and operation Add.
						if (mArtifact == null)
						{
							mArtifact = new Artifact
							{
								AmtId = Guid.Empty.ToString(),
								Operation = OperationType.Add
							};
						}

						if (removeArtifact)
						{
							_deletedMedia.Add(media.ID);
						}
						else
						{
							var isIgnoredFile = false;

							var mediaLinks = _dataManager.NextDB.DbMediaLinkManager.GetMediaLinks(media.ID);
							// The artifact counts as tree-owned when it has no links, or a single
							// link to a master source or to a source with no source links.
							mArtifact.IsTreeOwned = mediaLinks == null || mediaLinks.Count == 0 || (mediaLinks.Count == 1 && mediaLinks[0].LinkedDataObject is IDbMasterSource);
							if (!mArtifact.IsTreeOwned && mediaLinks != null && mediaLinks.Count == 1)
							{
								var dbSource = mediaLinks[0].LinkedDataObject as IDbSource;
								if (dbSource != null && !dbSource.HasSourceLinks)
								{
									mArtifact.IsTreeOwned = true;
								}
							}

							// An unchanged tree-owned artifact that still has references remotely
							// is resent as Modify instead of None.
							if (_isIncrementalSync && mArtifact.IsTreeOwned && mArtifact.Operation == OperationType.None && _syncManager.GetArtifactReferencesCount(mArtifact.AmtId) > 0)
							{
								mArtifact.Operation = OperationType.Modify;
							}


							// Tag names become client categories, and duplicate names are added
							// once.
							List<IDbTag> tags = _dataManager.NextDB.DbTagManager.GetTags(media);
							if (tags != null && tags.Count > 0)
							{
								if (mArtifact.ClientCategories == null)
								{
									mArtifact.ClientCategories = new List<string>();
								}
								foreach (IDbTag sTag in tags)
								{
									if (!mArtifact.ClientCategories.Contains(sTag.Name))
									{
										mArtifact.ClientCategories.Add(sTag.Name);
									}
								}
							}

							mArtifact.Name = string.IsNullOrEmpty(media.Caption) ? string.Empty : media.Caption;
							mArtifact.Date = FTM.Sync.Data.Date.Parse(media.FileDate);
							mArtifact.Description = media.Description;
							mArtifact.Id = media.ID.ToString();
							mArtifact.ClientId = mArtifact.Id;
							mArtifact.IsPrivate = media.IsPrivate;
							mArtifact.ClientFileName = FileUtils.GetFileNameWithoutExtension(sPath);
							mArtifact.Wid = media.WatermarkId;
							var fileExt = FileUtils.GetExtension(media.FileName);

							// The extension without its dot, in lower case, becomes SubType:
							// ".JPG" gives "jpg". No extension gives an empty SubType, which
							// UpdateMediaExtenstion maps to type "application".
							mArtifact.SubType = string.IsNullOrEmpty(fileExt) ? string.Empty : fileExt.Substring(1).ToLower();

							// Note handling matches citations: only the first note is sent, and
							// its operation depends on an existing mapping and its sync version.
							if (media.Notes != null && media.Notes.Count > 0)
							{
								IDbNote sRtfNote = media.Notes[0];
								var note = new Note
								{
									OwnerType = NoteOwnerType.Object,
									IsResearchNote = false,
									OwnerId = media.ID,
									Operation = OperationType.Add,
									Value = sRtfNote.Text,
									Id = sRtfNote.ID.ToString(),
									IsPrivate = sRtfNote.Private
								};

								note.AmtId = SyncTransforms.Default.GetNoteCompositeId(note.OwnerType, note.OwnerId, sRtfNote.ID);

								if (_isIncrementalSync && _syncManager.GetNote(note.OwnerId, note.OwnerType) != null)
								{
									note.Operation = this.HasObjectChanged(sRtfNote.SyncVersion) ? OperationType.Modify : OperationType.None;
								}

								mArtifact.RtfNote = note;
							}

							// No note now but a mapped note from the last sync means the note was
							// removed, so a Delete is sent for it.
							if (_isIncrementalSync && mArtifact.RtfNote == null)
							{
								// Check to see if the note has been deleted
								Data.DF.Sync.DataObjects.Note rtfNote = _syncManager.GetNote(media.ID, NoteOwnerType.Object);
								if (rtfNote != null)
								{
									var rtfNoteToDelete = new Note
									{
										IsResearchNote = false,
										OwnerType = NoteOwnerType.Object,
										OwnerId = media.ID,
										AmtId = rtfNote.AmtID,
										Id = rtfNote.FtmID,
										ClientId = rtfNote.AmtID,
										Operation = OperationType.Delete
									};

									mArtifact.RtfNote = rtfNoteToDelete;
								}
							}

							isIgnoredFile = IsFileIgnored(sPath, !shouldSkip);

							// if file is flagged as "unsupported" - ignore it
							if (_isIncrementalSync && !isIgnoredFile && _changedMediaIds.TryGetValue(id, out DataOperation op))
							{
								var unsupported = _syncManager.IsMediaUnsupported(media.ID);
								if (op == DataOperation.Add)
								{
									// this is a new media object - if it's in the list, ignore it
									isIgnoredFile = unsupported;
								}
								else
								{
									// if this was previously unsupported, but is now supported - remove it from the unsupported list
									if (unsupported)
									{
										_syncManager.RemoveFromUnsupportedList(media.ID);
									}
								}
							}
							if (!isIgnoredFile)
							{
								UpdateMediaExtenstion(ref mArtifact);
							}

							// Ignored media synced before are still written as self-closing None
							// artifacts left out of the change log, so their record is kept;
							// ignored new media are not written.
							if (!isIgnoredFile)
							{
								_syncProject.Artifacts.Add(mArtifact);
								_syncableMedia.Add(media.ID, mArtifact.AmtId);
							}
							else if (shouldSkip && isIgnoredFile)
							{
								mArtifact.Operation = OperationType.None;
								mArtifact.IsSelfClosing = true;
								mArtifact.IgnoreInChangeLog = true;
								_syncProject.Artifacts.Add(mArtifact);
								_syncableMedia.Add(media.ID, mArtifact.AmtId);
							}

							// Full sync uploads every non-ignored file, while incremental sync
							// uploads only artifacts still marked Add. An Add that was downgraded
							// to Modify above is not uploaded.
							var doUpload = false;
							if (!isIgnoredFile && !shouldReplaceArtifactUponDeletion)
							{
								if ((!_isIncrementalSync || mArtifact.Operation == OperationType.Add))
								{
									doUpload = true;
								}
							}

							// save any changed medias without a guid
							if (doUpload)
							{
								// For a new artifact the AmtId parsed here is the empty Guid set
								// above.
								var mediaUploadInfo = new MediaUploadInfo
								{
									FtmMediaId = media.ID,
									FtmMediaGuid = media.Guid,
									AmtId = Guid.Parse(mArtifact.AmtId),
									LocalFilePath = sPath,
									WatermarkOptions = _dataManager.NextDB.DbWatermarkManager.GetWatermarkOptionsById(media.WatermarkId)
								};

								// Only the first upload entry for each media id is kept.
								if (!_mediaToUpload.ContainsKey(media.ID))
								{
									_mediaToUpload.Add(media.ID, mediaUploadInfo);
								}
							}

							// Progress counts only media that reach this point, not those skipped
							// or removed.
							NotifyIncrementRecordsProcessed();

						}
					}
				}
			}
		}

		/// <summary>
		/// Determines if a given file should be ignored when adding the file to the sync package
		/// </summary>
		/// <param name="mediaFilePath">The path to the media file on disk</param>
		/// <param name="checkForSize">Whether to check the file size.</param>
		/// <returns>True if the file should be ignored, false otherwise</returns>
		private bool IsFileIgnored(string mediaFilePath, bool checkForSize)
		{
			// The decision is passed straight to the shared sync utility.
			return Utils.IsFileIgnoredForSync(mediaFilePath, checkForSize);
		}
		/// <summary>
		/// Updates the extension of the media from FTM to ATM3 format.
		/// </summary>
		/// <param name="sArtifact">The Artifact object</param>
		private static void UpdateMediaExtenstion(ref Artifact sArtifact)
		{
			// The extension picks a MIME-like type and may replace the subtype. For example, "jp2"
			// becomes image/jpg, "mp3" becomes audio/mpeg, and any unlisted extension becomes
			// application with its subtype kept.
			switch (sArtifact.SubType)
			{
				case "bmp":
				case "gif":
				case "jpeg":
				case "jpg":
				case "png":
				case "tif":
				case "tiff":
				case "pjpeg":
				case "x-png":
				case "x-tiff":
					sArtifact.Type = "image";
					break;
				case "j2k":
				case "jp2":
				case "ico":
				case "pcx":
					sArtifact.Type = "image";
					sArtifact.SubType = "jpg";
					break;
				case "m4a":
				case "mpeg":
				case "mp3":
					sArtifact.Type = "audio";
					sArtifact.SubType = "mpeg";
					break;
				case "wav":
					sArtifact.Type = "audio";
					sArtifact.SubType = "x-wav";
					break;
				case "flv":
				case "x-flv":
					sArtifact.Type = "video";
					sArtifact.SubType = "x-flv";
					break;
				case "html":
				case "htm":
				case "txt":
					sArtifact.Type = "application";
					sArtifact.SubType = "x-plaintext";
					break;
				case "ftms":
					sArtifact.Type = "application";
					sArtifact.SubType = "rtf";
					break;
				case "msword":
				case "pdf":
				case "rtf":
				case "x-inline":
				case "x-plaintext":
				default:
					sArtifact.Type = "application";
					break;
			}
		}

		/// <summary>
		/// Initializes the project artifacts.
		/// </summary>
		/// <param name="dbManager">The database manager.</param>
		/// <param name="syncManager">The sync manager.</param>
		/// <param name="token">The cancellation token.</param>
		/// <returns>Returns the project.</returns>
		public static Project InitializeProjectArtifactsForTempMediaRemove(DataManager dbManager, SyncManager syncManager, CancellationToken token)
		{
			// A null data manager gives null. Otherwise the project gets only its id from the
			// settings and a name from the database file name without its extension.
			if (dbManager == null) return null;
			var sProject = new Project { Id = dbManager.NextDB.DbSettingsManager.ProjectId, Name = Path.GetFileNameWithoutExtension(dbManager.NextDB.FileName) };
			return sProject;
		}
	}
}
