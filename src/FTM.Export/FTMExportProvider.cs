/*
 * Writes genealogy data from an open source file into a new .ftm database in one of two ways. One
 * way clones the whole file and deletes what must not travel; the other copies records table by
 * table through the data managers. DoInitExport first removes any existing output file,
 * DoQuickExport handles the unfiltered case, and DoExport runs the Process methods inside one
 * transaction in a fixed order. Earlier steps fill shared lists that later steps read to decide
 * which linked records to keep: people made private, queued fact keys, and the fact, place,
 * citation and master source IDs in use. Media files found on disk go into _mediaFilesToZip under
 * unique relative entry names, and the output's media paths are rewritten to match them.
 */
using FTM.Data;
using FTM.Data.DB;
using FTM.Data.NextDB.Objects;
using FTM.Shared;
using FTM.Shared.Controls.ImageProcessing;
using MyFamily.Shared;
using TaldaTor.Shared;
using TaldaTor.Shared.Interfaces;
using FactClass = TaldaTor.Shared.Interfaces.FactTypeInfo;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FTM.Export
{
	/// <summary>
	/// Provides methods and properties used to export data to a specified FTM file
	/// </summary>
	public class FTMExportProvider : ExportProvider
	{
		#region private member variables

        /// <summary>
        /// Database interface for the file we are exporting to
        /// </summary>
		private FTM.Data.NextDB.IFtmDatabaseNext _dbOutput = null;
        /// <summary>
        /// Storage handle for the output file. OpenDB opens it and DoExport creates it; CloseDB, or
        /// the end of DoExport, closes it and sets it back to null.
        /// </summary>
        private FTM.Data.DB.IFtmFileDatabase _dbStorage = null;

        private FTM.Data.DB.IDbAnalyzer _analyzer = null;

        /// <summary>
        /// IDs of the facts ProcessFacts wrote to the output. ProcessSources keeps a citation link
        /// only if its LinkId is listed here when exporting part of the file or excluding living
        /// people, and ProcessMedia uses it to filter links on facts.
        /// </summary>
        private List<int> _listFactIsUsed;
        /// <summary>
        /// Master source IDs referenced by exported citations. ProcessSources fills it only in
        /// selected-item mode, and the master source pass and ProcessMedia read it under the same
        /// condition.
        /// </summary>
        private List<int> _listMasterSourcesUsed;
        /// <summary>
        /// Citation IDs referenced by exported citation links, stored as both key and value so
        /// ContainsKey gives a fast lookup. It is allocated in ProcessSources only in selected-item
        /// mode, and ProcessWebLinks and ProcessMedia read it only behind a selected-items check.
        /// </summary>
        private Dictionary<int, int> _listCitationsUsed;

        /// <summary>
        /// Place IDs of the facts written by ProcessFacts. It is recreated there for selected-item
        /// exports, and ProcessPlaces copies only these places in that mode.
        /// </summary>
        private List<int> _listPlacesUsed;

        /// <summary>
        /// Keys of (source type, source ID, fact type) queued by ProcessPeople and
        /// ProcessRelationships and read by ProcessFacts. DoExport creates the set before those
        /// steps and clears it right after ProcessFacts.
        /// </summary>
        private HashSet<FactRetrieveKey> _factsToRetrieve = null;
        /// <summary>
        /// Facts count to retrieve.
        /// </summary>
        private int _factsCount = 0;

        /// <summary>
        /// SQLite-level helper opened by OpenDB on the output file. The quick-export helpers use it
        /// for bulk row deletes, for dropping tables, triggers and indexes, for record counts and
        /// for rewriting media paths.
        /// </summary>
        private FTM.Data.DB.IDataExportProvider _exporter = null;
		
		/// <summary>
		/// Set to true in ProcessPeople when NewHomePerson is positive and matches a person
		/// actually inserted. ProcessSettings then uses NewHomePerson instead of the source file's
		/// home person.
		/// </summary>
		private bool _newHomePersonIsValid = false;

        /// <summary>
        /// Text searched for in dynamic filter item SQL. ProcessPersonFilters skips every filter
        /// that has an item whose FilterItemSQL contains it.
        /// </summary>
        private const string searchPatternForOldStaticFilter = "FilterItemList_";
		#endregion

		#region class initialization

        /// <summary>
        /// Construction only runs InitCode; no database is opened until an export method runs.
        /// </summary>
        public FTMExportProvider()
        {
            InitCode();
        }

        protected override string ExportFileExtension
        {
            get
            {
                return ".ftm";
            }
        }

        /// <summary>
        /// Performs initialization of any code needed for the class
        /// </summary>
        private void InitCode()
        {
            // Sets the inherited _performsPreProcess flag. DoExport is where this class reports
            // the end of pre-processing, through NotifyPreProcessCompleted.
            _performsPreProcess = true;
        }

		#endregion

        #region IFtmProvider members

        /// <summary>
        /// Deletes any earlier output file so that both paths write to a fresh path: DoQuickExport
        /// backs the source up to it, and DoExport creates new storage there.
        /// </summary>
        protected override bool DoInitExport()
        {
            // first delete the output database
            if (File.Exists(_outputDataFile))
            {
                // An IOException from the delete is caught and ignored, and the method returns
                // true either way, so the old file remains in that case. Other exception types,
                // such as UnauthorizedAccessException, are not caught here.
                try
                {
                    File.Delete(_outputDataFile);
                }
                catch (IOException)
                { }
            }

            return true;
        }

        /// <summary>
        /// True when a FileConverter is set and its target version is exactly 20170505 or at least
        /// 20170913; a target of 20170700 falls in the gap and gives false. Without a converter the
        /// result is false, unlike IsExportToFTM2019AndHigher. ProcessMedia reads it to decide
        /// whether a media backup name carries the media ID.
        /// </summary>
        private bool IsExportToFTM2017AndHigher
        {
            get
            {
                bool result = false;
                if (FileConverter != null)
                {
                    int version = FileConverter.Target.FileVersion;
                    result = (version == 20170505 || version >= 20170913);
                }

                return result;
            }
        }

        /// <summary>
        /// True unless a FileConverter targets a version below 20190708, so an export without a
        /// converter counts as supporting sticky notes. DoQuickExport passes the negation to
        /// RemoveStickyNotes: unsupported targets lose sticky-note filters outright, while
        /// supported ones only have them invalidated.
        /// </summary>
        private bool IsTargetSupportsStickyNotes
        {
            get
            {
                bool result = true;
                if (FileConverter != null)
                {
                    result = FileConverter.Target.FileVersion >= 20190708;
                }

                return result;
            }
        }

        /// <summary>
        /// Determine if the file we are exporting to needs to support the tagging/media feature
        /// </summary>
        private bool IsExportToFTM2019AndHigher
        {
            // With a converter, the result compares the target version against 20190614; for
            // example, 20190700 yields true and 20190600 yields false. QuickCopyMedia passes this
            // result on to MakeMediaRelative.
            get
            {
                bool result = false;
                if (FileConverter != null)
                {
                    result = FileConverter.Target.FileVersion >= 20190614;
                }
                else
                {
                    // FileConverter is not used when we export entire file
                    result = true;
                }

                return result;
            }
        }

        /// <summary>
        /// Fast path that clones the whole source database with FullBackupTo, reopens the copy
        /// through OpenDB and deletes whatever the options exclude, instead of copying record by
        /// record. It applies only to whole-file exports that include living people and private
        /// facts, have no selected-items filter, and do not need private media removed while media
        /// is included. In every other case it returns false before creating any output.
        /// </summary>
        protected override bool DoQuickExport()
        {
            // if additional processing is needed, just return false
            if (!_doEntireFile || _includeOnlySelectedItems
                 || !_includeLivingPeople || !_includePrivateFacts
                 || (!_includePrivateMedia && _includeMedia))
            {
                return false;
            }

            // since we are exporting whole file, just copy
            string fileName = _dataManager.FileName;

            // The returned handle is closed, when not null, before OpenDB opens the same file
            // again through new providers.
            FTM.Data.NextDB.IFtmDatabaseNext outDb = _dataManager.NextDB.FullBackupTo(_outputDataFile);
            outDb?.Close();

            // we need to make this writeable
            System.IO.FileInfo destInfo = new System.IO.FileInfo(_outputDataFile);
            // Clearing IsReadOnly before OpenDB lets the deletions and drops below write to the
            // copy.
            destInfo.IsReadOnly = false;

            // Opens _dbStorage, _dbOutput and _exporter on the copied file. Every helper called
            // below goes through _exporter, so this call must come before them.
            OpenDB(_outputDataFile);

            // When media is included, the media rows stay and QuickCopyMedia rewrites their paths
            // relative to the new media folder. Otherwise the media file and media link rows are
            // deleted and the exporter resets the media counts.
            if (_includeMedia)
            {
                QuickCopyMedia();
            }
            else
            {
                DeleteTableRows(FTM.Data.DB.DbMediaFile.Table.TableName, null);
                DeleteTableRows(FTM.Data.DB.DbMediaLink.Table.TableName, null);
                ResetMediaCounts();
            }

            if (!_includeTasks)
            {
                DeleteTableRows(FTM.Data.DB.DbTask.Table.TableName, null);
                // Tag links whose LinkTableID is 9 are removed together with the tasks; other tag
                // links remain.
                DeleteTableRows(FTM.Data.DB.DbTagLink.Table.TableName, "LinkTableID = 9");
            }

            if (!_includePublications)
            {
                DeleteTableRows(FTM.Data.DB.DbPublication.Table.TableName, null);
            }
            else
            {
                // When publications are included, only the ones the exporter treats as hidden are
                // removed.
                DeleteHiddenPublications();
            }

            if (!_includePrivateNotes)
            {
                // The filter private = 1 removes private notes only; public notes stay in the
                // copy.
                DeleteTableRows(FTM.Data.DB.DbNote.Table.TableName, "private = 1");
            }

            if (!_includeStickyNotes)
            {
                // The notes themselves are always removed here. The argument decides whether
                // filters that depend on them are deleted or only invalidated.
                RemoveStickyNotes(!IsTargetSupportsStickyNotes);
            }
                
            // Change-log, sync and journal data are stripped whatever the options are.
            RemoveChangeLog();
            RemoveSync();
            RemoveJournal();

            // Each count comes from the copied table and is reduced by one before it is stored; a
            // person table holding 101 rows gives _numInds = 100. The four increment notifications
            // follow once all counts are set, and then the finished notification.
            _numInds = Convert.ToInt32(GetTableCount(FTM.Data.DB.DbPerson.Table.TableName, null)) - 1;
            _numFamilies = Convert.ToInt32(GetTableCount(FTM.Data.DB.DbRelationship.Table.TableName, null)) - 1;
            _numSources = Convert.ToInt32(GetTableCount(FTM.Data.DB.DbMasterSource.Table.TableName, null)) - 1;
            _numMedia = Convert.ToInt32(GetTableCount(FTM.Data.DB.DbMediaFile.Table.TableName, null)) - 1;

            NotifyIncrementedIndividuals();
            NotifyIncrementedFamilies();
            NotifyIncrementedSources();
            NotifyIncrementedMedia();
            NotifyExportWorkFinished();

            // Exporter and storage are closed before the existence check, and that check becomes
            // the method's result.
            CloseDB();

            return File.Exists(_outputDataFile);
        }

        /// <summary>
        /// Drops every table the exporter lists as a sync table except sync_person, then drops
        /// sync_person separately. This way sync_person is always dropped last, whether or not the
        /// list contains it.
        /// </summary>
        private void RemoveSync()
        {
            foreach (var name in _exporter.GetSyncTablesNames())
            {
                if (name != "sync_person")
                {
                    _exporter.DropTableIfExists(name);
                }
            }
            _exporter.DropTableIfExists("sync_person");
        }

        /// <summary>
        /// Deletes six named settings rows one at a time, then drops the three Changes_Deleted
        /// triggers and the Journal index before the Journal and Versions tables. Each drop is an
        /// if-exists drop, so a file that lacks any of these objects still goes through.
        /// </summary>
        private void RemoveJournal()
        {
            // remove settings related to sync and journaling
            DeleteTableRows(FTM.Data.DB.DbSetting.Table.TableName, "name = 'TreeVaultAutoBackup'");
            DeleteTableRows(FTM.Data.DB.DbSetting.Table.TableName, "name = 'LastFileLocationURI'");
            DeleteTableRows(FTM.Data.DB.DbSetting.Table.TableName, "name = 'LastMachine'");
            DeleteTableRows(FTM.Data.DB.DbSetting.Table.TableName, "name = 'LastTreeVaultLogin'");
            DeleteTableRows(FTM.Data.DB.DbSetting.Table.TableName, "name = 'TreeVaultIncludeMedia'");
            DeleteTableRows(FTM.Data.DB.DbSetting.Table.TableName, "name = 'TreeVaultSyncMedia'");

            _exporter.DropTriggerIfExists("Changes_Deleted_INSERT");
            _exporter.DropTriggerIfExists("Changes_Deleted_DELETE");
            _exporter.DropTriggerIfExists("Changes_Deleted_UPDATE");
            _exporter.DropIndexIfExists("IX_Journal_VERSION_TBLNAME_ID");
            _exporter.DropTableIfExists("Journal");
            _exporter.DropTableIfExists("Versions");
        }

        /// <summary>
        /// Empties both change-command tables but keeps the tables themselves, unlike the sync and
        /// journal tables, which are dropped.
        /// </summary>
        private void RemoveChangeLog()
        {
            DeleteTableRows("ChangeCommand", null);
            DeleteTableRows("ChangeMacroCommand", null);
        }

        /// <summary>
        /// Removes sticky notes from file.
        /// Filters that testing for sticky note conditions are removed as well.
        /// </summary>
        /// <param name="removeFiltersWithStickyNoteConditions">Defines if need to remove all filters that uses sticky notes as condition. Otherwise all related filters are invalidated (to avoid errors loading in FTM)</param>
        private void RemoveStickyNotes(bool removeFiltersWithStickyNoteConditions)
        {
            // Every sticky-note row goes first; the remaining steps deal with dynamic filters that
            // depend on sticky notes.
            DeleteTableRows(NextDbStickyNoteMetaData.Table.TableName, null);
            // The mask is ANDed with each filter item's TableDependencyMask, and a filter counts
            // as related when the result is nonzero for any of its items.
            string tableDependecyMask = 549755813888L.ToString();
            // The subquery reads FilterIDs from the item table and is evaluated again inside each
            // delete below. The item rows must therefore still exist while the result sets and
            // filters that depend on them are deleted.
            string filtersRelatedClause = "(select FilterID from " +
                DbDynamicFilterItem.Table.TableName + " where(TableDependencyMask & " + tableDependecyMask + ")<> 0)";
            // Cached result sets of related filters are removed in both branches.
            DeleteTableRows("DynamicFilterResultSet", "DynamicFilterID in " + filtersRelatedClause);
            if (removeFiltersWithStickyNoteConditions)
            {
                // Filters are deleted before their items because the subquery reads the item
                // table. Deleting the items first would make the subquery empty and leave the
                // filter rows behind.
                DeleteTableRows(DbDynamicFilter.Table.TableName, "ID in " + filtersRelatedClause);
                DeleteTableRows(DbDynamicFilterItem.Table.TableName, "FilterID in " + filtersRelatedClause);
            }
            else
            {
                string clause = "ID in " + filtersRelatedClause;
                // Targets that support sticky notes keep the filters, but the exporter invalidates
                // the same filter IDs that the clause selects.
                _exporter.InvalidateFilters(clause);
            }
        }

        /// <summary>
        /// Opens storage and the data provider on _outputDataFile and the SQLite export provider on
        /// the fileName argument. DoQuickExport passes _outputDataFile, so all three address the
        /// same file. The result is the exporter's Open result.
        /// </summary>
        protected bool OpenDB(string fileName)
        {
            _dbStorage = FTM.Data.NextDB.DbProviderFactory.Default.CreateStorageProvider(_outputDataFile);
            _dbStorage.Open();
            _dbOutput = FTM.Data.NextDB.DbProviderFactory.Default.CreateDataProvider(_dbStorage, true);            
            _exporter = new FTM.Data.DB.SQLite.SQLiteProviderFactory().CreateDataExportProvider(fileName);
            return _exporter.Open();
        }

        /// <summary>
        /// Closes exporter and storage and nulls both fields, so a second call does nothing;
        /// _dbOutput keeps its reference.
        /// </summary>
        protected void CloseDB()
        {
            if (_exporter != null)
            {
                _exporter.Close();
                _exporter = null;
            }

            if (_dbStorage != null)
            {
                _dbStorage.Close();
                _dbStorage = null;
            }
        }

        /// <summary>
        /// These wrappers pass straight through to _exporter, so OpenDB must have run first;
        /// otherwise _exporter is null.
        /// </summary>
        protected long GetTableCount(string tableName, string filterExpression)
        {
            return _exporter.GetRecordCount(tableName, filterExpression);
        }

        protected void DeleteTableRows(string tableName, string filterExpression)
        {
            _exporter.DeleteRecords(tableName, filterExpression);
        }

        protected void ResetMediaCounts()
        {
            _exporter.ResetMediaCounts();
        }

        // delete any publications that are not selected for this export
        protected void DeleteHiddenPublications()
        {
            _exporter.DeleteHiddenPublications();
        }

        /// <summary>
        /// Makes sure the media folder next to the output exists, then has the exporter rewrite
        /// media paths relative to that folder's name. _mediaFilesToZip is passed by reference so
        /// the exporter can create or fill it. When UseWatermarkForMedia is set, the exporter then
        /// removes watermark IDs from the media rows.
        /// </summary>
        private void QuickCopyMedia()
        {
            string newDirectory = GetMediaDirectory(_outputDataFile);
            if (!Directory.Exists(newDirectory))
            {
                Directory.CreateDirectory(newDirectory);
            }

            System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(newDirectory);
            _exporter.MakeMediaRelative(_origMediaDirectory, dirInfo.Name, FileConverter?.Target, ref _mediaFilesToZip, IsExportToFTM2019AndHigher);
            if (UseWatermarkForMedia)
            {
                _exporter.RemoveWatermarkIdsFromMedia();
            }

        }

        /// <summary>
        /// Record-by-record export into newly created storage, where the order of the Process calls
        /// matters. People and relationships queue the fact keys that ProcessFacts reads, and
        /// ProcessFacts records the used facts and places needed by ProcessPlaces and
        /// ProcessSources. ProcessSources records the citations and master sources that
        /// ProcessWebLinks and ProcessMedia filter on, and ProcessPeople decides whether
        /// NewHomePerson is valid for ProcessSettings.
        /// </summary>
        protected override bool DoExport()
        {
			_dbStorage = FTM.Data.NextDB.DbProviderFactory.Default.CreateStorageProvider(_outputDataFile);
            _dbStorage.Create(false, false, true, false, true);
			_dbOutput = FTM.Data.NextDB.DbProviderFactory.Default.CreateDataProvider(_dbStorage, true);
			
            // Runs before the counts below, which read _people and _relationships.
            FilterPeopleToProcess();

            int numSources = 0;
            int numMedia = 0;
            
            int numPeople = _people != null ? _people.Count : 0;
            int numRelationships = _relationships != null ? _relationships.Count : 0;
            if (_includeMedia)
            {
                numMedia = _dbFrom.DbMediaFileManager.ObjectsCount;
            }

            numSources = _dbFrom.DbMasterSourceManager.ObjectsCount;

            // Progress estimate that weights each person five times and each relationship three
            // times. For example, 10 sources, no media, 100 people and 40 relationships give 10 +
            // 0 + 500 + 120 = 630.
            NotifyPreProcessCompleted(numSources + numMedia + (5 * numPeople) + (3 * numRelationships));

            // Created here because ProcessPeople and ProcessRelationships add keys to it inside
            // the transaction below.
            _factsToRetrieve = new HashSet<FactRetrieveKey>();

            _dbOutput.Importing = true;
            // Everything from categories to person filters goes through one transaction and is
            // written by the single Commit at its end.
            using (var transaction = _dbOutput.BeginTransaction(true))
            {

                ProcessCategories();
                ProcessNotes();
                ProcessPeople();
                NotifyPhaseCompleted();

                ProcessRelationships();
                NotifyPhaseCompleted();

                if (IncludeTasks)
                {
                    ProcessTasks();
                }

                if (IncludeStickyNotes)
                {
                    ProcessStickyNotes();
                }
                
                if (IncludePublications)
                {
                    ProcessPublications();
                }
                // Once people and relationships have added their queued facts to _factsCount, the
                // estimate is replaced with single weights plus the fact total. For example, 10 +
                // 0 + 100 + 40 + 900 facts gives 1050.
                NotifyRecordsToProcessUpdated(numSources + numMedia + numPeople + numRelationships + _factsCount);

                // Fact types are copied before the facts that refer to them.
                ProcessFactTypes();
                ProcessFacts();
                
                // The queued keys have no further use once all facts are written.
                _factsToRetrieve.Clear();

                // Places and sources read _listPlacesUsed and _listFactIsUsed from ProcessFacts,
                // so they must run after it.
                ProcessPlaces();
                ProcessSources();
                NotifyPhaseCompleted();

                // Runs after ProcessSources because, in selected-item mode, it tests
                // _listCitationsUsed, which ProcessSources fills.
                ProcessWebLinks();

                if (_includeMedia)
                {
                    ProcessMedia();
                    NotifyPhaseCompleted();
                }

                ProcessSettings();

                ProcessPersonFilters();
                
                transaction.Commit();
            }
            _dbOutput.Importing = false;
            
            // Indexes are built after the commit and after Importing is reset; then storage is
            // closed and released.
            _dbStorage.IndexTables();
            _dbStorage.Close();
            _dbStorage = null;
            NotifyExportWorkFinished();
            return true;
        }

        protected override void DoCleanup(bool success)
        {
        }
		
        private void _analyzer_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// Copies all fact types from one file to another
        /// </summary>
        private void ProcessFactTypes()
        {
            // Only IDs the output lacks are inserted, so fact types already present in the new
            // file are not duplicated. Every source fact type is copied, whether used or not.
            foreach (FTM.Data.DB.IDbFactType factType in _dbFrom.DbFactTypeManager.EnumerateAllObjects())
            {
                if (!_dbOutput.DbFactTypeManager.ContainsObject(factType.ID))
                {
                    _dbOutput.DbFactTypeManager.InsertObject(factType.Data);
                }
            }
        }


        /// <summary>
        /// A factType above zero returns only the person's facts of that type, while zero returns
        /// all of them. The person is read from _people, so personId must be a key there.
        /// </summary>
        private IEnumerable<IDbFact> GetFactsForPerson(int personId, int factType)
        {
            IDbPerson person = _people[personId];
            if (factType > 0)
                return person.GetFacts(factType);
            else
                return person.Facts;
        }

        /// <summary>
        /// Processes facts from source datafile into a destination datafile
        /// </summary>
        private void ProcessFacts()
        {
            // Reads every queued key, taking person facts through GetFactsForPerson and all facts
            // of a relationship, and writes each kept fact to the output. Plain inserts run as
            // background tasks, and any step that must read an inserted fact first waits for those
            // tasks. When private facts are excluded, the owner's preferred fact is moved to a
            // public fact of the same type or cleared, and the private fact is dropped; a private
            // name fact is kept with altered data instead.
            if (_listFactIsUsed == null)
            {
                _listFactIsUsed = new List<int>(_factsCount);
            }

            if (IncludeOnlySelectedItems)
            {
                // Recreated for each selected-items run; ProcessPlaces reads it only in that mode.
                _listPlacesUsed = new List<int>(_factsCount);
            }
            // TABLE_ID here and PERSON_TABLE_ID below hold the same person link table ID, which
            // tells person facts apart by their TableId.
            int TABLE_ID = NextDbPersonMetaData.Table.LinkTableID;
            List<Task> factInsertTasks = new List<Task>();
            if (_factsToRetrieve != null)
            {
                IDbPerson currentPerson = null;
                int PERSON_TABLE_ID = NextDbPersonMetaData.Table.LinkTableID;
                foreach (FactRetrieveKey factKey in _factsToRetrieve)
                {
                    IEnumerable<IDbFact> factsForRead = null;

                    // Get facts
                    if (factKey.SourceType == FactSourceType.Person)
                    {
                        factsForRead = GetFactsForPerson(factKey.SourceId, factKey.FactType);
                    }
                    else if (factKey.SourceType == FactSourceType.Relationship)
                    {
                        factsForRead = _relationships[factKey.SourceId].Facts;
                    }

                    // Process facts
                    foreach (IDbFact fact in factsForRead)
                    {
						// Cancelling only leaves the current key's fact loop. Each later key
						// breaks at its first fact, and the pending inserts are still awaited at
						// the end.
						if (IsCancelling)
                        {
                            break;
                        }
                        // Every fact read counts as processed, including those skipped below.
                        NotifyIncrementRecordsProcessed();

                        bool keepName = false;
                        // verify whether fact is a private fact
                        if (!IncludePrivateFacts && fact.Private)
                        {
                            IDbFact anotherFact = null;
                            // Private facts on a relationship whose fact type has the Event class
                            // bit are handled through both partners. Every other private fact
                            // takes the branch that looks up a person by the fact's LinkId.
                            if ((fact.LinkedDataObject is IDbRelationship) && ((fact.FactType.FactClass & (int)FactClass.Event) == (int)FactClass.Event))
                            {
                                // this is a relationship fact
                                // find if there's another one of this type that is not private
                                IDbRelationship relationship = _dbOutput.DbRelationshipManager.Get(fact.LinkId);
                                if (relationship != null)
                                {
                                    anotherFact = GetAnotherFact(relationship, fact);

                                    List<IDbPerson> relatedPeople = new List<IDbPerson>();

                                    if (relationship.Person1ID > 0)
                                    {
                                        relatedPeople.Add(_dbOutput.DbPersonManager.Get(relationship.Person1ID));
                                    }

                                    if (relationship.Person2ID > 0)
                                    {
                                        relatedPeople.Add(_dbOutput.DbPersonManager.Get(relationship.Person2ID));
                                    }

                                    // update preferred fact flags
                                    foreach (IDbPerson relatedPerson in relatedPeople)
                                    {
                                        // If a partner's preferred fact of this type is the
                                        // private fact, it is switched to the public alternative
                                        // when one exists, or cleared otherwise. Partners who
                                        // prefer a different fact are left alone.
                                        if (relatedPerson.GetFactPreferred(fact.FactTypeId) != null
                                            && relatedPerson.GetFactPreferred(fact.FactTypeId).ID == fact.ID
                                            && anotherFact != null)
                                        {
                                            relatedPerson.SetFactPreferred(anotherFact);
                                        }
                                        else if (relatedPerson.GetFactPreferred(fact.FactTypeId)?.ID == fact.ID)
                                        {
                                            relatedPerson.ClearFactPreferred(fact.FactTypeId);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // this is not a relationship fact
                                // find if theres another one of this type that is not private
                                currentPerson = _dbOutput.DbPersonManager.Get(fact.LinkId);
                                // The alternative is searched for even when currentPerson is null,
                                // in which case GetAnotherFact returns null.
                                anotherFact = GetAnotherFact(currentPerson, fact);
                                
                                // set the fact to be the preferred fact for person
                                // only if it's a person fact
                                if (currentPerson != null && fact.TableId == PERSON_TABLE_ID)
                                {
                                    // Only birth, death, marriage, sex and name facts are
                                    // considered, and of those only a fact that is the person's
                                    // preferred birth, death, marriage or sex fact is replaced or
                                    // cleared. A private name fact is kept further down instead.
                                    if (fact.FactTypeId == (int)FactTypeID.Birth
                                        || fact.FactTypeId == (int)FactTypeID.Death
                                        || fact.FactTypeId == (int)FactTypeID.Marriage
                                        || fact.FactTypeId == (int)FactTypeID.Sex
                                        || fact.FactTypeId == (int)FactTypeID.PersonName)
                                    {
                                        if (fact.ID == currentPerson.BirthFactId
                                            || fact.ID == currentPerson.DeathFactId
                                            || fact.ID == currentPerson.MarriageFactId
                                            || fact.ID == currentPerson.SexFactId)
                                        {
                                            if (anotherFact != null)
                                            {
                                                currentPerson.SetFactPreferred(anotherFact);
                                            }
                                            else
                                            {
                                                currentPerson.ClearFactPreferred(fact.FactTypeId);
                                            }
                                        }
                                    }
                                }
                            }

                            // The alternative is marked preferred twice: once on the source object
                            // that GetAnotherFact returned, and once on the output copy after the
                            // pending inserts finish, because that copy may still be waiting in a
                            // background task.
                            if (anotherFact != null)
                            {
                                anotherFact.IsPreferred = true;
                                // Waiting here makes sure the alternative fact, if it was queued
                                // for insertion, exists in the output before it is read back.
                                if (factInsertTasks.Count > 0)
                                {
                                    Task.WaitAll(factInsertTasks.ToArray());
                                    factInsertTasks.Clear();
                                }
                                
                                anotherFact = _dbOutput.DbFactManager.Get(anotherFact.ID);
                                // by this moment all facts must be insertet into export db
                                // touch anotherFact and set flag to custom bits
                                if (anotherFact != null)
                                {
                                    anotherFact.IsPreferred = true;
                                }
                            }

                            // private facts are skipped, except the name that must be preserved
                            if (currentPerson == null || fact.ID != currentPerson.NameFactId)
                            {
                                // Only a private fact that is the current person's name fact goes
                                // on; every other private fact stops here and is never recorded as
                                // used.
                                continue;
                            }
                            keepName = true;
                        }

                        // In a partial export, facts on people or relationships outside the
                        // exported sets are skipped. This check comes after the private handling,
                        // so the preferred-fact changes above still run for such facts.
                        if (!_doEntireFile && fact.TableId == TABLE_ID && !_people.ContainsKey(fact.LinkId))
                        {
                            continue;
                        }

                        if (!_doEntireFile && fact.TableId == NextDbRelationshipMetaData.Table.LinkTableID
                            && !_relationships.ContainsKey(fact.LinkId))
                        {
                            continue;
                        }

                        object[] fnewData = fact.Data;

                        // A kept private name is inserted at once with element 8 of its data set
                        // to "Private//", because the returned fact must become the person's
                        // preferred fact right away.
                        if (keepName)
                        {
                            // the name needs to be preserved because there's no other name
                            // set status bits and insert fact
                            fnewData[8] = "Private//";

                            IDbFact livingParentFact = _dbOutput.DbFactManager.InsertObject(fnewData);
                            currentPerson.SetFactPreferred(livingParentFact);
                        }
                        else
                        {
                            // Other facts are inserted in background tasks. fnewData is declared
                            // inside the loop body, so each task captures the variable of its own
                            // iteration.
                            factInsertTasks.Add(Task.Factory.StartNew(() =>
                            {
                                _dbOutput.DbFactManager.InsertObject(fnewData);
                            }));
                        }

                        // keep list of facts that are used
                        _listFactIsUsed.Add(fact.ID);

                        // Places are collected only in selected-item mode, and the Contains check
                        // keeps each place ID listed once.
                        if (IncludeOnlySelectedItems && !_listPlacesUsed.Contains(fact.PlaceID))
                        {
                            _listPlacesUsed.Add(fact.PlaceID);
                        }
                    }
                }
                // Every remaining background insert is awaited before the method returns, so later
                // steps see all the facts.
                if (factInsertTasks.Count > 0)
                {
                    Task.WaitAll(factInsertTasks.ToArray());
                    factInsertTasks.Clear();
                }
            }
        }

        /// <summary>
        /// Returns the first fact of the same type on the container that has a different ID and is
        /// not private, read again by ID from the source file. It returns null when no such fact
        /// exists or the container is null. Callers pass containers from the output file while the
        /// facts come from the source file, so the two must share IDs.
        /// </summary>
        private IDbFact GetAnotherFact(IDbDataObject factContainer, IDbFact fact)
        {

            IDbFact anotherFact = null;
            // find if theres another one of this type that is not private
            if (factContainer != null)
            {
                var facts = _dbFrom.DbFactManager.GetFacts(factContainer, fact.FactTypeId);
                if (facts != null && facts.Count > 0)
                {
                    foreach (var factForSearch in facts)
                    {
                        if (factForSearch.ID != fact.ID && !factForSearch.Private)
                        {
                            anotherFact = _dbFrom.DbFactManager.Get(factForSearch.ID);
                            break;
                        }
                    }
                }
            }

            return anotherFact;
        }

        /// <summary>
        /// Processes publications
        /// </summary>
        private void ProcessPublications()
        {
            // Copies every publication without filtering, buffering them in a list first;
            // cancellation stops the copy before the next insert.
            IList<IDbPublication> items = new List<IDbPublication>();
            foreach (IDbPublication publication in _dbFrom.DbPublicationManager.EnumerateAllObjects())
            {
                items.Add(publication);
            }

            if (items != null)
            {
                foreach (IDbPublication publication in items)
                {
					if (IsCancelling)
                    {
                        return;
                    }

                    _dbOutput.DbPublicationManager.InsertObject(publication.Data);
                }
            }
        }

        /// <summary>
        /// Processes web links
        /// </summary>
        private void ProcessWebLinks()
        {
            // Web links are buffered first. In selected-item mode, links on people outside _people
            // and links on citations missing from _listCitationsUsed are dropped, and links on any
            // other table are kept.
            IList<IDbWebLink> items = new List<IDbWebLink>();
            foreach (IDbWebLink weblink in _dbFrom.DbWebLinkManager.EnumerateAllObjects())
            {
                items.Add(weblink);
            }

            foreach (IDbWebLink weblink in items)
            {
                if (IsCancelling)
                {
                    return;
                }

                if (_includeOnlySelectedItems)
                {
                    if ( (weblink.TableId == NextDbPersonMetaData.Table.LinkTableID 
                            && !_people.ContainsKey(weblink.LinkId))
                            || (weblink.TableId == NextDbSourceMetaData.Table.LinkTableID 
                            && !_listCitationsUsed.ContainsKey(weblink.LinkId)))
                    {
                        continue;
                    }
                }

                _dbOutput.DbWebLinkManager.InsertObject(weblink.Data);
            }
        }

        /// <summary>
        /// Processes settings
        /// </summary>
        private void ProcessSettings()
        {
            // Writes the output's home person with its name, sex and picture, then copies the
            // background setting.
            if (IsCancelling)
            {
                return;
            }

            try
            {
                // NewHomePerson is used only if ProcessPeople actually inserted that person.
                // Otherwise the source file's home person is carried over when it was exported.
                if (_newHomePersonIsValid)
                {
                    // set the new home person
                    _dbOutput.DbSettingsManager.HomePerson = NewHomePerson;
                    // The person and the name fact are both read from the source file; a missing
                    // name fact gives an empty name.
                    IDbPerson homePerson = _dbFrom.DbPersonManager.Get(NewHomePerson);
                    
                    // set the home person information for the new home person
                    if (homePerson != null)
                    {
                        _dbOutput.DbSettingsManager.HomePersonSex = FTM.Shared.Utils.TranslateSex(homePerson.Sex);
                        IDbFact name = _dbFrom.DbFactManager.Get(homePerson.NameFactId);
                        _dbOutput.DbSettingsManager.HomePersonName = name?.Text ?? string.Empty;

                        // get home person picture from cropped thumbnail only if there's one
                        IDbMediaFile mediaFile = homePerson.PreferredMediaFile;
                        // With a crop shape, the picture is rendered from the media file cut to
                        // that rectangle, but only when the file exists on disk. Without a crop
                        // shape, the stored thumbnail is used, and with no preferred media the
                        // picture stays unset.
                        if (mediaFile != null)
                        {
                            TaldaTor.Shared.ICropShape cropShape = homePerson.PreferredMediaFileCrop;
                            if (cropShape != null)
                            {
                                if (!string.IsNullOrEmpty(mediaFile.FileName) && File.Exists(mediaFile.FileName))
                                {
                                    _dbOutput.DbSettingsManager.HomePersonPicture = ImageUtils.GetProfileBitmap(mediaFile.FileName,
                                                                                                                    new Rectangle(cropShape.X,
                                                                                                                                cropShape.Y,
                                                                                                                                cropShape.Width,
                                                                                                                                cropShape.Height)
                                                                                                                    );
                                }
                            }
                            else
                            {
                                _dbOutput.DbSettingsManager.HomePersonPicture = mediaFile.Thumbnail;
                            }
                        }
                    }
                }
                else
                {
                    // make sure home person is valid based on filtering
                    int validPerson = 0;
                    // In selected-item mode the source home person counts only if it is among the
                    // exported people; otherwise it is taken as it is. A result of 0 leaves all
                    // home person settings unset.
                    if (_includeOnlySelectedItems)
                    {
                        if (_people.ContainsKey(_dbFrom.DbSettingsManager.HomePerson))
                        {
                            validPerson = _dbFrom.DbSettingsManager.HomePerson;
                        }
                    }
                    else
                    {
                        validPerson = _dbFrom.DbSettingsManager.HomePerson;
                    }

                    if (validPerson > 0)
                    {
                        // currently FTM only uses one file setting tables
                        // since we are not changing any settings other than just the background image from the old file
                        // we don't add any entries to the settings tables, we just update the Static table
                        // we only need to do this if the home person was not specified
                        _dbOutput.DbSettingsManager.HomePerson = validPerson;
                        _dbOutput.DbSettingsManager.HomePersonName = _dbFrom.DbSettingsManager.HomePersonName;
                        _dbOutput.DbSettingsManager.HomePersonSex = _dbFrom.DbSettingsManager.HomePersonSex;
                        _dbOutput.DbSettingsManager.HomePersonPicture = _dbFrom.DbSettingsManager.HomePersonPicture;
                    }
                }

                // The background is copied in both cases. An exception earlier in the try skips
                // it, though, because the catch below ignores every exception.
                _dbOutput.DbSettingsManager.Background = _dbFrom.DbSettingsManager.Background;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Processes tasks
        /// </summary>
        private void ProcessTasks()
        {
            // Whole-file exports copy every task. Partial exports collect the tasks of each
            // exported person, plus unlinked tasks unless IncludeOnlySelectedItems is set.
            List <IDbTask> tasks = null;

            if (_doEntireFile)
            {
                tasks = new List<IDbTask>();
                foreach (IDbTask task in _dbFrom.DbTaskManager.EnumerateAllObjects())
                {
                    tasks.Add(task);
                }
            }
            else
            {
                tasks = new List<IDbTask>();
                foreach (IDbPerson p in _people.Values)
                {
                    tasks.AddRange(_dbFrom.DbTaskManager.GetTasks(p));
                }
                // if we're not filtering, we include unlinked tasks
                if (!IncludeOnlySelectedItems)
                {
                    tasks.AddRange(_dbFrom.DbTaskManager.GetUnlinkedTasks());
                }
            }

            // Task IDs are recorded only for partial exports, because whole-file exports keep
            // every task tag link.
            if (tasks != null && tasks.Count > 0)
            {
                List<int> taskids = new List<int>();

                // insert tasks first
                foreach (IDbTask task in tasks)
                {
                    if (task != null)
                    {
                        _dbOutput.DbTaskManager.InsertObject(task.Data);
                        if (!_doEntireFile)
                        {
                            taskids.Add(task.ID);
                        }
                    }
                }

                // now we do the taglinks, but only those we need to
                foreach (IDbTagLink tag in _dbFrom.DbTagLinkManager.EnumerateAllObjects())
                {
                    // Only tag links on the task table are considered. In a partial export a link
                    // is kept only when its LinkId is one of the inserted tasks, and each check
                    // scans the taskids list.
                    if (tag.TableId == NextDbTaskMetaData.Table.LinkTableID)
                    {
                        if (!_doEntireFile)
                        {
                            int id = tag.LinkId;
                            if (!taskids.Contains(id))
                            {
                                continue;
                            }
                        }
                        _dbOutput.DbTagLinkManager.InsertDataObject(tag.Data);
                    }
                }
            }
        }

        private void ProcessStickyNotes()
        {
            // Copies every sticky note, or in selected-item mode only those whose PersonID is an
            // exported person.
            foreach (IDbStickyNote sticky in _dbFrom.DbStickyNoteManager.EnumerateAllObjects())
            {
                if (IncludeOnlySelectedItems)
                {
                    if (!_people.ContainsKey((int)sticky.PersonID))
                    {
                        continue;
                    }
                }

                _dbOutput.DbStickyNoteManager.InsertDataObject(sticky.Data);
            }
        }

        /// <summary>
        /// Processes categories
        /// </summary>
        private void ProcessCategories()
        {
            // Tags are copied first in DoExport, and IDs the output already contains are skipped,
            // as with fact types.
            foreach (IDbTag category in _dbFrom.DbTagManager.EnumerateAllObjects())
            {
                if (!_dbOutput.DbTagManager.ContainsObject(category.ID))
                {
                    _dbOutput.DbTagManager.InsertObject(category.Data);
                }
            }
        }

        /// <summary>
        /// Processes places
        /// </summary>
        private void ProcessPlaces()
        {
            // Without selected-item mode every place is copied; with it, only the places
            // ProcessFacts recorded are copied, so ProcessFacts must run first.
            foreach (IDbPlace place in _dbFrom.DbPlaceManager.EnumerateAllObjects())
            {
                if (!IncludeOnlySelectedItems || _listPlacesUsed.Contains(place.ID))
                {
                    _dbOutput.DbPlaceManager.InsertObject(place.Data);
                }
            }
        }

        /// <summary>
        /// Processes notes
        /// </summary>
        private void ProcessNotes()
        {
            // For partial exports, notes are gathered from exported people, their facts, their
            // relationships and those relationships' facts. Union drops repeated entries, such as
            // a relationship reached from both partners, as far as the note objects compare equal.
            IEnumerable<IDbNote> notes;
            if (!_doEntireFile)
            {
				// we need all notes on person, relationship, facts of person or relationship
                notes = _people.Values.SelectMany(p => p.Notes)
                    .Union(_people.Values.SelectMany(p => p.Facts).SelectMany(f => _dbFrom.DbNoteManager.GetNotes(f)))
                    .Union(_people.Values.SelectMany(p => p.Relationships).SelectMany(r => _dbFrom.DbNoteManager.GetNotes(r)))
                    .Union(_people.Values.SelectMany(p => p.Relationships).SelectMany(r => r.Facts).SelectMany(rf => _dbFrom.DbNoteManager.GetNotes(rf)));
            }
            else
            {
                notes = _dbFrom.DbNoteManager.EnumerateAllObjects();
            }
			
            // Private notes are dropped unless IncludePrivateNotes is set, and TakeWhile ends the
            // copy at the first note reached after cancelling begins.
            foreach (IDbNote note in notes.Where(n => IncludePrivateNotes || (n.Private == false))
                .TakeWhile(note => !IsCancelling))
            {
                _dbOutput.DbNoteManager.InsertObject(note.Data);
            }
        }

        /// <summary>
        /// Processes people
        /// </summary>
        private void ProcessPeople()
        {
            // With no people, the method returns before queuing any person facts or changing
            // _factsCount.
            if (_people == null)
            {
                return;
            }

            // we need to do some special things to process living people
            IDbPerson p;
            IDbFact factParent = null;
            IPersonName PN = null;
            NameAuthority na = new NameAuthority();
            na.ParseFailure += (object sender, NameParseEventArgs e) =>
            {
                // do nothing, keep errors quiet.
            };
            

            // When living people are excluded, each person for whom IsLiving(true) holds is
            // recorded, along with the marriage facts of all their relationships keyed by fact ID.
            // Other people later drop those facts as their preferred marriage.
            Dictionary<int, IDbPerson> livingPeopleIdsDictionary = new Dictionary<int, IDbPerson>();
            Dictionary<int, IDbFact> spouseFactsDictionary = new Dictionary<int, IDbFact>();
            if (!IncludeLivingPeople)
            {                
                foreach (IDbPerson nextPerson in _people.Values)
                {
                    if (nextPerson.IsLiving(true))
                    {
                        livingPeopleIdsDictionary.Add(nextPerson.ID, nextPerson);
                        foreach (IDbRelationship relRelationship in nextPerson.Relationships)
                        {
                            foreach (IDbFact factSpouse in relRelationship.GetFacts((int)FactTypeID.Marriage))
                                if (!spouseFactsDictionary.ContainsKey(factSpouse.ID))
                                    spouseFactsDictionary.Add(factSpouse.ID, factSpouse);
                        }
                    }
                }
            }

            // _factsCount starts as the number of facts on the exported people, leaving out living
            // people when they are excluded. Queued living-person facts and relationship facts are
            // added to it later.
            if (IncludeLivingPeople)
            {
                 _factsCount = _dataManager.NextDB.DbFactManager.GetFactCountAssociatedWithPersons(_people.Keys.ToList());
            }
            else
            {
                // A left join that keeps the people with no living match; for example, people 1, 2
                // and 3, of whom 2 is living, give 1 and 3.
                var nonLivingPersonsIds = from personId in _people.Keys
                          join livingPersonId in livingPeopleIdsDictionary.Keys
                                on personId equals livingPersonId into personsGroup
                          where !personsGroup.Any()
                          select personId;

                _factsCount = _dataManager.NextDB.DbFactManager.GetFactCountAssociatedWithPersons(nonLivingPersonsIds.ToList());
            }

            foreach (IDbPerson person in _people.Values)
            {
                if (_isCancelling)
                {
                    return;
                }

                // we can't link to relationship twice and we can't have distinct preferred and child relationships so this is the workaround
                int insertParentRhip = -1;
                int insertSpouseRhip = -1;

               
                // In a partial export, a preferred child or spouse relationship that is not
                // exported is marked with 0, so the inserted copy's preference is reset below; -1
                // means the preference is left as it is. A reset spouse relationship also clears
                // the preferred marriage fact.
                if (!_doEntireFile && person.PreferredChildRelationshipId > 0
                                    && person.PreferredChildRelationship != null
                                    && !_relationships.ContainsKey(person.PreferredChildRelationship.RelationshipId))
                {
                    insertParentRhip = 0;
                }
                if (!_doEntireFile && person.PreferredRelationshipId > 0
                                    && !_relationships.ContainsKey(person.PreferredRelationshipId))
                {
                    insertSpouseRhip = 0;
                }

                bool keepName;
                // For a living person only facts of type 48 are queued, and only when a preferred
                // sex fact exists; each such key adds one to _factsCount. The name fact is written
                // directly below, from the preferred name fact.
                if (!IncludeLivingPeople && livingPeopleIdsDictionary.ContainsKey(person.ID))
                {
                    keepName = true;

                    factParent = person.GetFactPreferred((int)FactTypeID.PersonName);
                    if (person.GetFactPreferred((int)FactTypeID.Sex) != null)
                    {
                        _factsCount++;
                        _factsToRetrieve.Add(new FactRetrieveKey(FactSourceType.Person, person.ID, 48));
                    }
                }
                else
                {
                    keepName = false;
                    // Non-living people, or all people when living ones are included, queue every
                    // fact using fact type 0.
                    _factsToRetrieve.Add(new FactRetrieveKey(FactSourceType.Person, person.ID, 0));
                }


                bool update = false;
                p = null;

                // When media is excluded, person.Data is edited before the insert: the profile
                // entry becomes null and the thumbnail value keeps only bits 16 through 30. For
                // example, 0x00030005 becomes 0x00030000.
                var data = person.Data;
                if (!IncludeMedia)
                {
                    // set profile and thumbnail media files to null
                    const int profileIndex = 19;
                    data[profileIndex] = null;
                    const int thumbnailIndex = 20;
                    int media = (int)data[thumbnailIndex];
                    media &= 0x7FFF0000;
                    data[thumbnailIndex] = media;
                }

                // All later changes go to the returned output object p, which is saved once at the
                // end when update is set.
                p = _dbOutput.DbPersonManager.InsertObject(data);
                // The requested home person becomes valid only when that person is actually
                // inserted here.
                if (!_newHomePersonIsValid && NewHomePerson > 0 && NewHomePerson == person.ID)
                {
                    _newHomePersonIsValid = true;
                }

                // a person can't have more than one preferred relationship,
                // which means we can't link two spouses and a spouse/child rhip. To work around this,
                // we go through the childlinkage table and insert one missing link per person
                if (insertParentRhip > -1)
                {
                    p.PreferredChildRelationshipId = insertParentRhip;
                    update = true;
                }

                if (insertSpouseRhip > -1)
                {
                    if (insertSpouseRhip == 0)
                    {
                        p.ClearFactPreferred((int)FactTypeID.Marriage);
                    }
                    p.PreferredRelationshipId = insertSpouseRhip;
                    update = true;
                }

                // touch the name with additional logic
                if (keepName)
                {
                    // A copy of the preferred name fact is inserted, and its text is re-encoded
                    // from the living given name and the parsed family name, with null as the
                    // third name argument. The copy is then made preferred, while the birth, death
                    // and marriage preferences are cleared.
                    factParent = _dbOutput.DbFactManager.InsertObject(factParent.Data);

                    // parse name and replace given name with "Living"
                    PN = na.ParseName(factParent.Text);
                    factParent.Text = new TaldaTor.Shared.PersonName(FTM.Shared.GlobalStrings.LivingGivenName, PN.FamilyName, null).Encode();
                    factParent.Save();

                    p.SetFactPreferred(factParent);
                    if (p.BirthFactId > 0)
                    {
                        p.ClearFactPreferred((int)FactTypeID.Birth);
                    }
                    if (p.DeathFactId > 0)
                    {
                        p.ClearFactPreferred((int)FactTypeID.Death);
                    }
                    if (p.MarriageFactId > 0)
                    {
                        p.ClearFactPreferred((int)FactTypeID.Marriage);
                    }
                    // The source ID also goes into _listPeoplePrivate, which ProcessRelationships
                    // checks so that relationships of living people queue no facts.
                    update = true;

                    // save private person list
                    _listPeoplePrivate.Add(person.ID);
                }
                else if (!keepName)
                {
                    // determine if we need to clear spouse
                    if (spouseFactsDictionary.ContainsKey(person.MarriageFactId))
                    {
                        // A person whose preferred marriage fact belongs to a living person's
                        // relationship loses that preference, because those relationship facts are
                        // never queued.
                        p.ClearFactPreferred((int)FactTypeID.Marriage);
                        update = true;
                    }
                }

                if (update)
                {
                    p.Save();
                }
                // Both counters advance once per inserted person, including people whose name was
                // altered.
                NotifyIncrementedIndividuals();
                NotifyIncrementRecordsProcessed();
            }
        }

        /// <summary>
        /// Processes relationships
        /// </summary>
        private void ProcessRelationships()
        {
            // Facts are queued only for non-private relationships with no partner in
            // _listPeoplePrivate, and a partner ID of 0 counts as not private. Every relationship
            // in _relationships is inserted either way.
            if (_relationships != null)
            {
                // Relationships
                foreach (IDbRelationship relationship in _relationships.Values)
                {
					if (_isCancelling)
                    {
                        break;
                    }
                    if (!relationship.Private)
                    {
                        // if either person is private, keep this fact preferred but make the rest private
                        if (relationship.Person1ID == 0 || !_listPeoplePrivate.Contains(relationship.Person1ID))
                        {
                            if(relationship.Person2ID == 0 || !_listPeoplePrivate.Contains(relationship.Person2ID))
                            {
                                // this is a new, public relationship -- we need to get all the facts on write it
                                _factsCount += _dataManager.NextDB.DbFactManager.GetFactIDs(relationship).Count;
                                _factsToRetrieve.Add(new FactRetrieveKey(FactSourceType.Relationship, relationship.ID, 0));
                            }
                        }
                    }

                    IDbRelationship relNew = _dbOutput.DbRelationshipManager.InsertObject(relationship.Data);

                    // if the home person is specified
                    if (!_doEntireFile)
                    {
                        // In a partial export, a partner outside _people is set to 0 on the copy;
                        // for example, an exported Person1ID of 5 and an unexported Person2ID of 9
                        // leave Person2ID as 0. When neither partner is exported, the inserted
                        // copy stays unchanged and the progress counters skip it.
                        bool userChildInclude = (relationship.Person1ID > 0) ? _people.ContainsKey(relationship.Person1ID) : true;
                        bool spouseInclude = (relationship.Person2ID > 0) ? _people.ContainsKey(relationship.Person2ID) : true;

                        if (!userChildInclude && !spouseInclude)
                        {
                            continue;
                        }
                        else if (!userChildInclude)
                        {
                            relNew.Person1ID = 0; // user/child
                            relNew.Save();
                        }
                        else if (!spouseInclude)
                        {
                            relNew.Person2ID = 0; // spouse
                            relNew.Save();
                        }
                    }

                    NotifyIncrementedFamilies();
                    NotifyIncrementRecordsProcessed();
                }
            }

            if (_listChildren != null)
            {
                // Child linkages
                foreach (IDbChildRelationship childLinkage in _listChildren)
                {
					if (_isCancelling)
                    {
                        return;
                    }
                    // Child linkages are inserted for whole-file exports, or when their
                    // relationship is exported.
                    if (_doEntireFile || (!_doEntireFile && _relationships.ContainsKey(childLinkage.RelationshipId)))
                    {
                        _dbOutput.DbChildRelationshipManager.InsertObject(childLinkage.Data);
                    }
                }
            }
        }

        /// <summary>
        /// Handles importing of person filters.
        /// </summary>
        private void ProcessPersonFilters()
        {
            // && binds tighter than ||, so filters are copied whenever 2019 features are included,
            // or when 2017 features are included in a whole-file export with living people.
            bool isFileChangedClause = _include2019Features || _include2017Features && _doEntireFile && _includeLivingPeople;
            if (isFileChangedClause)
            {
                var items = new List<FTM.Data.DB.IDbDynamicFilterItem>();
                foreach (var rec in _dbFrom.DbDynamicFilterManager.EnumerateAllObjects().Cast<FTM.Data.DB.IDbDynamicFilter>())
                {
                    // The filter is inserted in its dictionary form, with ResultSetIsReady set to
                    // false so the copy is marked as having no ready result set.
                    var rec2 = rec as FTM.Data.NextDB.Objects.NextDbRecord;
                    IDictionary<string, object> dictRec = rec2?.AsDictionary();
                    if (dictRec != null)
                        dictRec["ResultSetIsReady"] = false;
                    bool filterContainsOldStaticFilter = false;

                    foreach (var item2 in _dbFrom.DbDynamicFilterItemManager.GetAllItemsForFilter(rec.ID))
                    {
                        FTM.Data.NextDB.Objects.NextDbRecord item = item2 as FTM.Data.NextDB.Objects.NextDbRecord;
                        if (item != null)
                        {
                            // A single item that contains the old static filter pattern discards
                            // the items collected so far and skips the whole filter, along with
                            // its persons.
                            if (item2.FilterItemSQL?.Contains(searchPatternForOldStaticFilter) ?? false)
                            {
                                items.Clear();
                                filterContainsOldStaticFilter = true;
                                break;
                            }
                            else
                                items.Add(item2);
                        }
                    }
                    // Skip all filters which we cannot convert
                    if (!filterContainsOldStaticFilter)
                    {
                        _dbOutput.DbDynamicFilterManager.InsertDataObject(dictRec);
                        foreach(var item in items)
                        {
                            _dbOutput.DbDynamicFilterItemManager.InsertDataObject((item as FTM.Data.NextDB.Objects.NextDbRecord).AsDictionary());
                        }
                        items.Clear();

                        // Copy related dynamic filter persons
                        var dynamicFilterManagerSource = _dbFrom.DbDynamicFilterManager as FTM.Data.NextDB.Managers.Extended.IExtendedDbDynamicFilterManager;
                        if (dynamicFilterManagerSource != null)
                        {
                            var dynamicFilterManagerDestination = _dbOutput.DbDynamicFilterManager as FTM.Data.NextDB.Managers.Extended.IExtendedDbDynamicFilterManager;
                            // Stored persons are copied for every filter type except Parameters,
                            // and only when both managers implement the extended interface.
                            if (dynamicFilterManagerDestination != null && rec.Type != FTM.Data.DF.DataObjectProvider.DynamicFilterType.Parameters)
                            {
                                var filterPersons = dynamicFilterManagerSource.GetFilterPersons(rec.ID);
                                dynamicFilterManagerDestination.SetFilterPersons(rec.ID, true, filterPersons);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Processes sources
        /// </summary>
        private void ProcessSources()
        {
            // Copies citation links, citations, master sources and repositories in that order. In
            // selected-item mode, each level keeps only the IDs referenced by the kept records of
            // the level before it.
            List<int> repositories = null;

            // sourcelinks
            IList<IDbSourceLink> sourcelinks = new List<IDbSourceLink>();
            foreach (IDbSourceLink citationLink in _dbFrom.DbCitationLinkManager.EnumerateAllObjects())
            {
                sourcelinks.Add(citationLink);
            }

            if (IncludeOnlySelectedItems)
            {
                repositories = new List<int>(sourcelinks.Count);
                _listMasterSourcesUsed = new List<int>(sourcelinks.Count);
                _listCitationsUsed = new Dictionary<int, int>(sourcelinks.Count);
            }

            foreach (IDbSourceLink sourcelink in sourcelinks)
            {
                // When exporting part of the file or excluding living people, a citation link
                // survives only if its LinkId is a fact that ProcessFacts wrote.
                if ((!_doEntireFile || !_includeLivingPeople) && !_listFactIsUsed.Contains(sourcelink.LinkId))
                {
                    continue;
                }

                if (IncludeOnlySelectedItems && !_listCitationsUsed.ContainsKey(sourcelink.SourceID))
                {
                    _listCitationsUsed.Add(sourcelink.SourceID, sourcelink.SourceID);
                }

                _dbOutput.DbCitationLinkManager.InsertObject(sourcelink.Data);
            }
            sourcelinks.Clear();

            // citations (sources)
            IList<IDbSource> citations = new List<IDbSource>();
            foreach (IDbSource citation in _dbFrom.DbCitationManager.EnumerateAllObjects())
            {
                citations.Add(citation);
            }
            foreach (IDbSource citation in citations)
            {
                if (IncludeOnlySelectedItems && !_listCitationsUsed.ContainsKey(citation.ID))
                {
                    continue;
                }

                if (IncludeOnlySelectedItems && !_listMasterSourcesUsed.Contains(citation.MasterSourceID))
                {
                    _listMasterSourcesUsed.Add(citation.MasterSourceID);
                }

                _dbOutput.DbCitationManager.InsertObject(citation.Data);
                // Each exported citation also brings its notes, unless the output already contains
                // them, for instance from ProcessNotes.
                if (citation.Notes?.Any() == true)
                {
                    foreach (var note in citation.Notes)
                    {
                        if (!_dbOutput.DbNoteManager.ContainsObject(note.ID))
                            _dbOutput.DbNoteManager.InsertObject(note.Data);
                    }
                }
            }
            citations.Clear();

            // mastersources
            IList<IDbMasterSource> mastersources = new List<IDbMasterSource>();
            foreach (IDbMasterSource mastersource in _dbFrom.DbMasterSourceManager.EnumerateAllObjects())
            {
                mastersources.Add(mastersource);
            }
            foreach (IDbMasterSource mastersource in mastersources)
            {
                if (IncludeOnlySelectedItems && !_listMasterSourcesUsed.Contains(mastersource.ID))
                {
                    continue;
                }

                // repositories is allocated only in selected-item mode, which is also the only
                // mode that reads it.
                if (IncludeOnlySelectedItems && !repositories.Contains(mastersource.RepositoryID))
                {
                    repositories.Add(mastersource.RepositoryID);
                }

                _dbOutput.DbMasterSourceManager.InsertObject(mastersource.Data);

                NotifyIncrementedSources();
                NotifyIncrementRecordsProcessed();
            }
            mastersources.Clear();

            // repositories
            IList<IDbRepository> repositoriesList = new List<IDbRepository>();
            foreach (IDbRepository repository in _dbFrom.DbRepositoryManager.EnumerateAllObjects())
            {
                repositoriesList.Add(repository);
            }
            foreach (IDbRepository repository in repositoriesList)
            {
                if (IncludeOnlySelectedItems && !repositories.Contains(repository.ID))
                {
                    continue;
                }

                _dbOutput.DbRepositoryManager.InsertObject(repository.Data);
            }
            repositoriesList.Clear();
        }


        /// <summary>
        /// Processes media
        /// </summary>
        private void ProcessMedia()
        {
            if (!_includeMedia)
            {
                return;
            }
            // Private media IDs are gathered only when private media is excluded.
            List<int> privateMedia = new List<int>();

            // Get all media files
            IList<IDbMediaFile> mediaFiles = new List<IDbMediaFile>();
            foreach(IDbMediaFile dbMedia in _dbFrom.DbMediaFileManager.EnumerateAllObjects())
            {
                mediaFiles.Add(dbMedia);
            }
            
            // Filter by private media
            if (!_includePrivateMedia)
            {
                privateMedia.AddRange(from media in mediaFiles where media.IsPrivate select media.ID);
            }

            // media links
            IList<IDbMediaLink> mediaLinks = new List<IDbMediaLink>();
            foreach (IDbMediaLink dbMediaLink in _dbFrom.DbMediaLinkManager.EnumerateAllObjects())
            {
                mediaLinks.Add(dbMediaLink);
            }
            
            
            Dictionary<int, int> mediaToExport = new Dictionary<int, int>();
            foreach (IDbMediaLink mediaLink in mediaLinks)
            {
                // A whole-file export that includes living people keeps every link. Otherwise,
                // links on people, relationships and facts are checked against the exported sets,
                // links on citations and master sources are checked only in selected-item mode,
                // and links on other tables pass.
                if ((_doEntireFile && _includeLivingPeople)
                    || ((mediaLink.TableId != NextDbPersonMetaData.Table.LinkTableID || _people.ContainsKey(mediaLink.LinkId))
                        && (mediaLink.TableId != NextDbRelationshipMetaData.Table.LinkTableID || _relationships.ContainsKey(mediaLink.LinkId))
                        && (mediaLink.TableId != NextDbFactMetaData.Table.LinkTableID || _listFactIsUsed.Contains(mediaLink.LinkId))
                        && (!IncludeOnlySelectedItems || mediaLink.TableId != NextDbSourceMetaData.Table.LinkTableID || _listCitationsUsed.ContainsKey(mediaLink.LinkId))
                        && (!IncludeOnlySelectedItems || mediaLink.TableId != NextDbMasterSourceMetaData.Table.LinkTableID || _listMasterSourcesUsed.Contains(mediaLink.LinkId))
                        )
                   )
                {
                    // A link to private media is dropped. If it is a person link and that media is
                    // the person's preferred media in the output, the preference is set to 0 and
                    // saved.
                    if (!_includePrivateMedia && privateMedia.Contains(mediaLink.MediaFileID))
                    {
                        if (mediaLink.TableId == NextDbPersonMetaData.Table.LinkTableID)
                        {
                            IDbPerson person = _dbOutput.DbPersonManager.Get(mediaLink.LinkId);
                            if (person != null && person.PreferredMediaFileId == mediaLink.MediaFileID)
                            {
                                person.PreferredMediaFileId = 0;
                                person.Save();
                            }
                        }
                        continue;
                    }
                    else
                    {
                        // mediaToExport records each linked media file once, using its ID as both
                        // key and value.
                        if (!mediaToExport.ContainsKey(mediaLink.MediaFileID))
                        {
                            mediaToExport.Add(mediaLink.MediaFileID, mediaLink.MediaFileID);
                        }

                        _dbOutput.DbMediaLinkManager.InsertObject(mediaLink.Data);
                    }
                }
            }

            // Media tag links are copied in full, or in selected-item mode only for media that
            // kept at least one link.
            foreach (IDbTagLink tag in _dbFrom.DbTagLinkManager.EnumerateAllObjects())
            {
                if (tag.TableId == NextDbMediaFileMetaData.Table.LinkTableID)
                {
                    if (IncludeOnlySelectedItems)
                    {
                        if (!mediaToExport.ContainsKey(tag.LinkId))
                        {
                            continue;
                        }
                    }
                    _dbOutput.DbTagLinkManager.InsertDataObject(tag.Data);
                }
            }

            // The media folder next to the output is created if needed; only its name is used
            // further on, as the prefix of zip entry names.
            string newDirectory = GetMediaDirectory(_outputDataFile);
            if (!Directory.Exists(newDirectory))
            {
                Directory.CreateDirectory(newDirectory);
            }

            System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(newDirectory);

            FTM.Data.NextDB.Managers.IDbMediaFileOriginalManager dbMediaFileBackup = _dbFrom.DbMediaFileOriginalManager;

            foreach (IDbMediaFile media in mediaFiles)
            {
                // In selected-item mode a media file needs a kept link, and private files are
                // skipped whenever private media is excluded.
                if (IncludeOnlySelectedItems && !mediaToExport.ContainsKey(media.ID))
                {
                    continue;
                }

                if (!_includePrivateMedia && media.IsPrivate)
                {
                    continue;
                }

                object[] mediaData = media.Data;
                
                //  when saving the Exporting Media, we do not want to save the Original Media link, so pass null as the 6th field in the data array
                mediaData[5] = null;
                
                IDbMediaFile newMedia = _dbOutput.DbMediaFileManager.InsertObject(mediaData);

                // Element 1 of the source data is the stored path, and a leading "~\" makes it
                // relative to _origMediaDirectory; for example, "~\a.jpg" resolves to
                // _origMediaDirectory combined with "a.jpg".
                string origPath = ((object[])media.Data)[1] as string;
                if (origPath.IndexOf("~\\").Equals(0))
                {
                    origPath = Path.Combine(_origMediaDirectory, origPath.Substring(2));
                }

                string mediaFileName = Path.GetFileName(origPath);

                // A file missing on disk keeps its record but gets no zip entry.
                if (File.Exists(origPath))
                {
                    if (_mediaFilesToZip == null)
                    {
                        _mediaFilesToZip = new Dictionary<string, (string, long?)>(Convert.ToInt32(mediaFiles.Count));
                    }
                    string relativeName = dirInfo.Name + "\\" + mediaFileName;
                    string extension = Path.GetExtension(origPath);
                    string fileName = Path.GetFileNameWithoutExtension(origPath);
                    // A clashing name gets a counter before its extension: if "photo.jpg" is
                    // taken, the next file becomes "photo-1.jpg", then "photo-2.jpg". The final
                    // name is also the one written into FileName below, so the record and the zip
                    // entry match.
                    int i = 0;

                    while (_mediaFilesToZip.ContainsKey(relativeName))
                    {
                        mediaFileName = string.Format("{0}-{1}{2}", fileName, ++i, extension);
                        relativeName = dirInfo.Name + "\\" + mediaFileName;
                    }

                    // The watermark ID is read from the inserted copy before it may be cleared
                    // below.
                    _mediaFilesToZip.Add(relativeName, (origPath, newMedia.WatermarkId));
                }

                // With 2017 features, an existing backup copy of the file is zipped as well, under
                // the backup folder inside the media folder. The backup name carries the media ID
                // only when IsExportToFTM2017AndHigher is false, which includes exports without a
                // FileConverter.
                if (this._include2017Features)
                {
                    string backupPath = new FTM.Data.MediaBackuper(media.FileName, media.ID, dbMediaFileBackup).GetBackupPath();
                    string backupDirectory = FTM.Data.MediaBackuper.BackupDirectoryRelativeToMediaDirectory;
                    string backupName = FTM.Shared.FileUtils.GetFileName(backupPath);
                    if (File.Exists(backupPath))
                    {
                        if (_mediaFilesToZip == null)
                        {
                            _mediaFilesToZip = new Dictionary<string, (string, long?)>(Convert.ToInt32(mediaFiles.Count));
                        }
                        long? originalId = !IsExportToFTM2017AndHigher ? (long?)media.ID : null;
                        string mediaBackupName = FTM.Data.MediaBackuper.ConstructBackupName(media.FileName, originalId);
                        string backupRelativeName = FTM.Shared.Utils.CreateUniqueZipEntryPath(Path.Combine(dirInfo.Name, backupDirectory), backupPath, mediaBackupName, _mediaFilesToZip.Keys);
                        _mediaFilesToZip.Add(backupRelativeName, (backupPath, newMedia.WatermarkId));
                    }
                }

                // The output record points to "~\" plus the final file name whether or not the
                // file was found on disk.
                newMedia.FileName = "~\\" + mediaFileName;
                if (this.UseWatermarkForMedia)
                {
                    newMedia.WatermarkId = null;
                }
                newMedia.Save();

                NotifyIncrementedMedia();
                NotifyIncrementRecordsProcessed();
            }

            // With 2019 features, the cropped profile images of people in the output are added to
            // the zip under the profile folder, without a watermark ID.
            if (this.Include2019Features)
            {
                List<int> croppedProfilesPersonIds = _dbOutput.DbPersonManager.GetPersonIdsWithCroppedProfiles().ToList();
                foreach (int personId in croppedProfilesPersonIds)
                {
                    string mediaPath = FTM.Data.PersonProfilesUtil.ConstructMediaPath(personId);
                    if (File.Exists(mediaPath))
                    {
                        if (_mediaFilesToZip == null)
                        {
                            _mediaFilesToZip = new Dictionary<string, (string, long?)>();
                        }
                        string relativeName = FTM.Shared.Utils.CreateUniqueZipEntryPath(FTM.Data.PersonProfilesUtil.GetPersonProfileFolder(dirInfo.Name),
                                                                                                          mediaPath, 
                                                                                                          null,
                                                                                                          _mediaFilesToZip.Keys);
                        _mediaFilesToZip.Add(relativeName, (mediaPath, null));
                    }
                }
            }
        }
        #endregion
    }
}
