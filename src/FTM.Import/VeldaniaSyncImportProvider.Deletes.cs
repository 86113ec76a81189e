/*
 * Applies the delete operations of an incremental sync packet to the local database.
 * DeleteRelationships makes two passes over _project.People, skipping people deleted in the packet
 * or already deleted locally: the first removes deleted spouse or partner relationships after
 * moving their children onto single-parent families, and the second detaches each person from
 * parent families whose parent link was deleted. DeletePersonLevelItems removes a person's deleted
 * facts, main note, web links, citations and media links. All of it relies on _syncManager to map
 * packet ClientIds and AmtIds to local records, and union fact IDs it deletes are kept in
 * _deletedUnionFacts. ProcessFactWrapper logs and flags any fact that ProcessFact fails to
 * produce.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using MyFamily.Shared.Interfaces;
using MF_Shared = MyFamily.Shared;
using FTM.Shared;
using FTM.Shared.Controls;
using FTM.Data.DB;
using FTM.Data.DF;
using FTM.Data.DF.Sync.DataObjects;
using FTM.Data.NextDB;
using FTM.Data.DB.SQLite;
using FTM.Sync.Shared;

using VeldaniaSync = FTM.Sync;

namespace FTM.Import
{
    public partial class VeldaniaSyncImportProvider : ImportProvider
    {
		/// <summary>
		/// Runs in two passes so that couple relationships are removed, and their children
		/// re-homed, before parent links are cut in the second pass.
		/// </summary>
		private void DeleteRelationships()
		{
			// Deletes are applied only during an incremental sync; otherwise the method returns
			// without changing anything.
			if (!_isIncrementalSync)
				return;

			foreach (VeldaniaSync.Data.Person pPerson in _project.People)
			{
				// A person deleted in the packet, or whose deleted-person hash shows a local
				// delete, is skipped, since their relationships are handled by the person delete
				// itself.
				if (pPerson.Operation != VeldaniaSync.Data.OperationType.Delete && WasDeletedOnFtm(FTM.Export.VeldaniaSyncExportProvider.GetDeletedPersonHash(pPerson.AmtId)) == false)
				{
					// A packet person with no local counterpart has nothing to delete, so its
					// relationships are ignored.
					IDbPerson dbPerson = this.GetFtmPerson(pPerson);
					if (dbPerson != null)
					{
						for (int j = 0; j < pPerson.Relationships.Count; j++)
						{
							VeldaniaSync.Data.Relationship pRelationship = pPerson.Relationships[j];
							if (pRelationship.Operation == VeldaniaSync.Data.OperationType.Delete)
							{
								// An entry without a ClientId can't be mapped to a local record
								// and is ignored.
								if (string.IsNullOrEmpty(pRelationship.ClientId) == false)
								{
									// This pass handles only couple roles; Mother and Father
									// deletes are handled in the second pass.
									if (pRelationship.Role == VeldaniaSync.Data.Role.Spouse || pRelationship.Role == VeldaniaSync.Data.Role.Partner)
									{
										IDbRelationship dbRelationship = null;
										// The sync record's OwnerID is the local relationship ID;
										// the unchecked cast keeps it from throwing under overflow
										// checking, so a value outside int range wraps instead.
										FTM.Data.DF.Sync.DataObjects.Relationship currentRelationship = this._syncManager.GetRelationship(pRelationship.ClientId);
										if (currentRelationship != null)
										{
											dbRelationship = base.FtmDatabase.DbRelationshipManager.Get(unchecked((int)currentRelationship.OwnerID));
											if (dbRelationship != null)
											{
												// Children of the couple are moved to single-parent
												// families before the relationship is removed, so
												// they keep a link to each parent.
												IList<IDbChildRelationship> childRelationships = FtmDatabase.DbChildRelationshipManager.GetChildRelationships(dbRelationship);
												if (childRelationships != null && childRelationships.Count > 0)
												{
													IDbPerson dbPerson2 = null;
													int n1;
													// Target holds the spouse's local person ID; if it
													// is not numeric, dbPerson2 stays null and only this
													// person's single-parent family gets the children.
													if (int.TryParse(pRelationship.Target, out n1))
														dbPerson2 = base.FtmDatabase.DbPersonManager.Get(int.Parse(pRelationship.Target));

													IDbRelationship parent = null;
													IDbRelationship parent2 = null;

													// Looks for an existing single-parent family of this
													// person: one slot holds the person's ID and the
													// other is 0. Example: Person1ID=12, Person2ID=0
													// matches person 12. With no break, the last match
													// wins.
													IList<IDbRelationship> personRelationships = base.FtmDatabase.DbRelationshipManager.GetRelationships(dbPerson);

													if (personRelationships != null && personRelationships.Count > 0)
													{
														foreach (IDbRelationship rel in personRelationships)
														{
															// Don't match relationship being edited
															if (rel.ID != dbRelationship.ID)
															{
																// Relationship is empty or has a person with 0 for ID
																if (rel.Person1ID == 0 || rel.Person2ID == 0)
																{
																	// Spouse is first in relationship and person 2 is 0, or spouse is second in relationship and person1 is 0
																	if ((rel.Person1ID == dbPerson.ID && rel.Person2ID == 0) || (rel.Person2ID == dbPerson.ID && rel.Person1ID == 0))
																	{
																		parent = rel;
																	}
																}
															}												
														}
													}

													if (parent == null)
													{
														// Without a match, CreateRelationship builds a
														// relationship for this person with no second
														// person.
														parent = this.CreateRelationship(dbPerson, null, null);
													}

													// Create parent relationship to spouse in ftm
													if (dbPerson2 != null)
													{
														// Same search as above for the spouse, again
														// skipping the relationship being deleted.
														personRelationships = FtmDatabase.DbRelationshipManager.GetRelationships(dbPerson2);
														if (personRelationships != null && personRelationships.Count > 0)
														{
															foreach (IDbRelationship rel in personRelationships)
															{
																// Don't match relationship being edited
																if (rel.ID != dbRelationship.ID)
																{
																	// Relationship is empty or has a person with 0 for ID
																	if (rel.Person1ID == 0 || rel.Person2ID == 0)
																	{
																		// Spouse is first in relationship and person 2 is 0, or spouse is second in relationship and person1 is 0
																		if ((rel.Person1ID == dbPerson2.ID && rel.Person2ID == 0) || (rel.Person2ID == dbPerson2.ID && rel.Person1ID == 0))
																		{
																			parent2 = rel;
																		}
																	}
																}
															}
														}

														if (parent2 == null)
														{
															parent2 = this.CreateRelationship(dbPerson2, null, null);
														}
													}

													// Each child of the deleted couple gets a child link
													// to this person's single-parent family and, if one
													// exists, to the spouse's.
													foreach (IDbChildRelationship cr in childRelationships)
													{
														var child = FtmDatabase.DbPersonManager.Get(cr.PersonId);
														if (child != null)
														{
															var crel = parent.CreateChildRelationship(child);

															var doSwap = true;
															// doSwap is false when the child has no preferred
															// child relationship or when its preferred one
															// belongs to the relationship being deleted.
															// Example: preferred link belongs to relationship 40
															// and 40 is being deleted, so the new link becomes
															// preferred.
															if (child.PreferredChildRelationshipId == 0 || /* see if this child child relationship is the preferred child relationship */ (child.PreferredChildRelationship?.RelationshipId ?? 0) == dbRelationship.ID)
															{
																doSwap = false;
															}

															// Swap the preferred parent relationship to treat as friendship as the preferred
															if (!doSwap && crel != null)
															{
																child.PreferredChildRelationshipId = crel.ID;
															}

															if (parent2 != null)
															{
																// The link to the spouse's family is created but
																// never made preferred.
																var crel2 = parent2.CreateChildRelationship(child);
															}

															// Saving persists any change to
															// PreferredChildRelationshipId.
															child.Save();
														}
													}
												}

												// Both members of the deleted relationship are
												// checked; an ID below 1 is an empty slot and is
												// skipped.
												List<int> sourcePersonIDs = new List<int>();
												sourcePersonIDs.Add(dbRelationship.Person1ID);
												sourcePersonIDs.Add(dbRelationship.Person2ID);
												foreach (int dbSourcePersonId in sourcePersonIDs)
												{
													if (dbSourcePersonId >= 1)
													{
														IDbPerson dbSourcePerson = base.FtmDatabase.DbPersonManager.Get(dbSourcePersonId);
														if (dbSourcePerson != null)
														{
															// If the deleted relationship was this person's
															// preferred one, the preference moves to the first
															// other relationship, or to none when FirstOrDefault
															// finds nothing.
															if (dbSourcePerson.PreferredRelationshipId == dbRelationship.ID)
															{
																IList<IDbRelationship> sourceRels = base.FtmDatabase.DbRelationshipManager.GetRelationships(dbSourcePerson);
																if (sourceRels != null)
																{
																	SetPreferredRelationship(dbSourcePerson, sourceRels.FirstOrDefault(r => r.ID != dbRelationship.ID), null);
																	dbSourcePerson.Save();
																}
															}														
														}
													}
												}


												// Removal comes last, after children and preferred
												// pointers no longer point at this relationship.
												base.FtmDatabase.DbRelationshipManager.RemoveObject(dbRelationship);
											}
										}
									}
								}
							}
						}
					}
				}
			}
			// Second pass: detaches the person from parent families where a Mother or Father link
			// was deleted.
			foreach (VeldaniaSync.Data.Person pPerson in _project.People)
			{
				if (pPerson.Operation != VeldaniaSync.Data.OperationType.Delete && WasDeletedOnFtm(FTM.Export.VeldaniaSyncExportProvider.GetDeletedPersonHash(pPerson.AmtId)) == false)
				{
					IDbPerson dbPerson = this.GetFtmPerson(pPerson);
					if (dbPerson != null)
					{
						// spouseIds collects parents being added in this packet; childIds collects
						// parents being deleted that are not also being added back. Example:
						// Target 7 deleted and added again ends up only in spouseIds, so that link
						// stays.
						var childIds = new List<int>();
						var spouseIds = new List<int>();

						for (int j = 0; j < pPerson.Relationships.Count; j++)
						{
							VeldaniaSync.Data.Relationship pRelationship = pPerson.Relationships[j];
							if (pRelationship.Operation == VeldaniaSync.Data.OperationType.Add)
							{
								if (string.IsNullOrEmpty(pRelationship.ClientId) == false)
								{
									if (pRelationship.Role == VeldaniaSync.Data.Role.Mother || pRelationship.Role == VeldaniaSync.Data.Role.Father)
									{
										// Convert.ToInt32 throws on a non-numeric Target and
										// returns 0 for null, which finds no person.
										IDbPerson spouse = FtmDatabase.DbPersonManager.Get(Convert.ToInt32(pRelationship.Target));
										if (spouse != null && !spouseIds.Contains(spouse.ID))
										{
											spouseIds.Add(spouse.ID);
										}
									}
								}
							}
						}
						for (int j = 0; j < pPerson.Relationships.Count; j++)
						{
							VeldaniaSync.Data.Relationship pRelationship = pPerson.Relationships[j];
							if (pRelationship.Operation == VeldaniaSync.Data.OperationType.Delete)
							{
								if (string.IsNullOrEmpty(pRelationship.ClientId) == false)
								{
									if (pRelationship.Role == VeldaniaSync.Data.Role.Mother || pRelationship.Role == VeldaniaSync.Data.Role.Father)
									{
										IDbPerson spouse = FtmDatabase.DbPersonManager.Get(Convert.ToInt32(pRelationship.Target));
										if (spouse != null && !childIds.Contains(spouse.ID) && !spouseIds.Contains(spouse.ID))
										{
											childIds.Add(spouse.ID);
										}
									}
								}
							}
						}

						if (childIds.Count > 0)
						{
							// Each family the person is a child of is checked for a parent in
							// childIds.
							var childRelationships = dbPerson.ChildRelationships;
							foreach (var childRelationship in childRelationships)
							{
								var familyRelationship = FtmDatabase.DbRelationshipManager.Get(childRelationship.RelationshipId);
								if (familyRelationship != null)
								{
									var person1Matches = familyRelationship.Person1ID > 0 && childIds.Contains(familyRelationship.Person1ID);
									var person2Matches = familyRelationship.Person2ID > 0 && childIds.Contains(familyRelationship.Person2ID);
									if (person1Matches || person2Matches)
									{
										// parentId becomes the parent who stays. Example:
										// Person1ID=5, Person2ID=9, childIds={9} gives parentId 5.
										// If both slots match, parentId stays 0 and the child is
										// only removed from the family.
										int parentId = 0;
										if (!person1Matches)
										{
											parentId = familyRelationship.Person1ID;
										}
										else if (!person2Matches)
										{
											parentId = familyRelationship.Person2ID;
										}
										if (parentId > 0)
										{
											var parent = FtmDatabase.DbPersonManager.Get(parentId);
											if (parent != null)
											{
												IDbRelationship parentRelationship = null;
												// Get the parent's relationships
												var parentRelationships = FtmDatabase.DbRelationshipManager.GetRelationships(parent);

												if (parentRelationships != null && parentRelationships.Count > 0)
												{
													foreach (var rel in parentRelationships)
													{
														// Finds the remaining parent's single-parent family;
														// unlike the first pass, the first match wins.
														if (rel.Person1ID == parentId && rel.Person2ID == 0 || rel.Person2ID == parentId && rel.Person1ID == 0)
														{
															parentRelationship = rel;
															break;
														}
													}
												}
												var newRelationship = true;
												// Create the relatitonship if there are currently none
												if (parentRelationship == null)
												{
													// A parent whose Sex is "0" goes in the first slot,
													// any other value in the second; the nature copy
													// below follows the same split.
													if (parent.Sex == "0")
													{
														parentRelationship = FtmDatabase.DbRelationshipManager.CreateRelationship(parent, null);
													}
													else
													{
														parentRelationship = FtmDatabase.DbRelationshipManager.CreateRelationship(null, parent);
													}													
												}
												else
                                                {
													// If the child already belongs to that single-parent
													// family, no second link is made.
													for (int i = 0; i < childRelationships.Count; i++)
													{
														if (childRelationships[i].RelationshipId == parentRelationship.ID)
														{
															newRelationship = false;
															break;
														}														
                                                    }
													
                                                }

												if (newRelationship)
												{
													// Set the child relationships to the person
													var cRelationship = parentRelationship.CreateChildRelationship(dbPerson);
													// If the parent relationship was set the spouse relationship as the preferred relationship set it to the new relationship
													if (cRelationship != null)
													{
														// If the link being removed was the child's
														// preferred one, the preference moves to the new
														// link.
														if (dbPerson.PreferredChildRelationshipId == childRelationship.ID)
														{
															dbPerson.PreferredChildRelationshipId = cRelationship.ID;
															dbPerson.Save();
														}

														// Set the child nature to the spouse nature
														if (parent.Sex == "0")
														{
															cRelationship.Nature1 = childRelationship.Nature1;
														}
														else
														{
															cRelationship.Nature2 = childRelationship.Nature2;
														}														

														cRelationship.Save();
													}
												}										
											}											
										}

										// The child is removed from the original family whether or
										// not a replacement link was made.
										familyRelationship.Remove(childRelationship);
										familyRelationship.Save();
									}										
								}
							}
						}
					}
				}
			}
		}

        /// <summary>
        /// Applies a person's item deletes only in an incremental sync, with a local person, and
        /// only when the packet person's operation is Update.
        /// </summary>
        private void DeletePersonLevelItems(VeldaniaSync.Data.Person pPerson, FTM.Data.DB.IDbPerson dbPerson)
        {
            if (_isIncrementalSync == false || dbPerson == null)
                return;

            if (pPerson.Operation != VeldaniaSync.Data.OperationType.Update)
                return;

            VeldaniaSync.Data.Fact pFact = null;

			//delete facts
            if ((pPerson.Facts != null) && (pPerson.Facts.Count > 0))
            {
                int intCount = pPerson.Facts.Count;
                for (int i = 0; i < intCount; i++)
                {
                    pFact = pPerson.Facts[i];
                    // Only facts marked Delete with a ClientId are handled; the ClientId is parsed
                    // as a composite whose Id part is the local fact ID.
                    if ((pFact.Operation == VeldaniaSync.Data.OperationType.Delete) && (string.IsNullOrEmpty(pFact.ClientId) == false))
                    {
                        var pFactComposite = new VeldaniaSync.Data.FactComposite();
                        pFactComposite.ParseFact(pFact.ClientId);

                        int iFactID = 0;
                        if (int.TryParse(pFactComposite.Id, out iFactID))
                        {
                            IDbFact targetDbFact = this.FtmDatabase.DbFactManager.Get(iFactID);
                            if (targetDbFact != null)
                            {
                                // Private facts are never removed by the sync.
                                if (targetDbFact.Private == false)
                                {
                                    bool isUnion = IsUnionFactType(targetDbFact.FactType);

                                    IDbFact preferred = null;

                                    // When the deleted fact is the preferred one, a replacement
                                    // preferred fact of the same type is chosen before removal and
                                    // applied after it.
                                    if (targetDbFact.IsPreferred)
                                    {
                                        preferred = this.FtmDatabase.DbFactManager.GetFactPreferred(dbPerson, targetDbFact.FactTypeId);
                                        if (preferred != null)
                                        {
                                            if (preferred.ID == targetDbFact.ID)
                                            {
                                                preferred = null;

                                                //fact to be deleted is the preferred fact and other preferred fact exist
                                                //need to set preferred fact to something else

                                                var factToken = SyncTransforms.Default.GetFactTokenName((TaldaTor.Shared.Interfaces.FactTypeID)targetDbFact.FactTypeId);
                                                string token = System.Enum.GetName(typeof(VeldaniaSync.Data.FactTokenName), factToken).ToLower();
                                                // A preferred, non-self-closing packet fact with the
                                                // same token is looked for first; the fallbacks
                                                // below run whenever preferred is still null.
                                                VeldaniaSync.Data.Fact otherPreferred = pPerson.Facts.Where(f => f.IsSelfClosing == false && f.Token == factToken && f.Preferred == true).FirstOrDefault();
                                                if (otherPreferred == null)
                                                {
                                                    //other preferred facts with same token is not in the packet, look in the database for preferred fact with same token
                                                    foreach (VeldaniaSync.Data.Fact otherFact in pPerson.Facts)
                                                    {
                                                        // Self-closing packet facts that are not deleted and
                                                        // carry a numeric Id are checked for a local fact of
                                                        // the same type; the first found becomes preferred.
                                                        if (otherFact.IsSelfClosing == true && otherFact.Operation != VeldaniaSync.Data.OperationType.Delete && string.IsNullOrEmpty(otherFact.Id) == false)
                                                        {
                                                            int iOtherFactID = 0;
                                                            if (int.TryParse(otherFact.Id, out iOtherFactID))
                                                            {
                                                                IDbFact otherDbFact = this.FtmDatabase.DbFactManager.Get(iOtherFactID);
                                                                if (otherDbFact != null && otherDbFact.FactTypeId == targetDbFact.FactTypeId)
                                                                {
                                                                    preferred = otherDbFact;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }                                                    
                                                }

                                                if (preferred == null)
                                                {
                                                    //if we still haven't found a preferred fact with same token look for another fact of the same type						
                                                    var facts = this.FtmDatabase.DbFactManager.GetFacts(dbPerson, targetDbFact.FactTypeId);
                                                    // Last fallback: any other local fact of the same
                                                    // type, which can only exist when there are at least
                                                    // two.
                                                    if (facts != null && facts.Count > 1)
                                                    {
                                                        foreach (var fact in facts)
                                                        {
                                                            if (fact.ID != targetDbFact.ID)
                                                            {
                                                                preferred = fact;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // The stored preferred fact is a different one, so
                                                // no reassignment is needed.
                                                preferred = null; //this fact is preferred because new fact is no longer preferred (tag~0)
                                            }
                                        }
                                    }

                                    // Each union fact ID is recorded once, for checks on
                                    // individual facts later in the sync.
                                    if (isUnion && (_deletedUnionFacts.Contains(targetDbFact.ID) == false))
                                    {
                                        // Save deleted union fact ids so we can check for individual facts later
                                        _deletedUnionFacts.Add(targetDbFact.ID);
                                    }

                                    this.FtmDatabase.DbFactManager.RemoveObject(targetDbFact);

                                    if (preferred != null)
                                    {
                                        dbPerson.SetFactPreferred(preferred); // Need to set this after we delete a fact
                                    }
                                }
                            }
                        }
                    }
                }
            }

			//delete note
            if (pPerson.Note != null && pPerson.Note.Operation == VeldaniaSync.Data.OperationType.Delete &&
                dbPerson.Notes != null && dbPerson.Notes.Count > 0)
            {                
                // The note is removed only when the sync manager has a note record for this
                // person.
                if (_syncManager.GetNote(dbPerson.ID, VeldaniaSync.Data.NoteOwnerType.Person, false) != null)
                {
                    // The main note is the first note whose Category equals "0".
                    string categoryNoteMain = 0.ToString();
					IDbNote dbNote = null;
					foreach (var note in dbPerson.Notes)
					{
						if (note.Category.Equals(categoryNoteMain))
						{
							dbNote = note;
							break;
						}
					}
                    // A private note is kept.
                    if (dbNote != null && dbNote.Private == false)
                        this.FtmDatabase.DbNoteManager.RemoveObject(dbNote);
                }
            }

			//delete WebLink
            if (pPerson.Weblinks != null && pPerson.Weblinks.Count > 0)
            {
                foreach (VeldaniaSync.Data.Weblink pWeblink in pPerson.Weblinks)
                {
                    int webLinkID = 0;
                    // A web link is removed only when its ClientId parses to an ID of at least 1
                    // and the link still exists.
                    if (pWeblink.Operation == VeldaniaSync.Data.OperationType.Delete && int.TryParse(pWeblink.ClientId, out webLinkID) &&							webLinkID >= 1)
                    {
                        var webLink = this.FtmDatabase.DbWebLinkManager.Get(webLinkID);
                        if (webLink != null)
                        {
                            this.FtmDatabase.DbWebLinkManager.RemoveObject(webLink);
                        }
                    }
                }
            }

			//delete citations (if no other reference to it)
            if (pPerson.Citations != null && pPerson.Citations.Count > 0)
            {
                // The person's sync citations are indexed by AmtID; Dictionary.Add throws if two
                // share an AmtID.
                List<FTM.Data.DF.Sync.DataObjects.Citation> personCitations = this._syncManager.GetCitationsByPerson(dbPerson.ID);
                if (personCitations != null && personCitations.Count > 0)
                {
                    Dictionary<string, FTM.Data.DF.Sync.DataObjects.Citation> citationsDictionary = new Dictionary<string, FTM.Data.DF.Sync.DataObjects.Citation>(personCitations.Count);
                    foreach (FTM.Data.DF.Sync.DataObjects.Citation personCitation in personCitations)
                    {
                        citationsDictionary.Add(personCitation.AmtID, personCitation);
                    }

                    foreach (VeldaniaSync.Data.Citation pCitation in pPerson.Citations)
                    {
                        FTM.Data.DF.Sync.DataObjects.Citation citationToDelete = null;
                        // Packet citations with no sync record for this person, or no local
                        // citation, are skipped.
                        if (citationsDictionary.TryGetValue(pCitation.AmtId, out citationToDelete))
                        {
                            IDbSource dbCitationToDelete = this.FtmDatabase.DbCitationManager.Get((int)citationToDelete.CitationID);
                            if (dbCitationToDelete != null)
                            {
                                // A deleted citation is first unlinked from all of this person's
                                // facts, then removed only if no sync reference belongs to another
                                // person and no source links remain.
                                if (pCitation.Operation == VeldaniaSync.Data.OperationType.Delete)
                                {
                                    //remove links to facts that belong to this person
                                    ISet<Int64> factIDs = this.FtmDatabase.DbFactManager.GetFactIDsAssociatedWithPerson(dbPerson);
                                    this.FtmDatabase.DbCitationLinkManager.RemoveSourceForFacts(factIDs, dbCitationToDelete);

                                    //check if citation can be deleted (citation can be shared between people and families)
                                    bool canDeleteCitation = true;
                                    // Any reference with a different PersonId means another person
                                    // still uses the citation, so it is kept.
                                    List<FTM.Data.DF.Sync.DataObjects.CitationReference> citationReferences = this._syncManager.GetCitationReferences(dbCitationToDelete.ID);
                                    if (citationReferences != null)
                                    {
                                        foreach (FTM.Data.DF.Sync.DataObjects.CitationReference citationReference in citationReferences)
                                        {
                                            if (citationReference.PersonId != dbPerson.ID)
                                            {
                                                canDeleteCitation = false;
                                                break;
                                            }
                                        }
                                    }

                                    if (canDeleteCitation)
                                    {
                                        // Remaining source links also keep the citation, since it
                                        // is still used elsewhere.
                                        IList<IDbSourceLink> citationLinks = this.FtmDatabase.DbCitationLinkManager.GetSourceLinks(dbCitationToDelete.ID);
                                        if (citationLinks != null && citationLinks.Count > 0)
                                        {
                                            canDeleteCitation = false;
                                        }
                                    }

                                    if (canDeleteCitation)
                                        this.FtmDatabase.DbCitationManager.RemoveObject(dbCitationToDelete);
                                }
                                else
                                {
                                    //check if citation reference to be deleted
                                    foreach (VeldaniaSync.Data.CitationReference pCitationReference in pCitation.References)
                                    {
                                        // For a citation that is not deleted, only references
                                        // marked Delete are handled, by removing the citation from
                                        // the fact each one points to.
                                        if (pCitationReference.Operation == VeldaniaSync.Data.OperationType.Delete)
                                        {
                                            FTM.Data.DF.Sync.DataObjects.CitationReference citationReferenceToDelete = _syncManager.GetCitationReference(pCitationReference.AmtId);
                                            if (citationReferenceToDelete != null)
                                            {
                                                IDbFact factWithCitation = this.FtmDatabase.DbFactManager.Get((int)citationReferenceToDelete.FactId);
                                                if (factWithCitation != null)
                                                {
                                                    factWithCitation.Remove(dbCitationToDelete);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

			//delete media
            if (pPerson.Artifacts != null && pPerson.Artifacts.Count > 0)
            {

                // The artifact ClientId is the local media file ID; a non-numeric one or a missing
                // file is skipped.
                foreach (VeldaniaSync.Data.ArtifactReference pArtifact in pPerson.Artifacts)
                {
                    int mediaFileID = 0;
                    if (int.TryParse(pArtifact.ClientId, out mediaFileID))
                    {
                        IDbMediaFile dbMediaFile = this.FtmDatabase.DbMediaFileManager.Get(mediaFileID);
                        if (dbMediaFile != null)
                        {
                            //remove media person reference
                            if (pArtifact.PersonReferences != null && pArtifact.PersonReferences.Count > 0)
                            {
                                foreach (VeldaniaSync.Data.PersonReference pPersonReference in pArtifact.PersonReferences)
                                {
                                    // Each deleted person reference removes the media link from
                                    // this person.
                                    if (pPersonReference.Operation == VeldaniaSync.Data.OperationType.Delete)
                                        dbPerson.Remove(dbMediaFile);
                                }
                            }

                            //remove media fact reference
                            if (pArtifact.FactReferences != null && pArtifact.FactReferences.Count > 0)
                            {
                                foreach (VeldaniaSync.Data.FactReference pFactReference in pArtifact.FactReferences)
                                {
                                    int factID = 0;
                                    // Each deleted fact reference removes the media from the local
                                    // fact whose ID it carries.
                                    if (pFactReference.Operation == VeldaniaSync.Data.OperationType.Delete && int.TryParse(pFactReference.FactId, out factID))
                                    {
                                        IDbFact dbFact = this.FtmDatabase.DbFactManager.Get(factID);
                                        if (dbFact != null)
                                        {
                                            dbFact.Remove(dbMediaFile);
                                        }
                                    }
                                }
                            }

                            //remove media citation reference
                            if (pArtifact.CitationReferences != null && pArtifact.CitationReferences.Count > 0)
                            {
                                foreach (VeldaniaSync.Data.CitationReference pCitationReference in pArtifact.CitationReferences)
                                {
                                    int citationID = 0;
                                    // Each deleted citation reference removes the media from the
                                    // local citation whose ID it carries.
                                    if (pCitationReference.Operation == VeldaniaSync.Data.OperationType.Delete && int.TryParse(pCitationReference.CitationId, out citationID))
                                    {
                                        IDbSource dbCitation = base.FtmDatabase.DbCitationManager.Get(citationID);
                                        if (dbCitation != null)
                                        {
                                            dbCitation.Remove(dbMediaFile);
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
        /// Returns false for None and Delete and true for every other operation.
        /// </summary>
        private bool IsFactNewOrChanged(VeldaniaSync.Data.Fact pFact)
        {
            if (pFact.Operation == VeldaniaSync.Data.OperationType.None || pFact.Operation == VeldaniaSync.Data.OperationType.Delete)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Calls ProcessFact and, when no fact comes back, logs it and marks the fact and person
        /// for follow-up.
        /// </summary>
        private IDbFact ProcessFactWrapper(FTM.Data.DB.IDbPerson dbPerson, VeldaniaSync.Data.Person pPerson, VeldaniaSync.Data.Fact pFact, bool isUnion)
        {
            FTM.Data.DB.IDbFact result = null;
            try
            {
                result = ProcessFact(dbPerson, pPerson, pFact, isUnion);
            }
            catch (Exception)
            {
                // The exception is rethrown unchanged; the finally block still runs first, so a
                // failed call is logged too.
                throw;
            }
            finally
            {
                // result is null after an exception and also when ProcessFact returns null; both
                // cases are treated alike.
                if (result == null)
                {
                    SyncLog.AddLogEntry(string.Format("ProcessFact exception || dbPerson name:{0}, id:{1}; pPerson:{2}; pFact:{3}; isUnion:{4}",
                        dbPerson != null ? dbPerson.Name : "<null>", dbPerson != null ? dbPerson.ID : 0,
                        pPerson != null ? pPerson.AmtId : "<null>", pFact != null ? pFact.AmtId : "<null>", isUnion ? "true" : "false"));

                    if (pPerson != null && pFact != null)
                    {
                        // SkipMapping is set on the fact, and a second log line built from the
                        // project, person and fact AmtIds records where it came from.
                        pFact.SkipMapping = true;
                        SyncLog.AddLogEntry(string.Format("http://trees.ancestry.com/tree/{0}/person/{1}/fact/{2}", this._project.AmtId, pPerson.AmtId, pFact.AmtId));
                    }
                    // Each person is added to MissingFacts at most once, however many of their
                    // facts fail.
                    if (pPerson != null && !_project.MissingFacts.Contains(pPerson))
                    {
                        _project.MissingFacts.Add(pPerson);
                    }
                }
            }
            return result;
        }
    }
}
