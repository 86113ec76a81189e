/*
 * Abstract base that runs one import into an FTM database in a fixed order. Callers first call
 * InitImport exactly once, which stores the database, builds an ImportDbWrapper, opens an optional
 * log and then calls the subclass's InitializeImport. DoImport then times the run, suspends
 * database updates, calls the subclass's Import and decides success, and its finally block always
 * calls Cleanup, Close and DbWrapper.Cleanup. While importing, subclasses report progress through
 * the Notify methods, which bump the shared counters and raise events, and several of which return
 * false once IsCancelling is set. The counters decide the "no data" failure and feed the summary.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Shared;
using FTM.Shared.Controls;
using MyFamily.Shared;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared.Interfaces;

namespace FTM.Import
{
    public abstract class ImportProvider
    {
        public static int NotificationLimitSmallTrees = 50;
        public static int NotificationLimitBigTrees = 100;
        public static int AverageAmountOfPeople = 10000;
        public static int AverageAmountOfCitationMedia = 10_000;
        public static int CitationMediaCountToShowProgress = 50;
        /// <summary>
        /// Starts as Other, and InitImport copies it into the new DbWrapper, so a value set before
        /// InitImport still reaches the wrapper.
        /// </summary>
        private ImportSource _importSource = ImportSource.Other;
        /// <summary>
        /// StartNew in DoImport replaces this instance, so ImportTime reads zero until DoImport
        /// runs.
        /// </summary>
        private Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// Stays null when no log was requested or the LogFile constructor threw, and every log
        /// method checks for null before use.
        /// </summary>
        private LogFile _logFile;
        private string _logFileName;
        protected ImportProvider() { }
        protected abstract bool InitializeImport();
        public abstract ImportPreviewInfo GetImportPreviewInfo();
        protected abstract bool Import();
        protected abstract void Close();
        public abstract ImportSummaryInfo GetImportSummaryInfo();
        public abstract void Cleanup(bool importComplete);

        protected int NumErrs { get; set; }
        protected int NumInds { get; set; }
        protected int NumFamilies { get; set; }
        protected int NumMedia { get; set; }
        protected int NumRepositories { get; set; }
        protected int NumSources { get; set; }
        protected int NumNotes { get; set; }
        protected int NumSubmissions { get; set; }
        protected int NumSubmitters { get; set; }
        protected int NumRecords { get; set; }  // number of records actually loaded (ind, fam, source, repo, submitter, note, media, etc.)
        protected int NumLines { get; set; }    // number of lines of input parsed - set by parser
        protected int MediaCount { get; set; }  // number of image media loaded
        protected int OleCount { get; set; }    // number of OLE media loaded
        protected SubmitterInfo SubmitterInfo { get; set; }

        /// <summary>
        /// Only the createLogFile overload of InitImport sets this, from the database's sync
        /// version before anything is imported; the log-filename overload leaves it at zero.
        /// </summary>
        protected long NextSyncVersion { get; private set; }   // next Sync version to use when we import media, placeholders, people, etc.

        public string FileToImport { get; protected set; }
        public ImportSource ImportSource
        {
            get { return _importSource; }
            set
            {
                _importSource = value;
                if (DbWrapper != null)
                {
                    DbWrapper.ImportSource = value;
                }
            }
        }        // the source of the data (when setting, also sets the same value in DbWrapper)
        public ImportDbWrapper DbWrapper { get; private set; }
        public IFtmDatabaseNext FtmDatabase { get; private set; }
        public IDataService DataService { get; private set; }
        public string DatabaseFilename { get; set; }                            // this is only set for the summary (no where else in import)
        public ImportMode ImportMode { get; private set; }                      // mode for the current import
        /// <summary>
        /// Converts raw ticks to seconds; for example, 3,000,000 ticks at a frequency of 10,000,000
        /// gives 0.3 seconds.
        /// </summary>
        public double ImportTime => _stopwatch.ElapsedTicks / (double) Stopwatch.Frequency; // time import took in seconds
        public TimeSpan ImportTimeSpan => _stopwatch.Elapsed;                   // time import took in time span format
        /// <summary>
        /// DoImport sets this through the cancellation token's callback, and
        /// NotifyRecordsProcessed, NotifyProcessingTextChanged, NotifyProcessingStepChanged and
        /// NotifyIncrementRecordsProcessed return false once it is true.
        /// </summary>
        public bool IsCancelling { get; set; }                                  // check flag to see if we should cancel current process or not
        public string CriticalError { get; protected set; }                     // set if a critical error occurred during import
        public int NumItems { get; }                                            // number of items to be imported
        public int NumErrors => NumErrs;                                        // number of errors that occurred during import
        public bool PerformsPreProcessing { get; protected set; } = false;
        public bool HasFactMedia { get; internal set; }
        public int HomePersonId { get; set; }
        public int CurrentPersonId { get; set; }
        /// <summary>
        /// Raised with the raw result of Import, before the cancel handling and the
        /// zero-individuals check, so listeners may see true while DoImport later returns false.
        /// </summary>
        public event Action<bool> ImportHasBeenCompleted;

        /// <summary>  Initialize the import with the target database and an optional log file.  </summary>
        public bool InitImport(ImportMode importMode, IFtmDatabaseNext ftmDatabase, IDataService dataService, bool createLogFile = false)
        {
            // The log path follows the database file name, so "tree.ftm" becomes
            // "tree.import.log"; Path.ChangeExtension returns null for a null path, and then the
            // imported file's name is used instead.
            string logName = null;
            if (createLogFile)
            {
                logName = Path.ChangeExtension(ftmDatabase.FileName, ".import.log");
                if (logName == null)
                {
                    logName = Path.ChangeExtension(FileToImport, ".import.log");
                }
            }
            NextSyncVersion = ftmDatabase.SyncVersionManager.Version;
            return InitImport(importMode, ftmDatabase, dataService, logName);
        }
        public bool InitImport(ImportMode importMode, IFtmDatabaseNext dataProvider, IDataService dataService, string logfilename)
        {
            // A non-null FtmDatabase marks the provider as initialized, and DoImport relies on the
            // same check as its precondition.
            if (FtmDatabase != null)
            {
                throw new InvalidOperationException("ImportProvider.InitImport() can be called only once");
            }
            ImportMode = importMode;
            FtmDatabase = dataProvider;
            DataService = dataService;
            // The wrapper is built here, so the ImportSource setter could not forward a value
            // until now; the next line copies it across.
            DbWrapper = new ImportDbWrapper(FtmDatabase);
            DbWrapper.ImportSource = _importSource;
            // log file, create only if filename passed in
            if (!string.IsNullOrWhiteSpace(logfilename))
            {
                // A log that cannot be created does not stop the import; both fields go back to
                // null and IsLogOpen reads false.
                try
                {
                    _logFileName = logfilename;
                    _logFile = new LogFile(_logFileName);
                }
                catch (Exception)
                {
                    _logFileName = null;
                    _logFile = null;
                }
            }

            // Runs last so the subclass sees the database, the wrapper and the log already in
            // place, and its result becomes InitImport's result.
            return InitializeImport();  // call virtual function after everything setup
        }

        /// <summary>
        /// Do the actual import work.
        /// </summary>
        public bool DoImport(CancellationToken cancelToken = default)
        {

            if (FtmDatabase == null)
            {
                throw new InvalidOperationException("ImportProvider.InitImport() must be called first.");
            }

            bool isSuccess = false;
            try
            {
                // A default token can never cancel, so without a real token only external writes
                // to IsCancelling stop the import.
                cancelToken.Register(() => IsCancelling = true);
                // Weak-event cleanup stays off for the whole import and is switched back on in the
                // finally block.
                WeakEventManagerHelper.DisableCleanup(true);

                _stopwatch = Stopwatch.StartNew();
                FtmDatabase.Importing = true;
                // Updates stay suspended until the finally block, which resumes them only when the
                // import succeeded.
                FtmDatabase.SuspendUpdateOperations();
                isSuccess = Import();

                ImportHasBeenCompleted?.Invoke(isSuccess);

                // A cancelled import is handed to CancelImport; otherwise the Importing flag is
                // simply cleared.
                if (IsCancelling)
                    FtmDatabase.CancelImport();
                else
                    FtmDatabase.Importing = false;

                // A run that reports success with no individuals and no earlier critical error
                // becomes a failure with the "no data" message, except for the books provider.
                // Every other outcome, including failures, still goes on to set the home person
                // and the submitter.
                if ((NumInds == 0) & isSuccess && string.IsNullOrEmpty(CriticalError) && !(this is FTWImportBooksProvider))       // don't check books for no people
                {
                    isSuccess = false;  // failure if nothing imported
                    CriticalError = ImportStrings.ImportFileHasNoDataError;
                }
                else
                {
                    SetHomePerson(FtmDatabase);
                    if (SubmitterInfo != null)
                        FtmDatabase.DbSettingsManager.Submitter = SubmitterInfo;
                }

                // Runs on every path that reaches it, including failed and cancelled imports.
                FtmDatabase.SaveAllChanges();
            }
            finally
            {
                // These must all be called, even if an exception occurs during DoImport
                try
                {
                    // An exception from Cleanup is swallowed but turns the result into failure, so
                    // the remaining finally steps still run.
                    Cleanup(isSuccess);
                }
                catch
                {
                    isSuccess = false;
                }

                // After a failure, update operations are never resumed here.
                if(isSuccess)
                {
                    FtmDatabase.ResumeUpdateOperations();
                }

                // Stopping here fixes ImportTime and ImportTimeSpan for the summary; any exception
                // from the try block propagates once these steps finish.
                _stopwatch.Stop();
                WeakEventManagerHelper.DisableCleanup(false);
                Close();
                DbWrapper.Cleanup();
            }

            return isSuccess;
        }

        /// <summary>
        /// Set the home person if not already set and we have a good person.
        /// </summary>
        /// <param name="ftmDatabase"></param>
        private static void SetHomePerson(IFtmDatabaseNext ftmDatabase)
        {
            // Choose a home person if not already set
            int hp = ftmDatabase.DbSettingsManager.HomePerson;
            IDbPerson homep;
            // An existing home person is kept only if the id is a real person, neither None nor
            // Any, and still exists in this tree; otherwise GetFirstPerson is asked, with the old
            // id passed in.
            if (hp != (int) PersonID.None && hp != (int) PersonID.Any)
            {
                homep = ftmDatabase.DbPersonManager.Get(hp);
                if (homep == null)
                {
                    // Not a valid person in this tree, so use first person
                    homep = ftmDatabase.DbPersonManager.GetFirstPerson(new[] { hp });
                }
            }
            else
            {
                // No home person, so use first person, any person, or none if no people
                homep = ftmDatabase.DbPersonManager.GetFirstPerson(new[] { hp });
            }

            // When no person is found, the home-person settings are left untouched.
            if (homep != null)
            {
                ftmDatabase.DbSettingsManager.HomePerson = homep.ID;
                // The name comes from the person's name fact, or an empty string when that fact is
                // missing.
                ftmDatabase.DbSettingsManager.HomePersonName = ftmDatabase.DbFactManager.Get(homep.NameFactId)?.Text ?? string.Empty;
                ftmDatabase.DbSettingsManager.HomePersonSex = Utils.TranslateSex(homep.Sex);
                if (homep.PreferredMediaFile != null)
                {
                    // The thumbnail is a freshly cropped one when crop data exists, then the
                    // stored thumbnail, then one generated from the file. If any step throws, the
                    // stored picture is not reassigned and stays as it was.
                    try
                    {
                        var thumb = ftmDatabase.DbSettingsManager.HomePersonPicture;
                        if (homep.PreferredMediaFileCrop is CropRect cropInfo)
                        {
                            thumb = ImageUtils.CreateThumbnail(homep.PreferredMediaFile.FileName,
                                cropInfo) as System.Drawing.Image;
                        } else if (homep.PreferredMediaFile.Thumbnail != null)
                        {
                            thumb = homep.PreferredMediaFile.Thumbnail;
                        }
                        else
                        {
                            thumb =
                                ImageUtils.CreateThumbnail(homep.PreferredMediaFile.FileName) as System.Drawing.Image;
                        }

                        ftmDatabase.DbSettingsManager.HomePersonPicture = thumb;
                    }
                    catch (Exception)
                    {
                        // do nothing
                    }
                }
            }
        }

        public event EventHandler<EventArgs<ImportPreviewInfo>> ImportInitialized;
        public event EventHandler<EventArgs<int>> PreProcessingCompleted;
        public event EventHandler<EventArgs<int>> PostProcessStarting;
        public event EventHandler<EventArgs<ImportSummaryInfo>> ImportCompleted;
        public event EventHandler<EventArgs> ImportFailed;
        public event EventHandler<EventArgs<int>> RecordsToProcessUpdated;
        public event EventHandler<EventArgs<int>> RecordsProcessed;
        public event EventHandler<ProcessEventArgs> ProcessingStepChanged;
        public event EventHandler<ProcessEventArgs> ProcessingTextChanged;
        public event EventHandler IncrementRecordsProcessed;
        public event EventHandler<EventArgs<int>> IncrementedErrors;
        public event EventHandler<EventArgs<int>> IncrementedOther;
        public event EventHandler<EventArgs<int>> IncrementedMedia;
        public event EventHandler<EventArgs<int>> IncrementedIndividuals;
        public event EventHandler<EventArgs<int>> IncrementedFamilies;
        public event EventHandler<EventArgs<int>> IncrementedSources;

        /// <summary>
        /// The Notify methods raise their event only when it has subscribers; the counter methods
        /// still update their counts with no subscribers.
        /// </summary>
        public void NotifyImportInitialized(ImportPreviewInfo info)
        {
            ImportInitialized?.Invoke(this, new EventArgs<ImportPreviewInfo>(info));
        }

        public void NotifyImportCompleted(ImportSummaryInfo summary)
        {
            ImportCompleted?.Invoke(this, new EventArgs<ImportSummaryInfo>(summary));
        }

        public void NotifyImportFailed()
        {
            ImportFailed?.Invoke(this, new EventArgs());
        }

        public void NotifyPreProcessCompleted(int rec)
        {
            PreProcessingCompleted?.Invoke(this, new EventArgs<int>(rec));
        }

        public void NotifyPostProcessStarting(int rec)
        {
            PostProcessStarting?.Invoke(this, new EventArgs<int>(rec));
        }

        public void NotifyRecordsToProcessUpdated(int rec)
        {
            RecordsToProcessUpdated?.Invoke(this, new EventArgs<int>(rec));
        }

        /// <summary>
        /// Returns false only when a subscriber exists and cancellation is pending, so with no
        /// subscriber it returns true even while cancelling.
        /// </summary>
        public bool NotifyRecordsProcessed(int pos)
        {
            if (RecordsProcessed != null)
            {
                RecordsProcessed.Invoke(this, new EventArgs<int>(pos));
                if (IsCancelling)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Like NotifyRecordsProcessed, a missing subscriber always yields true, whatever
        /// IsCancelling holds.
        /// </summary>
        public bool NotifyProcessingTextChanged(string processingText)
        {
            if (ProcessingTextChanged == null)
                return true;

            ProcessingTextChanged.Invoke(this, new ProcessEventArgs(processingText));
            return !IsCancelling;
        }

        public bool NotifyProcessingStepChanged(string processingText, int totalProcessingCount)
        {
            if (ProcessingStepChanged == null)
                return true;

            // A negative total selects an indeterminate bar, so -1 gives Marquee with a maximum of
            // 100 and 250 gives Blocks with a maximum of 250; the current value is always sent as
            // -1.
            var barStyle = totalProcessingCount < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
            var maxValue = totalProcessingCount < 0 ? 100 : totalProcessingCount;

            ProcessingStepChanged.Invoke(this, new ProcessEventArgs(processingText, -1, maxValue, barStyle));
            return !IsCancelling;
        }

        public bool NotifyIncrementRecordsProcessed()
        {
            if (IncrementRecordsProcessed != null)
            {
                IncrementRecordsProcessed.Invoke(this, new EventArgs());
                if (IsCancelling)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// NumRecords counts every loaded record, and this event carries that total rather than a
        /// per-type count.
        /// </summary>
        public void NotifyIncrementedOther()
        {
            ++NumRecords;
            IncrementedOther?.Invoke(this, new EventArgs<int>(NumRecords));

        }

        /// <summary>
        /// Individuals, families and sources raise both their own count and NumRecords, and their
        /// events carry the per-type count.
        /// </summary>
        public void NotifyIncrementedIndividuals()
        {
            ++NumInds;
            ++NumRecords;
            IncrementedIndividuals?.Invoke(this, new EventArgs<int>(NumInds));
        }

        public void NotifyIncrementedFamilies()
        {
            ++NumFamilies;
            ++NumRecords;
            IncrementedFamilies?.Invoke(this, new EventArgs<int>(NumFamilies));
        }

        public void NotifyIncrementedSources()
        {
            ++NumSources;
            ++NumRecords;
            IncrementedSources?.Invoke(this, new EventArgs<int>(NumSources));
        }

        /// <summary>
        /// Unlike the other record types, media does not add to NumRecords.
        /// </summary>
        public void NotifyIncrementedMedia()
        {
            ++NumMedia;
            IncrementedMedia?.Invoke(this, new EventArgs<int>(NumMedia));
        }

        /// <summary>
        /// Repositories, notes, submissions and submitters go through NotifyIncrementedOther, so
        /// each also adds to NumRecords and raises IncrementedOther.
        /// </summary>
        public void NotifyIncrementedRepositories()
        {
            ++NumRepositories;
            NotifyIncrementedOther();
        }

        public void NotifyIncrementedNotes()
        {
            ++NumNotes;
            NotifyIncrementedOther();
        }

        public void NotifyIncrementedSubmissions()
        {
            ++NumSubmissions;
            NotifyIncrementedOther();
        }

        public void NotifyIncrementedSubmitters()
        {
            ++NumSubmitters;
            NotifyIncrementedOther();
        }

        /// <summary>
        /// Errors are not counted in NumRecords; NumErrors reads this count.
        /// </summary>
        public void NotifyIncrementedErrors()
        {
            ++NumErrs;
            IncrementedErrors?.Invoke(this, new EventArgs<int>(NumErrs));
        }

        protected void CreateIndexes()
        {
        }

        #region Log File Methods

        /// <summary>
        /// Returns null when no log file is open.
        /// </summary>
        public string LogFilename
        {
            get
            {
                if (_logFile == null)
                    return null;

                return _logFile.FileName;
            }
        }
        public bool IsLogOpen => _logFile != null;

        public void WriteLog()
        {
            if (IsLogOpen)
                _logFile.WriteLine();
        }

        public void WriteLog(string str)
        {
            if (IsLogOpen)
                _logFile.Write(str);
        }

        /// <summary>
        /// The error is counted even when no log is open or the text is null; only the write is
        /// skipped.
        /// </summary>
        public void WriteLogError(string str)
        {
            if (IsLogOpen && str != null)
                _logFile.Write(str);
            NotifyIncrementedErrors();
        }

        public void FlushLog()
        {
            if (_logFile != null)
                _logFile.Flush();
        }

        public void CloseLog()
        {
            if (_logFile != null)
                _logFile.Close();
        }
        #endregion

        #region Import Custom Facts

        /// <summary>
        /// Determines if the passed in fact id is a default fact type or a custom one.
        /// </summary>
        /// <param name="factype"></param>
        /// <returns>True if a default fact type like birth or marriage, false if a custom fact type.</returns>
        public static bool IsDefaultFactType(FactTypeID factype) => (int)factype < 1000;

        /// <summary>
        /// Checks the database to see if a custom fact type for the specified <paramref name="factType"/> exists.
        /// </summary>
        internal bool FindCustomFactType(FactTypeID factType) => (int)factType < 1000 ? false : FtmDatabase.DbFactTypeManager.Get((int)factType) != null;
        /// <summary>
        /// Reuses the 1000 cut-off, so default fact type ids return false without a database
        /// lookup.
        /// </summary>
        internal bool FindCustomFactType(ImportFactType factType) => FindCustomFactType((FactTypeID)factType.FactTypeId);

        /// <summary>
        /// Gets a custom fact type from the database.
        /// </summary>
        /// <param name="factType">The fact type to look up.</param>
        /// <returns>True if found a matching custom fact type in the database, false otherwise.</returns>
        public bool GetCustomFactType(ref ImportFactType factType)
        {
            // check for bad data
            if (factType == null || !FindCustomFactType(factType)) return false;
            // Replaces the caller's reference with a new ImportFactType built from the database
            // record, which is why the parameter is passed by ref.
            DoGetCustomFactType(ref factType);
            return true;
        }

        /// <summary>
        /// Performs no existence check itself; GetCustomFactType calls it only after
        /// FindCustomFactType has confirmed that the record exists.
        /// </summary>
        internal void DoGetCustomFactType(ref ImportFactType type) => type = new ImportFactType(FtmDatabase.DbFactTypeManager.Get(type.FactTypeId));

        #endregion

    }
}
