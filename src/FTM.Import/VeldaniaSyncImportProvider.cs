using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics.Contracts;
using System.Xml.Serialization;
using TaldaTor.Shared;
using TaldaTor.Shared.Data;
using TaldaTor.Shared.Interfaces;
using MyFamily.Shared;
using MyFamily.Shared.Interfaces;
using FTM.Sync.Manager;
using FTM.Sync.Data;
using FTM.Data.DB;
using FTM.Shared;
using FTM.Data.Commands;
using FTM.Sync.Composite;
using FTM.Data.DF.Utils;
using FTM.Export;
using Newtonsoft.Json.Linq;
using FTM.Data.DB.SQLite;
using FTM.Services;
using FTM.Sync.Shared.API3;
using FTM.Sync.FileManagement.Hashing.Contracts;
using Sync.ATM3.Model;
using Sync.ATM3;
using FTM.Sync.Shared;
using Person = FTM.Sync.Data.Person;

namespace FTM.Import
{
	/// <summary>Supports importing an Ancestry Sync <see cref="SyncFile"/> into an FTM database.</summary>
	public partial class VeldaniaSyncImportProvider: ImportProvider
	{
		private ILocatorService _locatorService;
		private string _treeName;
		private Project _project;
		private ExtraData _extraData;
		private Project _projectToUpload;
		private SyncManager _syncManager;
		private FtmSyncState _syncState;

		private List<string> _peopleReferencedForUpload = new List<string>();
		private long _currentSyncStart;
		private bool _isIncrementalSync;
		private bool _reverseMappingNeeded;
		// Used for Media and SyncIndexer to tell app which FTM file is being downloadeded.
		private string _ftmFile;

		private int _recordsProcesed;

		internal DateTime _timeStarted = DateTime.UtcNow;

		private NameAuthority _nameAuth;
		private DateAuthority _dateAuth;
		private DateParseError _dateError;
		#region Lookup dictionaries
		internal Dictionary<string, PersonID> _indAmtToFtmLookup;
		// Used for purpose of getting GUID of person while person is deleted.
		internal Dictionary<string, Guid> _indAmtToFtmGuid;
		// Holds mapping of Fact's amtID to FamilyCompanion FactID
		internal Dictionary<string, int> _objAmtToFtmLookup;
		// Holds mapping of Source's amtID to FamilyCompanion SourceID
		internal Dictionary<string, int> _masterSourceLookup;
		// Holds marriage relationship lookup table (RelationID : MarriageFactID).
		internal Dictionary<string, int> _mrgLookup;

		// Holds fact id to amdid mapping for current person
		internal Dictionary<string, int> _currentPersonFactLookup;
		// Holds union fact amtid for current person
		internal List<string> _currentPersonUnionFactClientId;

		// Holds citation id to amdid mapping for current person
		internal Dictionary<string, int> _currentPersonCiteLookup;
		// Holds replicated citation ids for current person
		private List<KeyValuePair<int, int>> _currentPersonReplicatedCitations;
		// Holds shared citation id to amdid mapping
		internal Dictionary<string, int> _sharedCitationLookup;

		/// <summary>['ArtifactId' | 'MediaDownloadInfo']  List of media to download.</summary>
		private Dictionary<string, MediaDownloadInfo> _mediaToDownload;

		/// <summary>List of hints for potential persons to present to user.</summary>
		private Dictionary<string, TaldaTor.Shared.Data.Person> _hints;
		
		#endregion

		private List<string> _deletedFtmList;

		private List<int> _placesToDelete = new List<int>();

		private List<long> _createdPersons = new List<long>();

		/// <summary>
		/// Applies the same CRLF normalisation as the citation comment, so the command description
		/// and the saved text agree.
		/// </summary>
		protected CitationData PrepareCitationData(FTM.Sync.Data.Citation pCite)
		{
			CitationData citationData = new CitationData();
			citationData.Location = pCite.Page;
			citationData.Url = pCite.Link;
			if (!string.IsNullOrEmpty(citationData.Url))
			{
				citationData.Info |= CitationInfo.HasUrl;
			}
			string citationText = pCite.Text;
			if (!string.IsNullOrEmpty(pCite.Text))
			{
				citationText = citationText.Replace("\r\n", "\n").Replace("\n", "\r\n");
				citationData.Info |= CitationInfo.HasText;
			}
			citationData.CitationText = citationText;
			return citationData;
		}

		public List<long> CreatedPersons
		{
			get { return _createdPersons; }
		}

		public SyncManager SyncManager
		{
			get { return _syncManager; }
		}

		/// <summary>List of media to download from VeldaNia.</summary>
		public Dictionary<string, MediaDownloadInfo> MediaToDownload
		{
			// Callers get null rather than an empty dictionary when there is nothing to download.
			get { return _mediaToDownload?.Count > 0 ? _mediaToDownload : null; }
		}
		

		/// <summary>List of hints to present to use.</summary>
		public List<TaldaTor.Shared.Data.Person> Hints
		{
			// Null until ProcessHints has run with at least one hint.
			get { return _hints?.Values.ToList(); }
		}

		public List<string> DeletedFtmList
		{
			get { return _deletedFtmList; }
			set { _deletedFtmList = value; }
		}

		private List<IDbChildRelationship> _childrenToRemoveFromNullRelationships = new List<IDbChildRelationship>();

		private List<long> _deletedUnionFacts = new List<long>();
		
		// Used in ProcessRelationships to map facts with a custom type
		private Dictionary<string, int> _RelationshipFactByHash = new Dictionary<string, int>();
		private Dictionary<FactTokenName, IDbFactType> _FactTypeLookup = new Dictionary<FactTokenName, IDbFactType>(250);
		// Used with the Not Found FactTokenName
		private Dictionary<string, IDbFactType> _CustomFactTypeLookup = new Dictionary<string, IDbFactType>();

		// Used in ProcessRelationships when there is no previous relationship id, and we chagned the relationship id for SIMPLIFIED mode.
		private int _lastDbRelationshipId = -1;

		// Counter for media constructed name (group_ media_1, media_2 and so on)
		private int _defaultNameMediaCounter = 1;
		// store if the person has a fact of type FactToken
		private Dictionary<int, string> _currentPersonHasFactTypeFact;
		private bool _CustomFactTypeQueried = false;
		private string _lastXmlRelationshipHash;
		#region Media Variables

		

		/// <summary>[Hashed 'Media Url' | String] A mapping of an AMT id for a Media Object to an FTM Media Object, a Citation, and an FTM CitationMedia object.</summary>
		private Dictionary<string, IDbTag> _mediaTags;

		private Dictionary<string, long> _mediaAmtFtmLookup;

		/// <summary>[FTM 'Citation' | Citation] A mapping from an FTM Citation to its AMT Citation.</summary>
		private Dictionary<IDbSource, FTM.Sync.Data.Citation> _mediaFileDownloadList;

		

		#endregion
		#region Constructors

		public VeldaniaSyncImportProvider(SyncManager syncManager, Guid projectId, global::Sync.ATM3.JSON.API3DownloadTreeResponse downloadTreeRespons, string ftmFile, ITreesDataReader dataReader, ILocatorService locatorService = null)
		{
			_locatorService = locatorService;
			_ftmFile = ftmFile;
			_treeName = Path.GetFileNameWithoutExtension(ftmFile);

			IProvideData provider = ProvideDataCreator.Create(downloadTreeRespons);
			Project project = dataReader.ReadProject(provider, true);

			project.Name = _treeName;
			// A version mismatch is recorded on the sync manager before throwing, so the error is
			// visible even if the caller ignores the exception.
			if (project.Version != ATM3Settings.CurrentVersion)
			{
				Exception ex = new InvalidDataException(
					string.Format("Invalid REST ATM3 version. Expected {0}; Received {1}.",
					ATM3Settings.CurrentVersion, project.Version));
				syncManager.Error = ex;
				throw ex;
			}
			
			// update with new project id
			using (SyncProjects _projs = new SyncProjects(false, false))
			{
				long amtid = 0;
				// The stored project state is only repointed when the AmtId is numeric and a
				// matching project exists.
				if(long.TryParse(project.AmtId,out amtid))
				{
					var state = _projs.FindProject( amtid);
					if (state != null)
					{
						state.FtmId = projectId;
						_projs.SaveChanges();
					}	
				}
			}

			// This constructor always performs a full download, never an incremental sync.
			Init(project, syncManager, false);
		}

		/// <summary>Initializes a new instance of the <see cref="VeldaniaSyncImportProvider"/> class.</summary>
		/// <param name="project">Ancestry Sync <see cref="Project"/> from ASPX service.</param>
		/// <param name="syncManager">Sync manager object.</param>
		/// <param name="isIncremental">True if incremental sync, vs a Project Download</param>
		public VeldaniaSyncImportProvider(Project project, Project projectToUpload, SyncManager syncManager, bool isIncremental, ILocatorService locatorService, bool reverseMappingIsNeeded = true)
		{
			_locatorService = locatorService;
			_treeName = syncManager.GetCurrentState().TreeName;
			_reverseMappingNeeded = reverseMappingIsNeeded;
			_projectToUpload = projectToUpload;
			Init(project, syncManager, isIncremental);
		}
		/// <summary>Initializes the object members.</summary>
		private void Init(Project project, SyncManager syncManager, bool isIncremental)
		{
			PerformsPreProcessing = true;
			_project = project;
			_syncManager = syncManager;
			_extraData = FTM.Sync.Shared.FtmDataZip.Instance?.ExtraData;
			// Determine import mode (normal or incremental).
			_isIncrementalSync = isIncremental;

			// Incremental syncs need the stored state. Full downloads record instrumentation
			// details instead.
			if (_isIncrementalSync)
			{
				_syncState = _syncManager.GetCurrentState();
			}
			else
			{
				DoInstrumentDetails();
			}

			_nameAuth = new NameAuthority();
			_nameAuth.ParseFailure += nameAuth_ParseFailure;
			_dateAuth = new DateAuthority();
			_dateAuth.ParseFailure += dateAuth_ParseFailure;
		}
		#endregion

		protected override void Close()
		{ }

		public override void Cleanup(bool importComplete)
		{ }

		public void OnCriticalError()
		{
			throw new Exception();
		}

		/// <summary>Add an error message to the log file, as well as the database </summary>
		/// <param name="lineNum">Line Number of file, where the error occured.</param>
		/// <param name="errCode">Error Code of the error that happened.</param>
		/// <param name="args">Additional details on the error that happened.</param>
		public void LogError(int lineNum, GedcomErrCode errCode, params object[] args)
		{
			string errMsg = string.Format(ImportStrings.GedcomErrorLinePrefix, lineNum, ((int)errCode).ToString()) + GedcomStrings.FormatErrorString(errCode, args);
			WriteLogError(errMsg);
		}

		private void WriteLogError(string errStr)
		{
			if (IsLogOpen)
			{
				// The "contains errors" header is written once, before the first error.
				if (NumErrors == 0)
				{
					WriteLog();
					WriteLog(ImportStrings.ImportContainsErrors);
					WriteLog();
				}
				base.WriteLogError(errStr);
			}
			else
			{
				base.WriteLogError(null);
			}
		}
		public void LogError(int lineNum, GedcomErrCode errCode)
		{
			LogError(lineNum, errCode, null);
		}

		/// <summary>
		/// The version of the last completed sync, one below the next one to be issued.
		/// </summary>
		private long LastSyncVersion => NextSyncVersion - 1;
		/// <summary>
		/// Determines if ID is present in the last
		/// sync file. Causes new object to be inserted into
		/// the FTM database during sync import.
		/// </summary>
		/// <param name="syncVersion">Object's SyncVersion value.</param>
		/// <param name="amtId">Object's AmtId value.</param>
		/// <returns>True if the object is new; otherwise false.</returns>
		private bool IsObjectNewSinceLastSync(long syncVersion, string amtId)
		{
			// True only for an object newer than the last sync that has no AmtId yet.
			return syncVersion > LastSyncVersion && string.IsNullOrEmpty(amtId);
		}

		/// <summary>
		/// Determines if SyncVersion is different
		/// from the last sync, causing an object to
		/// be inserted into the FTM database during
		/// sync import. If this is an initial sync, then
		/// all objects are considered new. Otherwise,
		/// check the objects in RecoveredItems to
		/// see if the object is new since the last sync.
		/// </summary>
		/// <param name="syncVersion">Object's SyncVersion value.</param>
		/// <param name="id">Object's Id value.</param>
		/// <param name="linkId">Object's LinkId value.</param>
		/// <returns>True if the object is new; otherwise false.</returns>
		private bool IsObjectNewSinceThisSyncStarted(long syncVersion, int id, int linkId)
		{
			if (!_isIncrementalSync)
			{
				// In a full sync everything at or after the start version is new. In an
				// incremental sync the version must equal the start and a tracking record must
				// exist.
				return syncVersion >= _currentSyncStart;
			}
			return syncVersion == _currentSyncStart && _syncManager.ImportSyncTrackingObjectExist(id, linkId);
		}


		//
		//  Import Progress
		//

		protected override bool InitializeImport()
		{
			NotifyImportInitialized(GetImportPreviewInfo());
			return true;
		}

		public override ImportPreviewInfo GetImportPreviewInfo()
		{
			ImportPreviewInfo previewInfo = new ImportPreviewInfo()
			{
				Title = (ImportMode == ImportMode.Merge) ? ImportStrings.MergeTitle : ImportStrings.ImportTitle,
			};

			List<string> labelInfo = new List<string>(5)
			{
				"inds||" + ImportStrings.LabelIndividuals + "|0",
				"fams||" + ImportStrings.LabelFamilies + "|0",
			};
			previewInfo.Labels = labelInfo.ToArray();

			return previewInfo;
		}

		public override ImportSummaryInfo GetImportSummaryInfo()
		{
			return new ImportSummaryInfo(
				FileToImport,
				DatabaseFilename,
				LogFilename,
				NumInds,
				NumFamilies,
				NumMedia,
				NumSources,
				NumRecords,
				NumErrors,
				ImportTime,
				ImportTimeSpan);
		}


		//  Main Import
		//

		private bool WasDeletedOnFtm(string amtId)
		{
			// Always false outside incremental syncs, because local deletions only matter when
			// merging into existing data.
			if (_isIncrementalSync && _deletedFtmList != null && !string.IsNullOrEmpty(amtId) && _deletedFtmList.Contains(amtId))
			{
				return true;
			}

			return false;
		}

		protected override bool Import()
		{
			bool returnTo   = true;
			try
			{
				try
				{
					_syncManager?.DisablePerformanceOfGetFacts();
					_syncManager?.DisablePerformanceOfGetRelationships();
				}
				catch(Exception ex)
				{
					SyncLog.AddLogEntry(ex, "Can't Drop Sync Index (VeldaniaSyncImport)");
				}

				// Writes are stamped one version below the last sync: NextSyncVersion 10 gives
				// LastSyncVersion 9 and a custom version of 8. A value of 0 is kept as is.
				long importNextSync = LastSyncVersion;
				if (importNextSync != 0) { importNextSync--; }
				FtmDatabase.SyncVersionManager.CustomVersion = importNextSync; // FtmDatabase is inherited from ImportProvider
				var zeroDefaultDateRelatedForDelete = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				var importLastSync = _syncManager?.GetCurrentState()?.LastSync ?? zeroDefaultDateRelatedForDelete;
				// Imported rows and delete dates are stamped one second before LastSync, so they
				// do not compare as later than it. The epoch default is used unchanged.
				if (importLastSync != zeroDefaultDateRelatedForDelete)
				{
					importLastSync = importLastSync.AddSeconds(-1);
				}
				DateTimeProvider.Instance.SetCustomCurrentDateTime(importLastSync);
				FtmDatabase.DbDeletedManager.SetCustomDefaultDateTimeForDeleteDate(importLastSync);
				_syncManager?.StartNewDataObjectTracking();
				CommandSyncImport command = null; 
				try
				{
					if (CommandManager.Current != null)
					{
						command = new CommandSyncImport();
					}
					// All changes are made in one transaction, which commits only when
					// ImportSyncData completes.
					using (IDQTransaction trans = FtmDatabase.BeginTransaction(false))
					{
						FtmDatabase.Syncing = _isIncrementalSync;
						FtmDatabase.Importing = !_isIncrementalSync;
						ImportSyncData(importNextSync);

						trans.Commit();
					}
					command?.Dispose();
				}
				catch
				{
					// On failure the undo command is cancelled and the exception rethrown to the
					// outer handler, which reports it through syncManager.Error.
					command?.Cancel();
					throw;
				}
			}
			catch (Exception e)
			{
				returnTo = false;
				_syncManager.Error = e;
				// While cancelling, no critical error is set. Execution falls through to the
				// completion notification and returns false.
				if (!IsCancelling)
				{
					//All errors that occur during an import are handled and added to this log here. If we need
					// to report this back to any winform in terms of exception handling, this is the place to look.
					
					// Critical problem (restart or another data file should be used)
					CriticalError = ImportStrings.ImportUnknownErrorRestart;
					// Exit
					return false;
				}
			}
			finally
			{
				// Every custom version, date and flag set above is reset here, whether the import
				// succeeded or failed.
				FtmDatabase.DbDeletedManager.ResetCustomDefaultDateTimeForDeleteDate();
				FtmDatabase.SyncVersionManager.CustomVersion = null;
				DateTimeProvider.Instance.ResetCustomCurrentDateTime();
				FtmDatabase.Syncing = false;

				Cleanup(returnTo);
				
				_syncManager?.EndNewDataObjectTracking();
			}

			NotifyImportCompleted(GetImportSummaryInfo());
			return returnTo;
		}

		private int GetNotificationLimitForCitationMediaCount(int entitiesCount)
		{
			if (entitiesCount <= AverageAmountOfCitationMedia)
			{
				return NotificationLimitSmallTrees;
			}
			return NotificationLimitBigTrees;
		}

		private int GetNotificationLimitForTreeSize(int entitiesCount)
		{
			if (entitiesCount <= AverageAmountOfPeople)
			{
				return NotificationLimitSmallTrees;
			}
			return NotificationLimitBigTrees;
		}


		/// <summary>Import Sync data into FTM database </summary>
		private void ImportSyncData(long customSyncVersion)
		{
			// customSyncVersion is already LastSyncVersion - 1 (or 0), so incremental and full
			// syncs start from different versions.
			if (_isIncrementalSync)
			{
				_currentSyncStart = customSyncVersion; 
			}
			else
			{
				_currentSyncStart = LastSyncVersion;
			}

			if (IsLogOpen)
			{
				WriteLog(ImportStrings.ImportTitle);
				WriteLog();
				WriteLog(string.Format(ImportStrings.ImportSummaryFile, !string.IsNullOrEmpty(_treeName) ? _treeName : _syncManager.GetCurrentState().TreeName));
			}

			// Create dictionary lookup table for individuals (<AMID, individualID>)
			_indAmtToFtmLookup = new Dictionary<string, PersonID>(_project.People.Count);
			_indAmtToFtmGuid = new Dictionary<string, Guid>(_project.People.Count + _project.Hints.Count);

			// Create dictionary lookup table to hold marriage relationship id
			_mrgLookup = new Dictionary<string, int>(_project.People.Count);

			// Create dictionary lookup table for no-individual facts and sources(<AMT id, FamilyCompanionId>)
			_objAmtToFtmLookup = new Dictionary<string, int>(_project.Artifacts.Count);

			// Create dictionary lookup table for sources(<AMT id, FamilyCompanionId>)
			_masterSourceLookup = new Dictionary<string, int>(_project.Sources.Count);

			// Create dictionary lookup table for citations referencing the same thing (used later to make sure referenced citations, where not -1, are replicated)
			_sharedCitationLookup = new Dictionary<string, int>();

			if (_isIncrementalSync && _reverseMappingNeeded)
			{
				_syncManager.ReverseMappings(_project);
			}

			int ind = -1;
			int numInds = _project.People.Count;
			int notifyAboutProcessedPersonsCount = GetNotificationLimitForTreeSize(numInds);
			Person person = null;

			// Create dictionary lookup table for media (<AMT Url, MediaID>)
			_mediaToDownload = new Dictionary<string, MediaDownloadInfo>(_project.Artifacts.Count);
			
			// Processes Media, Media Location, and Media Citations
			ProcessMedia();	// ProcessMedia

			// Process media citations from sources
			ProcessRepoAndSources();

			NotifyProcessingStepChanged(string.Format(GlobalStrings.ProcessPeopleNoFormatting), numInds);

			// Process Individuals
			for (int i = 0; i < numInds; i++)
			{
				person = _project.People[i];
				ind = -1;
				if (!WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonHash(person.AmtId)))
				{
					if (_isIncrementalSync)
					{
						// A non-numeric Id sets ind to 0, not -1.
						int.TryParse(person.Id, out ind);
					}

					IDbPerson dbPerson = ProcessPersonAndIndFacts(person, ind);
						
					if(dbPerson != null)
					{
						DeletePersonLevelItems(person, dbPerson);
					}
				}
				else
				{
					person.Operation = OperationType.Delete;
				}

				NotifyIncrementedIndividuals();
				NotifyRecordsProcessed(i + 1);
				// Progress is reported every notifyAboutProcessedPersonsCount people and on the
				// last one.
				if ((i + 1) % notifyAboutProcessedPersonsCount == 0 || (i + 1) == numInds)
				{
					NotifyProcessingTextChanged(string.Format(GlobalStrings.ProcessPeopleFormatting, i + 1, numInds));
				}
			}

			NotifyProcessingTextChanged(GlobalStrings.ProcessingDataFromAncestry);
			// The home person is only set on a full sync, or when there is nothing to upload.
			if (!_isIncrementalSync || (_projectToUpload == null || _projectToUpload.People == null || _projectToUpload.People.Count == 0))
			{
				if (!string.IsNullOrEmpty(_project.RootPerson))
				{
					PersonID personGuid;
					if (_indAmtToFtmLookup.TryGetValue(_project.RootPerson, out personGuid))
					{
						HomePersonId = (int)personGuid;
					}
					else
					{
						int homePersonId;
						if (int.TryParse(_syncManager.GetPersonFtmIdString(_project.RootPerson), out homePersonId) && homePersonId > 0)
						{
							HomePersonId = homePersonId;
						}
					}
				}
			}

			// Process Family Relationships
			// Do this last as relationships are dependent on individuals
			
			ProcessRelationships();

			if (_isIncrementalSync)
			{
				RemoveChildrenFromNullRelationships();
				DeleteRelationships();
			}

			


			// Add peoples referenced that were not included in upload default
			if (_isIncrementalSync && _peopleReferencedForUpload != null && _peopleReferencedForUpload.Count > 0)
			{
				foreach (string amtId in _peopleReferencedForUpload)
				{
					// A referenced person is added to the upload only if it is not already there.
					Person existingPerson = _projectToUpload.People.Where(p => p.Id == amtId)?.FirstOrDefault();
					if (existingPerson == null)
					{
						AddPersonToUpload(amtId);
					}
				}

				_peopleReferencedForUpload.Clear();
				_peopleReferencedForUpload = null;
			}

			NotifyProcessingTextChanged(GlobalStrings.ProcessingDataFromAncestry);
			// Process Individual Related Items
			_mediaFileDownloadList = new Dictionary<IDbSource, FTM.Sync.Data.Citation>();

			NotifyProcessingStepChanged(string.Format(GlobalStrings.ProcessRelatedInfoNoFormatting), numInds);
			for (int i = 0; i < numInds; i++)
			{
				person = _project.People[i];
				if (person.Operation != OperationType.Delete && !WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonHash(person.AmtId)))
				{
					IDbPerson ftmPerson = GetFtmPerson(person, 0);
					if(ftmPerson == null)
					{
						continue;
					}
					
					// process spouses 
					ProcessUnionFacts(person);
					
					// Create lookup data for individual facts <amtid, factid>
					_currentPersonFactLookup = new Dictionary<string, int>(person.Facts.Count);
					foreach (var fact in person.Facts)
					{
						if(string.IsNullOrEmpty(fact.AmtId))
						{
							continue;
						}
						int factID;
						// Deleted facts are left out of the lookup. Dictionary.Add throws if two
						// facts share an AmtId.
						if (fact.Operation != OperationType.Delete && int.TryParse(fact.Id, out factID))
						{
							_currentPersonFactLookup.Add(fact.AmtId, factID);
						}
						else if (fact.Operation != OperationType.Delete)
						{
							SyncLog.AddLogEntry(string.Format("Bad fact id. amtId: {0}; id: {1}", fact.AmtId, fact.Id));
						}
					}
					ProcessWeblinks(ftmPerson, person);
					ProcessCitations(ftmPerson, person);
					ProcessMediaReferences(ftmPerson, person);
					// Must run after ProcessCitations, which collects the replaced source pairs
					// for this person.
					ProcessReplicatedCitations(ftmPerson, person);
					if ((i + 1) % notifyAboutProcessedPersonsCount == 0 || i == numInds - 1)
					{
						NotifyProcessingTextChanged(string.Format(GlobalStrings.ProcessRelatedInfoFormatting, i + 1, numInds));
					}

					NotifyRecordsProcessed(i + 1);
				}
			}
			ProcessCropRects();

			NotifyProcessingTextChanged(GlobalStrings.ProcessingDataFromAncestry);
			DeleteUnreferencedPlaces();
			//Process Hints
			ProcessHints();
			if (Settings.Default.SyncCanDownloadVeldaniaCitationMedia && Settings.Default.SyncDownloadVeldaniaCitationMedia)
			{
				ProcessCitationImageUrls();
			}

			// Mappings are rebuilt in bulk only after a full sync that was not cancelled.
			if (!_isIncrementalSync && !IsCancelling)
			{
				_syncManager.ClearMappings();
				_syncManager.ImportMappingsBulk(_project);
				_syncManager.BulkClearIsTeplate();
			}

			if (_mediaToDownload?.Count > 0 && !Directory.Exists(FtmDatabase.MediaDirectory))
			{
				try
				{
					Directory.CreateDirectory(FtmDatabase.MediaDirectory);
				}
				catch (Exception ex06)
				{
					SyncLog.AddLogEntry(ex06, "Error create media folder. Possible illlegal permisions. Try to continue");
				}
			}

			NumInds = (numInds > 0) ? numInds : 1; // Set to 1 in case no individuals in import (to prevent divide by zero later)
		}

		private void ProcessCropRects()
		{
			if (_project.CropRects == null || _project.CropRects.Count == 0)
			{
				return;
			}

			foreach (var crop in _project.CropRects)
			{
				// A failure on one crop is ignored so that the remaining crops are still applied.
				try
				{
					if (crop == null || crop.Operation == OperationType.NoOperation)
					{
						continue;
					}
					var person = _project.People.FirstOrDefault(p => p.AmtId == crop.AmtId);
					if (person == null)
					{
						continue;
					}
					var dbPerson = GetFtmPerson(person, 0);
					if (crop.Operation == OperationType.Delete)
					{
						dbPerson.PreferredMediaFileCrop = null;
					}
					else
					{
						if(dbPerson.PreferredMediaFile is IMediaServiceContainer mediaServiceContainer && 
							System.IO.File.Exists(dbPerson.PreferredMediaFile.FileName))
						{
							// Hash calculation is enabled before FileHash is read. A missing file
							// gives an empty hash.
							var hashService = mediaServiceContainer.GetHashService();
							hashService?.EnableCalculation();
						}

						var hash = dbPerson.PreferredMediaFile?.FileHash ?? string.Empty;
						dbPerson.PreferredMediaFileCrop = new MyFamily.Shared.CropRect(crop.X, crop.Y, crop.Width, crop.Height, crop.ImageWidth, crop.ImageHeight, hash, string.Empty);
					}
					dbPerson.Save();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>Process Hint information.</summary>
		private void ProcessHints()
		{
			if(_project.Hints == null || _project.Hints.Count == 0)
			{
				return;
			}

			_hints = new Dictionary<string, TaldaTor.Shared.Data.Person>(_project.Hints.Count);
			foreach (var hint in _project.Hints)
			{
				// Create list of hints sent down as suggested matches.
				if (!string.IsNullOrEmpty(hint.AmtId) && !_hints.ContainsKey(hint.AmtId))
				{
					PersonID personId;
					if (!_indAmtToFtmLookup.TryGetValue(hint.AmtId, out personId))
					{
						var personIdString = _syncManager.GetPersonFtmIdString(hint.AmtId);
						int id;
						if (!string.IsNullOrEmpty(personIdString) && int.TryParse(personIdString, out id))
						{
							personId = (PersonID)id;
						}
					}

					// An unresolved person leaves the id at 0 and the hint is dropped.
					if ((int)personId > 0)
					{
						var pData = new PersonData();
						pData.ID = personId;
						Guid pGuid;
						// The guid comes from this run's lookup when it is there. Otherwise it is
						// read from the database, and a missing person drops the hint.
						if (!_indAmtToFtmGuid.TryGetValue(hint.AmtId, out pGuid))
						{
							var dbPerson = FtmDatabase.DbPersonManager.Get((int)personId);
							if (dbPerson == null)
							{
								continue;
							}
							pData.PID = dbPerson.Guid;
						}
						else
							pData.PID = pGuid;
						var person = new TaldaTor.Shared.Data.Person(pData);
						person.ExternalID = hint.AmtId;
						_hints.Add(hint.AmtId, person);
					}
				}
			}
		}
		
	}
}
