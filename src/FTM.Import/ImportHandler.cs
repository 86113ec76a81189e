/*
 * Runs a GEDCOM import into a newly created database file. InitImport must run first: it creates
 * the storage, calls Create on it, and builds the data provider and a GedcomImportProvider, since
 * the other methods use these fields. DoImport initializes the provider in New mode, optionally
 * opens a transaction, and either hands preview information to a dialog callback or imports
 * directly, committing only on success. FinishImport then closes the storage. ImportPreviewInfo
 * and ImportSummaryInfo are plain property holders.
 */
using System;
using System.IO;
using FTM.Data.NextDB;
using FTM.Data.DB;
using System.Threading;
using MyFamily.Shared.Interfaces;
using MyFamily.Shared;

#nullable enable
namespace FTM.Import
{
    public class ImportHandler
    {
        IFtmDatabaseNext? _dbProvider;
        FTM.Data.DB.IFtmFileDatabase? _dbStorage;
        ImportProvider? _importProvider;

        string? _fileToImport;
        string? _dbFileToSave;
        bool _isTransaction;
        public ImportHandler() { }

        public IFtmDatabaseNext? DbProvider
        {
            get { return _dbProvider; }
        }
        public FTM.Data.DB.IFtmFileDatabase? DbStorage
        {
            get { return _dbStorage; }
        }
        public string? FileToSave
        {
            get { return _dbFileToSave; }
        }
        public string? FileToImport
        {
            get { return _fileToImport; }
        }
        public ImportProvider? ImportProvider
        {
            get { return _importProvider; }
        }

        /// <summary>
        /// Sets up a fresh database for ftmFile and a GEDCOM provider for fileToImport; in the
        /// shown code it returns true.
        /// </summary>
        public bool InitImport(string fileToImport, string ftmFile)
        {
            _fileToImport = fileToImport;
            _dbFileToSave = ftmFile;
            _dbStorage = DbProviderFactory.Default.CreateStorageProvider(ftmFile);
            _dbStorage.Create();
            _dbProvider = DbProviderFactory.Default.CreateDataProvider(_dbStorage, true);
            _importProvider = new GedcomImportProvider(_fileToImport);
            _importProvider.DatabaseFilename = ftmFile;

            return true;
        }

        /// <summary>
        /// Closes the storage and drops the reference; DbProvider and ImportProvider are still
        /// held.
        /// </summary>
        public void FinishImport(FTM.Shared.Controls.ProgressDialog? provider)
        {
            _dbStorage.Close();
            _dbStorage = null;
        }

        /// <summary>
        /// Returns false without importing when the provider's InitImport fails. Success comes
        /// either from the dialog callback or from the provider's own DoImport.
        /// </summary>
        public bool DoImport(bool isTransaction, ShowImportDialog showImportDialog)
        {
            _isTransaction = isTransaction;

            bool success = false;
            if (_importProvider.InitImport(ImportMode.New, _dbProvider, new FTM.Data.DataManager(_dbProvider), true))
            {
                // Get preview info
                ImportPreviewInfo? previewInfo = _importProvider.GetImportPreviewInfo();
                FTM.Data.DF.Utils.IDQTransaction? transaction = null;

                // Opened after initialization and the preview query, so only the import itself
                // runs inside the transaction.
                if (_isTransaction)
                {
                    transaction = _dbProvider.BeginTransaction(true);
                }

                try
                {
                    if (previewInfo != null && showImportDialog != null)
                    {
                        // When both preview info and a callback exist, the callback's result alone
                        // decides success; the provider's DoImport is not called on this path.
                        success = showImportDialog(previewInfo);
                    }
                    else
                    {
                        // A default CancellationToken can never be cancelled, so this import runs
                        // to the end.
                        success = _importProvider.DoImport(default(CancellationToken));
                    }

                    // The transaction is committed only on success and disposed in the finally
                    // block either way, so a failed or throwing import is never committed.
                    if (transaction != null && success)
                    {
                        transaction.Commit();
                    }
                }
                finally
                {
                    if (transaction != null)
                    {
                        transaction.Dispose();
                    }
                }
            }

            return success;
        }
    }

    /// <summary>
    /// The defaults are title "Import" and maximum 100; Labels stays null until set.
    /// </summary>
    public class ImportPreviewInfo
    {
        ImportHandler? _handler;
        string title = "Import";
        int maximum = 100;
        string[] labels;

        public ImportPreviewInfo() { }
        public ImportHandler? Handler
        {
            get { return _handler; }
            set { _handler = value; }
        }
        public string Title
        {
            get { return title; }
            set { title = value; }
        }
        public int Maximum
        {
            get { return maximum; }
            set { maximum = value; }
        }
        public string[] Labels
        {
            get { return labels; }
            set { labels = value; }
        }
    }

    /// <summary>
    /// The file names default to empty strings; every value is set through the constructor or the
    /// setters.
    /// </summary>
    public class ImportSummaryInfo
    {
        string _importFilename = string.Empty;
        string _dbFilename = string.Empty;
        string _logFilename = string.Empty;
        int _numInds;
        int _numFamilies;
        int _numMedia;
        int _numSources;
        int _numRecords;
        int _numErrors;
        double _importTime;
        TimeSpan _timespan;

        public ImportSummaryInfo(string importFilename, string dbFilename, string logFilename, int numInds,
            int numFamilies, int numMedia, int numSources, int numRecords, int numErrors, double importTime,
            TimeSpan timespan)
        {
            _importFilename = importFilename;
            _dbFilename = dbFilename;
            _logFilename = logFilename;
            _numInds = numInds;
            _numFamilies = numFamilies;
            _numMedia = numMedia;
            _numSources = numSources;
            _numRecords = numRecords;
            _numErrors = numErrors;
            _importTime = importTime;
            _timespan = timespan;
        }

        public string ImportFileName
        {
            get { return _importFilename; }
            set { _importFilename = value; }
        }

        public string DatabaseFilename
        {
            get { return _dbFilename; }
            set { _dbFilename = value; }
        }

        public string LogFilename
        {
            get { return _logFilename; }
            set { _logFilename = value; }
        }

        public int NumIndividuals
        {
            get { return _numInds; }
            set { _numInds = value; }
        }

        public int NumFamilies
        {
            get { return _numFamilies; }
            set { _numFamilies = value; }
        }

        public int NumMedia
        {
            get { return _numMedia; }
            set { _numMedia = value; }
        }

        public int NumSources
        {
            get { return _numSources; }
            set { _numSources = value; }
        }

        public int NumRecords
        {
            get { return _numRecords; }
            set { _numRecords = value; }
        }

        public int NumErrors
        {
            get { return _numErrors; }
            set { _numErrors = value; }
        }

        public double ImportTime
        {
            get { return _importTime; }
            set { _importTime = value; }
        }

        public TimeSpan Timespan
        {
            get { return _timespan; }
            set { _timespan = value; }
        }
    }
}
