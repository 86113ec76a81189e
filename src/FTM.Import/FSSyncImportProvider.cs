/*
 * Applies a downloaded sync project to the local tree database: repositories, master sources,
 * people, their facts and notes, relationships and citations. Import runs everything inside one
 * transaction, under a custom current date taken from the last sync. It commits only when
 * ImportSyncData returns true. ImportSyncData runs fixed passes in order: sources, then people and
 * individual facts, then relationships, then incremental relationship cleanup, then union facts
 * and citations per person, then place cleanup. Earlier passes fill shared lookups that later
 * passes read, such as remote person id to local id, union xref to relationship id, and source id
 * to master source id. Local composite ids are written back onto the sync objects so they can be
 * mapped later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using FTM.Data.CommandDescription;
using FTM.Data.DB;
using FTM.Data.DF.Utils;
using FTM.Export;
using FTM.Shared;
using static FTM.Shared.Utils;
using FTM.Sync.Data;
using FTM.Sync.Manager;
using FTM.Sync.Shared;
using TaldaTor.Shared;
using TaldaTor.Shared.Interfaces;
using MyFamily.Shared;
using MyFamily.Shared.Interfaces;
using SharedFTMSecure;
using Citation = FTM.Sync.Data.Citation;
using Date = TaldaTor.Shared.Date;
using Fact = FTM.Sync.Data.Fact;
using FactTypeID = TaldaTor.Shared.Interfaces.FactTypeID;
using GlobalStrings = FTM.Shared.GlobalStrings;
using Note = FTM.Sync.Data.Note;
using Person = FTM.Sync.Data.Person;
using PersonName = TaldaTor.Shared.PersonName;
using Project = FTM.Sync.Data.Project;
using Relationship = FTM.Sync.Data.Relationship;
using Repository = FTM.Sync.Data.Repository;
using Sex = MyFamily.Shared.Interfaces.Sex;
using Source = FTM.Sync.Data.Source;
using SyncCitation = FTM.Data.DF.Sync.DataObjects.Citation;
using SyncRelationship = FTM.Data.DF.Sync.DataObjects.Relationship;

namespace FTM.Import
{
    /// <summary>
    /// Imports synchronized tree data into the local database.
    /// </summary>
    public
    class FSSyncImportProvider : ImportProvider
    {
        #region Fields
        /// <summary>
        /// Boundary between built-in and custom fact type ids. GetDbFactType compares the id mapped
        /// from a token against this value to choose the custom-label path. It loads existing
        /// custom types whose id is above it. ProcessFact only mirrors an updated union fact onto
        /// the spouse when the fact's type id is at or above it.
        /// </summary>
        private const int FirstCustomFactTypeId = 1000;
        /// <summary>
        /// Note categories are stored as the text of these numbers. ProcessPersonAndIndFacts finds
        /// the person note by category "0". ProcessNote uses "1" for notes owned by a person
        /// (research notes) and "0" for notes owned by facts, citations or relationships.
        /// </summary>
        private const int PersonNoteCategory = 0;
        private const int ResearchNoteCategory = 1;

        /// <summary>
        /// Progress counter for the first two stages of ProcessRelationships. It only ever
        /// increases, so across both stages it climbs to twice the number of people. That matches
        /// the step size of totalCount * 2 announced at the start of that method.
        /// </summary>
        private int _recordsProcesed;
        private string _treeName;
        private Project _project;
        /// <summary>
        /// Project that collects changes to send back. When it is set, ProcessFact adds spouse
        /// people and not-this-family facts to it, and ProcessRelationships reads it when a child
        /// has a single parent.
        /// </summary>
        private Project _projectToUpload;
        private string _ftmFile;
        private SyncManager _syncManager;
        /// <summary>
        /// Extra data from FtmDataZip.Instance, or null when no instance exists.
        /// ProcessRepoAndSources uses it to copy source artifacts, and for read-only sources it
        /// restores the unmodified title, template data, template type and comments.
        /// </summary>
        private ExtraData _extraData;
        /// <summary>
        /// Selects the incremental code paths (deletion checks, reuse of existing rows, last-sync
        /// comparisons) over the full-import paths. It is assigned in Init.
        /// </summary>
        private bool _isIncrementalSync;
        private FtmSyncState _syncState;
        /// <summary>
        /// Last sync time in UTC, used by IsObjectNewSinceLastSync. When there is no sync state it
        /// falls back to the Unix epoch, so every stored object then counts as new since the last
        /// sync.
        /// </summary>
        private DateTime _lastSyncTime;
        private NameAuthority _nameAuth;
        private DateAuthority _dateAuth;
        /// <summary>
        /// Last error reported by the DateAuthority ParseFailure event. ProcessFact sets it to null
        /// before each parse and reads it afterwards to choose between the parsed year/month and a
        /// free-text date.
        /// </summary>
        private DateParseError _dateError;
        /// <summary>
        /// Reference time for IsObjectNewSinceThisSyncStarted. For a full import it is the
        /// wall-clock UTC time when ImportSyncData began; for an incremental sync it is the update
        /// date that Import passed in.
        /// </summary>
        private DateTime _currentSyncStart;

        private bool _reverseMappingNeeded = false;
        /// <summary>
        /// Remote person id (FamilySearchStored) mapped to the local person id. It is filled during
        /// the first people pass and read by GetFtmPerson, by ProcessRelationships when it resolves
        /// relationship ends, and by ProcessFact when it finds a union spouse.
        /// </summary>
        internal Dictionary<string, PersonID> _indAmtToFtmLookup;
        /// <summary>
        /// Same remote person id mapped to the local person's Guid. It is filled alongside
        /// _indAmtToFtmLookup and sized to hold people plus hints.
        /// </summary>
        internal Dictionary<string, Guid> _indAmtToFtmGuid;
        internal Dictionary<string, int> _objAmtToFtmLookup;
        /// <summary>
        /// Remote source id mapped to the local master source id. ProcessRepoAndSources fills it;
        /// ProcessCitations reads it and adds placeholder sources for ids it has not seen yet.
        /// </summary>
        internal Dictionary<string, int> _masterSourceLookup;
        /// <summary>
        /// Citations created in this run that carry a PID, keyed by their local citation record.
        /// The citation object is kept so its data is available later. A record already present is
        /// not added again.
        /// </summary>
        private Dictionary<IDbSource, Citation> _mediaFileDownloadList;

        /// <summary>
        /// Per-person map from remote fact id to local fact id. It is rebuilt before each person's
        /// citations in the second pass, from facts whose Id was set to the local id during the
        /// first pass. ProcessCitations uses it to resolve citation references.
        /// </summary>
        internal Dictionary<string, int> _currentPersonFactLookup;
        /// <summary>
        /// Union xref (see GenerateUnionXref) mapped to a couple relationship id.
        /// ProcessRelationships and ProcessFact both read and write it, so spousal links and
        /// marriage facts for the same pair land on the same relationship.
        /// </summary>
        internal Dictionary<string, int> _mrgLookup;
        /// <summary>
        /// Composite ids of union facts already claimed by the current person. ProcessUnionFacts
        /// clears it per person, and ProcessFact uses it to keep two of that person's remote union
        /// facts from mapping onto the same local fact.
        /// </summary>
        internal List<string> _currentPersonUnionFactClientId;
        private Dictionary<int, string> _currentPersonHasFactTypeFact;
        /// <summary>
        /// Citation tag or content hash mapped to a local citation id, shared across all people in
        /// the run. Citations that several people share, or identical new citations, therefore
        /// resolve to one local record.
        /// </summary>
        internal Dictionary<string, int> _sharedCitationLookup;
        /// <summary>
        /// Per-person map from remote citation id to local citation id, rebuilt at the start of
        /// each ProcessCitations call.
        /// </summary>
        internal Dictionary<string, int> _currentPersonCiteLookup;
        /// <summary>
        /// Pairs of (shared citation id, new citation id). One is recorded when an updated citation
        /// whose record had several owners is split off into a new record for the current person.
        /// </summary>
        private List<KeyValuePair<int, int>> _currentPersonReplicatedCitations;
        /// <summary>
        /// Ids of places that a fact stopped pointing to during this run. DeleteUnreferencedPlaces
        /// removes those that end up with no references, in incremental syncs.
        /// </summary>
        private List<int> _placesToDelete = new List<int>();
        private List<string> _deletedFtmList;
        private List<string> _peopleReferencedForUpload = new List<string>();
        /// <summary>
        /// Child links queued by CanAttachSpouseToNullRelationship when a new spouse cannot join a
        /// single-parent relationship. RemoveChildrenFromNullRelationships removes them after
        /// ProcessRelationships finishes.
        /// </summary>
        private List<IDbChildRelationship> _childrenToRemoveFromNullRelationships = new List<IDbChildRelationship>();
        /// <summary>
        /// Ids of people created by this import, exposed through CreatedPersons.
        /// </summary>
        private List<long> _createdPersons = new List<long>();
        /// <summary>
        /// Fact ids that ProcessFact checks when a referenced local fact is missing. An id found
        /// here makes ProcessFact create the fact anew instead of flagging it as missing in the
        /// local tree.
        /// </summary>
        private List<long> _deletedUnionFacts = new List<long>();
        /// <summary>
        /// Cache of fact types by token for tokens that map to built-in types. The custom-type path
        /// also scans its values by Tag before anything else. The initial capacity is 250.
        /// </summary>
        private Dictionary<FactTokenName, IDbFactType> _FactTypeLookup = new Dictionary<FactTokenName, IDbFactType>(250);
        /// <summary>
        /// Custom fact types keyed by label. The label may carry a " (M)" or " (I)" suffix when the
        /// plain label's family/individual class did not fit. The map is loaded once from the
        /// database and extended with types created in this run.
        /// </summary>
        private Dictionary<string, IDbFactType> _CustomFactTypeLookup = new Dictionary<string, IDbFactType>();
        /// <summary>
        /// Set once the custom fact types have been read from the database, so GetAll runs at most
        /// once per provider.
        /// </summary>
        private bool _CustomFactTypeQueried;
        private static Dictionary<string, string> _factTypeNameMap;
        /// <summary>
        /// Union fact hash (see GetUnionFactHash) mapped to the local fact id. Each spouse carries
        /// its own copy of a marriage fact, and this lets the second copy reuse the fact the first
        /// one created.
        /// </summary>
        private Dictionary<string, int> _relationshipFactByHash = new Dictionary<string, int>();
        private Dictionary<string, FTM.Sync.Composite.MediaDownloadInfo> _mediaToDownload;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="FSSyncImportProvider"/> class.
        /// </summary>
        public FSSyncImportProvider(SyncManager syncManager, Guid projectId, Project project, string ftmFile)
        {
            // The constructor stores the project, file and manager, then Init stores the project
            // and manager again and sets up the rest of the state.
            _project = project;
            _ftmFile = ftmFile;
            _syncManager = syncManager;

            // Tree name is the file name without folder or extension, for example a file path
            // ending in "Smith.ftm" gives "Smith".
            _treeName = Path.GetFileNameWithoutExtension(ftmFile);

            // Setup our behaviors
            Init(_project, syncManager, false);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Hashes of items deleted locally. WasDeletedOnFtm consults it only during incremental
        /// syncs; while it is null nothing is treated as deleted.
        /// </summary>
        public List<string> DeletedFtmList
        {
            get { return _deletedFtmList; }
            set { _deletedFtmList = value; }
        }

        public List<long> CreatedPersons
        {
            get { return _createdPersons; }
        }

        public Dictionary<string, FTM.Sync.Composite.MediaDownloadInfo> MediaToDownload
        {
            get
            {
                // An empty or unset dictionary is reported as null, so callers need only a null
                // test to know whether any media is queued.
                if (_mediaToDownload != null && _mediaToDownload.Count > 0)
                {                    
                    return _mediaToDownload;
                }
                else
                {
                    return null;
                }
            }
        }

        public static Dictionary<string, string> FactTypeNameMap
        {
            get
            {
                // The map is built on first read and shared by every instance through the static
                // field. It turns compact event type names into display labels, for example
                // "MilitaryAward" into "Military Award" or "Ethnicity" into "Race".
                // GetFactTypeLabelFromCustomEventType consults it.
                if (_factTypeNameMap == null)
                {
                    _factTypeNameMap = new Dictionary<string, string>()
                    {
                        { "CivilUnion", "Civil Union" },
                        { "DomesticPartnership", "Domestic Partnership" },
                        { "GenderChange", "Gender Change" },
                        { "LandTransaction", "Land Transaction" },
                        { "MaritalStatus", "Marital Status" },
                        { "MilitaryAward", "Military Award" },
                        { "MilitaryDischarge", "Military Discharge" },
                        { "MilitaryDraftRegistration", "Military Draft Registration" },
                        { "MilitaryInduction", "Military Induction" },
                        { "MultipleBirth", "Multiple Birth" },
                        { "NumberOfChildren", "Number Of Children" },
                        { "NumberOfMarriages", "Number Of Marriages" },
                        { "AdoptiveParent", "Adoptive Parent" },
                        { "BiologicalParent", "Biological Parent" },
                        { "FosterParent", "Foster Parent" },
                        { "GuardianParent", "Guardian Parent" },
                        { "StepParent", "Step Parent" },
                        { "SociologicalParent", "Sociological Parent" },
                        { "SurrogateParent", "Surrogate Parent" },
                        { "DiedBeforeEight", "Died Before Eight" },
                        { "TitleOfNobility", "Title of Nobility" },
                        { "TribeName", "Tribe Name" },
                        { "Stillbirth", "Stillborn" },
                        { "Clan", "Clan Name" },
                        { "NationalId", "National Identification" },
                        { "Ethnicity", "Race" },
                        { "PhysicalDescription", "Physical Description" },
                        { "CommonLawMarriage", "Common Law Marriage" },
                    };
                }

                return _factTypeNameMap;
            }
        }
        #endregion

        #region Methods

        private void Init(Project project, SyncManager syncManager, bool isIncremental)
        {
            // Tells the base import flow that this provider takes part in pre-processing.
            PerformsPreProcessing = true;

            _project = project;
            _syncManager = syncManager;
            // Extra data comes from the FtmDataZip singleton when one exists; otherwise the
            // source-restoring step in ProcessRepoAndSources is skipped.
            _extraData = FtmDataZip.Instance != null ? FtmDataZip.Instance.ExtraData : null;
            _isIncrementalSync = isIncremental;

            // Only incremental syncs read the sync state, because last-sync comparisons are only
            // needed when existing rows may be updated.
            if (_isIncrementalSync)
            {
                // need the syncState for when to check updates on existing
                _syncState = _syncManager.GetCurrentState();
                // The stored LastSync is re-labelled as UTC without converting its value. With no
                // state, the epoch makes IsObjectNewSinceLastSync true for any later date.
                _lastSyncTime = _syncState != null ? DateTime.SpecifyKind(_syncState.LastSync, DateTimeKind.Utc) : new DateTime(1970,1,1,0,0,0, DateTimeKind.Utc);
            }
            else
            {
                // Instrumentation details are gathered only for full imports; DoInstrumentDetails
                // also returns early for incremental ones.
                DoInstrumentDetails();                
            }

            // Name and date authorities are created once per provider and reused for every fact.
            // Their ParseFailure events report problems through the handlers below.
            _nameAuth = new NameAuthority();
            _nameAuth.ParseFailure += new EventHandler<NameParseEventArgs>(nameAuth_ParseFailure);
            _dateAuth = new DateAuthority();
            _dateAuth.ParseFailure += new EventHandler<DateParseEventArgs>(dateAuth_ParseFailure);
        }

        /// <summary>
        /// Records the error so ProcessFact can check it right after its ParseDate call;
        /// ProcessFact resets the field before parsing.
        /// </summary>
        void dateAuth_ParseFailure(object sender, DateParseEventArgs e)
        {
            _dateError = e.Error;
        }

        void nameAuth_ParseFailure(object sender, NameParseEventArgs e)
        {
            // nothing to do in this class
        }

        /// <summary>
        /// Performs the actual import.
        /// </summary>
        /// <returns>True if the import successfully completed, false otherwise.</returns>
        protected override bool Import()
        {
            bool retVal = false;

            // These behavior flags apply to every database command issued during the import and
            // are undone when the scope is disposed at the end of the using block.
            using (new CommandDescriptionBehaviorScope(CommandDescriptionBehavior.IgnoreAncestorKeysInCustomKeys |
                                                   CommandDescriptionBehavior.NoKeyCheck |
                                                   CommandDescriptionBehavior.IndexOrderOLDCompatability |
                                                   CommandDescriptionBehavior.VeryLargeResultHint))
            {
                try
                {
                    // Disabling these performance features is best-effort: a failure is logged and
                    // the import carries on.
                    try
                    {
                        _syncManager?.DisablePerformanceOfGetFacts();
                        _syncManager?.DisablePerformanceOfGetRelationships();
                    }
                    catch (Exception ex)
                    {
                        SyncLog.AddLogEntry(ex, "Can't Drop Sync Index (VeldaniaSyncImport)");
                    }

                    // Sentinel date meaning that no usable last-sync time exists.
                    DateTime dtBadFtmFormat = new DateTime(1970, 1, 1);

                    // The last sync time is used when the manager and its state exist; otherwise
                    // the sentinel is used.
                    DateTime dtUpdateDate = _syncManager?.GetCurrentState()?.LastSync ?? dtBadFtmFormat;
                    if (dtUpdateDate != dtBadFtmFormat)
                    {
                        // A real last-sync time is moved back one second, for example 10:00:00
                        // becomes 09:59:59. The sentinel is left unchanged.
                        dtUpdateDate = dtUpdateDate.AddSeconds(-1);
                    }
                    // From here on, the date provider reports this custom time as the current
                    // time, until the finally block resets it.
                    DateTimeProvider.Instance.SetCustomCurrentDateTime(dtUpdateDate);

                    // Everything written by ImportSyncData is in one transaction. It is committed
                    // only when ImportSyncData returns true; cancellation returns false and an
                    // exception skips the commit, so in both cases nothing is committed.
                    using (IDQTransaction transaction = FtmDatabase.BeginTransaction(true))
                    {
                        // Enable syncing mode to make sure we always update the person.Extra field with the current date used for the file Generation
                        FtmDatabase.Syncing = _isIncrementalSync;
                        FtmDatabase.Importing = !_isIncrementalSync;
                        retVal = ImportSyncData(dtUpdateDate);

                        if (retVal) //no exceptions
                        {
                            transaction.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is kept on the sync manager for the caller. Unless the user is
                    // cancelling, CriticalError is set and the method returns here. That return
                    // still runs the finally block but skips the completion notification below.
                    retVal = false;      
                    _syncManager.Error = ex;          
                    if (!IsCancelling)
                    {
                        CriticalError = ImportStrings.ImportUnknownErrorRestart;
                        return false;
                    }
                }
                finally
                {
                    // FB:1471. Clear the custom date time. ReSync/Regenerate shouldn't be restricted
                    DateTimeProvider.Instance.ResetCustomCurrentDateTime();

                    FtmDatabase.Syncing = false;

                    Cleanup(retVal);
                }

                // Reached after a normal finish, a false result, or an exception during
                // cancellation; the summary reflects the base class counters at that point.
                NotifyImportCompleted(GetImportSummaryInfo());
            }
            return retVal;
        }

        /// <summary>
        /// Imports the people, relationships, facts and citations of the project into the database.
        /// </summary>
        /// <param name="updateDate">The date used as start of an incremental sync.</param>
        private bool ImportSyncData(DateTime updateDate)
        {
            // Returns false as soon as cancellation is seen between or inside the passes, which
            // leaves the transaction in Import uncommitted.
            bool success = true;

            // A full import measures "new since this sync started" from the current wall-clock
            // time. An incremental sync uses the date from Import, which is also the custom
            // current time.
            _currentSyncStart = DateTime.UtcNow;
            if (_isIncrementalSync)
            {
                _currentSyncStart = updateDate;
            }

            // Lookups are sized from the project counts; the Guid map also makes room for hints.
            _indAmtToFtmLookup = new Dictionary<string, PersonID>(_project.People.Count);
            _indAmtToFtmGuid = new Dictionary<string, Guid>(_project.People.Count + _project.Hints.Count);
            _mrgLookup = new Dictionary<string, int>(_project.People.Count);
            _objAmtToFtmLookup = new Dictionary<string, int>(_project.Artifacts.Count);
            _masterSourceLookup = new Dictionary<string, int>(_project.Sources.Count);
            _sharedCitationLookup = new Dictionary<string, int>();

            // -1 means "no local id known", which makes ProcessPersonAndIndFacts create a new
            // person unless the person is marked missing.
            int personId = -1;
            int crementCount = _project.People.Count;
            // Progress text is refreshed every notificationLimit people; the limit depends on
            // whether the tree is small or big.
            int notificationLimit = GetNotificationLimitForTreeSize(crementCount);


            Person pPerson = null;

            if (IsCancelling) return false;
            // Repositories and master sources go first, so _masterSourceLookup is filled before
            // ProcessCitations needs it in the second pass.
            ProcessRepoAndSources();

            if (IsCancelling) return false;

            // Individuals
            NotifyProcessingStepChanged(string.Format(GlobalStrings.ProcessPeopleNoFormatting), crementCount);
            for (int i = 0; i < crementCount; i++)
            {
                if (IsCancelling) return false;

                pPerson = _project.People[i];
                personId = -1;

                // A person deleted locally is marked Delete on the sync side, and every later pass
                // skips that person.
                if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonHash(pPerson.FamilySearchStored)))
                {
                    pPerson.Operation = OperationType.Delete;
                }
                else
                {
                    // Only incremental syncs trust pPerson.Id as a local id. A full import keeps
                    // -1, and an unparsable Id leaves 0; either way a new person is created.
                    if (_isIncrementalSync)
                        int.TryParse(pPerson.Id, out personId);

                    // The first pass writes the person, their non-union facts and their notes. A
                    // null result (missing, deleted or not found) skips the follow-up call.
                    IDbPerson dbPerson = ProcessPersonAndIndFacts(pPerson, personId);
                    if (dbPerson != null)
                        DeletePersonLevelItems(pPerson, dbPerson);
                }

                // give client something to update progress bar
                NotifyIncrementedIndividuals();
                NotifyRecordsProcessed(i + 1);
                // Example with a limit of 100 and 250 people: the text updates after persons 100,
                // 200 and 250.
                if ((i + 1) % notificationLimit == 0 || (i + 1) == crementCount)
                    NotifyProcessingTextChanged(string.Format(GlobalStrings.ProcessPeopleFormatting, i + 1, crementCount));
            }

            NotifyProcessingTextChanged(GlobalStrings.ProcessingDataFromAncestry);
            // match the home person to the root person of the downloaded tree if it is present.
            if (!_isIncrementalSync || _projectToUpload == null || _projectToUpload.People == null || _projectToUpload.People.Count == 0)
            {
                if (!string.IsNullOrEmpty(_project.RootPerson))
                {
                    PersonID rootPersonFTMid;
                    // The local id comes from this run's lookup first; the root person might not
                    // be in the downloaded people list, so the sync manager is asked next. Its
                    // answer is accepted only when it parses to a positive id.
                    if (_indAmtToFtmLookup.TryGetValue(_project.RootPerson, out rootPersonFTMid))
                    {
                        HomePersonId = (int)rootPersonFTMid;
                    }
                    else
                    {
                        // because the data could come from a tree size greater than the database we have to use the sync manager to get the id
                        int personIdFtm;
                        string personAmtId = _syncManager.GetPersonFtmIdString(_project.RootPerson);
                        if (int.TryParse(personAmtId, out personIdFtm) && personIdFtm > 0)
                        {
                            HomePersonId = personIdFtm;
                        }
                    }
                }
            }

            if (IsCancelling)
                return false;

            // Relationships run after every person has been created or loaded, because they
            // resolve both ends through _indAmtToFtmLookup.
            ProcessRelationships();

            if (IsCancelling)
                return false;

            if (_isIncrementalSync)
            {
                // Child links queued during ProcessRelationships are removed first;
                // DeleteRelationships then moves children off removed couples and removes those
                // couples.
                RemoveChildrenFromNullRelationships();
                DeleteRelationships();
            }

            // Pass over the records and process facts & citations
            NotifyProcessingTextChanged(GlobalStrings.ProcessingDataFromAncestry);
            // Media downloads are gathered fresh for this pass, filled by ProcessCitations.
            _mediaFileDownloadList = new Dictionary<IDbSource, Citation>();
            NotifyProcessingStepChanged(string.Format(GlobalStrings.ProcessRelatedInfoNoFormatting), crementCount);

            for (int i = 0; i < crementCount; i++)
            {
                if (IsCancelling) return false;

                pPerson = _project.People[i];

                // Same skip rule as the first pass, plus people marked Delete by it.
                if (pPerson.Operation != OperationType.Delete && !WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonHash(pPerson.FamilySearchStored)))
                {
                    IDbPerson dbPerson = GetFtmPerson(pPerson);
                    if (dbPerson != null)
                    {
                        // Union facts are handled here rather than in the first pass, so couple
                        // relationships made by ProcessRelationships can be found through
                        // _mrgLookup.
                        ProcessUnionFacts(pPerson);

                        // Built from facts that have a remote id, are not being deleted and have a
                        // numeric local Id (set by ProcessFact). If a remote id repeats, the first
                        // one wins; a non-numeric Id is logged and left out.
                        _currentPersonFactLookup = new Dictionary<string, int>(pPerson.Facts.Count);
                        foreach (Fact fact in pPerson.Facts)
                        {
                            if (!string.IsNullOrEmpty(fact.AmtId))
                            {
                                int factId; // id will be zero when created by the sync daemon.
                                if (fact.Operation != OperationType.Delete && int.TryParse(fact.Id, out factId))
                                {
                                    if (!_currentPersonFactLookup.ContainsKey(fact.AmtId))
                                        _currentPersonFactLookup.Add(fact.AmtId, factId);
                                }
                                else if (fact.Operation != OperationType.Delete)
                                {
                                    SyncLog.AddLogEntry(string.Format("Bad fact id. amtId: {0}; id: {1}", fact.AmtId, fact.Id));
                                }
                            }
                        }
                        // Citations need the fact lookup just built, so they run after it for the
                        // same person.
                        ProcessCitations(dbPerson, pPerson);

                        // give client something to update progress bar
                        if ((i + 1) % notificationLimit == 0 || i == crementCount - 1)
                            NotifyProcessingTextChanged(string.Format(GlobalStrings.ProcessRelatedInfoFormatting, i + 1, crementCount));

                        NotifyRecordsProcessed(i + 1);
                    }
                }
            }

            NotifyProcessingTextChanged(GlobalStrings.ProcessingDataFromAncestry);
            if (IsCancelling) return false;
            // Finally, pick off any places we may have hanging out in limbo
            DeleteUnreferencedPlaces();

            if (IsCancelling) return false;

            ProcessHints();

            // The media folder is created only when downloads are queued and the folder does not
            // exist yet.
            if (_mediaToDownload != null && _mediaToDownload.Count > 0 && !Directory.Exists(FtmDatabase.MediaDirectory))
            {
                Directory.CreateDirectory(FtmDatabase.MediaDirectory);
            }

            // NumInds is never reported as 0; an empty project reports 1.
            NumInds = (crementCount > 0) ? crementCount : 1;


            return success;
        }

        /// <summary>
        /// generates a hash for a citation with the given id. used when multiple citations map to the same ftm citation
        /// </summary>
        /// <param name="pPerson"></param>
        /// <param name="pCite"></param>
        /// <param name="fId"></param>
        /// <returns></returns>
        private static string GetCitationHash(Person pPerson, Citation pCite, int fId)
        {
            // Collects the remote ids of the person's media items that reference this citation,
            // without repeats.
            List<string> checkAmts = new List<string>();
            if (pPerson.Artifacts != null && pPerson.Artifacts.Count > 0)
            {
                foreach (ArtifactReference media in pPerson.Artifacts)
                {
                    if (media.CitationReferences.Where(r => r.CitationId == pCite.AmtId).FirstOrDefault() != null)
                    {
                        if (!checkAmts.Contains(media.AmtId))
                            checkAmts.Add(media.AmtId);
                    }
                }
            }

            string mediaAmtIds = string.Empty;
            if (checkAmts.Count > 0)
            {
                // Sorting makes the hash independent of media order; for example media "B" then
                // "A" gives "A|B|", with a trailing bar.
                checkAmts.Sort();

                StringBuilder idcat = new StringBuilder();
                foreach (string id in checkAmts)
                {
                    idcat.Append(id + "|");
                }
                mediaAmtIds = idcat.ToString();
            }
            // Hashes the fact id, source, database, record, page, link, text, note and media list
            // joined by bars; null fields format as empty. Callers pass 0 for fId, so equal
            // content on different facts gives equal hashes.
            return HashUtil.GetHash(string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}",
                fId,
                pCite.SourceId,
                pCite.DatabaseId,
                pCite.RecordId,
                pCite.Page,
                pCite.Link,
                pCite.Text,
                pCite.Note != null ? pCite.Note.Value : null,
                mediaAmtIds),
                HashUtil.HashType.Default,
                 HashStandard.Default);
        }
 

        private static Citation FindDuplicateCitation(Person pPerson, Citation pCite, Person pSpouse, List<string> usedCitations)
        {
            // No match is possible without a person, a spouse, and spouse citations. A spouse
            // whose first citation has no ClientId is treated as having no mapped citations.
            if (pPerson == null || pSpouse == null || pSpouse.Citations == null || pSpouse.Citations.Count == 0 || string.IsNullOrEmpty(pSpouse.Citations[0].ClientId))
            {
                return null;
            }

            // The person's citation is hashed with the person's own media, and each spouse
            // citation with the spouse's media. The first unused spouse citation with an equal
            // hash is returned.
            string haship = GetCitationHash(pPerson, pCite, 0);
            foreach (Citation spouseCite in pSpouse.Citations)
            {
                if (usedCitations == null || !usedCitations.Contains(spouseCite.AmtId))
                {
                    if (GetCitationHash(pSpouse, spouseCite, 0).Equals(haship))
                        return spouseCite;
                }
            }
            return null;
        }

        private void ProcessCitations(IDbPerson dbPerson, Person pPerson)
        {

            // Both per-person tables are replaced on each call; the citation lookup must be
            // complete before the next person is processed.
            _currentPersonCiteLookup = new Dictionary<string, int>();
            _currentPersonReplicatedCitations = new List<KeyValuePair<int, int>>();

            if (pPerson.Citations != null && pPerson.Citations.Count > 0)
            {
                // Remote ids of spouse citations already matched to one of this person's
                // citations, so one spouse citation is not matched twice.
                List<string> usedCitations = new List<string>(pPerson.Citations.Count);

                Person spouse = null;

                bool duplicateCitation = false;
                bool shouldReplicate = false;
                bool isCreateProcess = false;
                bool isNewShareableSource = false;
                bool isTagRead = false;
                string tag = null;
                // Content hashes of new shareable citations seen for this person. An identical
                // second citation is dropped instead of creating another record.
                List<string> tagUsed = new List<string>(pPerson.Citations.Count);
                foreach (Citation pCite in pPerson.Citations)
                {
                    shouldReplicate = false;
                    isCreateProcess = false;
                    duplicateCitation = false;
                    isNewShareableSource = false;
                    // A citation with a tag referenced by more than one owner is treated as shared
                    // across people.
                    bool allowReplicatedCitationPerson = !string.IsNullOrEmpty(pCite.Tag) && pCite.TagRefs != null && pCite.TagRefs.Count > 1;

                    if (!allowReplicatedCitationPerson)
                    {
                        // An untagged new citation with source, database and record ids is
                        // shareable by content. The first one with a given hash becomes its tag,
                        // and later identical ones for the same person are skipped and not mapped.
                        allowReplicatedCitationPerson = !string.IsNullOrEmpty(pCite.SourceId) && !string.IsNullOrEmpty(pCite.DatabaseId) && !string.IsNullOrEmpty(pCite.RecordId) && pCite.Operation == OperationType.Create;
                        if (allowReplicatedCitationPerson)
                        {
                            string newHash = GetCitationHash(pPerson, pCite, 0);
                            if (!tagUsed.Contains(newHash))
                            {
                                isNewShareableSource = true;
                                pCite.Tag = newHash;
                                tagUsed.Add(newHash);
                            }
                            else
                            {
                                pCite.SkipMapping = true;
                                continue;
                            }
                        }
                    }

                    // An update without a remote id cannot be mapped back, so it is skipped.
                    if (pCite.Operation == OperationType.Update && string.IsNullOrEmpty(pCite.AmtId))
                    {
                        pCite.SkipMapping = true;
                    }
                    else if (pCite.Operation != OperationType.Delete && !WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonCitationHash(pCite.AmtId)))
                    {
                        // Marks a new citation that already carries a ClientId during an
                        // incremental sync; such citations are not queued for media download
                        // below.
                        isTagRead = _isIncrementalSync && pCite.Operation == OperationType.Create && !string.IsNullOrEmpty(pCite.ClientId);

                        // kprep stands for "no local id"; it is used for the citation id and for
                        // fact ids that cannot be resolved.
                        const int kprep = 0;
                        int citationId = kprep;
                        if (!string.IsNullOrEmpty(pCite.ClientId))
                        {
                            string compId = pCite.ClientId;
                            // A ClientId holding "_" is a composite and is parsed for its citation
                            // part; a plain ClientId such as "57" is parsed as the id itself. A
                            // failed parse leaves 0.
                            if (compId.Contains('_'))
                            {
                                CitationComposite cite = new CitationComposite();
                                cite.ParseCitation(pCite.ClientId);
                                compId = cite.Id;
                            }
                            int.TryParse(compId, out citationId);
                        }

                        // An unchanged citation not tied to a person only records its existing
                        // mapping; nothing is written.
                        if (pCite.Operation == OperationType.None && string.IsNullOrEmpty(pCite.PersonId))
                        {
                            if (citationId > 0)
                                _currentPersonCiteLookup.Add(pCite.AmtId, citationId);
                        }
                        else
                        {
                            PersonID personId = (PersonID)dbPerson.ID;
                            IDbSource dup = null;
                            IDbSource linkedDbSource = null;
                            // Shared citations are resolved through the run-wide tag table on a
                            // full import, or when this is the first copy of a content-shareable
                            // citation. shouldReplicate marks a tag that came from several owners.
                            // A failed TryGetValue sets citationId to 0, so a new record is made
                            // below.
                            if (allowReplicatedCitationPerson && (!_isIncrementalSync || isNewShareableSource))
                            {
                                shouldReplicate = !isNewShareableSource;
                                tag = pCite.Tag;
                                if (!_isIncrementalSync || citationId == 0)
                                    isCreateProcess = _sharedCitationLookup.TryGetValue(tag, out citationId);
                            }

                            // With a known id, the existing local citation record is loaded.
                            if (citationId > 0)
                            {
                                linkedDbSource = FtmDatabase.DbCitationManager.Get(citationId);
                                // On a plain update, a record used by more than one owner is
                                // detached (kept in dup) so this person gets a new record. The
                                // exception is exactly two owners who form one of this person's
                                // relationships; then the record stays shared by the couple.
                                if (pCite.Operation == OperationType.Update && !shouldReplicate && !isNewShareableSource)
                                {
                                    List<SyncCitation> citationList = _syncManager.GetCitations(linkedDbSource.ID);
                                    if (citationList.Count > 1)
                                    {
                                        dup = linkedDbSource;
                                        linkedDbSource = null;

                                        if (citationList.Count == 2)
                                        {
                                            List<long> owners = new List<long>() { citationList[0].OwnerID, citationList[1].OwnerID };
                                            bool hasPersonOwners = false;
                                            if (dbPerson.Relationships != null && dbPerson.Relationships.Count > 0)
                                            {
                                                foreach (IDbRelationship rel in dbPerson.Relationships)
                                                {
                                                    if (rel.Person1ID > 0 && rel.Person2ID > 0 && owners.Contains(rel.Person1ID) && owners.Contains(rel.Person2ID))
                                                    {
                                                        hasPersonOwners = true;
                                                        break;
                                                    }
                                                }                                                    
                                            }
                                            if (hasPersonOwners)
                                            {
                                                linkedDbSource = dup;
                                                dup = null;
                                            }
                                        }
                                    }
                                }
                            }

                            // No usable record yet: before creating one, try to reuse the spouse's
                            // identical citation when one of this citation's references points to
                            // a family fact.
                            if (linkedDbSource == null)
                            {
                                IDbFact relationshipFact = null;
                                bool hasRelationship = false;
                                if (dup == null && !isNewShareableSource && !shouldReplicate && pCite.References != null && pCite.References.Count > 0)
                                {
                                    foreach (CitationReference reference in pCite.References)
                                    {
                                        if (reference.Operation != OperationType.Delete)
                                        {
                                            int referenceId;
                                            // An update reference with a positive numeric FactId
                                            // is used directly. Otherwise a remote FactId is
                                            // mapped through the per-person fact lookup, where a
                                            // miss gives 0; an empty FactId gives kprep.
                                            if (reference.Operation != OperationType.Update || !int.TryParse(reference.FactId, out referenceId) || referenceId <= 0)
                                            {
                                                if (!string.IsNullOrEmpty(reference.FactId))
                                                {
                                                    _currentPersonFactLookup.TryGetValue(reference.FactId, out referenceId);
                                                }
                                                else
                                                {
                                                    referenceId = kprep;
                                                }
                                            }

                                            if (referenceId > 0)
                                            {
                                                relationshipFact = FtmDatabase.DbFactManager.Get(referenceId);
                                                // Only facts of the Family class qualify, because
                                                // their linked relationship identifies the spouse.
                                                if (relationshipFact != null && (relationshipFact.FactType.FactClass & (int)FactTypeInfo.Family) == (int)FactTypeInfo.Family)
                                                {
                                                    hasRelationship = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                                if (hasRelationship && relationshipFact != null)
                                {
                                    IDbRelationship rel = relationshipFact.LinkedDataObject as IDbRelationship;
                                    if (rel != null && rel.Person1ID > 0 && rel.Person2ID > 0)
                                    {
                                        // The spouse is the other partner of the fact's
                                        // relationship. The spouse's project entry is looked up by
                                        // local id and kept across this person's citations until a
                                        // different spouse is needed.
                                        if (rel.Person1ID == dbPerson.ID || rel.Person2ID == dbPerson.ID)
                                        {
                                            string spouseId = rel.Person1ID != dbPerson.ID ? rel.Person1ID.ToString() : rel.Person2ID.ToString();
                                            if (spouse == null || spouse.Id != spouseId)
                                            {
                                                spouse = _project.People.Where(p => p.Id == spouseId).FirstOrDefault();
                                            }
                                            Citation dupe = FindDuplicateCitation(pPerson, pCite, spouse, usedCitations);
                                            if (dupe != null && !string.IsNullOrEmpty(dupe.ClientId))
                                            {
                                                CitationComposite composite = new CitationComposite();
                                                composite.ParseCitation(dupe.ClientId);

                                                int dupeCitationId;
                                                // The spouse citation's ClientId is parsed to its
                                                // citation id. A valid id reuses that record and
                                                // marks the spouse citation as used.
                                                if (!string.IsNullOrEmpty(composite.Id) && int.TryParse(composite.Id, out dupeCitationId))
                                                {
                                                    duplicateCitation = true;
                                                    usedCitations.Add(dupe.AmtId);
                                                    linkedDbSource = FtmDatabase.DbCitationManager.Get(dupeCitationId);
                                                }
                                            }
                                        }
                                    }
                                }

                                // Nothing to reuse, so a new record is created. A shareable one is
                                // registered under its tag so later people with the same tag reuse
                                // it.
                                if (linkedDbSource == null)
                                {
                                    linkedDbSource = FtmDatabase.DbCitationManager.CreateSource();

                                    if ((shouldReplicate || isNewShareableSource) && !_sharedCitationLookup.ContainsKey(tag))
                                    {
                                        _sharedCitationLookup.Add(tag, linkedDbSource.ID);
                                    }
                                }
                            }

                            // Records the detached shared record and its replacement for this
                            // person.
                            if (dup != null)
                                _currentPersonReplicatedCitations.Add(new KeyValuePair<int, int>(dup.ID, linkedDbSource.ID));


                            if (pCite.Operation == OperationType.Create || pCite.Operation == OperationType.Update)
                            {
                                // Master source resolution: first this run's lookup, then the sync
                                // manager's stored id. The stored id is accepted only if that
                                // master source still exists; otherwise repoId falls back to 0.
                                int repoId = 0;
                                if (!string.IsNullOrEmpty(pCite.SourceId) && !_masterSourceLookup.TryGetValue(pCite.SourceId, out repoId))
                                {
                                    string ftmid = _syncManager.GetSourceFtmId(pCite.SourceId);
                                    if (!string.IsNullOrEmpty(ftmid) && int.TryParse(ftmid, out repoId))
                                    {
                                        if (FtmDatabase.DbMasterSourceManager.Get(repoId) != null)
                                            _masterSourceLookup.Add(pCite.SourceId, repoId);
                                        else
                                            repoId = 0;
                                    }
                                    else
                                    {
                                        // No stored id at all: a placeholder master source titled
                                        // with the remote source id is created. It is attached to
                                        // the project's first repository when that repository's id
                                        // parses, and cached for later citations.
                                        IDbMasterSource citeSource = FtmDatabase.DbMasterSourceManager.CreateMasterSource();
                                        citeSource.Title = pCite.SourceId;

                                        if (_project.Repositories != null && _project.Repositories.Any() &&
                                            int.TryParse(_project.Repositories.First().Id, out int repId))
                                        {
                                            citeSource.RepositoryID = repId;
                                        }

                                        citeSource.Save();
                                        repoId = citeSource.ID;
                                        _masterSourceLookup.Add(pCite.SourceId, repoId);
                                    }
                                }
                                // An empty SourceId, or a stored id whose master source is gone,
                                // leaves the citation with master source 0.
                                linkedDbSource.MasterSourceID = repoId;
                            }

                            // Each remote citation id must be unique within a person's citations,
                            // because Add rejects a repeated key.
                            _currentPersonCiteLookup.Add(pCite.AmtId, linkedDbSource.ID);
                            // The ClientId is rebuilt from the local citation id and person id, so
                            // every mapped citation leaves with a current composite id.
                            pCite.ClientId = SyncTransforms.Default.GetCitationCompositeId(linkedDbSource.ID, (int)personId);

                            if (pCite.Operation == OperationType.Create || pCite.Operation == OperationType.Update)
                            {
                                // A link reuses the record's first web link, or creates one if
                                // there are none, and saves only when the URL differs. Without a
                                // link, the first existing web link's URL is cleared.
                                if (!string.IsNullOrEmpty(pCite.Link))
                                {
                                    IDbWebLink webLink = null;
                                    if (linkedDbSource.WebLinks == null || linkedDbSource.WebLinks.Count == 0)
                                    {
                                        linkedDbSource.IncludeWebLink = true;
                                        webLink = linkedDbSource.CreateWebLink();
                                    }
                                    else
                                    {
                                        webLink = linkedDbSource.WebLinks[0];
                                    }

                                    if (webLink != null && (webLink.Url == null || !webLink.Url.Equals(pCite.Link)))
                                    {
                                        webLink.Url = pCite.Link;
                                        webLink.Save();
                                    }
                                }
                                else if (linkedDbSource.WebLinks != null && linkedDbSource.WebLinks.Count > 0)
                                {
                                    linkedDbSource.WebLinks[0].Url = string.Empty;
                                }

                                linkedDbSource.IncludeComment = true;
                                linkedDbSource.PageNumber = pCite.Page;
                                
                                string noteValue = pCite.Note?.Value;
                                if (!string.IsNullOrEmpty(noteValue))
                                {
                                    // Line endings become CRLF without doubling: "a\nb" and
                                    // "a\r\nb" both end up as "a\r\nb".
                                    noteValue = noteValue.Replace("\r\n", "\n").Replace("\n", "\r\n");
                                }
                                
                                linkedDbSource.Comment = noteValue;
                                if (pCite.RtfNote != null)
                                {
                                    ProcessNote(pCite.RtfNote, NoteOwnerType.Citation, linkedDbSource.Notes, linkedDbSource);
                                }


                                // A PID is filled only if the record has none and both ids exist;
                                // for example database "123" and record "456" give "1,123::456".
                                if (string.IsNullOrEmpty(linkedDbSource.PID) && !string.IsNullOrEmpty(pCite.DatabaseId) && !string.IsNullOrEmpty(pCite.RecordId))
                                {
                                    linkedDbSource.PID = string.Format("1,{0}::{1}", pCite.DatabaseId, pCite.RecordId);
                                }

                                linkedDbSource.Save();
                            }

                            // Only new citations with a PID are queued for media, each record at
                            // most once.
                            if (!isTagRead && pCite.Operation == OperationType.Create && !string.IsNullOrEmpty(linkedDbSource.PID))
                            {                
                                if (!_mediaFileDownloadList.ContainsKey(linkedDbSource))
                                    _mediaFileDownloadList.Add(linkedDbSource, pCite);
                            }


                            List<string> objAmtIdLookup;
                            if (pCite.References != null && pCite.References.Count > 0)
                            {
                                objAmtIdLookup = new List<string>(pCite.References.Count);
                                foreach (CitationReference cRef in pCite.References)
                                {
                                    // Only changed references are linked, except when the citation
                                    // was split off (dup != null). Then every reference is
                                    // relinked so the person's facts move to the new record.
                                    if (cRef.Operation != OperationType.None || dup != null)
                                    {
                                        if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedCitationReferenceHash(cRef.AmtId)))
                                            continue;

                                        int factId;

                                        // Fact resolution follows the same rule as the spouse
                                        // search above: a positive update FactId is used as is, a
                                        // remote id is mapped through the lookup, and an empty one
                                        // gives kprep.
                                        if (cRef.Operation != OperationType.Update || !int.TryParse(cRef.FactId, out factId) || factId <= 0)
                                        {
                                            if (!string.IsNullOrEmpty(cRef.FactId))
                                            {
                                                _currentPersonFactLookup.TryGetValue(cRef.FactId, out factId);
                                            }
                                            else
                                            {
                                                factId = kprep;
                                            }
                                        }

                                        cRef.ClientId = SyncTransforms.Default.GetCitationReferenceCompositeId(linkedDbSource.ID, (int)personId, factId);

                                        // A second reference resolving to the same fact within
                                        // this citation gets an empty ClientId and is not linked
                                        // again.
                                        if (objAmtIdLookup.Contains(cRef.ClientId))
                                            cRef.ClientId = string.Empty;
                                        else
                                        {
                                            objAmtIdLookup.Add(cRef.ClientId);

                                            // A reference with no resolvable fact, or one being
                                            // deleted, is not mapped.
                                            if (factId == kprep || cRef.Operation == OperationType.Delete)
                                            {
                                                cRef.SkipMapping = true;
                                            }
                                            else
                                            {
                                                IDbFact fact = FtmDatabase.DbFactManager.Get(factId);

                                                cRef.ClientId = SyncTransforms.Default.GetCitationReferenceCompositeId(linkedDbSource.ID, (int)personId, factId);

                                                if (fact != null)
                                                {
                                                    IDbSourceLink citationLink = null;
                                                    // When the record was split off, the fact's link to
                                                    // the old shared record is removed first.
                                                    if (dup != null)
                                                    {
                                                        fact.Remove(dup);
                                                    }
                                                    // An existing link is reused for incremental syncs,
                                                    // for shared records already created by another
                                                    // person, and for records reused from a spouse. In
                                                    // these cases the fact may already cite the record.
                                                    if (_isIncrementalSync || isCreateProcess || duplicateCitation)
                                                    {
                                                        citationLink = fact.GetSourceLink(linkedDbSource);
                                                    }
                                                    if (citationLink == null)
                                                    {
                                                        // A new link takes its external id from the database
                                                        // and record ids in the same "1,db::record" form as
                                                        // the PID.
                                                        FtmDatabase.DbCitationLinkManager.AddSource(fact, linkedDbSource, ref citationLink);

                                                        // does the citationLink have an external id?
                                                        if (!string.IsNullOrEmpty(pCite.DatabaseId) && !string.IsNullOrEmpty(pCite.RecordId))
                                                        {
                                                            citationLink.ExternalID = string.Format("1,{0}::{1}", pCite.DatabaseId, pCite.RecordId);
                                                        }
                                                    }
                                                    if (citationLink != null)
                                                    {
                                                        citationLink.Save();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // no facts linked via references - link it via the person's source id fact
                                IDbFact fact = dbPerson.GetFactPreferred((int)FactTypeID.SourceId);
                                // The preferred SourceId fact holds the person's remote id;
                                // attaching the citation there keeps it on the person when it has
                                // no fact references.
                                if (fact != null)
                                {
                                    IDbSourceLink citationLink = null;
                                    FtmDatabase.DbCitationLinkManager.AddSource(fact, linkedDbSource, ref citationLink);

                                    // does the citationLink have an external id?
                                    if (!string.IsNullOrEmpty(pCite.DatabaseId) && !string.IsNullOrEmpty(pCite.RecordId))
                                    {
                                        citationLink.ExternalID = "1," + pCite.DatabaseId + "::" + pCite.RecordId;
                                    }
                                }
                            }

                            NotifyIncrementedSources();
                        }
                    }
                }
                // Spouse citations matched for this person are forgotten before the next person.
                usedCitations.Clear();
            }
        }

        private void ProcessRepoAndSources()
        {
            // Remote repository id mapped to the local repository id, local to this call. Sources
            // below use it to set their repository.
            Dictionary<string, int> lookupRepos = new Dictionary<string, int>();

            if (_project.Repositories != null && _project.Repositories.Count > 0)
            {
                foreach (Repository pRepo in _project.Repositories)
                {
                    if (IsCancelling) return;

                    if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedRepositoryHash(pRepo.AmtId)))
                        continue;

                    IDbRepository repo = null;
                    // A ClientId is parsed as the local repository id. A new repository row is
                    // created only for items that are not being deleted.
                    if (!string.IsNullOrEmpty(pRepo.ClientId))
                    {
                        int repoId;
                        int.TryParse(pRepo.ClientId, out repoId);
                        repo = FtmDatabase.DbRepositoryManager.Get(repoId);
                    }
                    else if (pRepo.Operation != OperationType.Delete)
                    {
                        repo = FtmDatabase.DbRepositoryManager.CreateRepository();
                    }

                    // Deletion removes the local repository if present. A non-deleted item with no
                    // local row is turned into a deletion so it is not mapped.
                    if (pRepo.Operation == OperationType.Delete)
                    {
                        if (repo != null)
                            FtmDatabase.DbRepositoryManager.RemoveObject(repo);
                    }
                    else if (repo == null)
                    {
                        pRepo.Operation = OperationType.Delete;
                    }
                    else
                    {
                        if (pRepo.Operation != OperationType.None)
                        {
                            // Fields are written only for created or updated items; an empty name
                            // is stored as "<no name>".
                            repo.Name = !string.IsNullOrEmpty(pRepo.Name) ? pRepo.Name : "<no name>";
                            repo.Address = pRepo.Address;
                            repo.Phone = pRepo.Phone;
                            repo.Email = pRepo.Email;
                            repo.Save();
                        }

                        // create the composite for future reference (maps to sync props)
                        pRepo.ClientId = SyncTransforms.Default.GetRepositoryCompositeId(repo.ID);
                        if (!lookupRepos.ContainsKey(pRepo.AmtId))
                        {
                            lookupRepos.Add(pRepo.AmtId, repo.ID);
                        }
                    }
                }
            }

            if (_project.Sources != null && _project.Sources.Count > 0)
            {
                foreach (Source pSource in _project.Sources)
                {
                    if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedSourceHash(pSource.AmtId)))
                        continue;

                    // take the title templating data of a known source from the extra data zip file
                    if (_extraData != null)
                    {
                        // A source known from the extra data keeps that data's artifacts. A
                        // read-only one also has its editable fields reset to the stored values
                        // before they are written below.
                        Source existingSource = _extraData.FindSource(pSource.AmtId);
                        if (existingSource != null)
                        {
                            pSource.Artifacts = existingSource.Artifacts;

                            if (pSource.ReadOnly)
                            {
                                // read only sources are not saved with modified values; overwrite them with the unmodified export data
                                pSource.Title = existingSource.TitleExtraData;
                                pSource.TemplateData = existingSource.TemplateData;
                                pSource.TemplateType = existingSource.TemplateType;
                                pSource.Comments = existingSource.Comments;
                            }

                        }
                    }

                    IDbMasterSource citeSource = null;
                    // Same lookup-or-create rule as repositories. A newly created master source
                    // gets its composite ClientId right away.
                    if (!string.IsNullOrEmpty(pSource.ClientId))
                    {
                        int sourceId;
                        int.TryParse(pSource.ClientId, out sourceId);
                        citeSource = FtmDatabase.DbMasterSourceManager.Get(sourceId);
                    }
                    else if (pSource.Operation != OperationType.Delete)
                    {
                        citeSource = FtmDatabase.DbMasterSourceManager.CreateMasterSource();
                        pSource.ClientId = SyncTransforms.Default.GetSourceCompositeId(citeSource.ID);
                    }

                    if (pSource.Operation == OperationType.Delete)
                    {
                        if (citeSource != null)
                            FtmDatabase.DbMasterSourceManager.RemoveObject(citeSource);
                    }
                    else if (citeSource == null)
                    {
                        pSource.Operation = OperationType.Delete;
                    }
                    else
                    {
                        if (pSource.Operation != OperationType.None)
                        {
                            int intRepoId = 0;
                            // The repository is taken from this call's lookup, else from the sync
                            // manager's stored id, unless it was deleted locally. A miss leaves 0,
                            // and then the source's repository is left as it was.
                            if (!string.IsNullOrEmpty(pSource.RepositoryId) && 
                                !WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedRepositoryHash(pSource.RepositoryId)) &&
                                !lookupRepos.TryGetValue(pSource.RepositoryId, out intRepoId))
                            {
                                string strRepoId = _syncManager.GetRepositoryFtmId(pSource.RepositoryId);
                                if (!string.IsNullOrEmpty(strRepoId) && int.TryParse(strRepoId, out intRepoId))
                                {
                                    lookupRepos.Add(pSource.RepositoryId, intRepoId);
                                }
                            }
                            if (intRepoId > 0)
                            {
                                citeSource.RepositoryID = intRepoId;
                            }

                            long dbId;
                            // A PID is set only for a numeric DatabaseId, for example "42" gives
                            // "1,42".
                            if (long.TryParse(pSource.DatabaseId, out dbId))
                            {
                                citeSource.PID = string.Format("1,{0}", pSource.DatabaseId);
                            }

                            citeSource.Title = pSource.Title;
                            citeSource.Author = pSource.Author;
                            citeSource.PublisherName = pSource.Publisher;
                            citeSource.PublisherLocation = pSource.PublishLocation;
                            citeSource.PublishDate = pSource.PublishDate;
                            citeSource.CallNumber = pSource.CallNumber;
                            citeSource.Comments = pSource.Note != null ? pSource.Note.Value : null;

                            // In an incremental sync, a source that was templated but now has
                            // template type 0 drops its template.
                            if (_isIncrementalSync && citeSource.SourceType > 0 && pSource.TemplateType == 0)
                            {
                                // it was templated before, but now not templated
                                citeSource.SourceType = 0;
                                citeSource.TemplateData = null;
                            }
                            else if (pSource.TemplateType > 0)
                            {
                                // Template data replaces the plain title and comments written just
                                // above. If it cannot be deserialized, the source keeps the plain
                                // title and loses its template.
                                SyncSourceTemplate templateInfo = SyncSourceTemplate.Deserialize(pSource.TemplateData);
                                if (templateInfo != null)
                                {
                                    citeSource.SourceType = pSource.TemplateType;
                                    citeSource.Title = templateInfo.TemplateTitle;
                                    citeSource.TemplateData = DbMasterSource.DeserializeTemplateData(templateInfo.TemplateXml);
                                    citeSource.Comments = templateInfo.TemplateComments;
                                }
                                else
                                {
                                    // data got lost, just use the title alone
                                    citeSource.SourceType = 0;
                                    citeSource.TemplateData = null;
                                }
                            }

                            citeSource.Save();

                        }

                        // The source id is recorded even for unchanged sources, so citations can
                        // find their master source.
                        if (!_masterSourceLookup.ContainsKey(pSource.AmtId))
                        {
                            _masterSourceLookup.Add(pSource.AmtId, citeSource.ID);
                        }
                    }
                }
            }
        }

        private void ProcessHints()
        {
        }

        private void ProcessUnionFacts(Person pPerson)
        {
            // Both per-person collections are reset before this person's union facts, so composite
            // ids claimed by the previous person do not interfere.
            _currentPersonUnionFactClientId = new List<string>();
            _currentPersonHasFactTypeFact = new Dictionary<int, string>();
            if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonHash(pPerson.FamilySearchStored)))
                return;

            // GetFtmPerson also flags a person it cannot find as missing; nothing is written for
            // them.
            IDbPerson dbPerson = GetFtmPerson(pPerson);
            if (dbPerson == null)
                return;

            Fact pFact = null;
            IDbFactType dbFactType;

            int factCount = pPerson.Facts.Count;
            for (int i = 0; i < factCount; i++)
            {
                pFact = pPerson.Facts[i];
                // Only new or changed facts of the Family class that were not deleted locally are
                // processed here. Individual facts were handled in the first pass.
                if (!WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedFactHash(pFact.AmtId, dbPerson.ID)) && pFact.Operation != OperationType.Delete && IsFactNewOrChanged(pFact))
                {
                    dbFactType = GetDbFactType(pPerson, pFact);
                    if (dbFactType != null && IsUnionFactType(dbFactType))
                    {
                        ProcessFactWrapper(dbPerson, pPerson, pFact, true);
                    }
                }
            }
        }

        private void DeleteRelationships()
        {
            // Relationship removal happens only during incremental syncs.
            if (!_isIncrementalSync)
                return;

            // For any spousal relationships that were destroyed, move the children to null relationships and remove the relationship.
            foreach (Person pPerson in _project.People)
            {
                if (pPerson.Operation != OperationType.Delete && !WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonHash(pPerson.FamilySearchStored)))
                {
                    IDbPerson dbPerson = GetFtmPerson(pPerson);
                    if (dbPerson != null)
                    {
                        for (int iRel = 0; iRel < pPerson.Relationships.Count; iRel++)
                        {
                            Relationship rel = pPerson.Relationships[iRel];
                            // Only removed husband/wife links with a ClientId are handled. The
                            // local relationship is found through the sync manager's record, whose
                            // OwnerID is the relationship id.
                            if (rel.Operation == OperationType.Delete && !string.IsNullOrEmpty(rel.ClientId))
                            {
                                if (rel.Role == Role.Husband || rel.Role == Role.Wife)
                                {
                                    IDbRelationship dbRelationship;
                                    SyncRelationship syncRel = _syncManager.GetRelationship(rel.ClientId);
                                    if (syncRel != null)
                                    {
                                        dbRelationship = FtmDatabase.DbRelationshipManager.Get((int)syncRel.OwnerID);
                                        if (dbRelationship != null)
                                        {
                                            IList<IDbChildRelationship> childRelationships = FtmDatabase.DbChildRelationshipManager.GetChildRelationships(dbRelationship);
                                            if (childRelationships != null && childRelationships.Count > 0)
                                            {
                                                IDbPerson parent = null;
                                                int parentId;
                                                // The removed partner is loaded from the link's
                                                // Target when it parses as a local id.
                                                if (int.TryParse(rel.Target, out parentId))
                                                {
                                                    parent = FtmDatabase.DbPersonManager.Get(int.Parse(rel.Target));
                                                }

                                                // find a null relationship to attach the children to. Otherwise FTM won't show any connection
                                                IDbRelationship relFirstPerson = null;
                                                IDbRelationship relSecondPerson = null;
                                                IList<IDbRelationship> relations = FtmDatabase.DbRelationshipManager.GetRelationships(dbPerson);
                                                if (relations != null && relations.Count > 0)
                                                {
                                                    // A single-parent relationship of this person, other
                                                    // than the couple being removed, receives the
                                                    // children. The loop keeps the last match, and one
                                                    // is created if none exists.
                                                    foreach (IDbRelationship crel in relations)
                                                    {
                                                        if (crel.ID != dbRelationship.ID && IsSingleParentRelationship(crel, dbPerson.ID))
                                                        {
                                                            relFirstPerson = crel;
                                                        }
                                                    }
                                                }
                                                if (relFirstPerson == null)
                                                {
                                                    relFirstPerson = CreateRelationship(dbPerson, null);
                                                }
                                                // The removed partner likewise gets a single-parent
                                                // relationship, so the children stay linked to both
                                                // former partners.
                                                if (parent != null)
                                                {
                                                    relations = FtmDatabase.DbRelationshipManager.GetRelationships(parent);
                                                    if (relations != null && relations.Count > 0)
                                                    {
                                                        foreach (IDbRelationship crel in relations)
                                                        {
                                                            if (crel.ID != dbRelationship.ID && IsSingleParentRelationship(crel, parent.ID))
                                                            {
                                                                relSecondPerson = crel;
                                                            }
                                                        }
                                                    }
                                                    if (relSecondPerson == null)
                                                    {
                                                        relSecondPerson = CreateRelationship(parent, null);
                                                    }
                                                }

                                                foreach (IDbChildRelationship cr in childRelationships)
                                                {
                                                    IDbPerson child = FtmDatabase.DbPersonManager.Get(cr.PersonId);
                                                    if (child != null)
                                                    {
                                                        IDbChildRelationship newChildRelationship = relFirstPerson.CreateChildRelationship(child);
                                                        
                                                        bool keepPreferredChildRelationship = true;

                                                        // A child's preferred parent link moves to the new
                                                        // one when it was unset or pointed at the removed
                                                        // couple; otherwise it is kept.
                                                        if (child.PreferredChildRelationshipId == 0 || (child.PreferredChildRelationship?.RelationshipId ?? 0) == dbRelationship.ID)
                                                        {
                                                            keepPreferredChildRelationship = false;
                                                        }

                                                        if (!keepPreferredChildRelationship && newChildRelationship != null)
                                                        {
                                                            child.PreferredChildRelationshipId = newChildRelationship.ID;
                                                        }

                                                        if (relSecondPerson != null)
                                                        {
                                                            relSecondPerson.CreateChildRelationship(child);
                                                        }
                                                        child.Save();
                                                    }
                                                }
                                            }

                                            // if the preferred relationship of one of the two persons is this relationship, pick another one
                                            List<int> persons = new List<int>();
                                            // Both partners' preferred relationships are checked.
                                            // A partner whose preferred relationship is the
                                            // removed couple gets another relationship of theirs,
                                            // or null when they have none.
                                            persons.Add(dbRelationship.Person1ID);
                                            persons.Add(dbRelationship.Person2ID);
                                            foreach (int personid in persons)
                                            {
                                                // need to exclude negative number
                                                if (personid >= 1)
                                                {
                                                    IDbPerson person = FtmDatabase.DbPersonManager.Get(personid);
                                                    if (person != null && person.PreferredRelationshipId == dbRelationship.ID)
                                                    {
                                                        IList<IDbRelationship> personRelations = FtmDatabase.DbRelationshipManager.GetRelationships(person);
                                                        if (personRelations != null)
                                                        {
                                                            this.SetPreferredRelationship(person, personRelations.FirstOrDefault(r => r.ID != dbRelationship.ID), null);
                                                            person.Save();
                                                        }
                                                    }
                                                }
                                            }

                                            // The couple relationship is removed only after its
                                            // children and preferred links have been moved.
                                            FtmDatabase.DbRelationshipManager.RemoveObject(dbRelationship);
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }

            // detach children from parents whose relationship to them was removed
            foreach (Person pPerson in _project.People)
            {
                if (pPerson.Operation != OperationType.Delete && !WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonHash(pPerson.FamilySearchStored)))
                {
                    IDbPerson dbPerson = GetFtmPerson(pPerson);
                    if (dbPerson != null)
                    {
                        // Second pass: a child losing a mother or father link. Parents re-added in
                        // the same sync are collected first, so a removed-and-re-added parent is
                        // not detached.
                        List<int> removedparentIds = new List<int>();
                        List<int> validParentIds = new List<int>();

                        for (int iRel = 0; iRel < pPerson.Relationships.Count; iRel++)
                        {
                            Relationship rel = pPerson.Relationships[iRel];
                            if (rel.Operation == OperationType.Create && !string.IsNullOrEmpty(rel.ClientId))
                            {
                                if (rel.Role == Role.Mother || rel.Role == Role.Father)
                                {
                                    IDbPerson parent = FtmDatabase.DbPersonManager.Get(Convert.ToInt32(rel.Target));
                                    if (parent != null && !validParentIds.Contains(parent.ID))
                                        validParentIds.Add(parent.ID);
                                }
                            }
                        }

                        for (int iRel = 0; iRel < pPerson.Relationships.Count; iRel++)
                        {
                            Relationship rel = pPerson.Relationships[iRel];
                            if (rel.Operation == OperationType.Delete && !string.IsNullOrEmpty(rel.ClientId))
                            {
                                if (rel.Role == Role.Mother || rel.Role == Role.Father)
                                {
                                    IDbPerson parent = FtmDatabase.DbPersonManager.Get(Convert.ToInt32(rel.Target));
                                    if (parent != null && !removedparentIds.Contains(parent.ID) && !validParentIds.Contains(parent.ID))
                                        removedparentIds.Add(parent.ID);
                                }
                            }
                        }

                        // For each parent link of this child whose relationship includes a removed
                        // parent, the child is moved to the other parent's single-parent
                        // relationship, and then the old link is dropped. If both partners were
                        // removed, the child is only detached.
                        if (removedparentIds.Count > 0)
                        {
                            IList<IDbChildRelationship> childRelationships = dbPerson.ChildRelationships;
                            foreach (IDbChildRelationship cr in childRelationships)
                            {
                                IDbRelationship dbRelationship = FtmDatabase.DbRelationshipManager.Get(cr.RelationshipId);
                                if (dbRelationship != null)
                                {
                                    bool person1Removed = dbRelationship.Person1ID > 0 && removedparentIds.Contains(dbRelationship.Person1ID);
                                    bool person2Removed = dbRelationship.Person2ID > 0 && removedparentIds.Contains(dbRelationship.Person2ID);
                                    if (person1Removed || person2Removed)
                                    {
                                        int otherParentId = 0;
                                        if (!person1Removed)
                                        {
                                            otherParentId = dbRelationship.Person1ID;
                                        }
                                        else if (!person2Removed)
                                        {
                                            otherParentId = dbRelationship.Person2ID;
                                        }
                                        if (otherParentId > 0)
                                        {
                                            IDbPerson otherParentPerson = FtmDatabase.DbPersonManager.Get(otherParentId);
                                            if (otherParentPerson != null)
                                            {
                                                IDbRelationship nullFirstOtherRelationship = null;
                                                IList<IDbRelationship> relations = FtmDatabase.DbRelationshipManager.GetRelationships(otherParentPerson);
                                                if (relations != null && relations.Count > 0)
                                                {
                                                    foreach (IDbRelationship crel in relations)
                                                    {
                                                        // The other parent's single-parent relationship is
                                                        // one where they fill one slot and the other slot is
                                                        // exactly 0.
                                                        if ((crel.Person1ID == otherParentId && crel.Person2ID == 0) || (crel.Person2ID == otherParentId && crel.Person1ID == 0))
                                                        {
                                                            nullFirstOtherRelationship = crel;
                                                            break;
                                                        }
                                                    }
                                                }

                                                bool needZeroChildRel = true;
                                                if (nullFirstOtherRelationship == null)
                                                {
                                                    // A new single-parent relationship puts a parent
                                                    // with sex code "0" in the first slot and any other
                                                    // code in the second.
                                                    if (otherParentPerson.Sex == "0")
                                                        nullFirstOtherRelationship = FtmDatabase.DbRelationshipManager.CreateRelationship(otherParentPerson, null);
                                                    else
                                                        nullFirstOtherRelationship = FtmDatabase.DbRelationshipManager.CreateRelationship(null, otherParentPerson);
                                                }
                                                else
                                                {
                                                    // If the child is already linked to that
                                                    // relationship, no second link is created.
                                                    for (int itemp = 0; itemp < childRelationships.Count; itemp++)
                                                    {
                                                        if (childRelationships[itemp].RelationshipId == nullFirstOtherRelationship.ID)
                                                        {
                                                            needZeroChildRel = false;
                                                            break;
                                                        }
                                                    }
                                                }

                                                if (needZeroChildRel)
                                                {
                                                    IDbChildRelationship newCReln = nullFirstOtherRelationship.CreateChildRelationship(dbPerson);
                                                    // The child's preferred link moves to the new one
                                                    // only if it pointed at the link being removed.
                                                    if (dbPerson.PreferredChildRelationshipId == cr.ID && newCReln != null)
                                                    {
                                                        dbPerson.PreferredChildRelationshipId = newCReln.ID;
                                                        dbPerson.Save();
                                                    }
                                                }
                                            }
                                        }
                                        // The child is removed from the old relationship even when
                                        // no other parent could take them.
                                        dbRelationship.Remove(cr);
                                        dbRelationship.Save();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private IDbPerson ProcessPersonAndIndFacts(Person pPerson, int ftmId)
        {
            // dbPerson
            IDbPerson dbPerson = null;
            // A positive id means the person should already exist locally. If the row is gone, the
            // call is logged (except for deletions) and the person is skipped; GetFtmPerson has
            // flagged it as missing.
            if (ftmId > 0)
            {
                dbPerson = GetFtmPerson(pPerson, ftmId);
                if (dbPerson == null)
                {
                    if (pPerson != null && pPerson.Operation != OperationType.Delete)
                    {
                        SyncLog.AddLogEntry($"ProcessPersonAndIndFacts exception || dbPerson is null, ftmId:{ftmId}; pPerson:{pPerson?.FamilySearchStored ?? "<null>"};");
                    }
                    return null;
                }
            }
            else
            {
                // new individual, don't create a new row if he is missing in FTM - we have to wait until FTM creates/updates him 
                // in order to avoid having two people in FTM with the same remote ID.
                if (pPerson.IsMissingInFtm)
                {
                    if (!_project.MissingPeople.Contains(pPerson))
                    {
                        _project.MissingPeople.Add(pPerson);
                    }

                    return null;
                }

                if (pPerson.Operation != OperationType.Delete)
                {
                    // The new person's local id is written back into pPerson.Id; later passes and
                    // ProcessFact read it from there.
                    dbPerson = FtmDatabase.DbPersonManager.CreatePerson();
                    _createdPersons.Add(dbPerson.ID);
                    pPerson.Id = "" + dbPerson.ID;
                    string primaryFsId = pPerson.FamilySearchStored;
                    // Setup our source id facts
                    foreach (IDbFact fact in FtmDatabase.DbFactManager.GetFacts(dbPerson, (int)FactTypeID.SourceId))
                    {
                        FtmDatabase.DbFactManager.RemoveObject(fact);
                    }
                    IDbFact dbFact = FtmDatabase.DbFactManager.CreateFactPreferred(dbPerson, (int)FactTypeID.SourceId);
                    if (dbFact != null && !string.IsNullOrEmpty(primaryFsId))
                    {
                        dbFact.Text = primaryFsId; // The text is the primary remote id of the individual.
                        dbFact.Save();
                    }
                }
            }

            // Both lookups keep the first local person found for a remote id; repeats are ignored.
            if (dbPerson != null && !_indAmtToFtmLookup.ContainsKey(pPerson.FamilySearchStored))
            {
                _indAmtToFtmLookup.Add(pPerson.FamilySearchStored, (PersonID)dbPerson.ID);
            }

            if (dbPerson != null && !_indAmtToFtmGuid.ContainsKey(pPerson.FamilySearchStored))
            {
                _indAmtToFtmGuid.Add(pPerson.FamilySearchStored, dbPerson.Guid);
            }
            
            // A deleted person is removed through the data service, and its filter group
            // memberships are dropped. A deletion with no local row just returns.
            if (pPerson.Operation == OperationType.Delete)
            {
                if (dbPerson != null)
                {
                    var idPerson = DataService.People.Get(dbPerson.ID);
                    if (idPerson != null)
                    {
                        FTM.Data.DataServiceExtensions.DeletePerson(DataService, idPerson);
                    }

                    FtmDatabase.DbDynamicFilterManager.DeletePersonAllGroups(dbPerson.ID);
                }

                return null;
            }

            // Facts first
            Fact pFact = null;
            IDbFactType dbFactType;
            int factCount = pPerson.Facts.Count;

            // Only new or changed individual facts are written here; Family-class facts are left
            // for ProcessUnionFacts in the second pass.
            for (int i = 0; i < factCount; i++)
            {
                pFact = pPerson.Facts[i];
                if (!WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedFactHash(pFact.AmtId, dbPerson.ID)) && pFact.Operation != OperationType.Delete && IsFactNewOrChanged(pFact))
                {
                    dbFactType = GetDbFactType(pPerson, pFact);
                    if (dbFactType != null && !IsUnionFactType(dbFactType))
                    {
                        ProcessFactWrapper(dbPerson, pPerson, pFact, false);
                    }
                }
            }

            // A person without a sex fact gets one with the Unknown value, set as preferred.
            if (dbPerson.SexFactId == 0)
            {
                // default sex to unknown
                IDbFact factSex = DbWrapper.CreateFact(dbPerson, FactTypeID.Sex, ((int)Sex.Unknown).ToString(), true);
                dbPerson.SetFactPreferred(factSex);
            }

            // The remote-id block replaces the preferred SourceId fact when it is deleted or its
            // id differs. A create or update then adds a fresh one holding the new id.
            if (pPerson.FamilySearch != null && pPerson.FamilySearch.Operation != OperationType.None)
            {
                IDbFact dbFam = FtmDatabase.DbFactManager.GetFactPreferred(dbPerson, (int) FactTypeID.SourceId);
                if (dbFam != null)
                {
                    if (pPerson.FamilySearch.Operation == OperationType.Delete ||
                        !pPerson.FamilySearch.FamilySearchId.Equals(dbFam.Text))
                    {
                        FtmDatabase.DbFactManager.RemoveObject(dbFam);
                        dbFam = null;
                    }
                }

                if (dbFam == null &&
                    (pPerson.FamilySearch.Operation == OperationType.Create ||
                     pPerson.FamilySearch.Operation == OperationType.Update))
                {
                    IDbFact factFam = FtmDatabase.DbFactManager.CreateFactPreferred(dbPerson, (int) FactTypeID.SourceId);
                    if (factFam != null && !string.IsNullOrEmpty(pPerson.FamilySearch.FamilySearchId))
                    {
                        factFam.Text = pPerson.FamilySearch.FamilySearchId;
                        factFam.Save();
                    }
                }
            }

            // Person Note
            if (pPerson.Note != null && !WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonNoteHash(pPerson.Note.AmtId)))
            {
                if (pPerson.Note.Operation == OperationType.Update || pPerson.Note.Operation == OperationType.Create)
                {
                    IDbNote dbNote = null;
                    // Incremental syncs update the existing note with category "0"; otherwise a
                    // new note is created.
                    if (_isIncrementalSync && dbPerson.Notes != null && dbPerson.Notes.Count > 0)
                    {
                        string noteCat = PersonNoteCategory.ToString();
                        foreach (IDbNote note in dbPerson.Notes)
                        {
                            if (note.Category.Equals(noteCat))
                            {
                                dbNote = note;
                                break;
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(pPerson.Note.Value))
                    {
                        // TrimStart with an empty character array removes leading white space.
                        pPerson.Note.Value = pPerson.Note.Value.TrimStart(new char[] { });
                        // In the text before the first font-size marker, all spaces are removed.
                        // Every marker is then replaced, for example "a b MARK x" becomes "abMARK
                        // x" before the replacement.
                        int fsIndex = pPerson.Note.Value.IndexOf(VeldaniaSyncBulkImportProvider.RTF_FONT_SIZE_SEARCH);
                        if (fsIndex > -1)
                        {
                            string blankfix = pPerson.Note.Value.Substring(0, fsIndex).Replace(" ", string.Empty);
                            pPerson.Note.Value = blankfix + pPerson.Note.Value.Substring(fsIndex);
                            pPerson.Note.Value = pPerson.Note.Value.Replace(VeldaniaSyncBulkImportProvider.RTF_FONT_SIZE_SEARCH,
                                VeldaniaSyncBulkImportProvider.RTF_FONT_SIZE_REPLACE);
                        }
                    }

                    if (dbNote == null)
                    {
                        dbNote = dbPerson.CreateNote();

                        dbNote.Category = PersonNoteCategory.ToString();
                        dbNote.Text = pPerson.Note.Value;
                        dbNote.Private = pPerson.Note.IsPrivate;
                        dbNote.Save();

                        // A new note's local id is written back to the sync note.
                        pPerson.Note.Id = dbNote.ID.ToString();
                    }
                    else
                    {
                        dbNote.Private = pPerson.Note.IsPrivate;
                        dbNote.Text = pPerson.Note.Value;
                        dbNote.Save();
                    }
                }
            }

            // Research notes can be edited, so we'll always update it.
            if (pPerson.ResearchNote != null)
            {
                // ProcessNote picks the person's research note by category "1" and decides on its
                // own whether to create, update, delete or skip it.
                ProcessNote(pPerson.ResearchNote, NoteOwnerType.Person, dbPerson.Notes, dbPerson);
            }

            return dbPerson;
        }

        private void DeleteUnreferencedPlaces()
        {
            // Place cleanup runs only in incremental syncs, because only then can facts drop a
            // place that existed before.
            if (!_isIncrementalSync)
                return;

            if (_placesToDelete != null && _placesToDelete.Count > 0)
            {
                foreach (int pid in _placesToDelete)
                {
                    try
                    {
                        // Each queued place is re-read and removed only when nothing references it
                        // any more. An exception for one place is swallowed so the rest are still
                        // checked.
                        IDbPlace dbPlace = FtmDatabase.DbPlaceManager.Get(pid);
                        if (dbPlace != null && dbPlace.ReferenceCount == 0)
                            FtmDatabase.DbPlaceManager.RemoveObject(dbPlace);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void DeletePersonLevelItems(Person pPerson, IDbPerson dbPerson)
        {
        }

        #region Base Class Overrides

        /// <summary>
        /// Initializes the import and provides an import preview.
        /// </summary>
        /// <returns>True if the initialization successfully completed, false otherwise.</returns>
        protected override bool InitializeImport()
        {
            // Reports the preview and always allows the import to proceed.
            NotifyImportInitialized(GetImportPreviewInfo());

            return true;
        }

        /// <summary>
        /// Clean up the import.
        /// </summary>
        /// <param name="importComplete">True if the import successfully completed, false otherwise.</param>
        public override void Cleanup(bool importComplete)
        {
        }

        /// <summary>
        /// Gets an ImportPreviewInfo object associated with this importer.
        /// </summary>
        /// <returns>An ImportPreviewInfo object associated with this importer.</returns>
        public override ImportPreviewInfo GetImportPreviewInfo()
        {
            ImportPreviewInfo importPreviewInfo = new ImportPreviewInfo();
            // The title depends on whether the base import runs in merge mode.
            importPreviewInfo.Title = ImportMode == ImportMode.Merge ? ImportStrings.MergeTitle : ImportStrings.ImportTitle;

            // Each label joins a key, an empty field, the localized label and a starting count of
            // 0 with "|".
            List<string> labels = new List<string>(5);
            labels.Add("inds||" + ImportStrings.LabelIndividuals + "|0");
            labels.Add("fams||" + ImportStrings.LabelFamilies + "|0");
            importPreviewInfo.Labels = labels.ToArray();

            return importPreviewInfo;
        }

        /// <summary>
        /// Gets an ImportSummaryInfo object associated with this import.
        /// </summary>
        /// <returns>An ImportSummaryInfo object associated with this import.</returns>
        public override ImportSummaryInfo GetImportSummaryInfo()
        {
            // Packs the base class counters and paths; NumInds was set at the end of
            // ImportSyncData.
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

        /// <summary>
        /// Performs any import cleanup necessary.
        /// </summary>
        protected override void Close()
        {
        }

        #endregion

        #region Sync Methods

        private IDbFact ProcessFactWrapper(IDbPerson dbPerson, Person pPerson, Fact pFact, bool isUnion)
        {
            IDbFact dbFact = null;
            // Exceptions from ProcessFact pass through unchanged; the finally block still records
            // the failure first.
            try
            {
                dbFact = ProcessFact(dbPerson, pPerson, pFact, isUnion);
                return dbFact;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Any null result counts as a failed fact, whether ProcessFact threw or returned
                // null. The fact is not mapped, its locator is logged, and the person is added to
                // MissingFacts once.
                if (dbFact == null)
                {
                    SyncLog.AddLogEntry($"ProcessFact exception || dbPerson name:{dbPerson?.Name ?? "<null>"}, id:{dbPerson?.ID ?? 0}; pPerson:{pPerson?.FamilySearchStored ?? "<null>"}; pFact:{pFact?.AmtId ?? "<null>"}; isUnion:{(isUnion ? "true" : "false")}");
                    if (pPerson != null && pFact != null)
                    {
                        pFact.SkipMapping = true;
                        SyncLog.AddLogEntry($"http://sync-host.example/tree/{ _project.AmtId }/person/{pPerson.FamilySearchStored}/fact/{pFact.AmtId}");
                    }

                    if (pPerson != null && !_project.MissingFacts.Contains(pPerson))
                    {
                        _project.MissingFacts.Add(pPerson);
                    }
                }
            }
        }

        /// <summary>
        /// Makes modification to the dbPerson and returns the IDbFact that was made, if any.
        /// This method can return null if the XML fact does not apply.
        /// </summary>
        /// <param name="dbPerson"></param>
        /// <param name="pPerson"></param>
        /// <param name="pFact"></param>
        /// <param name="isUnion"></param>
        /// <returns></returns>
        private IDbFact ProcessFact(IDbPerson dbPerson, Person pPerson, Fact pFact, bool isUnion)
        {
            IDbFact dbFact = null;
            // For incremental updates, GetDbFactType can also fill pFact.Spouse from the linked
            // relationship; later steps rely on that.
            IDbFactType dbFactType = GetDbFactType(pPerson, pFact);
            // SourceId facts hold the person's remote id and are managed in
            // ProcessPersonAndIndFacts, so they are not written here.
            if (dbFactType.ID == (int)FactTypeID.SourceId)
            {
                return null;
            }

            // A fact with an id is updated if it still exists, otherwise a new fact is created.
            bool updateExisting = !String.IsNullOrEmpty(pFact.Id);
            bool isNewFact = !updateExisting;
            bool dbFactSeenBeforeInUnion = false;
            // The composite ids of union facts are built with the person's id, not the
            // relationship id.
            int savedMarriageRelationshipId = dbPerson.ID;
            IDbRelationship unionRelationship = null;
            int notFamilyId = 0;
            IDbPerson notFamilyDbPerson = null;
            // update
            if (updateExisting)
            {
                int persistentFactId;
                if (!int.TryParse(pFact.Id, out persistentFactId))
                {
                    // A non-numeric Id cannot be mapped; the exception reaches ProcessFactWrapper,
                    // which logs it.
                    throw new Exception("pFact.Id is invalid: " + pFact.Id);
                }

                dbFact = FtmDatabase.DbFactManager.Get(persistentFactId);
                // A fact created locally after the last sync is newer than the remote data and is
                // returned unchanged.
                if (dbFact != null && IsObjectNewSinceLastSync(dbFact.CreateDate))
                    return dbFact;
                    
                // A missing fact whose id is listed in _deletedUnionFacts is recreated. Any other
                // missing fact is flagged IsMissingInFtm and returns null.
                if (dbFact == null && _deletedUnionFacts.Contains(persistentFactId))
                {
                    updateExisting = false;
                }
                else
                {
                    // This means the dbFact didn't exist. 
                    if (dbFact == null)
                    {
                        pFact.IsMissingInFtm = true;
                        return null;
                    }

                    // Text and type follow the remote values; the type changes only when it
                    // differs.
                    dbFact.Text = pFact.Value;
                    if (dbFactType.ID != dbFact.FactTypeId)
                    {
                        dbFact.FactTypeId = dbFactType.ID;
                    }

                    // An updated custom union fact with a numeric spouse id is mirrored onto the
                    // spouse's not-this-family fact in the upload project. The spouse's own
                    // pending update or delete of that fact is set to None so it is not applied
                    // separately.
                    if (isUnion && dbFact.FactTypeId >= FirstCustomFactTypeId
                        && !string.IsNullOrEmpty(pFact.Spouse) && int.TryParse(pFact.Spouse, out notFamilyId)
                        && notFamilyId > 0)
                    {
                        // initialize the not-the-family linkages
                        string factCompId = SyncTransforms.Default.GetFactCompositeId(dbFact.ID, true, notFamilyId);
                        string notFamilyAmtId = _syncManager.GetFactAmtId(factCompId);
                        Person spouse = _project.People.FirstOrDefault(p => p.Id == pFact.Spouse);
                        string spouseAmtId = _syncManager.GetPersonAmtId(pFact.Spouse);
                        if (spouse == null && !string.IsNullOrEmpty(spouseAmtId))
                        {
                            spouse = _project.People.FirstOrDefault(p => p.AmtId == spouseAmtId);
                        }
                        bool deleteNotThisFamilyToo = false;
                        if (spouse != null && !string.IsNullOrEmpty(notFamilyAmtId))
                        {
                            Fact spfc = spouse.Facts.FirstOrDefault(f => f.AmtId == notFamilyAmtId);
                            if (spfc != null)
                            {
                                deleteNotThisFamilyToo = spfc.Operation == OperationType.Delete;
                                if (spfc.Operation == OperationType.Update || deleteNotThisFamilyToo)
                                {
                                    spfc.Operation = OperationType.None;
                                }
                            }
                        }
                        // The spouse is added to the upload project if absent. A spouse without a
                        // remote id is sent as a create, otherwise as an update, unless already
                        // marked for deletion.
                        Person spouseToUpload = _projectToUpload.People.FirstOrDefault(p => p.Id == pFact.Spouse);
                        if (spouseToUpload == null)
                        {
                            spouseToUpload = new Person();
                            spouseToUpload.Id = pFact.Spouse;
                            spouseToUpload.FamilySearchStored = spouseAmtId;
                            _projectToUpload.People.Add(spouseToUpload);
                        }
                        if (spouseToUpload.Operation != OperationType.Delete)
                        {
                            if (string.IsNullOrEmpty(spouseToUpload.FamilySearchStored))
                            {
                                spouseToUpload.Operation = OperationType.Create;
                            }
                            else
                            {
                                spouseToUpload.Operation = OperationType.Update;
                            }
                            Fact existingNotFamilyFact = spouseToUpload.Facts.FirstOrDefault(f => f.AmtId == notFamilyAmtId);
                            if (existingNotFamilyFact == null)
                            {
                                // The mirrored fact is a create when it has no remote id,
                                // otherwise an update. It copies this fact's values, and its
                                // Spouse points back at this person.
                                existingNotFamilyFact = new Fact() { Id = factCompId, ClientId = factCompId, AmtId = notFamilyAmtId };
                                spouseToUpload.Facts.Add(existingNotFamilyFact);
                            }
                            if (!string.IsNullOrEmpty(existingNotFamilyFact.AmtId))
                            {
                                existingNotFamilyFact.Operation = OperationType.Update;
                            }
                            else
                            {
                                existingNotFamilyFact.Operation = OperationType.Create;
                            }
                            existingNotFamilyFact.Token = pFact.Token;
                            existingNotFamilyFact.Type = pFact.Type;
                            existingNotFamilyFact.Date = pFact.Date;
                            existingNotFamilyFact.DateValue = pFact.DateValue;
                            existingNotFamilyFact.Value = pFact.Value;
                            existingNotFamilyFact.Place = pFact.Place;
                            existingNotFamilyFact.Preferred = pFact.Preferred;
                            existingNotFamilyFact.Spouse = pPerson.Id; // this must be a reverse link
                        }
                    }
                }
            }
            if (!updateExisting)
            {
                if (isUnion)
                {
                    if (!string.IsNullOrEmpty(pFact.Spouse))
                    {
                        PersonID pid;
                        // The spouse's remote id is mapped to a local person. A miss, or no spouse
                        // at all, leaves id 0, so the fact goes on a relationship with an empty
                        // partner slot.
                        if (_indAmtToFtmLookup.TryGetValue(pFact.Spouse, out pid))
                        {
                            notFamilyId = (int)pid;
                            notFamilyDbPerson = FtmDatabase.DbPersonManager.Get(notFamilyId);
                        }
                        else
                        {
                            notFamilyId = 0;
                            notFamilyDbPerson = null;
                        }
                    }

                    int savedMarriageRelationshipXRefId = -1;
                    // The couple relationship comes from the xref cache, then from the person's
                    // relationships in either slot order, and is created last. Either way it is
                    // recorded under the xref.
                    if (GetDbRelationshipId(GenerateUnionXref(dbPerson.ID, notFamilyId), out savedMarriageRelationshipXRefId))
                    {
                        unionRelationship = FtmDatabase.DbRelationshipManager.Get(savedMarriageRelationshipXRefId);
                    }

                    if (unionRelationship == null)
                    {
                        IList<IDbRelationship> relationships = dbPerson.Relationships;
                        if (relationships != null && relationships.Count > 0)
                        {
                            foreach (IDbRelationship rel in relationships)
                            {
                                if (rel.Person1ID == dbPerson.ID && rel.Person2ID == notFamilyId)
                                {
                                    unionRelationship = rel;
                                    break;
                                }
                                if (rel.Person1ID == notFamilyId && rel.Person2ID == dbPerson.ID)
                                {
                                    unionRelationship = rel;
                                    break;
                                }
                            }
                        }
                        if (unionRelationship == null)
                        {
                            unionRelationship = CreateRelationship(dbPerson, notFamilyDbPerson);
                        }

                        AddDbRelationshipId(GenerateUnionXref(dbPerson.ID, notFamilyId), unionRelationship.ID);
                    }

                    savedMarriageRelationshipId = dbPerson.ID;
                    int duplicateCount = 0; // needed for multiple simultaneous marriages

                    // Each attempt hashes with a growing counter. A hash already used by this
                    // person's union facts moves on to the next counter; otherwise the fact behind
                    // the hash is reused and its fields are left as set by the spouse.
                    while (dbFact == null)
                    {
                        string unionHash = GetUnionFactHash(unionRelationship, pFact, duplicateCount++);
                        int existingFactId = 0;
                        bool keyExisted = false;
                        if (_relationshipFactByHash.TryGetValue(unionHash, out existingFactId))
                        {
                            keyExisted = true;
                            string factId = SyncTransforms.Default.GetFactCompositeId(existingFactId, isUnion, savedMarriageRelationshipId);

                            if (_currentPersonUnionFactClientId.Contains(factId))
                            {
                                continue;
                            }
                            _currentPersonUnionFactClientId.Add(factId);

                            dbFact = FtmDatabase.DbFactManager.Get(existingFactId);
                        }

                        // An unknown hash, or one whose fact no longer exists, creates a new fact.
                        // Example: a person with two identical marriages to one spouse gets facts
                        // for counters 0 and 1, and the spouse's copies reuse both.
                        if (dbFact == null)
                        {
                            dbFact = DbWrapper.CreateFact(unionRelationship, (FactTypeID)dbFactType.ID, pFact.Value);
                            if (!keyExisted)
                                _relationshipFactByHash.Add(unionHash, dbFact.ID);

                            string compositeId = SyncTransforms.Default.GetFactCompositeId(dbFact.ID, isUnion, savedMarriageRelationshipId);
                            if (!_currentPersonUnionFactClientId.Contains(compositeId))
                            {
                                _currentPersonUnionFactClientId.Add(compositeId);
                            }
                        }
                        else
                        {
                            dbFactSeenBeforeInUnion = true;                           
                        }
                    }
                }
                else
                {
                    dbFact = DbWrapper.CreateFact(dbPerson, (FactTypeID)dbFactType.ID, pFact.Value);
                }
            }

            // A fact reused from the spouse already has its name, date, place and notes, so this
            // block is skipped.
            if (!dbFactSeenBeforeInUnion)
            {
                if (dbFactType.ID == (int)FactTypeID.Name)
                {
                    // We'll use the name authority to finalize the name
                    PersonName name = new PersonName(pFact.Given, pFact.Family, pFact.Suffix);
                    IPersonName forward = _nameAuth.ParseName(name.Text);
                    if (forward != null && !string.IsNullOrEmpty(forward.NameSuffix))
                    {
                        if (string.IsNullOrEmpty(pFact.Suffix))
                        {
                            // We can safely re-parse this joined name, hopefully no false positives with merged titles and suffixes.
                            string joinedName = string.Format("{0} {1} {2}", pFact.Given, pFact.Family, pFact.Suffix).Trim();
                            forward = _nameAuth.ParseName(joinedName);
                        }
                    }
                    if (forward != null)
                    {
                        dbFact.Text = dbFactType.ID == (int)FactTypeID.Name ? forward.Text : forward.ToString();
                    }
                }
                else if (dbFactType.ID == (int)FactTypeID.Sex)
                {
                    // The sex text was set from pFact.Value above. "M" or "F", in either case,
                    // become the Male or Female code; anything else, including empty, becomes
                    // Unknown, stored as the enum's number.
                    Sex sex = Sex.Unknown;
                    if (!string.IsNullOrEmpty(dbFact.Text))
                    {
                        switch (dbFact.Text.ToUpper())
                        {
                            case "M":
                                sex = Sex.Male;
                                break;
                            case "F":
                                sex = Sex.Female;
                                break;
                            default:
                                sex = Sex.Unknown;
                                break;
                        }
                    }

                    dbFact.Text = ((int)sex).ToString();
                }

                // Date:  Parse up the date
                if (pFact.Date != null && !string.IsNullOrEmpty(pFact.Date.Value))
                {
                    // The error is cleared first so only this parse's error is checked. A clean
                    // parse or a warning stores the year and month; a real error stores the raw
                    // text as a free-form date.
                    _dateError = null;
                    uint? year, month;
                    _dateAuth.ParseDate(pFact.Date.Value, out year, out month);
                    if (_dateError == null || _dateError.Severity == DateParseError.SeverityLevel.Warning)
                    {
                        dbFact.Date = Date.CreateInstance(year, month).EncodeDate();
                    }
                    else
                    {
                        dbFact.Date = Date.CreateInstance(pFact.Date.Value).EncodeDate();
                    }
                }
                else if (!isNewFact && !string.IsNullOrEmpty(dbFact.Date))
                {
                    // An update without a date clears the stored date.
                    dbFact.Date = null;
                }

                // Place:  Parse up the place
                bool hasPlace = pFact.Place != null && !string.IsNullOrEmpty(pFact.Place.Value);
                // When a place is removed or replaced, the old place id is queued for
                // DeleteUnreferencedPlaces. An unchanged place text, compared with the place's
                // string form, leaves the place alone.
                int oldId = 0;
                if (!isNewFact && !hasPlace && dbFact.Place != null)
                {
                    oldId = dbFact.Place.ID;
                    dbFact.Place = null;
                }
                else if (hasPlace)
                {
                    if (dbFact.Place == null || !dbFact.Place.ToString().Equals(pFact.Place.Value))
                    {
                        if (dbFact.Place != null)
                        {
                            oldId = dbFact.Place.ID;
                        }
                        DbWrapper.CreateOrGetPlace(dbFact, pFact.Place.Value, null, true);
                    }
                }
                if (oldId > 0 && !_placesToDelete.Contains(oldId))
                {
                    _placesToDelete.Add(oldId);
                }

                // The fact type's flags are widened to fit this fact. Text adds HasDescription,
                // and a date, or a place when the type lacks HasPlace, adds both HasDate and
                // HasPlace.
                FactTypeInfo factClass = (FactTypeInfo)dbFactType.FactClass;
                bool hasDate = (factClass & FactTypeInfo.HasDate) == FactTypeInfo.HasDate;
                bool hasPlaceFlag = (factClass & FactTypeInfo.HasPlace) == FactTypeInfo.HasPlace;
                bool hasDescription = (factClass & FactTypeInfo.HasDescription) == FactTypeInfo.HasDescription;

                bool changingFactType = false;
                if (!string.IsNullOrEmpty(dbFact.Text) && !hasDescription)
                {
                    // If the fact contains a string, it definitely has a description.
                    factClass |= FactTypeInfo.HasDescription;

                    dbFactType.FactClass = (int)factClass;

                    changingFactType = true;
                }

                if (!hasDate || !hasPlaceFlag)
                {
                    // If the fact contains a date or a place, it definitely has date and place.
                    if (!string.IsNullOrEmpty(dbFact.Date) || (dbFact.Place != null && !string.IsNullOrEmpty(dbFact.Place.ToString()) && !hasPlaceFlag))
                    {
                        factClass |= FactTypeInfo.HasDate;
                        factClass |= FactTypeInfo.HasPlace;

                        dbFactType.FactClass = (int)factClass;

                        changingFactType = true;
                    }
                }

                // A fact note is matched to the fact's first note by ProcessNote.
                if (pFact.RtfNote != null)
                {
                    ProcessNote(pFact.RtfNote, NoteOwnerType.Fact, dbFact.Notes, dbFact);
                }

                // For now, only save the dbFactType if we changed the class.
                if (changingFactType)
                {
                    dbFactType.Save();
                }
            }

            // Only newly created facts get a new ClientId. Every fact gets its local id written
            // into pFact.Id, which the second pass reads into the fact lookup.
            if (!updateExisting)
            {
                string compositeId = SyncTransforms.Default.GetFactCompositeId(dbFact.ID, isUnion, savedMarriageRelationshipId);
                pFact.ClientId = compositeId;
            }

            pFact.Id = "" + dbFact.ID;
            dbFact.Private = pFact.IsPrivate;

            dbFact.Save();

            // We will try to set the event as preferred in all cases, except for when doing a partial sync AND
            // the FTM version is newer than ours, because that would be newer data.
            if (pFact.Preferred &&
                (dbFact.FactTypeId == (int) FactTypeID.Name ||
                 dbFact.FactTypeId == (int) FactTypeID.Birth ||
                 dbFact.FactTypeId == (int) FactTypeID.Death ||
                 dbFact.FactTypeId == (int) FactTypeID.Sex))
            {
                // A private preferred fact is never displaced. For a new fact, a preferred fact
                // that was never synced, or that changed locally after the last sync, stays
                // preferred. For an existing fact, a different preferred fact that changed after
                // the last sync stays. The epoch value means no sync is recorded.
                bool setPreferred = true;
                if (_isIncrementalSync)
                {
                    IDbFact preferred = dbPerson.GetFactPreferred(dbFact.FactTypeId);
                    DateTime context = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    if (preferred != null && preferred.Private)
                        setPreferred = false;
                    else if (isNewFact && preferred != null)
                    {
                        string factidTest = SyncTransforms.Default.GetFactCompositeId(preferred.ID, isUnion, savedMarriageRelationshipId);
                        if (string.IsNullOrEmpty(_syncManager.GetFactAmtId(factidTest))) //it was not synced
                        {
                            setPreferred = false;
                        }
                        else if (_syncState != null && _syncState.LastSync != context)
                        {
                            if (preferred.UpdateDate.Ticks > _syncState.LastSync.Ticks)
                                setPreferred = false;
                        }
                    }
                    else if (!isNewFact && preferred != null)
                    {
                        if (preferred.ID != dbFact.ID && _syncState != null && _syncState.LastSync != context)
                        {
                            if (preferred.UpdateDate.Ticks > _syncState.LastSync.Ticks)
                            {
                                setPreferred = false;
                            }
                        }
                    }
                }

                if (setPreferred)
                    dbPerson.SetFactPreferred(dbFact);
            }
            else if (isNewFact)
            {
                // its new, and no other active default exists
                if (dbPerson.GetFactPreferred(dbFact.FactTypeId) == null)
                    dbPerson.SetFactPreferred(dbFact);
            }            

            return dbFact;
        }

        private IDbRelationship CreateRelationship(IDbPerson person, IDbPerson spouse, Person childPerson = null)
        {
            // Slot order puts the mother second. With a child, the child's link to the person
            // decides whether they are its mother or father. With no known role, sex code "1" puts
            // the person second.
            IDbRelationship relationship = null;
            if (person != null)
            {
                // is the person female or the mother of the child? then the person goes second
                bool isMother = false;
                bool isFather = false;
                if (childPerson != null && spouse == null)
                {
                    isMother = IsPersonARelationshipRole(person, childPerson, Role.Mother);
                    if (!isMother)
                        isFather = IsPersonARelationshipRole(person, childPerson, Role.Father);
                }
                if (isMother || !isFather && !string.IsNullOrEmpty(person.Sex) && person.Sex == "1")
                {
                    // Example: a person with sex code "1" and a spouse gives
                    // CreateRelationship(spouse, person), so the spouse fills the first slot.
                    relationship = FtmDatabase.DbRelationshipManager.CreateRelationship(spouse, person);
                }
                else
                {
                    relationship = FtmDatabase.DbRelationshipManager.CreateRelationship(person, spouse);
                }
            }
            else if (spouse != null)
            {
                // is the spouse female or the mother of the child? then the spouse goes second
                bool isMother = false;
                bool isFather = false;
                if (childPerson != null)
                {
                    isMother = IsPersonARelationshipRole(spouse, childPerson, Role.Mother);
                    if (!isMother)
                        isFather = IsPersonARelationshipRole(spouse, childPerson, Role.Father);
                }
                if (isMother || !isFather && !string.IsNullOrEmpty(spouse.Sex) && spouse.Sex == "1")
                {
                    relationship = FtmDatabase.DbRelationshipManager.CreateRelationship(person, spouse);
                }
                else
                {
                    relationship = FtmDatabase.DbRelationshipManager.CreateRelationship(spouse, person);
                }
            }
            else
            {
                relationship = FtmDatabase.DbRelationshipManager.CreateRelationship(person, spouse);
            }
            // Every relationship created here gets the same fixed Nature and Status codes and is
            // saved at once.
            relationship.Nature = 7;
            relationship.Status = 1;
            relationship.Save();

            return relationship;
        }


        internal void AddDbRelationshipId(string hash, int dbid)
        {
            // Updates the one-entry cache and the lookup; an existing lookup entry keeps its first
            // id.
            _lastXmlRelationshipHash = hash;
            _lastDbRelationshipId = dbid;
            if (!_mrgLookup.ContainsKey(hash))
                _mrgLookup.Add(hash, dbid);
        }


        /// <summary>
        /// One-entry cache in front of _mrgLookup, holding the last xref that GetDbRelationshipId
        /// or AddDbRelationshipId handled.
        /// </summary>
        private string _lastXmlRelationshipHash = null;
        private int _lastDbRelationshipId = -1;

        /// <summary>
        /// Handle the transfer of notes. Notes get attached to the object which in turn is attached to the person.
        /// </summary>
        private void ProcessNote(Note note, NoteOwnerType ownerType, IList<IDbNote> dbNotes, IDbDataObject dbDataObject)
        {
            if (note == null || note.Operation == OperationType.None)
                return;

            // Notes owned by a person use the research category; notes owned by facts, citations
            // or relationships use the person-note category.
            string noteCat = ownerType == NoteOwnerType.Person ? ResearchNoteCategory.ToString() : PersonNoteCategory.ToString();

            IDbNote dbNote = null;
            if (dbNotes != null && dbNotes.Count > 0)
            {
                // A person note is matched by category; for other owners the first note is taken.
                dbNote = ownerType == NoteOwnerType.Person ? dbNotes.FirstOrDefault(n => n.Category == noteCat) : dbNotes[0];
            }

            if (note.Operation == OperationType.Delete)
            {
                // Private local notes are kept even when the remote side deleted them.
                if (dbNote != null && !dbNote.Private)
                {
                    FtmDatabase.DbNoteManager.RemoveObject(dbNote);
                    return;
                }
            }
            else if (note.Operation != OperationType.None)
            {
                // The operation is reset and then recomputed, so the sync side reports what
                // actually happened locally.
                note.Operation = OperationType.None;
                if (dbNote == null)
                {
                    // With no local note, remote text creates one (reported as a create); empty
                    // text is not mapped.
                    if (!string.IsNullOrEmpty(note.Value))
                    {
                        dbNote = FtmDatabase.DbNoteManager.CreateNote(dbDataObject);
                        dbNote.Category = noteCat;
                        note.Operation = OperationType.Create;
                    }
                    else
                    {
                        note.SkipMapping = true;
                    }
                }
                else
                {
                    // An existing note gets its composite id. A note changed locally since the
                    // last sync wins: empty remote text deletes it, otherwise the remote change is
                    // dropped.
                    note.AmtId = SyncTransforms.Default.GetNoteCompositeId(ownerType, dbDataObject.ID, dbNote.ID);
                    string ftmNoteId = _syncManager.GetNoteFtmId(note.AmtId);
                    if (IsObjectNewSinceLastSync(dbNote.UpdateDate))
                    {
                        if (string.IsNullOrEmpty(note.Value))
                        {
                            note.Operation = OperationType.Delete;
                            if (dbNote != null && !dbNote.Private)
                            {
                                FtmDatabase.DbNoteManager.RemoveObject(dbNote);
                            }
                        }
                        else
                        {
                            note.Operation = OperationType.None;
                            note.SkipMapping = true;
                        }
                    }
                    else if (!string.IsNullOrEmpty(ftmNoteId))
                    {
                        if (string.IsNullOrEmpty(note.Value))
                        {
                            note.Operation = OperationType.Delete;
                            if (dbNote != null && !dbNote.Private)
                            {
                                FtmDatabase.DbNoteManager.RemoveObject(dbNote);
                            }
                        }
                        else
                        {
                            note.Operation = OperationType.Update;
                        }
                    }
                    else if (string.IsNullOrEmpty(note.Value))
                    {
                        note.SkipMapping = true;
                    }
                    else
                    {
                        note.Operation = OperationType.Create;
                    }
                }

                if (dbNote != null && !note.SkipMapping)
                {
                    // Creates and updates copy the privacy and text; the composite id is filled if
                    // still empty.
                    if (note.Operation == OperationType.Update || note.Operation == OperationType.Create)
                    {
                        if (string.IsNullOrEmpty(note.AmtId))
                        {
                            note.AmtId = SyncTransforms.Default.GetNoteCompositeId(ownerType, dbDataObject.ID, dbNote.ID);
                        }
                        dbNote.Private = note.IsPrivate;
                        dbNote.Text = note.Value;
                        dbNote.Save();
                    }
                }
            }
        }

        private void SetPreferredRelationship(IDbPerson person, IDbRelationship relationship, IDbFact marriageFact)
        {
            if (person == null)
            {
                return;
            }

            // Incremental syncs set the preferred relationship directly; full imports go through
            // the person's method, which also takes the marriage fact.
            if (_isIncrementalSync)
            {
                person.PreferredRelationship = relationship;
            }
            else
            {
                person.SetPreferredRelationship(relationship, marriageFact);
            }
        }        

        private void ProcessRelationships()
        {
            Relationship pRelationship;
            // Parent-child links keyed "parent|child", shared by both sides of the link. Stage 4
            // looks up the link for each parent of a child here.
            Dictionary<string, Relationship> lookupDontOverwriteChild = new Dictionary<string, Relationship>();
            Person pPerson;
            int totalCount = _project.People.Count;
            int relationshipsProcessed = 0;
            int notificationLimit = GetNotificationLimitForTreeSize(totalCount);
            NotifyRecordsProcessed(0);
            // The step covers the first two stages, one count per person each.
            NotifyProcessingStepChanged(GlobalStrings.ProcessRelationships, totalCount * 2);

            List<Relationship> deferredSpousalRelationships;
            IDbPerson dbSelf;
            IDbPerson dbFather;
            IDbPerson dbMother;
            string compositeId;
            List<Person> peopleToProcess;
            List<Person> newPeople;
            Dictionary<int, IDbPerson> parents;
            Relationship parentRelationship;
            List<int> preferredParentIds;

            // 1. resolve ids and gather parent/child relationships
            try
            {
                for (int i = 0; i < totalCount; i++)
                {
                    if (IsCancelling) return;
                    _recordsProcesed++;
                    NotifyRecordsProcessed(_recordsProcesed);

                    pPerson = _project.People[i];
                    if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonHash(pPerson.FamilySearchStored)) || pPerson.Operation == OperationType.Delete)
                        continue;

                    for (int j = 0; j < pPerson.Relationships.Count; j++)
                    {
                        if (IsCancelling) return;
                        pRelationship = pPerson.Relationships[j];

                        // Skip relationships we don't care about or are no longer needed.
                        if (pRelationship.Operation == OperationType.None || pRelationship.Operation == OperationType.Delete
                            || WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedRelationshipHash(pRelationship.AmtId)))
                            continue;

                        // Relationships without an id get "0" so later parsing and comparisons
                        // have a value.
                        if (string.IsNullOrEmpty(pRelationship.Id))
                        {
                            pRelationship.Id = "0";
                        }

                        // from the AmtId, get the source and target, if they are missing
                        if (!string.IsNullOrEmpty(pRelationship.AmtId))
                        {
                            // Missing ends and role are filled by parsing the remote relationship
                            // id.
                            if (string.IsNullOrEmpty(pRelationship.Source) || string.IsNullOrEmpty(pRelationship.Target))
                            {
                                RelationshipComposite r = new RelationshipComposite();
                                r.ParseAmtRelationship(pRelationship.AmtId);
                                pRelationship.Source = r.Source;
                                pRelationship.Target = r.Target;
                                pRelationship.Role = r.Role;
                            }
                        }
                        // resolve the ftm person ids of the relationship
                        if (string.IsNullOrEmpty(pRelationship.ClientId) && pRelationship.Operation != OperationType.Delete
                            && !string.IsNullOrEmpty(pRelationship.Source) && !string.IsNullOrEmpty(pRelationship.Target))
                        {
                            bool success = false;
                            PersonID ftmid;
                            if (_indAmtToFtmLookup.TryGetValue(pRelationship.Source, out ftmid))
                            {
                                pRelationship.Source = ftmid.ToString();
                                if (_indAmtToFtmLookup.TryGetValue(pRelationship.Target, out ftmid))
                                {
                                    pRelationship.Target = ftmid.ToString();
                                    success = true;
                                }
                            }
                            if (!success)
                            {
                                pRelationship.Operation = OperationType.Delete;
                                continue;
                            }
                        }

                        if (pRelationship.Role == Role.Child)
                        {
                            // A child-role link on the parent gives the key Source|Target, while a
                            // mother or father link on the child gives Target|Source. Both read
                            // "parent|child". A later link whose remote id parses as a child role
                            // replaces the stored one; a parent-role link never does.
                            string defaultKey = string.Format("{0}|{1}", pRelationship.Source, pRelationship.Target);
                            if (!lookupDontOverwriteChild.ContainsKey(defaultKey))
                            {
                                lookupDontOverwriteChild.Add(defaultKey, pRelationship);
                            }
                            else if (!string.IsNullOrEmpty(pRelationship.AmtId))
                            {
                                RelationshipComposite r = new RelationshipComposite();
                                r.ParseAmtRelationship(pRelationship.AmtId);
                                if (r.Role == Role.Child)
                                    lookupDontOverwriteChild[defaultKey] = pRelationship;
                            }
                        }
                        else if (pRelationship.Role == Role.Father || pRelationship.Role == Role.Mother)
                        {
                            string parentKey = string.Format("{1}|{0}", pRelationship.Source, pRelationship.Target);
                            if (!lookupDontOverwriteChild.ContainsKey(parentKey))
                            {
                                lookupDontOverwriteChild.Add(parentKey, pRelationship);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SyncLog.AddLogEntry($"Relationship: resolve ids and gather children relationships fail with exception {ex.ToString()}");
                throw;
            }

            // 2. create husband-wife relationships
            deferredSpousalRelationships = new List<Relationship>();
            dbSelf = null;
            dbFather = null;
            dbMother = null;
            peopleToProcess = new List<Person>();
            newPeople = new List<Person>();
            try
            {
                for (int i = 0; i < totalCount; i++)
                {
                    if (IsCancelling) return;
                    _recordsProcesed++;
                    NotifyRecordsProcessed(_recordsProcesed);

                    pPerson = _project.People[i];
                    if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonHash(pPerson.FamilySearchStored)) || pPerson.Operation == OperationType.Delete)
                        continue;

                    dbSelf = GetFtmPerson(pPerson);
                    if (dbSelf == null)
                        continue;

                    dbFather = null;
                    dbMother = null;
                    // Incremental syncs handle existing people before new ones in stage 4.
                    if (_isIncrementalSync)
                    {
                        if (pPerson.Operation == OperationType.Create)
                            newPeople.Add(pPerson);
                        else
                            peopleToProcess.Add(pPerson);
                    }

                    for (int j = 0; j < pPerson.Relationships.Count; j++)
                    {
                        pRelationship = pPerson.Relationships[j];
                        if (pRelationship.Operation == OperationType.None || pRelationship.Operation == OperationType.Delete
                            || WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedRelationshipHash(pRelationship.AmtId)))
                            continue;

                        // Already-mapped links in incremental syncs are only refreshed: a spousal
                        // update whose reverse link on the other person is unchanged is dropped,
                        // otherwise its note and nature are written.
                        if (_isIncrementalSync && !string.IsNullOrEmpty(pRelationship.ClientId) && !string.IsNullOrEmpty(pRelationship.Id))
                        {
                            if (pRelationship.Operation == OperationType.Update && (pRelationship.Role == Role.Wife || pRelationship.Role == Role.Husband))
                            {
                                Person targetPerson = _project.People.FirstOrDefault(p => p.Id == pRelationship.Target);
                                if (targetPerson != null && targetPerson.FamilySearchStored != pPerson.FamilySearchStored)
                                {
                                    Relationship reverseRelationship = targetPerson.Relationships.FirstOrDefault(r => r.Target == pRelationship.Source);
                                    if (reverseRelationship != null
                                        && (reverseRelationship.Role == Role.Husband || reverseRelationship.Role == Role.Wife)
                                        && reverseRelationship.Operation == OperationType.None)
                                    {
                                        pRelationship.Operation = OperationType.None;
                                        continue;
                                    }
                                }

                                int relationshipId;
                                if (int.TryParse(pRelationship.Id, out relationshipId))
                                {
                                    IDbRelationship existingRelationship = FtmDatabase.DbRelationshipManager.Get(relationshipId);
                                    if (existingRelationship != null)
                                    {
                                        if (pRelationship.RtfNote != null)
                                        {
                                            ProcessNote(pRelationship.RtfNote, NoteOwnerType.Relationship, existingRelationship.Notes, existingRelationship);
                                        }
                                        existingRelationship.Nature = (int)SyncTransforms.Default.GetFtmRelationshipNature(pRelationship.Nature);
                                        existingRelationship.Save();
                                    }
                                }
                            }
                        }
                        else if (pRelationship.Role == Role.Wife)
                        {
                            IDbRelationship dbRelationship = null;
                            // Wife links create or find the couple relationship. Source and Target
                            // now hold local ids, and the current person is reused instead of
                            // reloaded.
                            int person1Id = Convert.ToInt32(pRelationship.Source);
                            int person2Id = Convert.ToInt32(pRelationship.Target);
                            IDbPerson dbPerson1 = person1Id == dbSelf.ID ? dbSelf : FtmDatabase.DbPersonManager.Get(person1Id);
                            IDbPerson dbPerson2 = person2Id == dbSelf.ID ? dbSelf : FtmDatabase.DbPersonManager.Get(person2Id);
                            if (dbPerson1 != null && dbPerson2 != null)
                            {
                                bool found = false;
                                bool cached = false;
                                string unionXref = GenerateUnionXref(person1Id, person2Id);
                                int cachedRelationshipId;
                                if (GetDbRelationshipId(unionXref, out cachedRelationshipId))
                                {
                                    dbRelationship = FtmDatabase.DbRelationshipManager.Get(cachedRelationshipId);
                                    found = true;
                                    cached = true;
                                }

                                // Lookup order: xref cache, a couple relationship of either
                                // partner, and as a fallback the last single-parent relationship
                                // of the first partner, or of the second if the first has none.
                                if (!found)
                                {
                                    foreach (IDbRelationship rel in dbPerson1.Relationships)
                                    {
                                        if (IsCoupleRelationship(rel, dbPerson1.ID, dbPerson2.ID))
                                        {
                                            dbRelationship = rel;
                                            found = true;
                                            break;
                                        }
                                        if (IsSingleParentRelationship(rel, dbPerson1.ID))
                                        {
                                            dbRelationship = rel;
                                        }
                                    }
                                    if (!found && dbRelationship == null)
                                    {
                                        foreach (IDbRelationship rel in dbPerson2.Relationships)
                                        {
                                            if (IsCoupleRelationship(rel, dbPerson1.ID, dbPerson2.ID))
                                            {
                                                dbRelationship = rel;
                                                found = true;
                                                break;
                                            }
                                            if (IsSingleParentRelationship(rel, dbPerson2.ID))
                                            {
                                                dbRelationship = rel;
                                            }
                                        }
                                    }
                                }

                                if (!found)
                                {
                                    // A single-parent relationship is reused only when
                                    // CanAttachSpouseToNullRelationship allows it, which may also
                                    // queue children to be detached. Otherwise a new couple is
                                    // created.
                                    if (dbRelationship != null && !CanAttachSpouseToNullRelationship(dbPerson1, dbPerson2, dbRelationship, true))
                                    {
                                        dbRelationship = null;
                                    }
                                    if (dbRelationship != null)
                                    {
                                        AttachSpouseToNullRelationship(dbRelationship, dbPerson1, dbPerson2, pRelationship.AmtId);
                                    }
                                    else
                                    {
                                        dbRelationship = CreateRelationship(dbPerson1, dbPerson2);
                                    }
                                }

                                pRelationship.Id = dbRelationship.ID.ToString();
                                if (pRelationship.RtfNote != null)
                                {
                                    ProcessNote(pRelationship.RtfNote, NoteOwnerType.Relationship, dbRelationship.Notes, dbRelationship);
                                }
                                // Nature and status are saved only when the mapped nature differs.
                                int nature = (int)SyncTransforms.Default.GetFtmRelationshipNature(pRelationship.Nature);
                                if (nature != dbRelationship.Nature)
                                {
                                    dbRelationship.Status = 1;
                                    dbRelationship.Nature = nature;
                                    dbRelationship.Save();
                                }
                                compositeId = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(pRelationship, dbRelationship.ID);
                                pRelationship.ClientId = compositeId;
                                // Only relationships found without the cache are added, so the
                                // lookup never gets a repeated key.
                                if (!cached)
                                {
                                    _mrgLookup.Add(unionXref, dbRelationship.ID);
                                }
                                // The first partner prefers this couple when they have no
                                // preference or the link is marked preferred; the second only when
                                // they have none.
                                if (dbPerson1.PreferredRelationshipId == 0 || pRelationship.Preferred)
                                {
                                    SetPreferredRelationship(dbPerson1, dbRelationship, null);
                                    dbPerson1.Save();
                                }
                                if (dbPerson2.PreferredRelationshipId == 0)
                                {
                                    SetPreferredRelationship(dbPerson2, dbRelationship, null);
                                    dbPerson2.Save();
                                }
                            }
                        }
                        else if (pRelationship.Role == Role.Husband)
                        {
                            // Husband links are deferred until all wife links exist, so they
                            // mostly find the couple already in _mrgLookup.
                            deferredSpousalRelationships.Add(pRelationship);
                        }

                        NotifyIncrementedFamilies();
                    }
                }
            }
            catch (Exception ex)
            {
                SyncLog.AddLogEntry($"Relationship: create spousal relationships fail with exception {ex.ToString()}");
                throw;
            }

            // Incremental syncs visit existing people, then new ones; full imports visit every
            // person in the project.
            if (_isIncrementalSync)
            {
                peopleToProcess.AddRange(newPeople);
                newPeople.Clear();
                newPeople = null;
            }
            else
            {
                peopleToProcess = _project.People;
            }

            if (peopleToProcess.Count == 0)
                return;

            // 3. add the deferred spousal relationships
            try
            {
                if (deferredSpousalRelationships.Count > 0)
                {
                    int person1Id = 0;
                    int person2Id = 0;
                    int relationshipId = -1;
                    // A deferred husband link with a known couple just takes its ids, and makes
                    // the couple preferred for the first partner when marked preferred.
                    foreach (Relationship deferred in deferredSpousalRelationships)
                    {
                        person1Id = int.Parse(deferred.Source);
                        person2Id = int.Parse(deferred.Target);
                        string unionXref = GenerateUnionXref(person1Id, person2Id);
                        if (_mrgLookup.TryGetValue(unionXref, out relationshipId))
                        {
                            deferred.Id = relationshipId.ToString();
                            compositeId = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(deferred, relationshipId);
                            deferred.ClientId = compositeId;
                            if (deferred.Preferred)
                            {
                                IDbPerson dbPerson1 = FtmDatabase.DbPersonManager.Get(person1Id);
                                if (dbPerson1 != null && dbPerson1.PreferredRelationshipId != relationshipId)
                                {
                                    IDbRelationship preferredRelationship = FtmDatabase.DbRelationshipManager.Get(relationshipId);
                                    SetPreferredRelationship(dbPerson1, preferredRelationship, null);
                                    dbPerson1.Save();
                                }
                            }
                        }
                        else
                        {
                            // Otherwise the same search, attach-or-create and nature rules as for
                            // wife links apply. A new couple becomes preferred for each partner
                            // without one, and the couple is recorded under its xref.
                            IDbPerson dbPerson1 = FtmDatabase.DbPersonManager.Get(person1Id);
                            IDbPerson dbPerson2 = FtmDatabase.DbPersonManager.Get(person2Id);
                            if (dbPerson1 == null || dbPerson2 == null)
                                continue;
                            IDbRelationship dbRelationship = null;
                            bool found = false;
                            foreach (IDbRelationship rel in dbPerson1.Relationships)
                            {
                                if (IsCoupleRelationship(rel, dbPerson1.ID, dbPerson2.ID))
                                {
                                    dbRelationship = rel;
                                    found = true;
                                    break;
                                }
                                if (IsSingleParentRelationship(rel, dbPerson1.ID))
                                {
                                    dbRelationship = rel;
                                }
                            }
                            if (!found)
                            {
                                foreach (IDbRelationship rel in dbPerson2.Relationships)
                                {
                                    if (IsCoupleRelationship(rel, dbPerson1.ID, dbPerson2.ID))
                                    {
                                        dbRelationship = rel;
                                        found = true;
                                        break;
                                    }
                                    if (IsSingleParentRelationship(rel, dbPerson2.ID))
                                    {
                                        dbRelationship = rel;
                                    }
                                }
                            }

                            if (!found)
                            {
                                if (dbRelationship != null && !CanAttachSpouseToNullRelationship(dbPerson1, dbPerson2, dbRelationship, true))
                                {
                                    dbRelationship = null;
                                }
                                if (dbRelationship != null)
                                {
                                    AttachSpouseToNullRelationship(dbRelationship, dbPerson1, dbPerson2, deferred.AmtId);
                                }
                                else
                                {
                                    dbRelationship = CreateRelationship(dbPerson1, dbPerson2);
                                    if (dbPerson1 != null && dbPerson1.PreferredRelationshipId == 0)
                                    {
                                        dbPerson1.PreferredRelationshipId = dbRelationship.ID;
                                    }
                                    if (dbPerson2 != null && dbPerson2.PreferredRelationshipId == 0)
                                    {
                                        dbPerson2.PreferredRelationshipId = dbRelationship.ID;
                                    }
                                }
                            }

                            relationshipId = dbRelationship.ID;
                            int nature = (int)SyncTransforms.Default.GetFtmRelationshipNature(deferred.Nature);
                            if (nature != dbRelationship.Nature)
                            {
                                dbRelationship.Status = 1;
                                dbRelationship.Nature = nature;
                                dbRelationship.Save();
                            }
                            deferred.Id = relationshipId.ToString();
                            compositeId = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(deferred, relationshipId);
                            deferred.ClientId = compositeId;
                            AddDbRelationshipId(unionXref, dbRelationship.ID);
                        }
                    }
                    deferredSpousalRelationships = null;
                }
            }
            catch (Exception ex)
            {
                SyncLog.AddLogEntry(string.Format(" Add the OwnerId to the husband relationships fail with exception {0}", ex.ToString()));
                throw;
            }

            // 4. attach the children to the relationships of their parents
            parents = null;
            parentRelationship = null;
            preferredParentIds = new List<int>();
            totalCount = peopleToProcess.Count;
            NotifyProcessingTextChanged(string.Format(GlobalStrings.ProcessRelationshipsDetermineParentsFormatting, 0, totalCount));
            for (int i = 0; i < totalCount; i++)
            {
                if (IsCancelling) return;

                pPerson = peopleToProcess[i];
                if (WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonHash(pPerson.FamilySearchStored)) || pPerson.Operation == OperationType.Delete)
                    continue;

                dbSelf = GetFtmPerson(pPerson);
                if (dbSelf == null)
                    continue;

                dbFather = null;
                dbMother = null;
                parentRelationship = null;
                // Parents of the current child found in this stage, keyed by local id.
                parents = new Dictionary<int, IDbPerson>(pPerson.Relationships.Count);

                for (int j = 0; j < pPerson.Relationships.Count; j++)
                {
                    pRelationship = pPerson.Relationships[j];
                    RelationshipComposite composite = new RelationshipComposite();
                    composite.ParseAmtRelationship(pRelationship.AmtId);
                    // Links that are unchanged, deleted, deleted locally, or that point at a
                    // person deleted locally are ignored.
                    if (pRelationship.Operation == OperationType.None || pRelationship.Operation == OperationType.Delete
                        || WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedRelationshipHash(pRelationship.AmtId))
                        || WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedPersonHash(composite.Target)))
                        continue;

                    if (pRelationship.Role == Role.Father)
                    {
                        // Each parent link temporarily gets a ClientId built with id 0; it is
                        // rebuilt with the child relationship id at the end of this person's loop.
                        parentRelationship = pRelationship;
                        dbFather = FtmDatabase.DbPersonManager.Get(Convert.ToInt32(pRelationship.Target));
                        if (dbFather != null)
                        {
                            if (!parents.ContainsKey(dbFather.ID))
                                parents.Add(dbFather.ID, dbFather);
                            if (pRelationship.Preferred && !preferredParentIds.Contains(dbFather.ID))
                                preferredParentIds.Add(dbFather.ID);
                            compositeId = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(pRelationship, 0);
                            pRelationship.ClientId = compositeId;
                        }
                    }
                    else if (pRelationship.Role == Role.Mother)
                    {
                        parentRelationship = pRelationship;
                        dbMother = FtmDatabase.DbPersonManager.Get(Convert.ToInt32(pRelationship.Target));
                        if (dbMother != null)
                        {
                            if (!parents.ContainsKey(dbMother.ID))
                                parents.Add(dbMother.ID, dbMother);
                            if (pRelationship.Preferred && !preferredParentIds.Contains(dbMother.ID))
                                preferredParentIds.Add(dbMother.ID);
                            compositeId = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(pRelationship, 0);
                            pRelationship.ClientId = compositeId;
                        }
                    }
                }

                // With a single listed parent, existing parent links are reconciled: their other
                // partners are counted as parents.
                bool singleParent = parents.Count == 1;
                if (_isIncrementalSync && parents.Count > 0)
                {
                    IDbPerson onlyParent = singleParent ? parents.Values.First() : null;
                    // The only parent counts as having a spouse when their first relationship has
                    // both slots filled.
                    bool onlyParentHasSpouse = onlyParent != null && onlyParent.Relationships.Count > 0
                        && onlyParent.Relationships[0].Person1ID > 0 && onlyParent.Relationships[0].Person2ID > 0;
                    IList<IDbChildRelationship> childRelationships = FtmDatabase.DbChildRelationshipManager.GetChildRelationships(dbSelf);
                    if (childRelationships != null && childRelationships.Count > 0)
                    {
                        foreach (IDbChildRelationship childRelationship in childRelationships)
                        {
                            IDbRelationship dbRelationship = FtmDatabase.DbRelationshipManager.Get(childRelationship.RelationshipId);
                            if (dbRelationship == null)
                                continue;

                            string unknownSex = "2";
                            bool hasPerson1 = dbRelationship.Person1ID > 0;
                            bool person1IsParent = parents.ContainsKey(dbRelationship.Person1ID);
                            bool hasPerson2 = dbRelationship.Person2ID > 0;
                            bool person2IsParent = parents.ContainsKey(dbRelationship.Person2ID);

                            // An other partner new since the last sync, of the opposite known sex,
                            // whose relationship has an empty second slot, receives the only
                            // parent as spouse if allowed. Otherwise that child link is removed.
                            if (hasPerson1 && !person1IsParent)
                            {
                                IDbPerson otherParent = FtmDatabase.DbPersonManager.Get(dbRelationship.Person1ID);
                                if (otherParent != null)
                                {
                                    parents.Add(dbRelationship.Person1ID, otherParent);
                                    if (!onlyParentHasSpouse && onlyParent != null && dbRelationship.Person2ID == 0
                                        && otherParent.Sex != onlyParent.Sex && otherParent.Sex != unknownSex && onlyParent.Sex != unknownSex
                                        && IsObjectNewSinceLastSync(otherParent.CreateDate))
                                    {
                                        if (CanAttachSpouseToNullRelationship(otherParent, onlyParent, dbRelationship, false))
                                        {
                                            dbRelationship.Person2ID = onlyParent.ID;
                                            dbRelationship.Save();
                                            onlyParentHasSpouse = true;
                                            if (onlyParent.PreferredRelationshipId == 0)
                                            {
                                                SetPreferredRelationship(onlyParent, dbRelationship, null);
                                                onlyParent.Save();
                                            }
                                            SyncUpNewAmtSpouseToFtmChildren(dbRelationship, onlyParent, otherParent, parentRelationship.AmtId, true);
                                        }
                                        else
                                        {
                                            FtmDatabase.DbChildRelationshipManager.RemoveObject(childRelationship);
                                        }
                                    }
                                }
                            }

                            if (hasPerson2 && !person2IsParent)
                            {
                                IDbPerson otherParent = FtmDatabase.DbPersonManager.Get(dbRelationship.Person2ID);
                                if (otherParent != null)
                                {
                                    parents.Add(dbRelationship.Person2ID, otherParent);
                                    if (!onlyParentHasSpouse && onlyParent != null && dbRelationship.Person1ID == 0
                                        && otherParent.Sex != onlyParent.Sex && otherParent.Sex != unknownSex && onlyParent.Sex != unknownSex
                                        && IsObjectNewSinceLastSync(otherParent.CreateDate))
                                    {
                                        if (CanAttachSpouseToNullRelationship(otherParent, onlyParent, dbRelationship, false))
                                        {
                                            dbRelationship.Person1ID = onlyParent.ID;
                                            dbRelationship.Save();
                                            onlyParentHasSpouse = true;
                                            if (onlyParent.PreferredRelationshipId == 0)
                                            {
                                                SetPreferredRelationship(onlyParent, dbRelationship, null);
                                                onlyParent.Save();
                                            }
                                            SyncUpNewAmtSpouseToFtmChildren(dbRelationship, onlyParent, otherParent, parentRelationship.AmtId, true);
                                        }
                                        else
                                        {
                                            FtmDatabase.DbChildRelationshipManager.RemoveObject(childRelationship);
                                        }
                                    }
                                }
                            }

                            // A single parent in the wrong slot is swapped. Example: Person1 5,
                            // Person2 9, with father 9, becomes Person1 9, Person2 5; a mother in
                            // the first slot moves to the second.
                            if (singleParent)
                            {
                                bool fatherInSecondPlace = hasPerson2 && person2IsParent && dbFather != null && dbRelationship.Person2ID == dbFather.ID;
                                bool motherInFirstPlace = hasPerson1 && person1IsParent && dbMother != null && dbRelationship.Person1ID == dbMother.ID;
                                if (fatherInSecondPlace || motherInFirstPlace)
                                {
                                    int newPerson1Id = fatherInSecondPlace ? onlyParent.ID : dbRelationship.Person2ID;
                                    int newPerson2Id = motherInFirstPlace ? onlyParent.ID : dbRelationship.Person1ID;
                                    dbRelationship.Person1ID = newPerson1Id;
                                    dbRelationship.Person2ID = newPerson2Id;
                                    dbRelationship.Save();
                                    if (onlyParent.PreferredRelationshipId == 0)
                                    {
                                        SetPreferredRelationship(onlyParent, dbRelationship, null);
                                        onlyParent.Save();
                                    }
                                }
                            }
                        }
                    }
                }

                if (parents.Count > 0)
                {
                    IList<IDbRelationship> parentRelationships;
                    Relationship childRelationship;
                    IDbRelationship matchedRelationship = null;
                    IDbRelationship nullRelationship = null;
                    List<IDbRelationship> coupleRelationships = null;
                    Dictionary<string, int> childRelationshipLookup = new Dictionary<string, int>(parents.Count);
                    Dictionary<int, int> childRelationshipByParent = new Dictionary<int, int>(parents.Count);
                    foreach (IDbPerson parent in parents.Values)
                    {
                        // Only parents with a gathered link to this child are processed.
                        string parentKey = string.Format("{0}|{1}", parent.ID, dbSelf.ID);
                        if (!lookupDontOverwriteChild.TryGetValue(parentKey, out childRelationship))
                            continue;

                        Relationship syncUpRelationship = null;
                        Person syncUpPerson = null;
                        bool syncUpHandled = true;
                        bool syncUpRelationshipHandled = true;
                        bool detachedFromParents = false;
                        // For a single parent with an upload project, an update entry for the
                        // child is prepared so parent changes found below can be sent back.
                        if (singleParent && _projectToUpload != null)
                        {
                            syncUpPerson = _projectToUpload.People.Where(p => p.ClientId == dbSelf.ID.ToString()).FirstOrDefault();
                            if (syncUpPerson == null)
                            {
                                syncUpPerson = new Person();
                                syncUpPerson.AmtId = pPerson.AmtId;
                                syncUpPerson.Id = dbSelf.ID.ToString();
                                syncUpPerson.ClientId = syncUpPerson.Id;
                            }
                            syncUpPerson.Operation = OperationType.Update;
                            syncUpHandled = false;
                        }

                        nullRelationship = null;
                        parentRelationships = FtmDatabase.DbRelationshipManager.GetRelationships(parent);
                        coupleRelationships = new List<IDbRelationship>(parents.Count);
                        foreach (IDbRelationship rel in parentRelationships)
                        {
                            matchedRelationship = null;
                            // A parent relationship matches when its other partner is also a
                            // parent. In incremental syncs, a single parent's one pre-existing
                            // relationship also matches if its other slot is empty or the parent
                            // has no spouse links in the project. Otherwise an empty other slot
                            // marks the fallback relationship.
                            if (rel.Person1ID > 0 && rel.Person1ID == parent.ID)
                            {
                                if (rel.Person2ID > 0 && parents.ContainsKey(rel.Person2ID))
                                {
                                    matchedRelationship = rel;
                                }
                                else if (_isIncrementalSync && singleParent && parentRelationships.Count == 1 && !IsObjectNewSinceThisSyncStarted(rel.CreateDate))
                                {
                                    if (rel.Person2ID == 0 || HasNoSpousesInProject(parent))
                                        matchedRelationship = rel;
                                }
                                else if (rel.Person2ID == 0)
                                {
                                    nullRelationship = rel;
                                }
                            }
                            else if (rel.Person2ID > 0 && rel.Person2ID == parent.ID)
                            {
                                if (rel.Person1ID > 0 && parents.ContainsKey(rel.Person1ID))
                                {
                                    matchedRelationship = rel;
                                }
                                else if (_isIncrementalSync && singleParent && parentRelationships.Count == 1 && !IsObjectNewSinceThisSyncStarted(rel.CreateDate))
                                {
                                    if (rel.Person1ID == 0 || HasNoSpousesInProject(parent))
                                        matchedRelationship = rel;
                                }
                                else if (rel.Person1ID == 0)
                                {
                                    nullRelationship = rel;
                                }
                            }

                            if (!syncUpHandled && syncUpPerson != null && matchedRelationship != null && parentRelationship != null)
                            {
                                // The matched relationship's other partner is found, falling back
                                // to the parent's own slot. If that partner is not the listed
                                // parent, a create of a parent link is queued (Father for sex code
                                // "0", otherwise Mother).
                                IDbPerson otherParent = FtmDatabase.DbPersonManager.Get(matchedRelationship.Person1ID == parent.ID ? matchedRelationship.Person2ID : matchedRelationship.Person1ID);
                                if (otherParent == null && singleParent)
                                {
                                    otherParent = FtmDatabase.DbPersonManager.Get(matchedRelationship.Person1ID == parent.ID ? matchedRelationship.Person1ID : matchedRelationship.Person2ID);
                                }
                                if (otherParent != null && !otherParent.ID.ToString().Equals(parentRelationship.Target))
                                {
                                    if (dbSelf.ID != otherParent.ID)
                                    {
                                        syncUpRelationship = new Relationship();
                                        syncUpRelationship.Operation = OperationType.Create;
                                        syncUpRelationship.Preferred = true;
                                        syncUpRelationship.Nature = parentRelationship.Nature;
                                        syncUpRelationship.Source = dbSelf.ID.ToString();
                                        syncUpRelationship.Target = otherParent.ID.ToString();
                                        syncUpRelationship.Role = otherParent.Sex == "0" ? Role.Father : Role.Mother;
                                        syncUpRelationshipHandled = false;
                                    }
                                    else
                                    {
                                        int otherParentId = otherParent.ID == matchedRelationship.Person1ID ? matchedRelationship.Person2ID : matchedRelationship.Person1ID;
                                        Relationship existingRelationship = pPerson.Relationships.FirstOrDefault(r => (r.Role == Role.Father || r.Role == Role.Mother) && r.Target == otherParentId.ToString());
                                        if (existingRelationship != null)
                                        {
                                            syncUpRelationship = new Relationship();
                                            syncUpRelationship.Operation = OperationType.Delete;
                                            syncUpRelationship.AmtId = existingRelationship.AmtId;
                                            syncUpRelationship.Source = existingRelationship.Source;
                                            syncUpRelationship.Target = existingRelationship.Target;
                                            syncUpRelationship.Role = existingRelationship.Role;
                                            syncUpRelationship.ClientId = existingRelationship.ClientId;
                                            syncUpPerson.Relationships.Add(syncUpRelationship);
                                            syncUpRelationshipHandled = true;
                                        }
                                        detachedFromParents = true;
                                        matchedRelationship = null;
                                    }
                                    syncUpHandled = true;
                                }
                            }

                            if (matchedRelationship != null && !coupleRelationships.Contains(matchedRelationship))
                            {
                                coupleRelationships.Add(matchedRelationship);
                            }
                        }

                        // With no match, no fallback and no detachment, a single-parent
                        // relationship is created, ordered by the child's role links, and becomes
                        // preferred if the parent has none.
                        if (coupleRelationships.Count == 0 && nullRelationship == null && !detachedFromParents)
                        {
                            matchedRelationship = CreateRelationship(parent, null, pPerson);
                            if (parent.PreferredRelationshipId == 0)
                            {
                                SetPreferredRelationship(parent, matchedRelationship, null);
                            }
                            coupleRelationships.Add(matchedRelationship);
                        }
                        else if (coupleRelationships.Count == 0 && nullRelationship != null)
                        {
                            coupleRelationships.Add(nullRelationship);
                        }

                        foreach (IDbRelationship rel in coupleRelationships)
                        {
                            int childRelationshipId = 0;
                            bool isNewLookup = true;
                            IDbChildRelationship dbChildRelationship = null;
                            // Child links are keyed "relationship|child". In incremental syncs an
                            // existing link is reused; otherwise one is created.
                            string childKey = string.Format("{0}|{1}", rel.ID, dbSelf.ID);
                            if (!childRelationshipLookup.TryGetValue(childKey, out childRelationshipId))
                            {
                                if (_isIncrementalSync && rel.ChildRelationships != null)
                                {
                                    foreach (IDbChildRelationship existingChildRelationship in rel.ChildRelationships)
                                    {
                                        if (existingChildRelationship.PersonId == dbSelf.ID)
                                        {
                                            dbChildRelationship = existingChildRelationship;
                                            childRelationshipId = existingChildRelationship.ID;
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                isNewLookup = false;
                            }

                            if (childRelationshipId == 0)
                            {
                                dbChildRelationship = rel.CreateChildRelationship(dbSelf);
                                childRelationshipId = dbChildRelationship.ID;
                            }
                            if (dbChildRelationship == null)
                            {
                                dbChildRelationship = FtmDatabase.DbChildRelationshipManager.Get(childRelationshipId);
                            }

                            bool isPreferredParent = false;
                            int nature = (int)SyncTransforms.Default.GetFtmRelationshipNature(childRelationship.Nature);
                            int parentId;
                            // The parent id is the Source of a child-role link or the Target of a
                            // parent-role link. The nature goes on the slot holding that parent; a
                            // failed parse leaves parentId 0.
                            if (int.TryParse(childRelationship.Role == Role.Child ? childRelationship.Source : childRelationship.Target, out parentId) && parentId > 0)
                            {
                                if (rel.Person1ID == parentId && dbChildRelationship.Nature1 != nature)
                                {
                                    dbChildRelationship.Nature1 = nature;
                                }
                                else if (rel.Person2ID == parentId && dbChildRelationship.Nature2 != nature)
                                {
                                    dbChildRelationship.Nature2 = nature;
                                }
                                dbChildRelationship.Save();
                                isPreferredParent = preferredParentIds.Contains(parentId);
                            }
                            if (!childRelationshipByParent.ContainsKey(parentId))
                            {
                                childRelationshipByParent.Add(parentId, childRelationshipId);
                            }

                            compositeId = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(childRelationship, childRelationshipId);
                            childRelationship.ClientId = compositeId;
                            childRelationship.Id = childRelationshipId.ToString();

                            // An unset preferred child link takes this one. In incremental syncs a
                            // preferred parent's link replaces one that is missing or older than
                            // the last sync.
                            if (dbSelf.PreferredChildRelationshipId == 0)
                            {
                                dbSelf.PreferredChildRelationshipId = childRelationshipId;
                                dbSelf.Save();
                            }
                            else if (_isIncrementalSync && isPreferredParent && dbSelf.PreferredChildRelationshipId != childRelationshipId)
                            {
                                IDbChildRelationship currentPreferred = FtmDatabase.DbChildRelationshipManager.Get(dbSelf.PreferredChildRelationshipId);
                                if (currentPreferred == null || !IsObjectNewSinceLastSync(currentPreferred.CreateDate))
                                {
                                    dbSelf.PreferredChildRelationshipId = childRelationshipId;
                                    dbSelf.Save();
                                }
                            }

                            if (isNewLookup)
                            {
                                childRelationshipLookup.Add(childKey, childRelationshipId);
                            }

                            // The first child link made for this parent gives the queued upload
                            // relationship its id.
                            if (!syncUpRelationshipHandled && syncUpRelationship != null)
                            {
                                syncUpRelationshipHandled = true;
                                syncUpRelationship.Id = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(syncUpRelationship, childRelationshipId);
                            }
                        }
                    }

                    // Parent links now get their final ClientId, using the child relationship made
                    // for that parent.
                    for (int j = 0; j < pPerson.Relationships.Count; j++)
                    {
                        pRelationship = pPerson.Relationships[j];
                        if (pRelationship.Operation == OperationType.None || pRelationship.Operation == OperationType.Delete
                            || WasDeletedOnFtm(VeldaniaSyncExportProvider.GetDeletedRelationshipHash(pRelationship.AmtId)))
                            continue;

                        if (pRelationship.Role == Role.Father || pRelationship.Role == Role.Mother)
                        {
                            int parentId = Convert.ToInt32(pRelationship.Target);
                            int childRelationshipId;
                            if (childRelationshipByParent.TryGetValue(parentId, out childRelationshipId))
                            {
                                compositeId = SyncTransforms.Default.GetCompositeIdFromSyncRelationship(pRelationship, childRelationshipId);
                                pRelationship.ClientId = compositeId;
                            }
                        }
                    }
                }

                NotifyRecordsProcessed(++relationshipsProcessed);
                if ((i + 1) % notificationLimit == 0 || i + 1 == totalCount)
                    NotifyProcessingTextChanged(string.Format(GlobalStrings.ProcessRelationshipsDetermineParentsFormatting, i + 1, totalCount));
            }
        }

        private static bool IsCoupleRelationship(IDbRelationship rel, int personId, int spouseId)
        {
            // Both slots must be positive and hold the two people in either order.
            return (rel.Person1ID > 0 && rel.Person1ID == personId && rel.Person2ID > 0 && rel.Person2ID == spouseId)
                || (rel.Person2ID > 0 && rel.Person2ID == personId && rel.Person1ID > 0 && rel.Person1ID == spouseId);
        }

        private static bool IsSingleParentRelationship(IDbRelationship rel, int personId)
        {
            // The person fills one slot and the other is exactly 0, so negative slot values do not
            // count as empty.
            return (rel.Person1ID > 0 && rel.Person1ID == personId && rel.Person2ID == 0)
                || (rel.Person2ID > 0 && rel.Person2ID == personId && rel.Person1ID == 0);
        }

        private void AttachSpouseToNullRelationship(IDbRelationship dbRelationship, IDbPerson person1, IDbPerson person2, string relAmtId)
        {
            IDbPerson amtSpouse;
            IDbPerson ftmSpouse;
            // The partner already in the relationship is the local spouse and the other fills the
            // empty slot. Example: Person1 4, Person2 0, with persons 4 and 8, sets Person2 to 8.
            if (dbRelationship.Person1ID == person1.ID)
            {
                dbRelationship.Person2ID = person2.ID;
                amtSpouse = person2;
                ftmSpouse = person1;
            }
            else if (dbRelationship.Person1ID == person2.ID)
            {
                dbRelationship.Person2ID = person1.ID;
                amtSpouse = person1;
                ftmSpouse = person2;
            }
            else if (dbRelationship.Person2ID == person2.ID)
            {
                dbRelationship.Person1ID = person1.ID;
                amtSpouse = person1;
                ftmSpouse = person2;
            }
            else
            {
                dbRelationship.Person1ID = person2.ID;
                amtSpouse = person2;
                ftmSpouse = person1;
            }
            dbRelationship.Save();
            SyncUpNewAmtSpouseToFtmChildren(dbRelationship, amtSpouse, ftmSpouse, relAmtId, false);
        }

        private bool HasNoSpousesInProject(IDbPerson parent)
        {
            // A parent without a project entry counts as having spouses.
            Person pParent = _project.People.Where(p => p.Id == parent.ID.ToString()).FirstOrDefault();
            if (pParent == null)
                return false;

            // Unchanged links have their role refreshed from their remote id on the project
            // objects before spouses are counted.
            List<Relationship> unchangedRelationships = pParent.Relationships.Where(r => r.Operation == OperationType.None).ToList();
            if (unchangedRelationships != null && unchangedRelationships.Count > 0)
            {
                foreach (Relationship unchanged in unchangedRelationships)
                {
                    RelationshipComposite composite = new RelationshipComposite();
                    composite.ParseAmtRelationship(unchanged.AmtId);
                    unchanged.Role = composite.Role;
                }
            }

            List<Relationship> spouses = pParent.Relationships.Where(r => r.Role == Role.Husband || r.Role == Role.Wife).ToList();
            return spouses == null || spouses.Count == 0;
        }

        #region Sync Extension Methods
        private bool IsObjectNewSinceThisSyncStarted(DateTime objectDate)
        {
            // Full imports count anything created at or after the start. Incremental syncs count
            // only a creation date equal to the start to the tick.
            if (!_isIncrementalSync)
            {
                if (objectDate.Ticks >= _currentSyncStart.Ticks)
                    return true;
                else
                    return false;
            }
            else
            {
                if (objectDate.Ticks == _currentSyncStart.Ticks)
                    return true;
                else
                    return false;
            }

        }

        /// <summary>
        /// Determines whether the person that is new since this sync started can be attached as spouse
        /// to the null relationship of the other person.
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="dbRelationship"></param>
        /// <param name="detachChildrenLinkedToNewSpouse">Whether children linked to the new spouse are queued
        /// to be removed from the null relationship when the spouse cannot be attached</param>
        /// <returns></returns>
        private bool CanAttachSpouseToNullRelationship(IDbPerson p1, IDbPerson p2, IDbRelationship dbRelationship, bool detachChildrenLinkedToNewSpouse = false)
        {
            IDbPerson newSpouse;
            // One of the pair must have been created in this sync; that one is the new spouse and
            // the other is the existing person.
            if (IsObjectNewSinceThisSyncStarted(p1.CreateDate))
                newSpouse = p1;
            else if (IsObjectNewSinceThisSyncStarted(p2.CreateDate))
                newSpouse = p2;
            else
                return false;

            IDbPerson newPerson = newSpouse == p1 ? p2 : p1;

            if (newSpouse == null || newPerson == null)
                return false;

            // A new spouse already in a full couple, or an existing person with more than one
            // relationship, blocks attaching.
            if (newSpouse.Relationships != null && newSpouse.Relationships.Count > 0
                && newSpouse.Relationships[0].Person1ID > 0 && newSpouse.Relationships[0].Person2ID > 0)
                return false;

            bool abortBecauseEarlierSpousalOrChildLinks = false; 
            if (newPerson.Relationships.Count > 1)
                abortBecauseEarlierSpousalOrChildLinks = true;

            if (abortBecauseEarlierSpousalOrChildLinks)
                return false;

            bool newSpouseMayBeAttached = true;
            // If the relationship has children, attaching needs the new spouse's project child
            // links to equal, in number, the relationship's children created before the last sync.
            // A new spouse without such links in the project is refused.
            if (newSpouse.ID > 0 && dbRelationship.ChildRelationships != null && dbRelationship.ChildRelationships.Count > 0)
            {
                newSpouseMayBeAttached = false;

                Person pSelf = _project.People.Where(p => p.Id == newSpouse.ID.ToString()).FirstOrDefault();
                if (pSelf != null)
                {
                    List<Relationship> pr = pSelf.Relationships.Where(r => r.Role == Role.Child).ToList();
                    if (pr != null && pr.Count > 0)
                    {
                        Dictionary<string, IDbChildRelationship> existingChildren = new Dictionary<string, IDbChildRelationship>(dbRelationship.ChildRelationships.Count);
                        List<IDbChildRelationship> detachRelationships = new List<IDbChildRelationship>();
                        foreach (IDbChildRelationship r in dbRelationship.ChildRelationships)
                        {
                            IDbPerson child = FtmDatabase.DbPersonManager.Get(r.PersonId);
                            if (child != null && !IsObjectNewSinceLastSync(child.CreateDate))
                            {
                                string existingChildId = child.ID.ToString();
                                if (!existingChildren.ContainsKey(existingChildId))
                                {
                                    existingChildren.Add(existingChildId, r);
                                    if (detachChildrenLinkedToNewSpouse && pr.Where(n => n.Target == existingChildId).FirstOrDefault() != null)
                                    {
                                        if (!detachRelationships.Contains(r))
                                            detachRelationships.Add(r);
                                    }
                                }
                            }
                        }

                        newSpouseMayBeAttached = existingChildren.Count == pr.Count;
                        // When refused and detaching is asked for, old children that the new
                        // spouse also lists are queued for removal.
                        if (!newSpouseMayBeAttached && detachChildrenLinkedToNewSpouse && detachRelationships.Count > 0)
                        {
                            foreach (IDbChildRelationship r in detachRelationships)
                            {
                                if (!_childrenToRemoveFromNullRelationships.Contains(r))
                                    _childrenToRemoveFromNullRelationships.Add(r);
                            }
                        }
                    }
                }
            }

            return newSpouseMayBeAttached;
        }

        private void RemoveChildrenFromNullRelationships()
        {
            if (_childrenToRemoveFromNullRelationships != null && _childrenToRemoveFromNullRelationships.Count > 0)
            {
                // Removes every queued child link; the queue is filled by
                // CanAttachSpouseToNullRelationship.
                foreach (IDbChildRelationship childRelationship in _childrenToRemoveFromNullRelationships)
                {
                    FtmDatabase.DbChildRelationshipManager.RemoveObject(childRelationship);
                }
            }
        }

        private void SyncUpNewAmtSpouseToFtmChildren(IDbRelationship dbRelationship, IDbPerson amtSpouse, IDbPerson ftmSpouse, string relAmtId, bool checkForSpousalRelationships)
        {
        }

        #endregion

        private IDbPerson GetFtmPerson(Person pPerson, int ftmId = 0)
        {
            IDbPerson dbPerson = null;
            PersonID ftmIdInternal;
            // Without an explicit id, the person's local id comes from this run's lookup.
            if (ftmId <= 0 && pPerson != null && _indAmtToFtmLookup.TryGetValue(pPerson.FamilySearchStored, out ftmIdInternal))
            {
                ftmId = (int)ftmIdInternal;
            }

            if (ftmId > 0)
            {
                dbPerson = FtmDatabase.DbPersonManager.Get(ftmId);
            }

            // A person not found locally is flagged missing and not mapped, and added to
            // MissingPeople unless being deleted.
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

        private bool WasDeletedOnFtm(string amtId)
        {
            // Deletions are only checked in incremental syncs with a deletion list and a non-empty
            // hash.
            if (_isIncrementalSync && _deletedFtmList != null && !string.IsNullOrEmpty(amtId))
            {
                if (_deletedFtmList.Contains(amtId))
                    return true;
            }
            return false;
        }


        #endregion
        private bool IsFactNewOrChanged(Fact pFact)
        {
            // Any operation other than None or Delete counts as new or changed.
            if (pFact.Operation == OperationType.None || pFact.Operation == OperationType.Delete)
                return false;

            return true;
        }

        private bool IsObjectNewSinceLastSync(DateTime objectDate)
        {
            // Equal ticks count as not new; only a strictly later date counts.
            if (objectDate.Ticks > _lastSyncTime.Ticks)
                return true;
            else
                return false;
        }
        
        private IDbFactType GetDbFactType(Person pPerson, Fact pFact)
        {
            // For incremental sync try to re-use the existing FactType of the fact that will be updated
            int syncedFactId;
            // In incremental syncs an unchanged fact reuses its stored type. A custom union fact
            // with no spouse gets the other partner of its linked relationship as spouse, as a
            // local id.
            if (_isIncrementalSync && !string.IsNullOrEmpty(pFact.Id) && int.TryParse(pFact.Id, out syncedFactId))
            {
                IDbFact dbFact = FtmDatabase.DbFactManager.Get(syncedFactId);

                if (dbFact != null)
                {
                    if (pFact.Operation == OperationType.None)
                    {
                        return dbFact.FactType;
                    }
                    else if (dbFact.FactTypeId >= FirstCustomFactTypeId && IsUnionFactType(dbFact.FactType) && pFact.Token == FactTokenName.Custom && string.IsNullOrEmpty(pFact.Spouse))
                    {
                        IDbRelationship unionRel = dbFact.LinkedDataObject as IDbRelationship;
                        int intPid;
                        if (unionRel != null && int.TryParse(pPerson.Id, out intPid))
                        {
                            if (unionRel.Person1ID == intPid && unionRel.Person2ID > 0)
                            {
                                pFact.Spouse = unionRel.Person2ID.ToString();
                            }
                            else if (unionRel.Person2ID == intPid && unionRel.Person1ID > 0)
                            {
                                pFact.Spouse = unionRel.Person1ID.ToString();
                            }
                        }
                    }
                }
            }

            // FactTokens are checked against a cache; custom fact types are looked up by label
            FactTokenName token = pFact.Token;
            IDbFactType dbFactType;
            // Tokens of built-in types are cached after their first lookup. Tokens that map to the
            // custom id, or the Custom token, take the label path below.
            if (!_FactTypeLookup.TryGetValue(token, out dbFactType))
            {
                FactTypeID factTypeID = SyncTransforms.Default.GetFactTypeID(token);
                if ((int)factTypeID == FirstCustomFactTypeId || token == FactTokenName.Custom)
                {
                    if (token != FactTokenName.Custom)
                    {
                        // A non-Custom token mapped to a custom type uses its token name as the
                        // type label.
                        pFact.Type = token.ToString();
                    }

                    bool hasSpouse = !string.IsNullOrEmpty(pFact.Spouse);
                    bool hasDate = pFact.Date != null && !string.IsNullOrEmpty(pFact.Date.Value);

                    string factTypeLabel = pFact.Type;
                    dbFactType = null;
                    // Cached types are searched by Tag, ignoring case, before the custom table.
                    foreach (IDbFactType tstType in _FactTypeLookup.Values)
                    {
                        if (!string.IsNullOrEmpty(tstType.Tag) && tstType.Tag.Equals(factTypeLabel, StringComparison.CurrentCultureIgnoreCase))
                        {
                            dbFactType = tstType;
                            break;
                        }
                    }
                    if (!_CustomFactTypeQueried)
                    {
                        _CustomFactTypeQueried = true;
                        IList<IDbFactType> customFactTypes = FtmDatabase.DbFactTypeManager.GetAll();
                        if (customFactTypes != null && customFactTypes.Count > 0)
                        {
                            foreach (IDbFactType tstCust in customFactTypes)
                            {
                                if (tstCust.ID > FirstCustomFactTypeId && !_CustomFactTypeLookup.ContainsKey(tstCust.Name))
                                    _CustomFactTypeLookup.Add(tstCust.Name, tstCust);
                            }
                        }
                    }
                    // A found type whose class does not fit is replaced by a suffixed label.
                    // Example: "Census" used with a spouse on an individual type is looked up as
                    // "Census (M)"; without a spouse on a family type it becomes "Census (I)".
                    if ((dbFactType != null || _CustomFactTypeLookup.TryGetValue(factTypeLabel, out dbFactType))
                        && ((hasSpouse && (dbFactType.FactClass & (int)FactTypeInfo.Family) != (int)FactTypeInfo.Family)
                            || (!hasSpouse && (dbFactType.FactClass & (int)FactTypeInfo.Individual) != (int)FactTypeInfo.Individual)))
                    {
                        dbFactType = null;
                        factTypeLabel = string.Format("{0} ({1})", factTypeLabel, hasSpouse ? "M" : "I");
                        _CustomFactTypeLookup.TryGetValue(factTypeLabel, out dbFactType);
                    }
                    if (dbFactType == null)
                    {
                        // A new type is Family or Individual. A dated one gets date, place and
                        // description flags, and an undated one only description.
                        FactTypeInfo factClass = hasSpouse ? FactTypeInfo.Family : FactTypeInfo.Individual;
                        if (hasDate)
                        {
                            factClass = factClass | FactTypeInfo.HasDate | FactTypeInfo.HasPlace | FactTypeInfo.HasDescription;
                        }
                        else
                        {
                            factClass |= FactTypeInfo.HasDescription;
                        }

                        string label = GetFactTypeLabelFromCustomEventType(pFact.Type);
                        if (factTypeLabel != pFact.Type)
                            label = string.Format("{0} ({1})", label, hasSpouse ? "M" : "I");
                        // The label comes from the event type, with the same suffix when one was
                        // added. An existing type with that label is reused before a new one is
                        // created, and it is cached under the lookup label.
                        var factType = DataService.FactTypes.Find(a => a.Label == label) ?? DataService.FactTypes.Create(factClass, label);
                        dbFactType = FtmDatabase.DbFactTypeManager.Get((int)factType.ID);

                        _CustomFactTypeLookup.Add(factTypeLabel, dbFactType);
                    }
                }
                else
                {
                    dbFactType = FtmDatabase.DbFactTypeManager.Get((int)factTypeID);
                    _FactTypeLookup.Add(token, dbFactType);
                }
            }

            return dbFactType;
        }
        private string GetFactTypeLabelFromCustomEventType(string eventType)
        {
            string result;

            // Blank types become "OTHER".
            if (string.IsNullOrWhiteSpace(eventType))
            {
                result = "OTHER";
            }
            else if (eventType.StartsWith("data:"))
            {
                // used for std specified fact types
                string rawName = "";

                // A "data:" type uses the URL-decoded text after the first comma; for example
                // "data:,Land%20Grant" gives "Land Grant". A blank result becomes "OTHER".
                int commaIndex = eventType.IndexOf(",");
                if (commaIndex != -1)
                {
                    rawName = eventType.Substring(commaIndex + 1);
                }

                result = HttpUtility.UrlDecode(rawName);

                if(string.IsNullOrWhiteSpace(result))
                {
                    result = "OTHER";
                }
            }
            else
            {
                // Event types may be sent as fully-formed URLs, so
                // we need to strip that down to the file name.
                string tag = Path.GetFileName(HttpUtility.UrlDecode(eventType));

                if(FactTypeNameMap.ContainsKey(tag))
                {
                    tag = FactTypeNameMap[tag];
                }

                result = tag;
            }

            return result;
        }
        private bool IsUnionFactType(IDbFactType factType)
        {
            // A fact type is a union type when its class has the Family flag.
            if ((factType.FactClass & (int) FactTypeInfo.Family) ==
                (int) FactTypeInfo.Family)
                return true;
            else
                return false;
        }

        internal bool GetDbRelationshipId(string hash, out int dbid)
        {
            dbid = -1; // "null" id
            // The one-entry cache is checked first, then _mrgLookup. A miss clears the cache, and
            // TryGetValue leaves dbid at 0, not -1.
            if (hash == _lastXmlRelationshipHash && _lastDbRelationshipId > 0)
            {
                dbid = _lastDbRelationshipId;
                return true;
            }
            if (_mrgLookup.TryGetValue(hash, out dbid))
            {
                _lastXmlRelationshipHash = hash;
                _lastDbRelationshipId = dbid;
                return true;
            }
            else
            {
                _lastXmlRelationshipHash = null;
                _lastDbRelationshipId = -1;
                return false;
            }
        }
        private bool IsPersonARelationshipRole(IDbPerson dbParent, Person child, Role role)
        {
            bool hasRole = false;

            if (child != null && child.Relationships != null && child.Relationships.Count > 0)
            {
                // Only the first of the child's links that targets this parent is checked against
                // the role.
                Relationship rel = child.Relationships.FirstOrDefault(r => r.Target == dbParent.ID.ToString());
                if (rel != null && rel.Role == role)
                {
                    hasRole = true;
                }
            }
            
            return hasRole;
        }
        internal string GenerateUnionXref(int nPID, int nRID)
        {
            // Order-independent key for a pair: 12 and 7 both give "7|12".
            if (nPID > nRID)
            {
                return string.Format("{0}|{1}", nRID, nPID);
            }
            return string.Format("{0}|{1}", nPID, nRID);
        }

        

        /// <summary>
        /// duplicateCount is needed for multiple simultaneous marriages, so that each one
        /// gets its own fact hash.
        /// </summary>
        /// <param name="rel"></param>
        /// <param name="sFact"></param>
        /// <param name="duplicateCount"></param>
        /// <returns></returns>
        private string GetUnionFactHash(IDbRelationship rel, Fact sFact, int duplicateCount = 0)
        {
            // Missing date and place count as empty. Values longer than 25 characters are cut, so
            // two values with the same first 25 characters hash alike.
            string date = sFact.Date != null ? sFact.Date.Value : string.Empty;
            string place = sFact.Place != null ? sFact.Place.Value : string.Empty;
            // limit long values to their first 25 characters
            string compoVal = ((sFact.Value != null && sFact.Value.Length > 25) ? sFact.Value.Substring(0, 25) : sFact.Value);

            return string.Format("{0}|{1}|{2}|{3}|{4}|{5}",
                rel.ID,
                sFact.Token.ToString(), date, place, compoVal ?? string.Empty, duplicateCount);
        }

        /// <summary>
        /// Calls for notifications during the import. This value is only an estimation, but it gets the
        /// job done
        /// </summary>
        /// <param name="entitiesCount"></param>
        private int GetNotificationLimitForCitationMediaCount(int entitiesCount)
        {
            // Trees up to the average size refresh progress at the small-tree interval; larger
            // ones use the big-tree interval.
            if (entitiesCount <= AverageAmountOfCitationMedia)
                return NotificationLimitSmallTrees;
            else
                return NotificationLimitBigTrees;
        }

        private int GetNotificationLimitForTreeSize(int entitiesCount)
        {
            if (entitiesCount <= AverageAmountOfPeople)
                return NotificationLimitSmallTrees;
            else
                return NotificationLimitBigTrees;
        }

        /// <summary>
        /// Capture information that can then be correlated with bulk success vs failure
        /// </summary>
        private void DoInstrumentDetails()
        {
            // Runs only with instrumentation on, a project, and a full import.
            if (!InstrumentationTracer.InstrumentationOn || _project == null || _isIncrementalSync)
                return;

            try
            {
                Statistics stats = _project.Statistics;
                if (stats == null)
                {
                    // Statistics are calculated when the project has none.
                    stats = Statistics.CalculateStatistics(_project);
                }

                Dictionary<string, string> deets = new Dictionary<string, string>();
                deets.Add("SBDD_People", stats.People.ToString());
                deets.Add("SBDD_Facts", stats.Facts.ToString());
                deets.Add("SBDD_Citations", stats.Citations.ToString());
                deets.Add("SBDD_Relationships", stats.Relationships.ToString());
                deets.Add("SBDD_Notes", stats.Notes.ToString());
                deets.Add("SBDD_Sources", stats.Sources.ToString());
                deets.Add("SBDD_Repositories", stats.Repositories.ToString());
                deets.Add("SBDD_Media", stats.Artifacts.ToString());

                int attemptCount = 0;
                int successCount = 0;

                using (TreeStatistics s = new TreeStatistics())
                {
                    long projectId = 0;
                    // Previous bulk attempt and success counts come from stored tree statistics
                    // for a numeric project id; otherwise they stay 0.
                    if (long.TryParse(_project.AmtId, out projectId))
                    {
                        TreeStats treeStats = s.FindProject(projectId, true);
                        if (treeStats != null)
                        {
                            attemptCount = treeStats.BulkAttemptCount;
                            successCount = treeStats.BulkSuccessCount;
                        }
                    }
                }

                deets.Add("SBDD_PreviousBulkAttempts", attemptCount.ToString());
                deets.Add("SBDD_PreviousBulkSuccesses", successCount.ToString());

                // Sends all counts as one information event with id 9. Any exception here is
                // swallowed so instrumentation cannot stop the import.
                InstrumentationTracer.TraceEvent(TraceEventType.Information, 9, "Sync.BulkDownDetails", deets);
            }
            catch
            {
            }

        }
        #endregion

    }
}
