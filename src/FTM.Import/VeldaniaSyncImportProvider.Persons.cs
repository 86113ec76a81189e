/*
 * Applies one downloaded person record to the local family database and queues related changes for
 * upload. ProcessPersonAndIndFacts finds or creates the database person for an incoming Person. It
 * records the AmtId-to-database mappings in _indAmtToFtmLookup and _indAmtToFtmGuid, carries out
 * deletes, and writes every fact except union facts, a default sex, the FamilySearch id and notes.
 * ProcessUnionFacts is a later pass over the same facts that writes only union fact types. It
 * finds the person through GetFtmPerson's AmtId lookup, so it finds a newly created person only
 * after the first pass has added the mapping. SyncUpNewAmtSpouseToFtmChildren adds matching parent
 * links and optional spousal links to _projectToUpload when a new spouse joins an existing
 * relationship.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using FTM.Data;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Export;
using FTM.Import.FTW;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Manager;
using FTM.Sync.Shared;
using MyFamily.Shared;
using MyFamily.Shared.Data;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared.Interfaces;
using Fact = FTM.Sync.Data.Fact;
using Gender = TaldaTor.Shared.Interfaces.PersonGender;
using NoteCategory = MyFamily.Shared.Interfaces.NoteType;
using Person = FTM.Sync.Data.Person;
using Relationship = FTM.Sync.Data.Relationship;

namespace FTM.Import
{
    public partial class VeldaniaSyncImportProvider
    {
        /// <summary>
        /// For each child of dbRelationship that is already in the upload set and has a pending
        /// parent link to ftmSpouse, adds a mirrored parent link to amtSpouse. When
        /// checkForSpousalRelationships is set, it can also add a pair of spousal links between the
        /// two spouses.
        /// </summary>
        private void SyncUpNewAmtSpouseToFtmChildren(IDbRelationship dbRelationship, IDbPerson amtSpouse, IDbPerson ftmSpouse, string relAmtId, bool checkForSpousalRelationships)
        {
            // Missing input ends the method quietly with no changes to the upload set.
            if (_projectToUpload == null || dbRelationship == null || amtSpouse == null || ftmSpouse == null || String.IsNullOrEmpty(relAmtId))
            {
                return;
            }

            var children = FtmDatabase.DbChildRelationshipManager.GetChildRelationships(dbRelationship);

            if (children == null || children.Count == 0)
            {
                return;
            }

            foreach (var dbChildRel in children)
            {
                // Upload people are matched by database id string, so children that are not
                // already queued for upload are skipped.
                var syncUpChild = _projectToUpload.People.Where(p => p.Id == dbChildRel.PersonId.ToString()).FirstOrDefault();

                if (syncUpChild != null)
                {
                    // Only a pending Create link with a parent role toward ftmSpouse is mirrored,
                    // and only the first such link is used.
                    var rel = syncUpChild.Relationships.Where(r => r.Target == ftmSpouse.ID.ToString() && r.Operation == OperationType.Create && (r.Role == Role.Father || r.Role == Role.Mother))
                        .FirstOrDefault();

                    if (rel != null)
                    {
                        // The role is flipped and the other fields are copied. For example, a
                        // Create link with Role Father targeting ftmSpouse produces a Create link
                        // with Role Mother targeting amtSpouse.
                        var syncUpNewFtmRel = new FTM.Sync.Data.Relationship()
                        {
                            Operation = OperationType.Create,
                            Preferred = rel.Preferred,
                            Nature = rel.Nature,
                            Role = rel.Role == Role.Mother ? Role.Father : Role.Mother,
                            Source = rel.Source,
                            Target = amtSpouse.ID.ToString()
                        };

                        // The composite id combines the new link with the child relationship's
                        // database id, and the duplicate check on the next line uses it.
                        syncUpNewFtmRel.Id = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(syncUpNewFtmRel, dbChildRel.ID);

                        if (syncUpChild.Relationships.Where(r => r.Id == syncUpNewFtmRel.Id).FirstOrDefault() == null)
                        {
                            var addOntoConcurrency = false;
                            // A spouse missing from the upload set gets a placeholder with
                            // Undefined operation. The placeholder is queued only if the link is
                            // actually added.
                            var syncSpouse = _projectToUpload.People.Where(p => p.Id == amtSpouse.ID.ToString()).FirstOrDefault();

                            if (syncSpouse == null)
                            {
                                var amtRelId = new RelationshipComposite();

                                // relAmtId holds both ends of the relationship, and the code has
                                // to pick the end that belongs to amtSpouse.
                                amtRelId.ParseAmtRelationship(relAmtId);

                                var spouseAmtId = amtRelId.Source;
                                PersonID sourceFtmId;

                                // If the Source end maps through the lookup to amtSpouse's
                                // database id, Source is used. Otherwise Target is used, including
                                // when Source has no mapping.
                                if (_indAmtToFtmLookup.TryGetValue(amtRelId.Source, out sourceFtmId) && sourceFtmId == (PersonID)amtSpouse.ID)
                                {
                                    spouseAmtId = amtRelId.Source;
                                }
                                else
                                {
                                    spouseAmtId = amtRelId.Target;
                                }

                                syncSpouse = new Person
                                {
                                    AmtId = spouseAmtId,
                                    Operation = OperationType.Undefined,
                                    Id = amtSpouse.ID.ToString()
                                };

                                addOntoConcurrency = true;
                            }

                        	
                        	//check if relationship already exists:
                        	var checkForExistingRelationship = true;
                            // When both AmtIds are known, the downloaded project is searched for
                            // the same parent link. If it is already there, nothing is added.
                            // Without both AmtIds, the link is always added.
                            if (!String.IsNullOrEmpty(syncUpChild.AmtId) && !String.IsNullOrEmpty(syncSpouse.AmtId))
                            {
                                var syncDownId = SyncTransforms.Default.GetAmtRelationshipCompositeId(syncUpChild.AmtId, syncSpouse.AmtId, syncUpNewFtmRel.Role);

                                // `p?` keeps a child that is missing from the downloaded project
                                // from throwing, and leaves r null so the link is still added.
                                var p = _project.People.Where(person => person.AmtId == syncUpChild.AmtId).FirstOrDefault();

                                var r = p?.Relationships.Where(rel1 => rel1.AmtId == syncDownId).FirstOrDefault();

                                if (r != null)
                                {
                                    checkForExistingRelationship = false;
                                }
                            }

                            if (checkForExistingRelationship)
                            {
                                // The new link is handed to AddPeopleReferencedForUpload before it
                                // is attached to the child.
                                AddPeopleReferencedForUpload(syncUpNewFtmRel);

                                syncUpChild.Relationships.Add(syncUpNewFtmRel);

                                if (addOntoConcurrency)
                                {
                                    _projectToUpload.People.Add(syncSpouse);
                                }
                            }
                        }
                    }
                }
            }


            // The spousal step below runs after the child loop. It is skipped when both ids are
            // equal, which happens when the two spouses are the same database person.
            var parent1Id = ftmSpouse.ID.ToString();
            var parent2Id = amtSpouse.ID.ToString();

            // Check if there should be a spousal relationship added.
            if (checkForSpousalRelationships && !String.IsNullOrEmpty(parent1Id) && !String.IsNullOrEmpty(parent2Id) && !parent1Id.Equals(parent2Id))
            {
                // Check if there's spousal relationships within the FamilyStore.
                var syncSpouse1 = _projectToUpload.People.Where(p => p.Id == parent1Id).FirstOrDefault();
                var syncSpouse2 = _projectToUpload.People.Where(p => p.Id == parent2Id).FirstOrDefault();

                // If neither spouse is already in the upload set, no spousal links are created.
                if (syncSpouse1 != null || syncSpouse2 != null)
                {
                    // Check the spouse 1 synced relationship.
                    var syncSpouse1Rel = (syncSpouse1 == null) ? null : syncSpouse1.Relationships
                        .Where(r => r.Target == parent2Id && r.Operation == OperationType.Create && (r.Role == Role.Spouse1 || r.Role == Role.Spouse2))
                        .FirstOrDefault();

                    // Check the spouse 2 synced relationship.
                    var syncSpouse2Rel = (syncSpouse2 == null) ? null : syncSpouse2.Relationships
                        .Where(r => r.Target == parent1Id && r.Operation == OperationType.Create && (r.Role == Role.Spouse1 || r.Role == Role.Spouse2))
                        .FirstOrDefault();

                    // Create new spousal relationships if there's noting in the FamilyStore.
                    if (syncSpouse1Rel == null && syncSpouse2Rel == null)
                    {
                        // Both directions are created only when neither spouse has a pending
                        // Create spousal link toward the other. Each role comes from that spouse's
                        // own Sex value: "0" gives Spouse2 and any other value gives Spouse1.
                        if (syncSpouse1 == null)
                        {
                            // AddPersonToUpload supplies the upload record when spouse 1 is not
                            // yet queued.
                            syncSpouse1 = AddPersonToUpload(parent1Id);
                        }

                        // Spouse1 relationship.
                        syncSpouse1Rel = new FTM.Sync.Data.Relationship
                        {
                            Operation = OperationType.Create,
                            Role = (ftmSpouse.Sex == "0") ? Role.Spouse2 : Role.Spouse1,
                            Source = ftmSpouse.ID.ToString(),
                            Target = amtSpouse.ID.ToString(),
                            Preferred = (ftmSpouse.PreferredRelationshipId == dbRelationship.ID),
                            Nature = SyncTransforms.Default.GetSyncRelationshipNature((RelationshipNature)dbRelationship.Nature)
                        };

                        // The id is built from the shared database relationship id, so the
                        // existence check below stops a second copy from being added to spouse 1.
                        syncSpouse1Rel.Id = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(syncSpouse1Rel, dbRelationship.ID);

                        if (syncSpouse1.Relationships.Where(r => r.Id == syncSpouse1Rel.Id).FirstOrDefault() == null)
                        {
                            syncSpouse1.Relationships.Add(syncSpouse1Rel);
                            AddPeopleReferencedForUpload(syncSpouse1Rel);
                        }

                        // Spouse 2 relationship.

                        if (syncSpouse2 == null)
                        {
                            // Spouse 2 may have been the one found earlier, so a record is created
                            // here only if it is still missing.
                            syncSpouse2 = AddPersonToUpload(parent2Id);
                        }

                        // The reverse direction copies Nature from the first link so both ends
                        // agree. Preferred is computed separately from amtSpouse's own preferred
                        // relationship id.
                        syncSpouse2Rel = new FTM.Sync.Data.Relationship
                        {
                            Operation = OperationType.Create,
                            Role = (amtSpouse.Sex == "0") ? Role.Spouse2 : Role.Spouse1,
                            Source = amtSpouse.ID.ToString(),
                            Target = ftmSpouse.ID.ToString(),
                            Preferred = (amtSpouse.PreferredRelationshipId == dbRelationship.ID),
                            Nature = syncSpouse1Rel.Nature
                        };

                        syncSpouse2Rel.Id = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(syncSpouse2Rel, dbRelationship.ID);

                        if (syncSpouse2.Relationships.Where(r => r.Id == syncSpouse2Rel.Id).FirstOrDefault() == null)
                        {
                            syncSpouse2.Relationships.Add(syncSpouse2Rel);
                            AddPeopleReferencedForUpload(syncSpouse2Rel);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the database person for pPerson. A positive ftmId wins. Otherwise the id comes
        /// from _indAmtToFtmLookup by AmtId. Null is returned when neither gives an id or the
        /// database has no such person.
        /// </summary>
        private IDbPerson GetFtmPerson(Person pPerson, int ftmId = 0)
        {
            IDbPerson dbPerson = null;
            PersonID personId;

            if (ftmId <= 0 && pPerson != null && _indAmtToFtmLookup.TryGetValue(pPerson.AmtId, out personId))
            {
                ftmId = (int)personId;
            }

            if (ftmId > 0)
            {
                dbPerson = FtmDatabase.DbPersonManager.Get(ftmId);
            }

            // An unresolved person is flagged to skip mapping and marked missing. It is queued in
            // _project.MissingPeople once, unless it is being deleted.
            if (dbPerson == null && pPerson != null)
            {
                pPerson.SkipMapping = true;
                pPerson.IsMissingInFtm = true;

                if (pPerson.Operation != OperationType.Delete && !_project.MissingPeople.Contains(pPerson))
                {
                    _project.MissingPeople.Add(pPerson);
                }
            }

            return dbPerson;
        }

        /// <summary>
        /// Returns the database person that facts were written to. It returns null for deletes, for
        /// people missing locally, and for a positive ftmId that no longer resolves.
        /// </summary>
        private IDbPerson ProcessPersonAndIndFacts(Person pPerson, int ftmId)
        {
            // Per-person fact state is reset so that one person's facts never affect the next
            // person.
            _currentPersonHasFactTypeFact = new Dictionary<int, string>();

            IDbPerson dbPerson = null;
            IDisposable stopCreatingPerson = null;

            try
            {
                if (ftmId > 0)
                {
                    dbPerson = GetFtmPerson(pPerson, ftmId);

                    // A stale id is logged only for non-delete operations, because a person that
                    // is already gone and is being deleted needs no entry.
                    if (dbPerson == null)
                    {
                        if (pPerson != null && pPerson.Operation != OperationType.Delete)
                        {
                            SyncLog.AddLogEntry($"ProcessPersonAndIndFacts exception || dbPerson is null, ftmId:{ftmId}; pPerson:{(pPerson != null ? pPerson.AmtId : "<null>")};");
                        }

                        return null;
                    }                  
                }
                else
                {
                    // A person already marked missing, for example by an earlier GetFtmPerson
                    // call, is requeued if needed and not created again.
                    if (pPerson.IsMissingInFtm)
                    {
                        if (!_project.MissingPeople.Contains(pPerson))
                        {
                            _project.MissingPeople.Add(pPerson);
                        }

                        return null;
                    }

                    // A new database person is created only for non-delete operations. The scope
                    // opened with the person's names stays open until the finally block.
                    if (pPerson.Operation != OperationType.Delete)
                    {
                        stopCreatingPerson = FTM.Data.CommandDescription.DefaultCommandOwnerTitleScope.OpenPersonScope(pPerson.GivenName, pPerson.FamilyName, pPerson.NameSuffix);

                        dbPerson = FtmDatabase.DbPersonManager.CreatePerson();

                        _createdPersons.Add(dbPerson.ID);

                        // The upload record takes the new database id so that later steps refer to
                        // the created person.
                        pPerson.Id = dbPerson.ID.ToString();
                    }
                }

                // The first mapping for an AmtId wins, and later calls do not overwrite it.
                // ProcessUnionFacts relies on this mapping to find the person.
                if (dbPerson != null && !_indAmtToFtmLookup.ContainsKey(pPerson.AmtId))
                {
                    _indAmtToFtmLookup.Add(pPerson.AmtId, (PersonID)dbPerson.ID);
                }

                if (dbPerson != null && !_indAmtToFtmGuid.ContainsKey(pPerson.AmtId))
                {
                    _indAmtToFtmGuid.Add(pPerson.AmtId, dbPerson.Guid);
                }

                // A delete removes the person through DataService when found and clears the
                // person's filter group rules. Those rules are cleared even if DataService did not
                // return the person.
                if (pPerson.Operation == OperationType.Delete)
                {
                    if (dbPerson != null)
                    {
                        var p = DataService.People.Get(dbPerson.ID);

                        if (p != null)
                        {
                            DataService.DeletePerson(p);
                        }

                        //delete all filter rules
                        FtmDatabase.DbDynamicFilterManager.DeletePersonAllGroups(dbPerson.ID);
                    }

                    return null;
                }

                Fact fact = null;

                for (int i = 0, ii = pPerson.Facts.Count; i < ii; i++)
                {
                    fact = pPerson.Facts[i];

                    // Facts deleted locally are skipped. The hash uses the fact's AmtId and the
                    // database id, or 0 when there is no person.
                    if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedFactHash(fact.AmtId, dbPerson != null ? dbPerson.ID : 0)))
                    {
                        continue;
                    }

                    if (fact.Operation != OperationType.Delete && IsFactNewOrChanged(fact))
                    {
                        var dbFactType = GetDbFactType(pPerson, fact);

                        if (dbFactType != null)
                        {
                            // Union fact types are deferred to ProcessUnionFacts, so the same fact
                            // is never written twice.
                            if (IsUnionFactType(dbFactType))
                            {
                                continue;
                            }

                            ProcessFactWrapper(dbPerson, pPerson, fact, false);
                        }
                    }
                }

                // A person left without a sex fact gets an Unknown sex fact that is made
                // preferred.
                if (dbPerson != null && dbPerson.SexFactId == 0)
                {
                    var dbFact = DbWrapper.CreateFact(dbPerson, FactTypeID.Sex, ((int)Gender.Unknown).ToString());
                    dbPerson.SetFactPreferred(dbFact);
                }

                #region Person external ids mapping
                // An Undefined FamilySearch operation means no change and leaves the stored id
                // alone.
                if (pPerson.FamilySearch != null && pPerson.FamilySearch.Operation != OperationType.Undefined)
                {
                    var dbFact = FtmDatabase.DbFactManager.GetFactPreferred(dbPerson, FTM.Shared.KnownFactType.FamilySearchId);

                    if (dbFact != null)
                    {
                        // A stored id is removed on Delete or when the text differs. A Create or
                        // Update then recreates it. For example, stored "A" with incoming Update
                        // "B" is removed and recreated as "B".
                        if (pPerson.FamilySearch.Operation == OperationType.Delete || !pPerson.FamilySearch.FamilySearchId.Equals(dbFact.Text))
                        {
                            FtmDatabase.DbFactManager.RemoveObject(dbFact);
                            dbFact = null;
                        }
                    }

                    if (dbFact == null)
                    {
                        if (pPerson.FamilySearch.Operation == OperationType.Create || pPerson.FamilySearch.Operation == OperationType.Update)
                        {
                            // The text is set and saved only when the incoming id is non-empty.
                            var dbFamilySearchFief = FtmDatabase.DbFactManager.CreateFactPreferred(dbPerson, FTM.Shared.KnownFactType.FamilySearchId, true);

                            if (dbFamilySearchFief != null && !String.IsNullOrEmpty(pPerson.FamilySearch.FamilySearchId))
                            {
                                dbFamilySearchFief.Text = pPerson.FamilySearch.FamilySearchId;

                                dbFamilySearchFief.Save();
                            }
                        }
                    }
                }
                #endregion

                #region Person Note processing
                // A note that was deleted locally is not written back.
                if (pPerson.Note != null && !WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonNoteHash(pPerson.Note.AmtId)))
                {
                    if (pPerson.Note.Operation == OperationType.Update || pPerson.Note.Operation == OperationType.Create)
                    {
                        IDbNote dbNote = null;

                        // Only an incremental sync reuses an existing note, namely the first one
                        // whose category is UserNote. Otherwise a new note is always created.
                        if (_isIncrementalSync && dbPerson.Notes != null && dbPerson.Notes.Count > 0)
                        {
                            string category = ((int)NoteCategory.UserNote).ToString();

                            foreach (var dbOldNote in dbPerson.Notes)
                            {
                                if (dbOldNote.Category.Equals(category))
                                {
                                    dbNote = dbOldNote;
                                    break;
                                }
                            }
                        }

                        // Remove extra spaces at beginning of note.
                        if (!String.IsNullOrEmpty(pPerson.Note.Value))
                        {
                            // Leading whitespace is trimmed. When the font-size marker is present,
                            // spaces before its first occurrence are removed and then every
                            // occurrence is replaced. For example, "a b" followed by the marker
                            // becomes "ab" followed by the replacement.
                            pPerson.Note.Value = pPerson.Note.Value.TrimStart();

                            int indexOfFontSize = pPerson.Note.Value.IndexOf(VeldaniaSyncBulkImportProvider.RTF_FONT_SIZE_SEARCH);

                            if (indexOfFontSize > -1)
                            {
                                string beforeFontSize = pPerson.Note.Value.Substring(0, indexOfFontSize).Replace(" ", string.Empty);

                                pPerson.Note.Value = beforeFontSize + pPerson.Note.Value.Substring(indexOfFontSize);
                                pPerson.Note.Value = pPerson.Note.Value.Replace(VeldaniaSyncBulkImportProvider.RTF_FONT_SIZE_SEARCH, VeldaniaSyncBulkImportProvider.RTF_FONT_SIZE_REPLACE);
                            }
                        }
                        if (dbNote == null)
                        {                            
                            // A new note gets the UserNote category, which is what the incremental
                            // sync later matches on. Its database id is recorded back on the
                            // incoming note.
                            dbNote = dbPerson.CreateNote();

                            dbNote.Category = ((int)NoteCategory.UserNote).ToString();
                            dbNote.Text = GetRTFFormat(pPerson.Note.Value);
                            dbNote.Private = pPerson.Note.IsPrivate;
                            dbNote.Save();

                            pPerson.Note.Id = dbNote.ID.ToString();
                        }
                        else
                        {
                            // An existing note keeps its category and id, and only its privacy and
                            // text are updated.
                            dbNote.Private = pPerson.Note.IsPrivate;
                            dbNote.Text = GetRTFFormat(pPerson.Note.Value);
                            dbNote.Save();
                        }
                    }
                }

                if (pPerson.ResearchNote != null)
                {
                    // The research note goes through ProcessNote together with the person's
                    // current notes.
                    ProcessNote(pPerson.ResearchNote, NoteOwnerType.Person, dbPerson.Notes, dbPerson);
                }
                #endregion

                return dbPerson;
            }
            finally
            {
                // The person-name scope is disposed on every exit, including early returns and
                // exceptions.
                if (stopCreatingPerson != null)
                {
                    stopCreatingPerson.Dispose();
                }
            }

        }

        /// <summary>
        /// Second pass over a person's facts that writes only union fact types, skipping the ones
        /// ProcessPersonAndIndFacts already handled.
        /// </summary>
        private void ProcessUnionFacts(Person pPerson)
        {
            // The per-person union and fact-type state is reset for this person.
            _currentPersonUnionFactClientId = new List<string>();

            _currentPersonHasFactTypeFact = new Dictionary<int, string>();

            // A person deleted locally is skipped entirely.
            if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonHash(pPerson.AmtId)))
            {
                return;
            }

            // No explicit id is passed, so this pass depends on the AmtId mapping added in the
            // first pass. Unresolved people are queued as missing there.
            IDbPerson dbPerson = GetFtmPerson(pPerson);

            if (dbPerson == null)
            {
                return;
            }

            Fact fact = null;

            for (int i = 0, ii = pPerson.Facts.Count; i < ii; i++)
            {
                fact = pPerson.Facts[i];

                // The same local-deletion check as the first pass is used, here always keyed by
                // the resolved database id.
                if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedFactHash(fact.AmtId, dbPerson.ID)))
                {
                    continue;
                }

                if (fact.Operation != OperationType.Delete && IsFactNewOrChanged(fact))
                {
                    var dbFactType = GetDbFactType(pPerson, fact);

                    if (dbFactType != null)
                    {
                        // The filter is the inverse of the first pass: non-union fact types are
                        // skipped here.
                        if (!IsUnionFactType(dbFactType))
                        {
                            continue;
                        }

                        ProcessFactWrapper(dbPerson, pPerson, fact, isUnion: true);
                    }
                }                
            }
        }
    }
}
