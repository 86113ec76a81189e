/*
 * Declares the abstract steps a concrete exporter supplies and the state they share with the
 * driving code: export options, temp and output paths, the cancel flag, record counters and the
 * filtered people and relationship collections. Options are set through the public properties
 * before RunExport, and SelectedPeople also decides whether the whole database or only a selection
 * is exported. FilterPeopleToProcess builds the people, relationship and child collections from
 * _dbFrom, so it needs _dbFrom to be set first, as DoRunExport does before DoExport. A small
 * struct groups a fact's source type, source id and fact type.
 */
using FTM.Data;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Converters;
using FTM.Import;
using FTM.Shared;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared.Interfaces;

using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FTM.Export
{
    #region ExportProvider class

    /// <summary>
    /// Summary description for ExportProvider.
    /// </summary>
    public abstract partial class ExportProvider
    {
        #region Protedted members
        /// <summary>
        /// Extension given to the data file in zip mode, where the output file name is only used as
        /// the archive name.
        /// </summary>
        protected abstract string ExportFileExtension { get; }

        /// <summary>
        /// Called at the end of InitExport, after all paths are set; its result becomes _inited.
        /// </summary>
        protected abstract bool DoInitExport();

        /// <summary>
        /// Tried first by DoRunExport; returning true skips DoExport and the opening of _dbFrom.
        /// </summary>
        protected abstract bool DoQuickExport();

        /// <summary>
        /// Runs with _dbFrom set and should return true once the data file at _outputDataFile
        /// exists, since every later step depends on that result.
        /// </summary>
        protected abstract bool DoExport();

        /// <summary>
        /// Called by Cleanup after the temp directory has been removed, with the outcome of the
        /// run.
        /// </summary>
        protected abstract void DoCleanup(bool success);
        #endregion

        #region Private/internal members
        /// <summary>
        /// Stays NoError until a step records a failure; the public wrappers set Unknown only when
        /// it is still NoError.
        /// </summary>
        internal ExportErrorType _errorType;

        /// <summary>
        /// True means the whole database is exported; the SelectedPeople setter recomputes it.
        /// </summary>
        internal bool _doEntireFile = true;
        internal bool _includeOnlySelectedItems = true;
        internal bool _includeLivingPeople = true;
        internal bool _includePrivateFacts = true;
        internal bool _includePrivateNotes = true;
        internal bool _includePublications = true;
        internal bool _includeTasks = true;
        internal bool _includeStickyNotes = true;
        internal bool _includeMedia = true;
        internal bool _includePrivateMedia = true;

        internal bool _performsPreProcess;
        internal bool _inited;

        internal DataManager _dataManager;
        internal string _dbFileName;
        internal IFtmDatabaseNext _dbFrom;
        internal List<IPerson> _selectedPeople;

        internal string _outputFile;
        internal string _outputDataFile;
        internal string _outputTempFile;
        internal string _outputZipTempFile;
        internal bool _isCancelling;
        internal bool _createZipFile;
        /// <summary>
        /// Set while ZipFiles is writing the archive; DoRunExport polls it before continuing.
        /// </summary>
        bool _zippingFiles;

        // anitext and anifile members
        internal string _tempDirectory;
        internal string _origMediaDirectory;
        internal Dictionary<int, IDbPerson> _people;
        internal List<int> _listPeoplePrivate;
        internal Dictionary<int, IDbRelationship> _relationships;
        internal List<IDbChildRelationship> _listChildren;
        /// <summary>
        /// Keyed by the entry name inside the archive; each value holds the source path and an
        /// optional watermark id. Null or empty means only the data file is zipped.
        /// </summary>
        internal Dictionary<string/*mediaName*/, (string mediaPath, long? watermarkId)> _mediaFilesToZip;

        internal bool _include2017Features;
        internal bool _include2019Features;
        /// <summary>
        /// True only when DoRunExport opened a private connection that it must close.
        /// </summary>
        bool _dbFromMustBeClosed = false;

        /// <summary>
        /// Filler that AddFile writes to pad a cancelled entry to its declared size; its length
        /// matches the 1000-byte blocks used there.
        /// </summary>
        private byte[] bogusData = new byte[1000];
        #endregion
    }
    #endregion

    #region Contructor/Destructor
    /// <summary>
    /// ExportProvider class.
    /// </summary>
    /// <date>07/12/2006</date>
    public abstract partial class ExportProvider 
    {
        #region Public members
        #endregion
    }

    #endregion

    #region ExportProvider.cs
    public abstract partial class ExportProvider
    {
        /// <summary>
        /// _numItems feeds NotifyIncrementRecordsProcessed and _numZipped feeds AddFile; both are
        /// reported through RecordsProcessed.
        /// </summary>
        internal int _numItems;
        internal int _numErrs;
        internal int _numInds;
        internal int _numFamilies;
        internal int _numMedia;
        internal int _numRepositories;
        internal int _numSources;
        internal int _numNotes;
        internal int _numSubmissions;
        internal int _numSubmitters;
        internal int _numOther;
        /// <summary>
        /// Sum of individuals, families, sources, media and everything counted as other; errors are
        /// not included.
        /// </summary>
        internal int _numRecords;
        internal int _numLines;
        internal int _numZipped;
        protected long NextSyncVersion { get; private set; }
        public FileConverter FileConverter { get; set; }
        public bool GenerateProjectOnly { get; set; }
        /// <summary>
        /// Points into the temp directory, not to the final destination; FileConverter works on
        /// this path.
        /// </summary>
        public string ExportedFilePath => _outputDataFile;
        /// <summary>
        /// Applied by ZipFiles when PackToZip is off, otherwise by ToZip to the outer archive.
        /// </summary>
        public string ZipPassword { get; set; }
        /// <summary>
        /// Extension given to the temp archive or the plain data file when PackToZip is set.
        /// </summary>
        public string FileExt { get; set; }
        public bool PackToZip { get; set; }

        public ExportErrorType ExportError => _errorType;
        public bool PerformsPreProcessing => _performsPreProcess;

        public List<IPerson> SelectedPeople
        {
            get
            {
                return _selectedPeople;
            }
            set
            {
                // A null or empty list switches to exporting the whole database; any other list
                // limits the export to those people.
                _selectedPeople = value;
                _doEntireFile = (_selectedPeople == null || (_selectedPeople.Count <= 0));
            }
        }
        public int NewHomePerson { get; set; }
        public bool IncludeMedia 
        {
            get { return _includeMedia; }
            set { _includeMedia = value; }
        }

        public bool Include2017Features
        {
            get { return _include2017Features; }
            set { _include2017Features = value; }
        }

        public bool Include2019Features
        {
            get { return _include2019Features; }
            set { _include2019Features = value; }
        }

        public bool IncludePrivateMedia 
        {
            get { return _includePrivateMedia; }
            set { _includePrivateMedia = value; }
        }
        public bool UseWatermarkForMedia { get; set; }
        public bool IncludeOnlySelectedItems 
        {
            get { return _includeOnlySelectedItems; }
            set { _includeOnlySelectedItems = value; }
        }
        public bool IncludeLivingPeople 
        {
            get { return _includeLivingPeople; }
            set { _includeLivingPeople = value; }
        }
        public bool IncludePrivateFacts 
        {
            get { return _includePrivateFacts; }
            set { _includePrivateFacts = value; }
        }
        public bool IncludePrivateNotes 
        {
            get { return _includePrivateNotes; }
            set { _includePrivateNotes = value; }
        }
        public bool IncludePublications
        {
            get { return _includePublications; }
            set { _includePublications = value; }
        }
        public bool IncludeTasks
        {
            get { return _includeTasks; }
            set { _includeTasks = value; }
        }
        public bool IncludeStickyNotes
        {
            get { return _includeStickyNotes; }
            set { _includeStickyNotes = value; }
        }
        /// <summary>
        /// Setting this makes the zip loops stop and makes NotifyRecordsProcessed return false when
        /// a handler is attached.
        /// </summary>
        public bool IsCancelling
        {
            get { return _isCancelling; }
            set { _isCancelling = value; }
        }
        public int NumItems => _numItems;

        /// <summary>
        /// A subclass returns true to read from a separate read-only single-thread connection
        /// instead of the shared NextDB.
        /// </summary>
        protected virtual bool STAModeUsingDBFrom => false;

        #region Path functions
        /// <summary>
        /// Returns the data file path minus its extension plus " Media" and a separator, e.g.
        /// C:\t\tree.ged gives C:\t\tree Media\; a path with no extension just gets the suffix, and
        /// null returns null.
        /// </summary>
        internal string GetMediaDirectory(string dataFile)
        {
            if (dataFile == null)
                return null;

            if (Path.GetExtension(dataFile).Length == 0)
            {
                return dataFile + " Media" + Path.DirectorySeparatorChar;
            }
            else
            {
                return dataFile.Substring(0, dataFile.LastIndexOf(".")) + " Media" + Path.DirectorySeparatorChar;
            }
        }
        #endregion

        /// <summary>
        /// Fills _people, _relationships and _listChildren either from the selection or from every
        /// record in _dbFrom; duplicate ids in the selection make Dictionary.Add throw.
        /// </summary>
        internal void FilterPeopleToProcess()
        {
            if (!_doEntireFile)
            {
                _people = new Dictionary<int, IDbPerson>(_selectedPeople.Count);
                _listPeoplePrivate = new System.Collections.Generic.List<int>();

                _relationships = new Dictionary<int, IDbRelationship>(_selectedPeople.Count);
                _listChildren = new System.Collections.Generic.List<IDbChildRelationship>(_selectedPeople.Count);

                foreach (var sp in _selectedPeople)
                {
                    var p = _dbFrom.DbPersonManager.Get((int)sp.ID);
                    _people.Add((int)sp.ID, p);
                }
                foreach (IDbPerson p in _people.Values)
                {
                    // Each relationship of a selected person is added once, and only its children
                    // who are also selected are kept.
                    foreach (IDbRelationship r in p.Relationships)
                    {
                        if (!_relationships.ContainsKey(r.ID))
                        {
                            IList<IDbChildRelationship> listC = r.ChildRelationships;
                            if ((listC != null) && (listC.Count > 0))
                            {
                                foreach (var c in listC)
                                {
                                    if (_people.ContainsKey(c.PersonId))
                                    {
                                        _listChildren.Add(c);
                                    }
                                }
                            }

                            _relationships.Add(r.ID, r);

                        }
                    }

                    // A parent relationship with neither parent selected is still kept when at
                    // least two of its children are selected; e.g. siblings A and B without their
                    // parents keep that relationship, and each one's child link is added when that
                    // sibling is visited.
                    foreach (var childRel in p.ChildRelationships)
                    {
                        var r = childRel.Relationship;
                        if (!_people.ContainsKey(r.Person1ID) && !_people.ContainsKey(r.Person2ID) &&
                            r.ChildRelationships.Count(cr => _people.ContainsKey(cr.PersonId)) > 1)  // another child is in the data set
                        {
                            if (!_relationships.ContainsKey(r.ID))
                            {
                                _relationships.Add(r.ID, r);
                            }
                            _listChildren.Add(childRel);
                        }
                    }
                }
            }
            else
            {
                // In whole-file mode every person, relationship and child relationship is loaded
                // and the private list starts empty.
                _people = new Dictionary<int, IDbPerson>(0);

                foreach (IDbPerson p in _dbFrom.DbPersonManager.EnumerateAllObjects())
                {
                    _people.Add(p.ID, p);
                }

                _listPeoplePrivate = new System.Collections.Generic.List<int>();

                _relationships = new Dictionary<int, IDbRelationship>(0);

                foreach (IDbRelationship r in _dbFrom.DbRelationshipManager.EnumerateAllObjects())
                {
                    _relationships.Add(r.ID, r);
                }

                _listChildren = new System.Collections.Generic.List<IDbChildRelationship>(0);
                foreach (IDbChildRelationship c in _dbFrom.DbChildRelationshipManager.EnumerateAllObjects())
                {
                    _listChildren.Add(c);
                }
            }
        }
    }
    #endregion

    /// <summary>
    /// Groups a fact's source type, source id and fact type; as a struct its default equality
    /// compares all three fields.
    /// </summary>
    internal struct FactRetrieveKey
    {
        public FactSourceType SourceType;
        public int SourceId;
        public int FactType;

        public FactRetrieveKey(FactSourceType fst, int sourceId, int factType)
        {
            SourceType = fst;
            SourceId = sourceId;
            FactType = factType;
        }
    }
}
