/*
 * Builds the repository, master-source and per-person citation entries of an outgoing sync project
 * from the local tree database, choosing for each object whether to add, update, delete or leave
 * it out. In incremental sync, WriteRepositories and WriteMasterSources first fold referenced ids
 * from the shared _reposReferenced and _masterSourcesReferenced sets into their work lists. They
 * then use each object's AMT id and sync version to pick the operation. WriteSourceCitations
 * records each cited source id in _masterSourcesReferenced, and WriteMasterSources records each
 * repository id in _reposReferenced. Those merges only see ids recorded before they run, so
 * citations need writing before master sources, and master sources before repositories.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FTM.Data.DB;
using FTM.Import;
using FTM.Sync.Data;
using FTM.Sync.Manager;
using FTM.Sync.Shared;

using CachedCitation = FTM.Data.DF.Sync.DataObjects.Citation;
using CachedCitationReference = FTM.Data.DF.Sync.DataObjects.CitationReference;
using SourceFormatter = MyFamily.Shared.Data.Source;
using TemplatizedSourceFormatInfo = MyFamily.Shared.Data.TemplatizedSourceFormatInfo;
using RtfFormatInfo = MyFamily.Shared.Data.RtfFormatInfo;

namespace FTM.Export
{
  public partial class VeldaniaSyncExportProvider: ExportProvider
  {
      /// <summary>
      /// Bit tested against FactType.FactClass to mark relationship facts; for example a FactClass
      /// of 513 gives 513 &amp; 512 == 512, so that fact is treated as a relationship fact.
      /// </summary>
      private const int FactClassRelationship = 512;

    /// <summary>
    /// In a full sync every id in _listRepositories is emitted as an Add with its details. In an
    /// incremental sync only ids found in _changedRepoIds are considered, and each one becomes a
    /// Delete, Update, a referenced entry with operation None, or is skipped.
    /// </summary>
    private void WriteRepositories()
      {
        // add any changed repositories referenced in the tree for incremental sync
        if (_isIncrementalSync && _reposReferenced != null && _reposReferenced.Count > 0)
          foreach (long changedRepoId in _reposReferenced)
          {
            // Only ids not already tracked and still present in the database are added, so a
            // repository is never listed twice. DataOperation.None means it goes through the
            // version check below rather than being treated as deleted.
            if (!_changedRepoIds.ContainsKey(changedRepoId) &&
              _dataManager.NextDB.DbRepositoryManager.ContainsObject((int)changedRepoId))
            {
              _listRepositories.Add((int)changedRepoId);
              _changedRepoIds.Add(changedRepoId, DataOperation.None);
            }
          }

        if (_listRepositories != null &&
            _listRepositories.Count > 0)
        {
          foreach (int repoId in _listRepositories)
          {
            // The operation starts as Add, and a full sync never changes it.
            Repository r_irepository = new Repository();
            // ClientId is set to the same composite id, so the two always match.
            r_irepository.Id = SyncTransforms.Default.GetRepositoryCompositeId(repoId);
            r_irepository.ClientId = r_irepository.Id;
            r_irepository.Operation = OperationType.Add;
            bool isReferenced = false;

            if (_isIncrementalSync)
            {
              DataOperation dataOp;
              // Ids missing from the change map are neither changed nor referenced, so they get no
              // entry and no progress tick.
              if (!_changedRepoIds.TryGetValue(repoId, out dataOp))
                // this repo has not been changed or referenced
                continue;

              // get AmtId
              string amtId = _syncManager.GetRepositoryAmtId(repoId);
              // An AMT id means the repository was uploaded before, so it can be deleted or
              // updated remotely. Without one, only a local deletion matters here.
              if (!string.IsNullOrEmpty(amtId))
              {
                // skip any object that was deleted on the AMT side
                if (WasDeletedOnAmt(GetDeletedRepositoryHash(amtId)))
                  continue;

                r_irepository.AmtId = amtId;
                // A deletion carries only the ids and the Delete operation, and the name and
                // contact fields are never filled in.
                if (dataOp == DataOperation.Deleted)
                {
                  r_irepository.Operation = OperationType.Delete;
                  _syncProject.Repositories.Add(r_irepository);
                  continue;
                }

                IDbRepository r_idbrepository = _dataManager.NextDB.DbRepositoryManager.Get(repoId);

                // Add if the object is new since the last sync, else Update if its sync version
                // changed, else None. This line asks the sync manager for the AMT id again instead
                // of reusing amtId.
                r_irepository.Operation = IsObjectNewSinceLastSync(r_idbrepository.SyncVersion, _syncManager.GetRepositoryAmtId(r_idbrepository.ID)) ?
                  OperationType.Add : HasObjectChanged(r_idbrepository.SyncVersion) ? OperationType.Update : OperationType.None;

                // Once an AMT id exists the remote object is already there, so Add is turned into
                // Update.
                if (r_irepository.Operation == OperationType.Add)
                  // if changed but we can't find the amtId, it has presumably been deleted on the amt side, so treat it as an update
                  r_irepository.Operation = OperationType.Update;

                // set flag if the item is referenced
                isReferenced = _reposReferenced.Contains(r_idbrepository.ID);
              }
              else if (dataOp == DataOperation.Deleted)
              {
                // this repo was created and deleted since the last sync - no need to send it to AMT
                continue;
              }
            }

            // Details are loaded only for objects that will actually be sent with content. In a
            // full sync the operation is still Add, so this always applies.
            if (r_irepository.Operation != OperationType.None || isReferenced)
            {
              IDbRepository r_idbrepository = _dataManager.NextDB.DbRepositoryManager.Get(repoId);

              if (r_idbrepository != null)
              {
                r_irepository.Name = r_idbrepository.Name;
                r_irepository.Address = r_idbrepository.Address;
                r_irepository.Email = r_idbrepository.Email;
                r_irepository.Phone = r_idbrepository.Phone;
              }
            }

            // In an incremental sync an unchanged repository is sent only when something
            // references it, and then with operation None but full details.
            if ((!_isIncrementalSync || r_irepository.Operation != OperationType.None) || isReferenced)
              _syncProject.Repositories.Add(r_irepository);

            // Only repositories that were not skipped by a continue above reach this, so the
            // progress count can be lower than the list length.
            NotifyIncrementRecordsProcessed();
          }
        }
      }

      /// <summary>
      /// Works like WriteRepositories for master sources, with three additions. It pulls in changed
      /// sources that have stored template data, formats templated sources into a title and a note,
      /// and records each source's repository in _reposReferenced.
      /// </summary>
      private void WriteMasterSources()
      {
          // add any changed master sources referenced in the tree for incremental sync
          if (_isIncrementalSync && _masterSourcesReferenced != null && _masterSourcesReferenced.Count > 0)
              foreach (long changedSrcId in _masterSourcesReferenced)
              {
                  if (!_changedMasterSourceIds.ContainsKey(changedSrcId) &&
                    _dataManager.NextDB.DbMasterSourceManager.ContainsObject((int)changedSrcId))
                  {
                      _listMasterSources.Add((int)changedSrcId);
                      _changedMasterSourceIds.Add(changedSrcId, DataOperation.None);
                  }
              }

          // Sources held in the zip's extra data are re-examined. If the local copy changed since
          // the last sync, it is queued as Inserted even when nothing else marked it.
          if (_isIncrementalSync && FtmDataZip.Instance != null && FtmDataZip.Instance.ExtraData != null &&
            FtmDataZip.Instance.ExtraData.Sources != null)
          {
            foreach (Source s in FtmDataZip.Instance.ExtraData.Sources)
            {
              int srcId;
              // The ClientId must parse as a local integer id and must not already be tracked.
              // Otherwise the entry is ignored.
              if (!string.IsNullOrEmpty(s.ClientId) && int.TryParse(s.ClientId, out srcId) && !_changedMasterSourceIds.ContainsKey(srcId))
              {
                IDbMasterSource ms = _dataManager.NextDB.DbMasterSourceManager.Get(srcId);
                if (ms != null && HasObjectChanged(ms.SyncVersion))
                {
                  _listMasterSources.Add(ms.ID);
                  _changedMasterSourceIds.Add(srcId, DataOperation.Inserted);
                }
              }
            }
          }

          if (_listMasterSources != null && _listMasterSources.Count > 0)
          {
              // One format object serves every templated source in the loop, with the
              // UseGroupsForLabels option bit cleared.
              TemplatizedSourceFormatInfo format = new TemplatizedSourceFormatInfo();
              format.Options &= ~RtfFormatInfo.FormatOptions.UseGroupsForLabels; // important

              foreach (int msId in _listMasterSources)
              {
                  Source m_isource = new Source();
                  m_isource.Id = SyncTransforms.Default.GetSourceCompositeId(msId);
                  m_isource.ClientId = m_isource.Id;
                  m_isource.Operation = OperationType.Add;
                  bool isReferenced = false;

                  if (_isIncrementalSync)
                  {
                      DataOperation dataOp;
                      if (!_changedMasterSourceIds.TryGetValue(msId, out dataOp))
                          // this source has not been changed or referenced
                          continue;

                      // get AmtId
                      string amtId = _syncManager.GetSourceAmtId(msId);
                      if (!string.IsNullOrEmpty(amtId))
                      {
                          // skip any object that was deleted on the AMT side
                          if (WasDeletedOnAmt(GetDeletedSourceHash(amtId)))
                              continue;

                          m_isource.AmtId = amtId;
                          if (dataOp == DataOperation.Deleted)
                          {
                              m_isource.Operation = OperationType.Delete;
                              _syncProject.Sources.Add(m_isource);
                              continue;
                          }

                          IDbMasterSource m_idbsource = _dataManager.NextDB.DbMasterSourceManager.Get(msId);

                          // Same choice as for repositories: Add if new, else Update if the
                          // version changed, else None. Here the amtId fetched above is reused.
                          m_isource.Operation = IsObjectNewSinceLastSync(m_idbsource.SyncVersion, amtId) ?
                              OperationType.Add : HasObjectChanged(m_idbsource.SyncVersion) ? OperationType.Update : OperationType.None;

                          if (m_isource.Operation == OperationType.Add)
                              // if changed but we can't find the amtId, it has presumably been deleted on the amt side, so treat it as an update
                              m_isource.Operation = OperationType.Update;

                          // set flag if the item is referenced
                          isReferenced = _masterSourcesReferenced.Contains(m_idbsource.ID);
                      }
                      else if (dataOp == DataOperation.Deleted)
                      {
                          // this source was created and deleted since the last sync - no need to send it to AMT
                          continue;
                      }
                  }

                  if (m_isource.Operation != OperationType.None || isReferenced)
                  {
                      IDbMasterSource m_idbsource = _dataManager.NextDB.DbMasterSourceManager.Get(msId);

                      if (m_idbsource != null)
                      {
                          // A RepositoryID of zero or less means the source has no repository, so
                          // RepositoryId stays unset.
                          if (m_idbsource.RepositoryID > 0)
                          {
                              bool setRepo = true;

                              // The repository link is dropped when the repository's AMT copy is
                              // recorded as deleted, but this check runs only when a deleted list
                              // is present.
                              if (_isIncrementalSync && _deletedAmtList != null)
                              {
                                  string amtId = _syncManager.GetRepositoryAmtId(m_idbsource.RepositoryID);
                                  if (WasDeletedOnAmt(GetDeletedRepositoryHash(amtId)))
                                      setRepo = false;
                              }

                              if (setRepo)
                              {
                                  // RepositoryId holds the plain local id as text, not the
                                  // composite id.
                                  m_isource.RepositoryId = m_idbsource.RepositoryID.ToString();

                                  // Recording the repository here is what makes WriteRepositories
                                  // send it, even when it did not change itself.
                                  if (_isIncrementalSync &&
                                      !_reposReferenced.Contains(m_idbsource.RepositoryID))
                                      _reposReferenced.Add(m_idbsource.RepositoryID);
                              }
                          }
                          m_isource.Title = m_idbsource.Title;
                          m_isource.Author = m_idbsource.Author;
                          m_isource.CallNumber = m_idbsource.CallNumber;
                          m_isource.PublishDate = m_idbsource.PublishDate;
                          m_isource.Publisher = m_idbsource.PublisherName;
                          m_isource.PublishLocation = m_idbsource.PublisherLocation;
                          m_isource.CreateDate = m_idbsource.CreateDate;
                          m_isource.UpdateDate = m_idbsource.UpdateDate;

                          // A PID beginning with "1," carries a database id. For example "1,12345"
                          // becomes "12345", which is kept only if IsValidDbId accepts it.
                          if (!string.IsNullOrEmpty(m_idbsource.PID) && m_idbsource.PID.StartsWith("1,"))
                          {
                              string dbId = m_idbsource.PID.Replace("1,", string.Empty);
                              if (IsValidDbId(dbId))
                                  m_isource.DatabaseId = dbId;
                          }

                          string comments = m_idbsource.Comments;
                          m_isource.Comments = comments;

                          // format templated source and add as a note
                          if (m_idbsource.SourceType > 0)
                          {
                              // Templated sources get their title from the formatter output. The
                              // raw database title is kept in TitleExtraData.
                              SourceFormatter dSource = CreateMasterSourceFormatter(m_idbsource);

                              m_isource.Title = dSource.ToString(format);
                              m_isource.TitleExtraData = m_idbsource.Title;
                              // The "FRN" rendering is placed ahead of any comments with a blank
                              // line between them. For example, comments "abc" become the
                              // rendering followed by "\n\n" and "abc", and empty comments become
                              // the rendering alone.
                              string ftSource = dSource.ToString("FRN", format);
                              if (!string.IsNullOrEmpty(comments))
                                  comments = ftSource + "\n\n" + comments;
                              else
                                  comments = ftSource;

                              // The template snapshot keeps the raw title, the raw comments and
                              // the serialized template data. The remote copy is marked read only
                              // and tagged with the template type.
                              SyncSourceTemplate tmpl = new SyncSourceTemplate();
                              tmpl.TemplateTitle = m_idbsource.Title;
                              tmpl.TemplateComments = m_idbsource.Comments;
                              tmpl.TemplateXml = DbMasterSource.SerializeTemplateData(m_idbsource.TemplateData);

                              m_isource.ReadOnly = true;
                              m_isource.TemplateType = m_idbsource.SourceType;
                              m_isource.TemplateData = tmpl.Serialize();
                          }

                          // delay deletion of the template data until we receive a new amt id
                          //  so that we don't have to send the template data again on relink
                          if (_isIncrementalSync &&
                            !string.IsNullOrEmpty(m_isource.AmtId) &&
                            m_isource.Operation == OperationType.Update && FtmDataZip.Instance != null &&
                            FtmDataZip.Instance.ExtraData != null)
                          {
                            // Only updates that already carry an AMT id reach this removal, so an
                            // Add or a None keeps its stored template data.
                            FtmDataZip.Instance.ExtraData.RemoveSource(m_isource);
                          }

                          // The note copies the source's ids and operation, so it is added,
                          // updated or left alone along with its source. For templated sources it
                          // includes the formatted text.
                          if (!string.IsNullOrEmpty(comments))
                          {
                              Source s = m_isource;
                              Note n = new Note();
                              n.Value = comments;
                              n.Id = s.Id;
                              n.ClientId = s.ClientId;
                              n.AmtId = s.AmtId;
                              n.Operation = s.Operation;
                              s.Note = n;
                          }
                      }
                  }

                  // Same rule as for repositories: an unchanged source is sent in an incremental
                  // sync only when something references it.
                  if ((!_isIncrementalSync || m_isource.Operation != OperationType.None) || isReferenced)
                      _syncProject.Sources.Add(m_isource);

                  NotifyIncrementRecordsProcessed();
              }
          }
      }

     /// <summary>
     /// Collects a person's citations from their source links and, in an incremental sync, from
     /// cached citations not tied to a fact, and adds the result to sPerson.Citations. Cached
     /// citations that no longer match a current one are sent as deletions.
     /// </summary>
     private void WriteSourceCitations(IDbPerson person, Person sPerson,
        Dictionary<Guid, ArtifactReference> _currentArtifactReferences,
        Dictionary<long, string> _factLookupForCitationRefs)
    {
        // currentCitations is kept free of duplicates both by object equality and by citation ID
        // through uniqueCitIdHash.
        List<IDbSource> currentCitations = new List<IDbSource>();

        IList<IDbSourceLink> personSourceLinks = _dataManager.NextDB.DbCitationLinkManager.GetAssociatedSourceLinks(person);
        HashSet<string> uniqueCitationHashes = new HashSet<string>();
        HashSet<int> uniqueCitIdHash = new HashSet<int>();
        if (personSourceLinks != null && personSourceLinks.Count > 0)
        {
            foreach (IDbSourceLink srcLink in personSourceLinks)
            {
                // A link's SourceID is the citation id. Links whose citation no longer exists are
                // ignored.
                IDbSource citation = _dataManager.NextDB.DbCitationManager.Get(srcLink.SourceID);
                if (citation != null && !currentCitations.Contains(citation) &&
                    !uniqueCitIdHash.Contains(citation.ID))
                {
                    currentCitations.Add(citation);
                    uniqueCitIdHash.Add(citation.ID);
                }
            }
        }

        // load the ftm ids from citations from citation cache
        Dictionary<string, CachedCitation> amtCitations = new Dictionary<string, CachedCitation>();

        // added external citations from the amt that we didn't
        //     upload in a previous export
        if (_isIncrementalSync)
        {
            // Cache entries are keyed by FtmID, which is matched against citation composite ids
            // below. A later entry with a FtmID already seen is deleted from the cache, and any
            // failure of that delete is swallowed so the export goes on.
            List<CachedCitation> citationCache = _syncManager.GetCitationsByPerson(person.ID);
            if (citationCache != null && citationCache.Count > 0)
                foreach (CachedCitation c in citationCache)
                {
                    if (!amtCitations.ContainsKey(c.FtmID))
                        amtCitations.Add(c.FtmID, c);
                    else
                        // this cache entry is already accounted for, so delete it
                        try
                        {
                            _syncManager.DeleteCitation(c);
                        }
                        catch { }
                }

            // Cached references with no fact still name a citation. If that citation exists
            // locally, it is added so it keeps being exported.
            List<CachedCitationReference> citationCacheRefs = _syncManager.GetCitationsNotLinkedToAFact(person.ID);
            if (citationCacheRefs != null && citationCacheRefs.Count > 0)
                foreach (CachedCitationReference cRef in citationCacheRefs)
                {
                    if (cRef.CitationId > 0)
                    {
                        IDbSource c = _dataManager.NextDB.DbCitationManager.Get((int)cRef.CitationId);
                        if (c != null && !currentCitations.Contains(c))
                            currentCitations.Add(c);
                    }
                }
        }

        List<string> cacheEntriesReferenced = new List<string>();

        if (currentCitations.Count > 0)
        {
            int personId = person.ID;
            foreach (IDbSource c in currentCitations)
                if (c != null)
                {
                    // is this from the cache
                    CachedCitation cachedCit = null;

                    if (_isIncrementalSync)
                    {
                        // at this point we don't have a fact id but will remove that piece of it
                        //   to calculate the composite id
                        string citCompId = SyncTransforms.Default.GetCitationCompositeId(c.ID, personId);
                        cacheEntriesReferenced.Add(citCompId);

                        amtCitations.TryGetValue(citCompId, out cachedCit);
                    }

                    // If the cached AMT copy was deleted remotely, nothing is sent for this
                    // citation and its source is not recorded.
                    if (cachedCit == null || !WasDeletedOnAmt(GetDeletedPersonCitationHash(cachedCit.AmtID)))
                    {
                        IList<IDbSourceLink> srcLinks = new List<IDbSourceLink>();
                        List<string> seenLinks = new List<string>();
                        // These are the person's links to this citation, deduplicated by link and
                        // source id pair. For example, link 12 to citation 7 gives "12_7".
                        foreach (IDbSourceLink sl in personSourceLinks)
                        {
                            string uniqueId = string.Format("{0}_{1}", sl.LinkId, sl.SourceID);
                            if (sl.SourceID == c.ID && !seenLinks.Contains(uniqueId))
                            {
                                seenLinks.Add(uniqueId);
                                srcLinks.Add(sl);
                            }
                        }

                        // skip the citations whose relationship fact no longer involves this person
                        bool skipCitation = false;

                        // handle the special case of a cached person citation that has been linked to something
                        //    that we're unable to attach it to, so it has disappeared from the export
                        if (_isIncrementalSync && srcLinks.Count == 1)
                        {
                            // The relationship check runs only when there is exactly one link. The
                            // citation must also be unchanged since the last sync, or have a PID
                            // with a master source that has a PID.
                            if (!HasObjectChanged(c.SyncVersion) ||
                                (!string.IsNullOrEmpty(c.PID) && c.MasterSourceID > 0 && !string.IsNullOrEmpty(c.MasterSource.PID)))
                            {
                                bool addedToDifferentPerson = false;
                                bool addedToSelf = false;
                                bool addedToRelWithOtherPersonNotFound = false;

                                IDbFact ft = _dataManager.NextDB.DbFactManager.Get(srcLinks[0].AssociatedFactID);
                                // The check applies only when the linked fact is a relationship
                                // fact.
                                if (ft != null && (ft.FactType.FactClass & FactClassRelationship) == FactClassRelationship)
                                {
                                    IDbRelationship rel = ft.LinkedDataObject as IDbRelationship;
                                    // If the relationship no longer involves this person on either
                                    // side, the citation is skipped and any cached copy is deleted
                                    // below.
                                    if (rel != null && rel.Person1ID != person.ID && rel.Person2ID != person.ID)
                                        // this fact/relationship citation is not found on this side anymore
                                        skipCitation = true;
                                    else
                                    {
                                        // not found on this person - look at what this citation is attached to (skip sources, etc)
                                        List<CachedCitationReference> cr = _syncManager.GetCitationReferences(c.ID);
                                        if (cr != null && cr.Count > 0)
                                            foreach (CachedCitationReference cref in cr)
                                            {
                                                // A cached reference to this fact made by someone
                                                // who is neither partner in the relationship stops
                                                // the search. That citation is then kept for this
                                                // person.
                                                if (cref.FactId == ft.ID && rel != null && rel.Person1ID != cref.PersonId &&
                                                    rel.Person2ID != cref.PersonId)
                                                {
                                                    addedToRelWithOtherPersonNotFound = true;
                                                    break;
                                                }

                                                // actor is another person?
                                                if (cref.FactId == ft.ID && cref.PersonId != person.ID)
                                                {
                                                    IDbPerson actor = _dataManager.NextDB.DbPersonManager.Get((int)cref.PersonId);
                                                    if (actor != null)
                                                        addedToDifferentPerson = true;
                                                }
                                                else if (cref.FactId == ft.ID && cref.PersonId == person.ID)
                                                    addedToSelf = true;
                                            }
                                    }
                                }

                                // The citation is attached to another existing person's use of the
                                // fact and not to this person, so it is left out without a
                                // deletion.
                                if (addedToDifferentPerson && !addedToSelf && !addedToRelWithOtherPersonNotFound)
                                    // person's fact citation was attached to another person's fact or relationship, so skip it
                                    continue;
                            }
                        }

                        // A skipped citation produces a Delete only if it had been uploaded
                        // before. Otherwise nothing is sent.
                        if (skipCitation)
                        {
                            // delete the cached citation that no longer belongs to this person
                            if (cachedCit != null)
                            {
                                Citation wCit = new Citation();
                                wCit.Id = cachedCit.FtmID;
                                wCit.ClientId = wCit.Id;
                                wCit.AmtId = cachedCit.AmtID;
                                wCit.Operation = OperationType.Delete;
                                sPerson.Citations.Add(wCit);
                                uniqueCitationHashes.Add(wCit.Id);
                            }
                        }
                        else
                        {
                            // WriteSourceCitation builds the entry from the cache record and this
                            // person's links. GetMediaReferences then adds its media into
                            // _currentArtifactReferences.
                            Citation cit = WriteSourceCitation(cachedCit, c, personId, srcLinks, _factLookupForCitationRefs);

                            GetMediaReferences(c, cit.Id, cit.AmtId, SyncManager.OwnerType.Citation, personId, _currentArtifactReferences);
                            sPerson.Citations.Add(cit);
                            uniqueCitationHashes.Add(cit.Id);

                            // create a list of changed sources that we'll be referencing
                            //  to add when we're done
                            long srcId;
                            // The cited source id is recorded so WriteMasterSources sends it even
                            // if unchanged. This works only if master sources are written after
                            // citations.
                            if (_isIncrementalSync && (!string.IsNullOrEmpty(cit.SourceId) &&
                                !skipCitation && long.TryParse(cit.SourceId, out srcId) &&
                                !_masterSourcesReferenced.Contains(srcId)))
                                _masterSourcesReferenced.Add(srcId);
                        }
                    }
                }
        }

        // process citations attached to the fact that are no longer found - deleting citations that
        //   are now new due to an update on the src citations
        if (_isIncrementalSync)
            foreach (CachedCitation c in amtCitations.Values)
                if (!cacheEntriesReferenced.Contains(c.FtmID))
                {
                    // Any cache entry not matched by a current citation starts as a Delete
                    // carrying its cached ids.
                    Citation cit = new Citation();
                    cit.Id = c.FtmID;
                    cit.ClientId = cit.Id;
                    cit.AmtId = c.AmtID;
                    cit.Operation = OperationType.Delete;

                    if (c.CitationID > 0)
                    {
                        // if the citation doesn't relate to this person, then we
                        // don't need to treat it any differently than if it
                        // does, because we won't be referencing it if it doesn't

                        IDbSource mdbcit = _dataManager.NextDB.DbCitationManager.Get((int)c.CitationID);
                        // When the citation is gone locally, each of this person's cached
                        // references to it is also sent as a Delete. The fact composite id is
                        // marked as relational when the fact is a relationship fact.
                        if (mdbcit == null)
                        {
                            List<CachedCitationReference> cr = _syncManager.GetCitationReferences(c.CitationID, person.ID);
                            if (cr != null && cr.Count > 0)
                                foreach (CachedCitationReference cRef in cr)
                                {
                                    // If the fact no longer exists, FactId stays unset on the
                                    // deleted reference.
                                    FTM.Sync.Data.CitationReference cref = new FTM.Sync.Data.CitationReference();
                                    cref.AmtId = cRef.AmtId;
                                    cref.Id = cRef.FtmId;
                                    cref.ClientId = cRef.FtmId;

                                    IDbFact f = _dataManager.NextDB.DbFactManager.Get((int)cRef.FactId);
                                    if (f != null)
                                    {
                                        bool isRelFact = (f.FactType.FactClass & FactClassRelationship) == FactClassRelationship;
                                        cref.FactId = SyncTransforms.Default.GetFactCompositeId((int)cRef.FactId, isRelFact, person.ID);
                                    }

                                    cref.Operation = OperationType.Delete;
                                    cit.References.Add(cref);
                                }
                        }
                        else
                        {
                            // When the citation still exists, WriteSourceCitation is called
                            // without links to decide its operation. Media is gathered only if the
                            // result is not a deletion.
                            cit = WriteSourceCitation(c, mdbcit, person.ID, null, _factLookupForCitationRefs);

                            if (cit.Operation != OperationType.Delete)
                                GetMediaReferences(mdbcit, cit.Id, cit.AmtId, SyncManager.OwnerType.Citation, person.ID, _currentArtifactReferences);

                            // The person's cached references to this citation are deleted in
                            // either case, whatever operation the citation itself ends up with.
                            List<CachedCitationReference> cr = _syncManager.GetCitationReferences(mdbcit.ID, person.ID);
                            if (cr != null && cr.Count > 0)
                                foreach (CachedCitationReference cRef in cr)
                                {
                                    FTM.Sync.Data.CitationReference cref = new FTM.Sync.Data.CitationReference();
                                    cref.AmtId = cRef.AmtId;
                                    cref.Id = cRef.FtmId;
                                    cref.ClientId = cRef.FtmId;

                                    IDbFact f = _dataManager.NextDB.DbFactManager.Get((int)cRef.FactId);
                                    if (f != null)
                                    {
                                        bool isRelFact = (f.FactType.FactClass & FactClassRelationship) == FactClassRelationship;
                                        cref.FactId = SyncTransforms.Default.GetFactCompositeId((int)cRef.FactId, isRelFact, person.ID);
                                    }

                                    cref.Operation = OperationType.Delete;
                                    cit.References.Add(cref);
                                }
                        }
                    }

                    // The entry is added whatever branch was taken, so every unmatched cache entry
                    // yields exactly one citation in the output.
                    sPerson.Citations.Add(cit);
                    uniqueCitationHashes.Add(cit.Id);
                }
    }
  }
}
