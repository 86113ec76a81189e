/*
 * Merges incoming sync facts and web links for one person into the FTM database during an import.
 * ProcessFact first resolves a fact type through GetDbFactType, which caches built-in types and
 * finds or creates custom ones. It then updates the fact named by the incoming numeric id, or
 * creates a new one: individual facts go on the person, and union facts go on a relationship found
 * through GetUnionFactRelationAndSpouseID and are matched across both partners by a hash. After
 * that it normalizes text, date and place, widens the fact type's allowed flags, saves, and
 * decides the preferred fact. Places that were replaced are queued in _placesToDelete until
 * DeleteUnreferencedPlaces runs.
 */
using FTM.Data.DB;
using FTM.Sync.Data;
using MyFamily.Shared;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared;
using TaldaTor.Shared.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FTM.Import
{
	public partial class VeldaniaSyncImportProvider : ImportProvider
	{
		/// <summary>
		/// Returns early in two cases: a local fact that IsObjectNewSinceLastSync reports as newer
		/// is returned without applying incoming values, and an id missing from the database yields
		/// null. Every other path writes the database id back into pFact.Id and saves.
		/// </summary>
		private IDbFact ProcessFact(IDbPerson dbPerson, Person pPerson, Fact pFact, bool isUnion)
		{
			IDbFact fact = null;
			// Resolved first because GetDbFactType can fill pFact.Spouse for UnionOther facts, and
			// the union branches below read that value.
			IDbFactType factType = GetDbFactType(pPerson, pFact);
			bool idSupplied = !String.IsNullOrEmpty(pFact.Id);
			// Captured before idSupplied can be cleared, so a union fact removed and recreated
			// below still counts as not new for the date, place and preferred rules.
			bool isNew = !idSupplied;
			bool isDuplicate = false;
			// The composite ids built for this person's facts, including union facts, use this
			// person's id.
			int cid = dbPerson.ID;
			IDbRelationship rel = null;
			int spouse2Id = 0;
			IDbPerson spouseDbPerson = null;

			if (idSupplied == true)
			{
				int fid;
				// A non-numeric id aborts the import instead of being treated as a new fact.
				if ((int.TryParse(pFact.Id, out fid)) == false)
				{
					throw new Exception("pFact.Id is invalid: " + pFact.Id);
				}

				//See if we already have it.
				fact = FtmDatabase.DbFactManager.Get(fid);
				if (fact != null)
				{
					if (isUnion)
					{
						// A union fact must still hang on the relationship with the spouse named
						// in pFact. If it does not, it is removed and recreated on the correct
						// relationship in the idSupplied == false branch.
						IDbRelationship currentUnionRel = GetUnionFactRelationAndSpouseID(pFact, dbPerson, out spouse2Id, out spouseDbPerson, true);

						if ((currentUnionRel == null) || !fact.AssociatedRelationships.Any(x => x.ID == currentUnionRel.ID))
						{
							FtmDatabase.DbFactManager.RemoveObject(fact);
							fact = null;
							idSupplied = false;
						}
					}
					
					if (fact != null)
					{
						string factCompositeId = FTM.Sync.Shared.SyncTransforms.Default.GetFactCompositeId(fact.ID, this.IsUnionFactType(fact.FactType), cid);

						if ((IsObjectNewSinceLastSync(fact.SyncVersion, _syncManager.GetFactAmtId(factCompositeId))) == true)
						{
							return fact;
						}
					}
				}

				if (idSupplied == true)
				{
					// An id belonging to a union fact removed earlier in this run is recreated.
					// Any other id that is missing from the database marks the incoming fact as
					// missing and yields null.
					if ((fact == null) && (_deletedUnionFacts.Contains(fid) == true))
					{
						idSupplied = false;
					}
					else
					{
						if (fact == null)
						{
							pFact.IsMissingInFtm = true;
							return null;
						}

						fact.Text = pFact.Value;

						if (factType.ID != fact.FactTypeId)
						{
							fact.FactTypeId = factType.ID;
						}

						// For custom union types (id 1000 or more) with a numeric spouse id, the
						// same values are mirrored onto the spouse's copy of the fact in
						// _projectToUpload.
						if ((isUnion == true) && (fact.FactTypeId >= 1000) && String.IsNullOrEmpty(pFact.Spouse) == false)
						{
							if ((int.TryParse(pFact.Spouse, out spouse2Id) && spouse2Id > 0))
							{
								#region process spouse record

								var factCompositeId = FTM.Sync.Shared.SyncTransforms.Default.GetFactCompositeId(fact.ID, true, spouse2Id);
								var factAmtId = _syncManager.GetFactAmtId(factCompositeId);
								var spousePerson = _project.People.FirstOrDefault(p => p.Id == pFact.Spouse);
								var spouseAmtId = _syncManager.GetPersonAmtId(pFact.Spouse);

								// The spouse is matched by Id first, then by the AmtId known to
								// the sync manager.
								if (spousePerson == null && !string.IsNullOrEmpty(spouseAmtId))
								{
									spousePerson = _project.People.FirstOrDefault(p => p.AmtId == spouseAmtId);
								}

								var deletedFact = false;
								if (spousePerson != null && !string.IsNullOrEmpty(factAmtId))
								{
									var unionFact = spousePerson.Facts.FirstOrDefault(f => f.AmtId == factAmtId);
									if (unionFact != null)
									{
										deletedFact = unionFact.Operation == OperationType.ConfirmedDeleted;

										// Resetting the spouse's incoming copy to Unchanged leaves
										// this person's values as the ones carried forward through
										// _projectToUpload below.
										if (unionFact.Operation == OperationType.Updated || deletedFact)
										{
											// deleted by ATM (ConfirmedDeleted)
											// we need to sync union info which exist now but was deleted on ATM 
											unionFact.Operation = OperationType.Unchanged;
										}
									}
								}

								// The spouse's upload entry is found or added, and a spouse marked
								// ConfirmedDeleted gets no mirrored fact.
								spousePerson = _projectToUpload.People.FirstOrDefault(p => p.Id == pFact.Spouse);
								if (spousePerson == null)
								{
									spousePerson = new Person {Id = pFact.Spouse, AmtId = spouseAmtId};
									_projectToUpload.People.Add(spousePerson);
								}

								if (spousePerson.Operation != OperationType.ConfirmedDeleted)
								{
									// Created versus Updated depends only on whether an AmtId is
									// already known; the same rule applies to the fact below.
									spousePerson.Operation = string.IsNullOrEmpty(spousePerson.AmtId) ? OperationType.Created : OperationType.Updated;

									var fact2 = spousePerson.Facts.FirstOrDefault(f => f.AmtId == factAmtId);
									if (fact2 == null)
									{
										fact2 = new Fact {ClientId = factCompositeId, Id = factCompositeId, AmtId = factAmtId};
										spousePerson.Facts.Add(fact2);
									}

									fact2.Operation = !string.IsNullOrEmpty(fact2.AmtId) ? OperationType.Updated : OperationType.Created;
									fact2.Token = pFact.Token;
									fact2.Type = pFact.Type;
									fact2.Date = pFact.Date;
									fact2.DateValue = pFact.DateValue;
									fact2.Value = pFact.Value;
									fact2.Place = pFact.Place;
									fact2.Preferred = pFact.Preferred;
									// The mirrored fact points back to this person as its spouse.
									fact2.Spouse = pPerson.Id;
								}
								#endregion
							}
						}
					}
				}
			}

			if (idSupplied == false)
			{
				if (isUnion == true)
				{
					// A missing relationship is created and registered under the couple's xref
					// key, so later facts for the same pair reuse it.
					rel = GetUnionFactRelationAndSpouseID(pFact, dbPerson, out spouse2Id, out spouseDbPerson);
					if (rel == null)
					{
						rel = CreateRelationship(dbPerson, spouseDbPerson);
						AddDbRelationshipId(GenerateUnionXref(dbPerson.ID, spouse2Id), rel.ID);
					}
					
					cid = dbPerson.ID;
					int duplicateCount = 0;
					// Each pass tries a hash with a rising duplicateCount. Example: two identical
					// union facts for one person; the first takes "...|0", and the second finds
					// "...|0" already claimed by this person, continues, and takes "...|1". A hash
					// recorded under another person and not yet claimed here reuses that fact, so
					// both partners share it and isDuplicate is set.
					while (fact == null)
					{
						string hash = GetUnionFactHash(rel, pFact, duplicateCount++);
						int existingFactId;
						bool hashExists = false;
						if (_RelationshipFactByHash.TryGetValue(hash, out existingFactId))
						{
							hashExists = true;
							string checkId = FTM.Sync.Shared.SyncTransforms.Default.GetFactCompositeId(existingFactId, isUnion, cid);
							if (_currentPersonUnionFactClientId.Contains(checkId))
							{
								continue;
							}
							else
							{
								_currentPersonUnionFactClientId.Add(checkId);
								fact = FtmDatabase.DbFactManager.Get(existingFactId);
							}
						}
						if (fact == null)
						{
							fact = DbWrapper.CreateFact(rel, (FactTypeID)factType.ID, pFact.Value);
							if (!hashExists)
							{
								// A hash that already maps to an id keeps its first mapping, even
								// when that fact could not be loaded and a new one is created.
								_RelationshipFactByHash.Add(hash, fact.ID);
							}

							string checkId = FTM.Sync.Shared.SyncTransforms.Default.GetFactCompositeId(fact.ID, isUnion, cid);
							if (!_currentPersonUnionFactClientId.Contains(checkId))
							{
								_currentPersonUnionFactClientId.Add(checkId);
							}
						}
						else
						{
							//We already had it, so continue looking.
							isDuplicate = true;
						}
					}
				}
				else
				{
					// Individual facts are always created directly on the person.
					fact = DbWrapper.CreateFact(dbPerson, (FactTypeID)factType.ID, pFact.Value);
				}
			}

			// A shared union fact found through its hash skips normalization; it only gets its id,
			// privacy, save and preferred handling below.
			if (isDuplicate == false)
			{
				if (factType.ID == (int)FactTypeID.PersonName)
				{
					PersonName tmpName = new PersonName(pFact.Given, pFact.Family, pFact.Suffix);
					// The name is rebuilt from its parts and parsed. If the parser finds a suffix
					// the incoming fact lacked, it re-parses from a plain space-joined string.
					IPersonName pName = _nameAuth.ParseName(tmpName.Text);

					if (pName != null && !string.IsNullOrEmpty(pName.NameSuffix) && string.IsNullOrEmpty(pFact.Suffix))
					{
						var tmp = string.Format("{0} {1} {2}", pFact.Given, pFact.Family, pFact.Suffix).Trim();
						pName = _nameAuth.ParseName(tmp);
					}

					if (pName != null)
						fact.Text = ((factType.ID == (int)FactTypeID.PersonName) ? pName.Text : pName.ToString());
				}
				else if (factType.ID == (int)FactTypeID.Sex)
				{
					MyFamily.Shared.Interfaces.Sex sex = MyFamily.Shared.Interfaces.Sex.Unknown;
					if (string.IsNullOrEmpty(fact.Text) == false)
					{
						// Only "M" and "F", in either case, map to a sex; any other text is stored
						// as Unknown. The stored text is the enum's integer value.
						switch (fact.Text.ToUpper())
						{
							case "M":
								sex = MyFamily.Shared.Interfaces.Sex.Male;
								break;
							case "F":
								sex = MyFamily.Shared.Interfaces.Sex.Female;
								break;

							default:
								sex = MyFamily.Shared.Interfaces.Sex.Unknown;
								break;
						}
					}

					fact.Text = ((int) sex).ToString();
				}

				if (pFact.Date != null && !String.IsNullOrEmpty(pFact.Date.Value))
				{
					// Cleared so that only a failure raised by this parse, through
					// dateAuth_ParseFailure, is seen.
					_dateError = null;

					uint? date1;
					uint? date2;
					_dateAuth.ParseDate(pFact.Date.Value, out date1, out date2);

					// A clean parse stores the encoded date range; a failed one stores an instance
					// built from the raw text.
					if ((_dateError == null) || (_dateError.Severity == DateParseError.SeverityLevel.None))
					{
						fact.Date = TaldaTor.Shared.Date.CreateInstance(date1, date2).EncodeDate();
					}
					else
					{
						fact.Date = TaldaTor.Shared.Date.CreateInstance(pFact.Date.Value).EncodeDate();
					}
				}
				else if ((isNew == false) && (string.IsNullOrEmpty(fact.Date) == false))
				{
					fact.Date = null;
				}

				bool hasFactPlace = ((pFact.Place != null) && (string.IsNullOrEmpty(pFact.Place.Value) == false));
				int placeToDelete = 0;
				// An existing place is dropped when the incoming place is empty, and replaced when
				// its text differs. Either way the old place id is queued once in _placesToDelete,
				// and DeleteUnreferencedPlaces later removes it if nothing references it.
				if ((isNew == false) && (hasFactPlace == false) && (fact.Place != null))
				{
					placeToDelete = fact.Place.ID;
					fact.Place = null;
				}
				else if (hasFactPlace == true)
				{
					if ((fact.Place == null) ||
					    (fact.Place.ToString().Equals(pFact.Place.Value) == false))
					{
						if (fact.Place != null)
						{
							placeToDelete = fact.Place.ID;
						}

						DbWrapper.CreateOrGetPlace(fact, pFact.Place.Value);
					}
				}

				if (placeToDelete > 0)
				{
					if (_placesToDelete.Contains(placeToDelete) == false)
					{
						_placesToDelete.Add(placeToDelete);
					}
				}

				// The fact type's class flags are widened to admit what the fact now holds. Text
				// turns on Text_Allowed, while a date, or a place on a type without Place_Allowed,
				// turns on both Date_Allowed and Place_Allowed. The type is saved once, only if
				// changed.
				FactTypeInfo classInfo = (FactTypeInfo)factType.FactClass;
				bool isDateAllowed = ((classInfo & FactTypeInfo.Date_Allowed) == FactTypeInfo.Date_Allowed);
				bool isPlaceAllowed = ((classInfo & FactTypeInfo.Place_Allowed) == FactTypeInfo.Place_Allowed);
				bool isTextAllowed = ((classInfo & FactTypeInfo.Text_Allowed) == FactTypeInfo.Text_Allowed);
				bool hasBeenModified = false;

				if ((string.IsNullOrEmpty(fact.Text) == false) && (isTextAllowed == false))
				{
					classInfo |= FactTypeInfo.Text_Allowed;
					factType.FactClass = (int)classInfo;
					hasBeenModified = true;
				}

				if ((isDateAllowed == false) || (isPlaceAllowed == false))
				{
					if ((string.IsNullOrEmpty(fact.Date) == false) || ((fact.Place != null) && (string.IsNullOrEmpty(fact.Place.ToString()) == false) && (isPlaceAllowed == false)))
					{
						classInfo |= FactTypeInfo.Date_Allowed;
						classInfo |= FactTypeInfo.Place_Allowed;
						factType.FactClass = (int)classInfo;
						hasBeenModified = true;
					}
				}

				// Save the Notes.
				if (pFact.RtfNote != null)
				{
					ProcessNote(pFact.RtfNote, NoteOwnerType.Fact, fact.Notes, fact);
				}

				if (hasBeenModified == true)
				{
					factType.Save();
				}
			}

			// Only facts created in this call get a new composite client id.
			if (idSupplied == false)
			{
				//generate factCompositeId
				var factCompositeId = FTM.Sync.Shared.SyncTransforms.Default.GetFactCompositeId(fact.ID, isUnion, cid);
				pFact.ClientId = factCompositeId;
			}

			pFact.Id = fact.ID.ToString();

			fact.Private = pFact.IsPrivate;
			fact.Save();

			bool process = true;
			// For name, birth, death and sex, the Preferred flag is honored, but an incremental
			// sync vetoes it in three cases. The current preferred fact is private. Or a new fact
			// competes with a preferred fact that has no AmtId. Or the competing preferred fact's
			// SyncVersion exceeds LastSyncVersion after a real prior sync.
			if ((pFact.Preferred == true) &&
				(fact.FactTypeId == (int)FactTypeID.PersonName ||
				 fact.FactTypeId == (int)FactTypeID.Birth ||
				 fact.FactTypeId == (int)FactTypeID.Death ||
				 fact.FactTypeId == (int)FactTypeID.Sex))
			{
				// A LastSync equal to the Unix epoch is treated as no prior sync, which disables
				// the version checks.
				DateTime date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				if (_isIncrementalSync == true)
				{
					// if existing fact is private - do not set the current fact as preferred
					var factPreferred = dbPerson.GetFactPreferred(fact.FactTypeId);
					if (factPreferred != null && factPreferred.Private == true)
					{
						process = false;
					}
					else if (isNew == true && factPreferred != null)
					{
						// if Fact has been added new to ATM or Fact does not exist in ATM
						// we need to check if fact was just added as part of same sync operation 
						var factCompositeId2 = FTM.Sync.Shared.SyncTransforms.Default.GetFactCompositeId(factPreferred.ID, isUnion, cid);

						var amtId = _syncManager.GetFactAmtId(factCompositeId2);
						if (string.IsNullOrEmpty(amtId))
						{
							process = false;
						}
						else if (_syncState != null && _syncState.LastSync != date && factPreferred.SyncVersion > LastSyncVersion)
						{
							// existing fact has been updated recently 
							process = false;
						}
					}
					else if (!isNew && factPreferred != null && factPreferred.ID != fact.ID && _syncState != null && _syncState.LastSync != date && factPreferred.SyncVersion > LastSyncVersion)
					{
						// existing fact has been updated recently 
						process = false;
					}
				}

				if (process)
					dbPerson.SetFactPreferred(fact);
			}
			else if (isNew == true)
			{
				// set as preferred if there is no preferred fact yet
				var current = dbPerson.GetFactPreferred(fact.FactTypeId);
				if (current == null)
				{
					dbPerson.SetFactPreferred(fact);
				}
			}

			return fact;
		}

		/// <summary>
		/// The spouse is resolved from _indAmtToFtmLookup, or from the sync base when
		/// detectSpouseFromSyncBase is set; otherwise spouseId stays 0 and the lookup uses the key
		/// for the person paired with 0. The xref cache is tried first, then the person's
		/// relationships in either partner order, and a hit is cached.
		/// </summary>
		private IDbRelationship GetUnionFactRelationAndSpouseID(FTM.Sync.Data.Fact pFact, IDbPerson dbPerson, out int spouseId, out IDbPerson dbSpouse, bool detectSpouseFromSyncBase = false)
		{
			spouseId = 0;
			dbSpouse = null;
			IDbRelationship rel = null;

			if (string.IsNullOrEmpty(pFact.Spouse) == false)
			{
				PersonID spouse2DbId;
				if (_indAmtToFtmLookup.TryGetValue(pFact.Spouse, out spouse2DbId))
				{
					spouseId = (int) spouse2DbId;
					dbSpouse = FtmDatabase.DbPersonManager.Get(spouseId);
				}
				else if (detectSpouseFromSyncBase == true)
				{

					//Was it on a prior FTM Sync?
					long spouseID = _syncManager.GetPersonFtmId(pFact.Spouse);
					if (spouseID > 0)
					{
						spouseId = (int) spouseID;
						dbSpouse = FtmDatabase.DbPersonManager.Get(spouseId);

					}
				}
				else
				{
					spouseId = 0;
					dbSpouse = null;
				}
			}

			int relationshipId = -1;
			if (GetDbRelationshipId(GenerateUnionXref(dbPerson.ID, spouseId), out relationshipId))
			{
				rel = FtmDatabase.DbRelationshipManager.Get(relationshipId);
			}

			if (rel == null)
			{
				var relationships = dbPerson.Relationships;
				if (relationships != null && relationships.Count > 0)
				{
					foreach (IDbRelationship r in relationships)
					{
						if (r.Person1ID == dbPerson.ID && r.Person2ID == spouseId)
						{
							rel = r;
							break;
						}
						if (r.Person1ID == spouseId && r.Person2ID == dbPerson.ID)
						{
							rel = r;
							break;
						}
					}
				}
				if (rel != null)
				{
					AddDbRelationshipId(GenerateUnionXref(dbPerson.ID, spouseId), rel.ID);
				}
			}

			return rel;
		}
		
		/// <summary>
		/// Runs only for incremental syncs and removes queued places whose ReferenceCount is zero.
		/// An exception for one place is ignored and the loop moves on.
		/// </summary>
		private void DeleteUnreferencedPlaces()
		{
			if (!_isIncrementalSync)
				return;

			if (_placesToDelete != null && _placesToDelete.Count > 0)
			{
				foreach (int pid in _placesToDelete)
				{
					try
					{

						IDbPlace p = FtmDatabase.DbPlaceManager.Get(pid);
						if (p != null && p.ReferenceCount == 0)
						{
							FtmDatabase.DbPlaceManager.RemoveObject(p);
						}
					}
					catch (Exception)
					{
					}
				}
			}
		}

		/// <summary>
		/// Records per fact type which AmtId claimed the slot first. Example: type Birth with "a"
		/// returns true, then "b" returns false, then "a" returns true again. In incremental syncs,
		/// a private preferred fact claims the slot with its database id, so incoming facts get
		/// false.
		/// </summary>
		private bool IsFirstPersonFactOfFactType(IDbPerson person, int factTypeId, string amtId)
		{
			string existingAmtId;
			if (_currentPersonHasFactTypeFact.TryGetValue(factTypeId, out existingAmtId))
			{
				if (existingAmtId == amtId)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				if (_isIncrementalSync)
				{
					IDbFact factPreferred = person.GetFactPreferred(factTypeId);
					if (factPreferred != null)
					{
						if (factPreferred.Private)
						{
							_currentPersonHasFactTypeFact.Add(factTypeId, factPreferred.ID.ToString());
							return false;
						}
					}
				}

				_currentPersonHasFactTypeFact.Add(factTypeId, amtId);
				return true;
			}
		}

		/// <summary>
		/// Builds relationship id, token, date, place, the first 25 characters of the value, and
		/// the duplicate counter. Example: relationship 12, UnionOther, date "1900", no place,
		/// value "Church wedding" gives "12|UnionOther|1900||Church wedding|0".
		/// </summary>
		private string GetUnionFactHash(IDbRelationship rel, Fact sFact, Int32 duplicateCount = 0)
		{
			string ret;
			string date = sFact.Date != null ? sFact.Date.Value : string.Empty;
			string place = (sFact.Place != null) ? (sFact.Place.Value) : string.Empty;
			string note = sFact.Value != null && sFact.Value.Length > 25 ? sFact.Value.Substring(0, 25) : sFact.Value;
			ret = string.Format("{0}|{1}|{2}|{3}|{4}|{5}", rel.ID, sFact.Token.ToString(), date, place, note ?? string.Empty, duplicateCount);
			return ret;
		}

		private IDbFactType GetDbFactType(Person pPerson, Fact pFact)
		{
			if ((_isIncrementalSync == true) && (String.IsNullOrEmpty(pFact.Id) == false))
			{
				int dataId;
				if ((int.TryParse(pFact.Id, out dataId) == true))
				{
					IDbFact dbFact = FtmDatabase.DbFactManager.Get(dataId);
					if (dbFact != null)
					{
						// An unchanged fact keeps the type already stored on it.
						if (pFact.Operation == OperationType.Unchanged)
						{
							return dbFact.FactType;
						}
						else if (((dbFact.FactTypeId >= 1000) && (this.IsUnionFactType(dbFact.FactType))) &&
						         ((pFact.Token == Sync.Data.FactTokenName.UnionOther) && (string.IsNullOrEmpty(pFact.Spouse) == true)))
						{
							//Retrieve the OtherSpouse value.
							IDbRelationship rel = dbFact.LinkedDataObject as IDbRelationship;
							int ind1Id;
							if ((rel != null) && (int.TryParse(pPerson.Id, out ind1Id) == true))
							{
								if ((rel.Person1ID == ind1Id) && (rel.Person2ID > 0))
								{
									pFact.Spouse = rel.Person2ID.ToString();
								}
								else if ((rel.Person2ID == ind1Id) && (rel.Person1ID > 0))
								{
									pFact.Spouse = rel.Person1ID.ToString();
								}
							}
						}
					}
				}
			}

			IDbFactType factType;
			Sync.Data.FactTokenName ftn = pFact.Token;

			if (_FactTypeLookup.TryGetValue(ftn, out factType) == true)
			{
				return factType;
			}

			FactTypeID ftid = FTM.Sync.Shared.SyncTransforms.Default.GetFactTypeID(ftn);

			// Custom types take the token name as Type, except UnionOther, which keeps its own
			// Type text; an empty Type yields null.
			if ((ftid == FactTypeID.Custom) || (ftn == Sync.Data.FactTokenName.UnionOther))
			{
				//This will be a custom FactType. 
				//Determine if it is already created.

				if (ftn != Sync.Data.FactTokenName.UnionOther)
				{
					pFact.Type = ftn.ToString();
				}

				bool isMergeType = ((string.IsNullOrEmpty(pFact.Spouse) == false));
				bool isDated = ((pFact.Date != null) && (string.IsNullOrEmpty(pFact.Date.Value) == false));

				string type = pFact.Type;
				string tag = pFact.Type;
				if (string.IsNullOrEmpty(type) == true)
				{
					return null;
				}

				factType = null;
				//We first need to look thru the known fact types by tag.
				foreach (var ft in _FactTypeLookup.Values)
				{
					// Cached types are matched by tag, ignoring case under the current culture.
					if (!string.IsNullOrEmpty(ft.Tag) && ft.Tag.Equals(type, StringComparison.CurrentCultureIgnoreCase))
					{
						factType = ft;
						break;
					}
				}

				//our custom FactTypes are built, lets get them too.
				if (_CustomFactTypeQueried == false)
				{
					// Custom types (ids above 1000) are loaded once per provider; for duplicate
					// names the first one loaded wins.
					_CustomFactTypeQueried = true;

					IList<IDbFactType> factTypes = FtmDatabase.DbFactTypeManager.GetAll();
					if (factTypes != null && factTypes.Count > 0)
					{
						foreach (IDbFactType ft in factTypes)
						{
							//We only care about custom types.
							if (ft.ID > 1000)
							{
								if (_CustomFactTypeLookup.ContainsKey(ft.Name) == false)
								{
									_CustomFactTypeLookup.Add(ft.Name, ft);
								}
							}
						}
					}
				}

				if (factType != null || _CustomFactTypeLookup.TryGetValue(type, out factType))
				{
					//Try to find a custom factType that has the correct type.
					if ((isMergeType == true) && ((factType.FactClass & (int)FactTypeInfo.Merge) != (int)FactTypeInfo.Merge) ||
					    (isMergeType == false) && ((factType.FactClass & (int)FactTypeInfo.Individual) != (int)FactTypeInfo.Individual))
					{
						//They did not match, so we need to rename the requested type.
						//and the proceed until we find an existing fact type or create one.
						factType = null;
						type = string.Format("{0} ({1})", type, isMergeType ? "M" : "I");
						_CustomFactTypeLookup.TryGetValue(type, out factType);
					}
				}

				if (factType == null)
				{
					//It is a new one, so create it.
					factType = FtmDatabase.DbFactTypeManager.CreateFactType();
					// Name, short name and abbreviation get the possibly suffixed type, while Tag
					// keeps the unsuffixed text so the tag match above still finds it.
					factType.Name = type;
					factType.ShortName = type;
					factType.Abbreviation = type;
					factType.Tag = tag;

					// Text is always allowed; date and place are also allowed when the fact that
					// creates the type is dated.
					FactTypeInfo factInfo = (isMergeType == true) ? FactTypeInfo.Merge : FactTypeInfo.Individual;

					//ALWAYS allow the text.
					if (isDated == true)
					{
						factInfo = factInfo | FactTypeInfo.Date_Allowed | FactTypeInfo.Place_Allowed | FactTypeInfo.Text_Allowed;
					}
					else
					{
						factInfo |= FactTypeInfo.Text_Allowed;
					}

					factType.FactClass = (int)factInfo;

					_CustomFactTypeLookup.Add(type, factType);

					factType.Save();
				}
			}
			else
			{
				// Built-in types are fetched from the database and cached by token.
				factType = FtmDatabase.DbFactTypeManager.Get((int)ftid);
				_FactTypeLookup.Add(ftn, factType);
			}

			return factType;
		}

		/// <summary>
		/// A type counts as a union type only when its Merge flag is set.
		/// </summary>
		private bool IsUnionFactType(IDbFactType factType)
		{
			return ((factType.FactClass & (int)FactTypeInfo.Merge) == (int)FactTypeInfo.Merge);
		}

		private int ConverStringToInt(string s, int defaultValue)
		{
			//This converts a tag into the correct integer value.
			int iVal = defaultValue;

			//Check for empty strings.
			if (String.IsNullOrEmpty(s) == false)
			{
				s = s.Trim();
				// Empty input returns the default; trimmed non-numeric text makes Convert.ToInt32
				// throw.
				iVal = Convert.ToInt32(s);
			}

			return iVal;
		}

		private string ConverStringToString(string s, string defaultValue)
		{
			//Check for empty strings.
			if (String.IsNullOrEmpty(s) == false)
			{
				return s;
			}

			return defaultValue;
		}

		#region Misc Methods

		private void dateAuth_ParseFailure(object sender, DateParseEventArgs e)
		{
			// Stores the error so ProcessFact can choose between the parsed range and the raw
			// text.
			_dateError = e.Error;
		}

		private void nameAuth_ParseFailure(object sender, NameParseEventArgs e)
		{
		}

		#region MergeXRef

		/// <summary>
		/// The order-independent key puts the smaller id first, so (7,3) and (3,7) both give "3|7".
		/// </summary>
		internal string GenerateUnionXref(int nPID, int nRID)
		{
			if (nPID > nRID)
			{
				return string.Format("{0}|{1}", nRID, nPID);
			}
			else
			{
				return string.Format("{0}|{1}", nPID, nRID);
			}
		}

		internal bool GetDbPersonId(string amtId, out PersonID dbid)
		{
			dbid = (PersonID) (-1);
			//Can we find it here, in the dict?
			if (_indAmtToFtmLookup.TryGetValue(amtId, out dbid) == true)
			{
				return true;
			}

			//Retrieve it from the other data structures.
			var spouse2FtmId = _syncManager.GetPersonFtmIdString(amtId);
			if (string.IsNullOrEmpty(spouse2FtmId) == false)
			{
				int personId = -1;
				if (int.TryParse(spouse2FtmId, out personId) == true)
				{
					dbid = (PersonID)personId;
					_indAmtToFtmLookup.Add(amtId, dbid);
					return true;
				}
			}

			return false;
		}

		internal bool GetDbRelationshipId(string hash, out int dbid)
		{
			dbid = -1;

			// A one-entry cache of the last hit is checked before _mrgLookup, and a miss clears
			// it.
			if (hash == _lastXmlRelationshipHash && _lastDbRelationshipId > 0)
			{
				dbid = _lastDbRelationshipId;
				return true;
			}

			if (_mrgLookup.TryGetValue(hash, out dbid) == true)
			{
				_lastXmlRelationshipHash = hash;
				_lastDbRelationshipId = dbid;
				return true;
			}
			_lastXmlRelationshipHash = null;
			_lastDbRelationshipId = -1;
			return false;
		}

		internal void AddDbRelationshipId(string hash, int dbid)
		{
			// The added pair becomes the last-hit cache; an existing key keeps its earlier id in
			// _mrgLookup.
			_lastXmlRelationshipHash = hash;
			_lastDbRelationshipId = dbid;

			if (_mrgLookup.ContainsKey(hash) == false)
			{
				_mrgLookup.Add(hash, dbid);
			}
		}

		#endregion

		#endregion

		private void ProcessWeblinks(IDbPerson dbPerson, Person pPerson)
		{
			if (pPerson != null && pPerson.Weblinks != null && pPerson.Weblinks.Count > 0)
			{
				foreach (Weblink w in pPerson.Weblinks)
				{
					// Links deleted locally, ConfirmedDeleted or Unchanged are skipped. In
					// incremental syncs, a non-numeric or non-positive ClientId also skips the
					// link.
					if (WasDeletedOnFtm(FTM.Export.VeldaniaSyncExportProvider.GetDeletedWebLinkHash(w.AmtId)) == false)
					{
						if (w.Operation == OperationType.ConfirmedDeleted || w.Operation == OperationType.Unchanged)
						{
							// If weblink is deleted on ATM - Local Weblinks is correct and we don't need to upload or modify
							continue;
						}

						IDbWebLink dbWebLink = null;
						if ((_isIncrementalSync == true) && (!String.IsNullOrEmpty(w.ClientId)))
						{
							//This link was logged previously.
							int dbWebLinkId;
							if ((int.TryParse(w.ClientId, out dbWebLinkId) == false) ||
							    (dbWebLinkId <= 0))
							{
								continue;
							}

							dbWebLink = FtmDatabase.DbWebLinkManager.Get(dbWebLinkId);
						}

						if (dbWebLink == null)
						{
							// A new link's database id is written back to both Id and ClientId, so
							// a later incremental sync finds it.
							dbWebLink = dbPerson.CreateWebLink();
							dbPerson.WebLinks.Add(dbWebLink);
							w.Id = dbWebLink.ID.ToString();
							w.ClientId = w.Id;
						}

						dbWebLink.Url = w.Url;
						dbWebLink.Title = w.Name;
						dbWebLink.Save();
					}
				}
			}
		}
	}
}
