using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using FTM.Data;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Services;
using FTM.Sync.Data;
using FTM.Sync.Shared;
using FTM.Export;
using MyFamily.Shared.Interfaces;
using SharedFTMSecure;
using CommandDescription = FTM.Data.CommandDescription;

namespace FTM.Import
{
	public partial class VeldaniaSyncImportProvider : ImportProvider
	{
		/// <summary>
		/// Builds a custom hash for this citation. This hash accounts for the different ways citations are
		/// structure. For example, TBL citations contain Link data, but LDS and ODB do not. LDS citations
		/// contain RecordId but Tbl citations do not. 
		/// </summary>
		/// <param name="pCite">The citation to hash</param>
		/// <param name="fId">The one to one ID for this citation, or 0 if it is not a one to one citation</param>
		/// <returns></returns>
		private static string GetCitationHash(Person pPerson, Citation pCite, int fId)
		{
			// Each artifact of this person that references the citation adds its AmtId once, so
			// the hash changes when the set of attached media changes.
			var citeRefs = new List<string>();
			if (pPerson.Artifacts != null && pPerson.Artifacts.Count > 0)
			{
				foreach (var artifactRef in pPerson.Artifacts)
				{
					if (artifactRef.CitationReferences.Where(r => r.CitationId == pCite.AmtId).FirstOrDefault() != null)
					{
						if (!citeRefs.Contains(artifactRef.AmtId))
							citeRefs.Add(artifactRef.AmtId);
					}
				}
			}

			var citeRefAmtIds = string.Empty;

			if (citeRefs.Count > 0)
			{
				// Sorting makes the hash independent of artifact order; ["b","a"] always becomes
				// "a|b|".
				citeRefs.Sort();

				var sb = new StringBuilder();
				foreach (string amtId in citeRefs)
				{
					sb.Append(amtId + "|");
				}

				citeRefAmtIds = sb.ToString();
			}

			// Null fields and a null Note interpolate as empty text. fId is part of the hash, so
			// hashes built with different fId values never match; every caller in this file passes
			// 0.
			return HashUtil.GetHash($"{fId}|{pCite.SourceId}|{pCite.DatabaseId}|{pCite.RecordId}|{pCite.Page}|{pCite.Link}|{pCite.Text}|{pCite.Note?.Value}|{citeRefAmtIds}");
		}

		/// <summary>
		/// Attempts to find a duplicate citation in the person specified
		/// </summary>
		/// <param name="pPerson">The person to search</param>
		/// <param name="pCite">The citation to search for</param>
		/// <param name="pSpouse">The spouse in which to search for matching citations</param>
		/// <returns></returns>
		private static Citation FindDuplicateCitation(Person pPerson, Citation pCite, Person pSpouse, List<string> usedCitations)
		{
			// Only searches when the spouse's first citation already has a ClientId, which
			// ProcessCitations assigns once it has mapped a citation.
			if (pPerson != null && pSpouse?.Citations != null && pSpouse.Citations.Count > 0 && !string.IsNullOrEmpty(pSpouse.Citations[0].ClientId))
			{
				var hash = GetCitationHash(pPerson, pCite, 0);
				foreach (Citation cite in pSpouse.Citations)
				{
					// usedCitations holds AmtIds of spouse citations already matched, so each
					// spouse citation can be reused by at most one of this person's citations.
					if (usedCitations != null && usedCitations.Contains(cite.AmtId))
						continue;

					// The spouse's hash is built from the spouse's own artifacts, so a match also
					// requires the same attached media.
					var spouseHash = GetCitationHash(pSpouse, cite, 0);
					if (spouseHash.Equals(hash))
						return cite;
				}
			}

			return null;
		}

		/// <summary>
		/// Processes the person's citations into the internal FTM source and citation representation
		/// </summary>
		/// <param name="dbPerson"></param>
		/// <param name="pPerson"></param>
		private void ProcessCitations(IDbPerson dbPerson, Person pPerson)
		{
			// Both lookups are per person and are reset here. ProcessReplicatedCitations reads the
			// replicated pairs after this method returns.
			_currentPersonCiteLookup = new Dictionary<string, int>();
			_currentPersonReplicatedCitations = new List<KeyValuePair<int, int>>();
			if (pPerson?.Citations != null && pPerson.Citations.Count > 0)
			{
				var usedCiteHashes = new List<string>(pPerson.Citations.Count);
				var spouse = (Person)null;
				// Local functions used to determine whether a citation was replicated at this level.
				// This is used to set the MasterSourceID, and the source owner scope.
				bool isRepCite;			// this citation is replicated to another person in this sync
				bool isRepFactCite;		// this citation and the associated fact citation are both replicated to another person (so the citation to master is shared between both fact_citations)
				bool isUsingRepCite;	// this citation is being reused (maintains the same Id as a previous citation)
				bool isDuplicateCite;	// this citation is a duplicate (resview feature)
				bool isSharedCite;		// this citation was already created for another person and found in the shared citation lookup
				var savedCitationHash = (string)null;

				var usedCitationHashes = new List<string>(pPerson.Citations.Count);

				foreach (var cite in pPerson.Citations)
				{
					if (cite == null)
					{
						// can not happen, but if this is true, then the data is invalid and should be ignored
						continue;
					}

					isRepFactCite = isUsingRepCite = isDuplicateCite = isSharedCite = false;

					// has this citation been replicated in this sync, hasn't it been created yet for this record?
					isRepCite = !string.IsNullOrEmpty(cite.Tag) && cite.TagRefs != null && cite.TagRefs.Count > 1;
					// Citations without a multi-reference Tag are treated as replicated when they
					// carry full source, database and record ids and are new.
					if (!isRepCite)
					{
						// Check whether this is a citation from ODB
						isRepCite = !string.IsNullOrEmpty(cite.SourceId) &&
							!string.IsNullOrEmpty(cite.DatabaseId) &&
							!string.IsNullOrEmpty(cite.RecordId) &&
							cite.Operation == OperationType.Add;

						if (isRepCite)
						{
							// On this path the computed hash replaces cite.Tag, so the later
							// shared lookup is keyed by content rather than by the service tag.
							var citeHash = GetCitationHash(pPerson, cite, 0);
							// ODB citation data can sometimes be a complete duplicate of the exact record in FTM, in which HC will return the exact same data twice
							if (usedCiteHashes.Contains(citeHash))
							{
								// do not process this citation.  set SkipMapping to true so we won't error out later.
								cite.SkipMapping = true;
								// The repeated copy is marked SkipMapping and creates no source;
								// the first copy already covers it.
								continue;
							}
							isUsingRepCite = true;
							cite.Tag = citeHash;
							usedCiteHashes.Add(citeHash);
						}
					}

					// An Update without an AmtId cannot be matched to anything, so it is marked
					// SkipMapping and dropped.
					if (cite.Operation == OperationType.Update && string.IsNullOrEmpty(cite.AmtId))
					{
						// they're trying to update a source that has no master id, this is because they're trying to find a source to link to a fact edit
						// of a new fact.  The fact was already edited, which was right after this edit, so skip
						cite.SkipMapping = true;
						continue;
					}

					if (cite.Operation != OperationType.Delete && !WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonCitationHash(cite.AmtId)))
					{
						// An incremental Add that already has a ClientId is an existing source. It
						// is kept out of the media download queue below.
						var isCiteUpdate = _isIncrementalSync && cite.Operation == OperationType.Add && !string.IsNullOrEmpty(cite.ClientId);

						var ftmId = 0;

						if (! string.IsNullOrEmpty(cite.ClientId))
						{
							var srcOrCiteIdStr = cite.ClientId;

							// A composite ClientId containing '_' carries the source id in its Id
							// part. A plain ClientId is the source id itself.
							if (srcOrCiteIdStr.Contains('_'))
							{
								var compositeType = new CitationComposite();
								compositeType.ParseCitation(cite.ClientId);
								srcOrCiteIdStr = compositeType.Id;
							}

							// A non-numeric id leaves ftmId at 0, which is handled like a citation
							// with no local source.
							int.TryParse(srcOrCiteIdStr, out ftmId);
						}
						if (cite.Operation == OperationType.NoOp && string.IsNullOrEmpty(cite.PersonId))
						{
							// this is a census source
							if (ftmId > 0)
								_currentPersonCiteLookup.Add(cite.AmtId, ftmId);
							// AmtIds must be unique per person, because Dictionary.Add throws on a
							// repeat. A zero ftmId registers nothing.
							continue;
						}

						var pid = (PersonID)dbPerson.ID;
						IDbSource citeClientSource = null,
								  citeOwnerSource = null;

						if ((isRepCite && !_isIncrementalSync) || isUsingRepCite)
						{
							// Tag-replicated citations in a full sync share their source.
							// Content-hash replicas are only reused, so they are not flagged as
							// fact-level replicas.
							isRepFactCite = !isUsingRepCite;
							savedCitationHash = cite.Tag;
							// if we're not doing an incremental sync, then we have not loaded up the shared citation lookup
							//  but our citation may have been created before, now in an incremental, so look in the shared DB
							if (ftmId == 0 || !_isIncrementalSync)
								isSharedCite = _sharedCitationLookup.TryGetValue(savedCitationHash, out ftmId);
						}

						if (ftmId > 0)
						{
							// A citation that is not a replica and is updated while its source has
							// more than one fact citation gets a new source. The old one is kept
							// in citeOwnerSource so its links can be moved.
							citeClientSource = FtmDatabase.DbCitationManager.Get(ftmId);
							if (citeClientSource != null && cite.Operation == OperationType.Update && !isRepFactCite && !isUsingRepCite)
							{
								// this sucks, but this is unfortunately a replicated source that was replicated by FTM that we'll never know about given our ODB data configuration
								// this part of the code fixes [FTM-125442], which improperly updated the src from another tree
								// check if there are other fact citations linked to this source, and if so, then create a new source
								var citeLinkCount = _syncManager.GetCitations(citeClientSource.ID);
								if (citeLinkCount?.Count > 1)
								{
									citeOwnerSource = citeClientSource;
									citeClientSource = null;
									// There is one exception: exactly two links whose owners are
									// both partners of one of this person's relationships. Those
									// stay on the shared source.
									if (citeLinkCount.Count == 2)
									{
										// check if these two fact citations are for a one to one fact.  if they were, then they should both be replicated,
										//  since we have 2 separate people for each fact citation object

										var personIds = new List<long>() { citeLinkCount[0].OwnerID, citeLinkCount[1].OwnerID };
										var found = false;
										if (dbPerson.Relationships?.Count > 0)
										{
											foreach (var r in dbPerson.Relationships)
											{
												if (r.Person1ID > 0 && r.Person2ID > 0 && personIds.Contains((long)r.Person1ID) && personIds.Contains((long)r.Person2ID))
												{
													found = true;
													break;
												}
											}
										}

										if (found)
										{
											citeClientSource = citeOwnerSource;
											citeOwnerSource = null;
										}
									}
								}
							}
						}

						// The scope is opened only when a new source is created. The finally block
						// disposes it even when the loop continues after a failed CreateSource.
						var commandScope = (IDisposable)null;

						try 
						{
							if (citeClientSource == null)
							{
								var fact   = (IDbFact)null;
								var isSpouseCitation = false;
								// Spouse matching is only tried for new, non-replicated citations
								// that do not replace an existing shared source.
								if (citeOwnerSource == null && !isRepFactCite && !isUsingRepCite)
								{
									if (cite.References?.Count > 0)
									{
										foreach (var fc in cite.References)
										{
											if (fc == null || fc.Operation != OperationType.Delete)
											{
												int fcFactId;
												// An Update with a positive numeric FactId uses that
												// id directly. Otherwise the AmtId is mapped through
												// the person's fact lookup, and a miss leaves 0.
												if (fc.Operation != OperationType.Update || !int.TryParse(fc.FactId, out fcFactId) || fcFactId <= 0)
												{
													if (!string.IsNullOrEmpty(fc.FactId))
													{
														_currentPersonFactLookup.TryGetValue(fc.FactId, out fcFactId);
													}
													else
													{
														// this is possible if we're creating a new source with a fact citation, but don't pass along the FactId
														fcFactId = 0;
													}
												}

												if (fcFactId > 0)
												{
													fact = FtmDatabase.DbFactManager.Get(fcFactId);
													if (fact != null && IsUnionFactType(fact.FactType))
													{
														isSpouseCitation = true;
														break;
													}
												}

											}
										}
									}
								}

								if (isSpouseCitation && fact != null)
								{
									// ok, we have to make a decision whether we're replicating this source to another person for this relationship
									var rel = fact.LinkedDataObject as IDbRelationship;
									if (rel != null && rel.Person1ID > 0 && rel.Person2ID > 0)
									{
										if (rel.Person1ID == dbPerson.ID || rel.Person2ID == dbPerson.ID)
										{
											var spouseId = rel.Person1ID == dbPerson.ID ? rel.Person2ID.ToString() : rel.Person1ID.ToString();

											// check if the spouse is our existing Spouse
											if (spouse == null || spouse.Id != spouseId)
												spouse = _project.People.FirstOrDefault(p => p.Id == spouseId);

											// A spouse citation with an identical hash gives its
											// source to this citation instead of creating a
											// duplicate source.
											var dupCite = FindDuplicateCitation(pPerson, cite, spouse, usedCitationHashes);
											if (! string.IsNullOrEmpty(dupCite?.ClientId))
											{
												CitationComposite compositeType = new CitationComposite();
												compositeType.ParseCitation(dupCite.ClientId);
												int ftmCitationId;
												if (!string.IsNullOrEmpty(compositeType.Id) && int.TryParse(compositeType.Id, out ftmCitationId))
												{
													// we found a source that matches our source's hash exactly for our spouse, so copy over their source Id
													isDuplicateCite = true;
													usedCitationHashes.Add(dupCite.AmtId);
													citeClientSource = FtmDatabase.DbCitationManager.Get(ftmCitationId);
												}
											}

										}
									}
								}

								if (citeClientSource == null)
								{
									// create a new source
									commandScope = CommandDescription.DefaultCommandOwnerTitleScope.OpenCitationScope(PrepareCitationData(cite));
									citeClientSource = FtmDatabase.DbCitationManager.CreateSource();
									// continue still runs the finally block. The citation gets no
									// lookup entry and no ClientId.
									if (citeClientSource == null) continue;

									// The first person to create a replicated source records it
									// under the hash. Later people with the same hash find it at
									// the shared lookup step above.
									if ((isRepFactCite || isUsingRepCite) && !_sharedCitationLookup.ContainsKey(savedCitationHash))
									{
										// we're a rep fact citation that is not linked to another fact citation for another person in this tree,
										//  so save this fact citation in the lookup so we can re-link them later upon create of that other person
										_sharedCitationLookup.Add(savedCitationHash, citeClientSource.ID);
									}
								}
							}

							if (citeOwnerSource != null)
							{
								// track the original fact citation so we can delete it later after all fact citations have been processed.  we don't want
								//  to delete the fact citation now since all fact citations are in session.  we could get failures as such
								_currentPersonReplicatedCitations.Add(new KeyValuePair<int, int>(citeOwnerSource.ID, citeClientSource.ID));
							}

							// only set the Master Source of the source level if this is an Add or an Update of the record.  Deletes are not a big concern right now, the other
							//  side only needs SyncId to delete.
							if (cite.Operation == OperationType.Add || cite.Operation == OperationType.Update)
							{
								// INIT: Some sources have a master source of source type, set that as the master source id
								//   if we need a master source since the distinct source isn't in this sync, search the lookup dictionary for it first: = GetSourceFtmId
								var masterSourceId = 0;
								// Resolution order is the per-run cache, then the sync mappings.
								// An id is cached only if the master source exists locally, and
								// otherwise falls back to 0.
								if (!string.IsNullOrEmpty(cite.SourceId) && ! _masterSourceLookup.TryGetValue(cite.SourceId, out masterSourceId))
								{
									var strMasterSourceId = _syncManager.GetSourceFtmId(cite.SourceId);
									if (!string.IsNullOrEmpty(strMasterSourceId))
									{
										if (int.TryParse(strMasterSourceId, out masterSourceId))
										{
											var dbMasterSource = FtmDatabase.DbMasterSourceManager.Get(masterSourceId);
											if (dbMasterSource != null)
											{
												_masterSourceLookup.Add(cite.SourceId, masterSourceId);
											}
											else 
											{
												masterSourceId = 0;
											}
										}
									}
								}
								// For Add and Update the master source is always overwritten, so
								// an unresolved or empty SourceId clears it to 0.
								citeClientSource.MasterSourceID = masterSourceId;
							}

							// Dictionary.Add throws if the same AmtId appears twice for one
							// person.
							_currentPersonCiteLookup.Add(cite.AmtId, citeClientSource.ID);
							// The ClientId is rewritten as the composite of the source id and the
							// person id, whatever form it had on input.
							cite.ClientId = SyncTransforms.Default.GetCitationCompositeId(citeClientSource.ID, (int)pid);
							if (cite.Operation == OperationType.Add || cite.Operation == OperationType.Update)
							{
								if (! string.IsNullOrEmpty(cite.Link))
								{
									IDbWebLink webLink = null;

									// Only the first web link is maintained. One is created when
									// the source has none.
									if (citeClientSource.WebLinks == null || citeClientSource.WebLinks.Count == 0)
									{
										citeClientSource.IncludeWebLink = true;
										webLink = citeClientSource.CreateWebLink();
									}
									else
									{
										webLink = citeClientSource.WebLinks[0];
									}

									// Generally there should be only one WebLink, but what if citation has been updated and Link has been changed?
									if (webLink != null && (webLink.Url == null || ! webLink.Url.Equals(cite.Link)))
									{
										webLink.Url = cite.Link;
										webLink.Save();
									}
								}
								else if (citeClientSource.WebLinks != null && citeClientSource.WebLinks.Count > 0)
								{
									// An empty Link blanks the existing URL instead of removing
									// the web link.
									citeClientSource.WebLinks[0].Url = string.Empty;
								}

								citeClientSource.IncludeComment = true;
								citeClientSource.PageNumber = cite.Page;
								var citeClientSourceCommentText = cite.Text;
								if (!string.IsNullOrEmpty(cite.Text))
								{
									// Line endings are normalised to CRLF. Converting CRLF to LF
									// first avoids doubling: "a\nb\r\nc" becomes "a\r\nb\r\nc",
									// not "a\r\nb\r\r\nc".
									citeClientSourceCommentText = citeClientSourceCommentText.Replace("\r\n", "\n").Replace("\n", "\r\n");
								}
								citeClientSource.Comment = citeClientSourceCommentText;

								if (cite.RtfNote != null)
								{
									ProcessNote(cite.RtfNote, NoteOwnerType.Source, citeClientSource.Notes, citeClientSource);
								}

								// An existing PID is never overwritten. Database 123 and record
								// 456 give "1,123::456".
								if (string.IsNullOrEmpty(citeClientSource.PID) && !string.IsNullOrEmpty(cite.DatabaseId) && !string.IsNullOrEmpty(cite.RecordId))
								{
									citeClientSource.PID = $"1,{cite.DatabaseId}::{cite.RecordId}";
								}

								citeClientSource.Save();
							}
						}
						finally
						{
							commandScope?.Dispose();
						}

						// Only sources newly added in this sync that have a PID are queued. The
						// dictionary is keyed by source, so a shared source is queued once.
						if (!isCiteUpdate && cite.Operation == OperationType.Add && 
							! string.IsNullOrEmpty(citeClientSource.PID) && ! _mediaFileDownloadList.ContainsKey(citeClientSource))
						{
							_mediaFileDownloadList.Add(citeClientSource, cite);
						}

						//Original Fact
						if (cite.References != null && cite.References.Count > 0)
						{
							var processedCitationReferences = new List<string>(cite.References.Count);
							IDbSourceLink dbSourceLink = null;

							foreach (var cr in cite.References)
							{
								dbSourceLink = null;

								// NoOp references are still handled when a source was split off,
								// because their fact links must move to the new source.
								if (cr.Operation != OperationType.NoOp || citeOwnerSource != null)
								{
									if (!WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedCitationReferenceHash(cr.AmtId)))
									{
										var factId = 0;
										if (cr.Operation != OperationType.Update || !int.TryParse(cr.FactId, out factId) || factId <= 0)
										{
											if (!string.IsNullOrEmpty(cr.FactId))
											{
												_currentPersonFactLookup.TryGetValue(cr.FactId, out factId);
											}
											else
											{
												// this is possible if we're creating a new source with a fact citation, but don't pass along the FactId
												factId = 0;
											}
										}

										cr.ClientId = SyncTransforms.Default.GetCitationReferenceCompositeId(citeClientSource.ID, (int)pid, factId);

										// Two references that resolve to the same fact produce the
										// same composite id. The second one gets an empty ClientId
										// and creates no extra link.
										if (processedCitationReferences.Contains(cr.ClientId))
										{
											cr.ClientId = string.Empty; // Not a valid client id for FTM at the moment
										}
										else
										{
											processedCitationReferences.Add(cr.ClientId);
											// A reference with no resolvable fact, or a Delete, is
											// marked SkipMapping instead of being linked.
											if (factId == 0 || cr.Operation == OperationType.Delete)
											{
												cr.SkipMapping = true;
											}
											else
											{
												var factCiteFact = FtmDatabase.DbFactManager.Get(factId);

												cr.ClientId = SyncTransforms.Default.GetCitationReferenceCompositeId(citeClientSource.ID, (int)pid, factId);

												if (factCiteFact != null)
												{
													if (citeOwnerSource != null)
													{
														// we're replicating this citation, there may be other facts linked to it, DO NOT move the facts over
														//   just remove the linked source, since the property exists on the web page, and in FTM
														factCiteFact.Remove(citeOwnerSource);
													}

													// An existing link is looked up only where one can
													// exist: incremental syncs and reused sources. A
													// freshly created source in a full sync has none.
													if (_isIncrementalSync || isSharedCite || isDuplicateCite)
														dbSourceLink = factCiteFact.GetSourceLink(citeClientSource);
													if (dbSourceLink == null)
													{
														// there is no citation link for this citation and the fact, so create it
														FtmDatabase.DbCitationLinkManager.AddSource(factCiteFact, citeClientSource, ref dbSourceLink, null);

														if (!string.IsNullOrEmpty(cite.DatabaseId) && !string.IsNullOrEmpty(cite.RecordId))
														{
															dbSourceLink.ExternalID = $"1,{cite.DatabaseId}::{cite.RecordId}";
														}
													}

													if (dbSourceLink != null)
													{
														dbSourceLink.Save();
													}
												}
											}
										}
									}
								}
							}
						}

						NotifyIncrementedSources();
					}
				}
				// Holds AmtIds of spouse citations matched while processing this person.
				usedCitationHashes.Clear();
			}
		}

		private static byte[] EncodePidList(string[] pidList)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(string[]));
			MemoryStream memStream = new MemoryStream();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.OmitXmlDeclaration = true;
			// The XML declaration is omitted, so the payload is only the serialized string array.
			XmlWriter writer = XmlWriter.Create(memStream, settings);
			serializer.Serialize(writer, pidList);
			writer.Flush();
			// The writer leaves the stream at its end. It is rewound so the reader sees the whole
			// document.
			memStream.Seek(0, SeekOrigin.Begin);

			var pidListSerializedString = new StreamReader(memStream).ReadToEnd();

			writer.Close();
			memStream.Close();

			return Encoding.UTF8.GetBytes(pidListSerializedString);
		}

		public Endpoint[] GetUrls(List<string> pidList)
		{
			byte[] encodedPidList = EncodePidList(pidList.ToArray());

			// The locator call reports through a callback. The event turns it into a blocking
			// call.
			var wait = new ManualResetEvent(false);

			Endpoint[] results = null;
			_locatorService.GetEndpoints(Location.sourceImage, encodedPidList, (success, result) =>
			{
				if (success)
					results = result;

				wait.Set();
			});

			// Waits at most 30 seconds. The result is null when the call failed or did not finish
			// in time.
			wait.WaitOne(30000, false);

			return results;
		}

		public string GetSourceImageUrl(string pid)
		{
			if (_locatorService == null)
				return null;

			// One byte per character, since ASCII encoding maps each char to a single byte.
			var encodedPid = new byte[pid.Length];
			ASCIIEncoding.ASCII.GetBytes(pid, 0, pid.Length, encodedPid, 0);

			Endpoint endpoint = null;

			const int maxTries = 2;

			// At most two attempts, 50 ms apart. An endpoint without a Location counts as a miss.
			for (int i = 0; i < maxTries; i++)
			{
				endpoint = _locatorService.GetEndpoint(Location.sourceImage, encodedPid);
				if (endpoint != null && !String.IsNullOrEmpty(endpoint.Location))
					break;
				Thread.Sleep(50);
			}
			
			if (endpoint != null && !String.IsNullOrEmpty(endpoint.Location))
			{
				string baseImageUrl = endpoint.Location;
				return baseImageUrl;
			}

			// An empty string means no endpoint was found. Null means there is no locator service.
			return "";
		}

		private void ProcessRepoAndSources()
		{
			IDisposable commandScope = null;

			// Repositories are processed before sources so that a source's RepositoryId can be
			// resolved from this lookup.
			var repoLookup = new Dictionary<string, int>();

			if (_project.Repositories != null && _project.Repositories.Count > 0)
			{
				foreach (var repo in _project.Repositories)
				{
					if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedRepositoryHash(repo.AmtId)))
						continue;

					IDbRepository dbRepo = null;
					try
					{
						if (!string.IsNullOrEmpty(repo.ClientId))
						{
							int ftmId;
							// A non-numeric ClientId leaves 0 and relies on Get returning null for
							// it.
							int.TryParse(repo.ClientId, out ftmId);
							dbRepo = FtmDatabase.DbRepositoryManager.Get(ftmId);
						}
						else if (repo.Operation != OperationType.Delete)
						{
							//
							// new repository
							//

							commandScope = CommandDescription.DefaultCommandOwnerTitleScope.OpenRepositoryScope(repo.Name);

							dbRepo = FtmDatabase.DbRepositoryManager.CreateRepository();
						}

						if (repo.Operation == OperationType.Delete)
						{
							if(dbRepo != null)
								FtmDatabase.DbRepositoryManager.RemoveObject(dbRepo);

							// The record is skipped after removal. The finally block still
							// disposes the scope.
							continue;
						}

						if (dbRepo == null)
						{
							// A repository that cannot be found or created is marked Delete and
							// not mapped.
							repo.Operation = OperationType.Delete;
							continue;
						}

						if (repo.Operation != OperationType.NoOp)
						{
							dbRepo.Name = !string.IsNullOrEmpty(repo.Name) ? repo.Name : "<no name>";
							dbRepo.Address = repo.Address;
							dbRepo.Phone = repo.Phone;
							dbRepo.Email = repo.Email;
							dbRepo.Save();
						}
					}
					finally
					{
						commandScope?.Dispose();
						commandScope = null;
					}

					// dbRepo is non-null here, because every null path has already continued.
					repo.ClientId = SyncTransforms.Default.GetRepositoryCompositeId(dbRepo.ID);
					if (!repoLookup.ContainsKey(repo.AmtId))
					{
						repoLookup.Add(repo.AmtId, dbRepo.ID);
					}
				}
			}

			if (_project.Sources != null && _project.Sources.Count > 0)
			{
				foreach (var mastSrc in _project.Sources)
				{
					if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedSourceHash(mastSrc.AmtId)))
						continue;

					if (_extraData != null)
					{
						// set the artifacts in case something new was added, such as an exhibit
						// so we can check if the artifact was added or deleted to the master source
						var srcEd = _extraData.FindSource(mastSrc.AmtId);
						if (srcEd != null)
						{
							// Artifacts from the extra data always win. Read-only sources also
							// take their title, template and comments from it.
							mastSrc.Artifacts = srcEd.Artifacts;
							if (mastSrc.ReadOnly)
							{
								mastSrc.Title = srcEd.TitleExtraData;
								mastSrc.TemplateData = srcEd.TemplateData;
								mastSrc.TemplateType = srcEd.TemplateType;
								mastSrc.Comments = srcEd.Comments;
							}
						}
					}

					IDbMasterSource ftmSrc = null;
					try
					{
						if (!string.IsNullOrEmpty(mastSrc.ClientId))
						{
							int ftmId;
							int.TryParse(mastSrc.ClientId, out ftmId);
							ftmSrc = FtmDatabase.DbMasterSourceManager.Get(ftmId);
						}
						else if (mastSrc.Operation != OperationType.Delete)
						{
							commandScope = CommandDescription.DefaultCommandOwnerTitleScope.OpenMasterSourceScope(mastSrc.Title);

							ftmSrc = FtmDatabase.DbMasterSourceManager.CreateMasterSource();
							// The ClientId is assigned right after creation so the mapping exists
							// even if a later step fails.
							mastSrc.ClientId = SyncTransforms.Default.GetSourceCompositeId(ftmSrc.ID);
						}

						if (mastSrc.Operation == OperationType.Delete)
						{
							if (ftmSrc != null)
							{
								FtmDatabase.DbMasterSourceManager.RemoveObject(ftmSrc);
							}
							continue;
						}

						if (ftmSrc == null)
						{
							mastSrc.Operation = OperationType.Delete;
							continue;
						}

						if (mastSrc.Operation != OperationType.NoOp)
						{
							var repoID = 0;
							if (!string.IsNullOrEmpty(mastSrc.RepositoryId) && !WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedRepositoryHash(mastSrc.RepositoryId)))
							{
								if (!repoLookup.TryGetValue(mastSrc.RepositoryId, out repoID))
								{
									var ftmID = _syncManager.GetRepositoryFtmId(mastSrc.RepositoryId);
									if (!string.IsNullOrEmpty(ftmID) && int.TryParse(ftmID, out repoID))
									{
										repoLookup.Add(mastSrc.RepositoryId, repoID);
									}
								}
							}
							// An unresolved or deleted repository leaves repoID at 0, which
							// detaches the source from any repository.
							if (repoID >= 0)
							{
								ftmSrc.RepositoryID = repoID;
							}

							// The PID is set only when DatabaseId is numeric. "1234" becomes
							// "1,1234".
							if (long.TryParse(mastSrc.DatabaseId, out long ptn))
							{
								ftmSrc.PID = $"1,{mastSrc.DatabaseId}";
							}

							ftmSrc.Title = mastSrc.Title;
							ftmSrc.Author = mastSrc.Author;
							ftmSrc.PublisherName = mastSrc.Publisher;
							ftmSrc.PublisherLocation = mastSrc.PublishLocation;
							ftmSrc.PublishDate = mastSrc.PublishDate;
							ftmSrc.CallNumber = mastSrc.CallNumber;
							ftmSrc.Comments = mastSrc.Note?.Value;

							// In an incremental sync, a source that arrives without a template
							// loses its local template.
							if (_isIncrementalSync && ftmSrc.SourceType > 0 && mastSrc.TemplateType == 0)
							{
								// set it back to none and remove template
								ftmSrc.SourceType = 0;
								ftmSrc.TemplateData = null;
							}
							else if (mastSrc.TemplateType > 0)
							{
								// A valid template replaces the plain title and comments set
								// above. An invalid one reverts the source to no template.
								var srcTemplate = SyncSourceTemplate.Deserialize(mastSrc.TemplateData);
								if (srcTemplate != null)
								{
									ftmSrc.SourceType = mastSrc.TemplateType;
									ftmSrc.Title = srcTemplate.TemplateTitle;
									ftmSrc.TemplateData = DbMasterSource.DeserializeTemplateData(srcTemplate.TemplateXml);
									ftmSrc.Comments = srcTemplate.TemplateComments;
								}
								else
								{
									// we did not send nor receive a valid template so, we revert back to none
									ftmSrc.SourceType = 0;
									ftmSrc.TemplateData = null;
								}
							}

							ProcessSourceMediaReferences(ftmSrc, mastSrc);

							ftmSrc.Save();
						}
					}
					finally
					{
						commandScope?.Dispose();
						commandScope = null;
					}

					// Every mapped source, including NoOp ones, is cached so citations processed
					// later resolve without a sync-manager lookup.
					if (!_masterSourceLookup.ContainsKey(mastSrc.AmtId))
						_masterSourceLookup.Add(mastSrc.AmtId, ftmSrc.ID);
				}
			}
		}

		private void ProcessSourceMediaReferences(IDbMasterSource dbMasterSource, Source pSource)
		{
			if(dbMasterSource == null || pSource.Artifacts == null || pSource.Artifacts.Count == 0)
				return;

			foreach (ArtifactReference ar in pSource.Artifacts)
			{
				if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedArtifactHash(ar.AmtId)))
					continue;

				// When neither the cache nor the mappings know the artifact, ftmId stays 0 and it
				// is skipped.
				if (!_mediaAmtFtmLookup.TryGetValue(ar.AmtId, out long ftmId))
				{
					var strId = _syncManager.GetArtifactFtmIdByAmtId(ar.AmtId);
					if (!String.IsNullOrEmpty(strId) && long.TryParse(strId, out ftmId))
						_mediaAmtFtmLookup.Add(ar.AmtId, ftmId);
				}

				if (ftmId != 0)
				{
					var dbMediaFile = FtmDatabase.DbMediaFileManager.Get((int)ftmId);
					if (dbMediaFile != null)
					{
						ar.Id = ar.ClientId = ftmId.ToString();

						// if not already linked
						if (FtmDatabase.DbMediaLinkManager.GetMediaLink(dbMediaFile.ID, dbMasterSource) == null)
						{
							dbMasterSource.AddMediaFile(dbMediaFile);
						}
					}
				}
			}
		}
	}
}
