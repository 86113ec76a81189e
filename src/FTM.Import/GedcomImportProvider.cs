/*
 * Imports a GEDCOM file into the FTM database. InitializeImport opens the file with the default
 * encoding to read the header, which selects the encoding and checks the GEDCOM version, then
 * reopens it as ANSEL or UTF-8 when the header says so. Import reads the file three times,
 * reopening before each pass: submitters and note texts first, then media, sources, repositories
 * and places, then everything left. Records handled in a pass are remembered by line number in
 * parseLineNums so later passes skip them. Record handlers share the xref dictionaries, which are
 * released when importing ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FTM.Data;
using FTM.Data.CommandDescription;
using FTM.Data.DB;
using FTM.Data.Errors;
using FTM.Data.NextDB;
using FTM.Import.Protocols;
using FTM.Shared;
using TaldaTor.Shared;

namespace FTM.Import
{
    public class GedcomImportProvider : ImportProvider
    {
        private StreamReader _reader;
        /// <summary>
        /// True when the file's directory path contains FTM_gedz_; set only by the filename
        /// constructor.
        /// </summary>
        public bool _isGedzImport = false;
        /// <summary>
        /// Starts as the platform default so the header can be read; InitializeImport swaps in
        /// ANSEL or UTF-8 before reopening, and later reopenings keep that choice.
        /// </summary>
        private Encoding _encoding = Encoding.Default;
        /// <summary>
        /// Look-ahead line: each pass loop takes it as the current line and stores what Read
        /// returns; null ends the loop.
        /// </summary>
        private GedcomLine _lastLine;
        /// <summary>
        /// Filled only when OpenReader runs with firstOpen true; its encoding flags, version and
        /// source drive InitializeImport, the version check and ImportFactType.
        /// </summary>
        private readonly GedcomHeader _headerRecord = new GedcomHeader();
        private int bufferSize = 4096;
        /// <summary>
        /// The constructor capacities only reserve space up front; the dictionaries still grow past
        /// them.
        /// </summary>
        internal Dictionary<string, bool> _unionFacts = new Dictionary<string, bool>(250000);
        internal GedcomFactTypes _gedcomFactTypes;
        /// <summary>
        /// Maps record xref strings to database ids for links between records; Import sets it and
        /// its sibling maps to null at the end, so no handler may use them after Import returns.
        /// </summary>
        internal Dictionary<string, MrgID> _mrgXRefs = new Dictionary<string, MrgID>();
        internal Dictionary<string, IndID> _indXRefs = new Dictionary<string, IndID>(200000);
        internal Dictionary<string, NoteID> _noteXRefs = new Dictionary<string, NoteID>(20000);
        internal Dictionary<string, FileID> _mediaXRefs = new Dictionary<string, FileID>();
        internal Dictionary<string, MasterSourceID> _sourceXRefs = new Dictionary<string, MasterSourceID>();
        internal Dictionary<string, MasterSourceID> _sourceHash = new Dictionary<string, MasterSourceID>();
        internal Dictionary<string, SourceID> _sourceCitations = new Dictionary<string, SourceID>(50000);
        internal Dictionary<string, SourceID> _sourceCitationHash = new Dictionary<string, SourceID>(50000);
        internal Dictionary<string, RepositoryID> _repoXRefs = new Dictionary<string, RepositoryID>(50000);
        internal Dictionary<IndID, IndID> _unionized = new Dictionary<IndID, IndID>(250000);
        /// <summary>
        /// Filled in the first pass with each level-0 note xref and its Text, before any individual
        /// or family is imported; a repeated xref makes Dictionary.Add throw.
        /// </summary>
        internal Dictionary<string, string> _noteTexts = new Dictionary<string, string>(50000);
        /// <summary>
        /// While non-null, LogError buffers messages here instead of logging them; Import writes
        /// them after the header summary and then sets this to null.
        /// </summary>
        private StringCollection _headerErrors = new StringCollection();
        /// <summary>
        /// Counts physical lines read, including the blank lines OpenReader skips; OpenReader
        /// resets it when reopening, so line numbers match between passes.
        /// </summary>
        public int LineNum { get { return NumLines; } }
        public bool AppendSpaceOnConc { get; set; }
        /// <summary>
        /// Defaults to true; FileSourceRecord clears it for every header source other than FTW.
        /// </summary>
        public bool ChangeTimeInUTC { get; set; } = true;
        /// <summary>
        /// True only for header GEDC versions 5.5.1 and 5.5.5; the null-conditional access yields
        /// false while the header has no GEDC block.
        /// </summary>
        internal bool IsGedcomVer55x =>
            _headerRecord?.Gedcom?.version == "5.5.1" ||
            _headerRecord?.Gedcom?.version == "5.5.5";
        private GedcomImportProvider()
        {
        }
        /// <summary>
        /// Only stores the path; nothing is opened until InitializeImport calls OpenReader.
        /// </summary>
        public GedcomImportProvider(string filename)
            : base()
        {
            PerformsPreProcessing = true;
            FileToImport = filename;
            string tempFolder = System.IO.Path.GetDirectoryName(filename);
            // GetDirectoryName returns just the folder part, so only a folder name containing
            // FTM_gedz_, not the file name, marks a gedz import.
            if (tempFolder.IndexOf("FTM_gedz_") > -1)
                _isGedzImport = true;
        }

        /// <summary>
        /// Opens or reopens FileToImport, parses the first non-blank line and reads ahead into
        /// _lastLine so the caller's loop can start. With firstOpen true it also processes the
        /// header record and returns false if the version check fails. Any exception closes the
        /// reader and is rethrown.
        /// </summary>
        private bool OpenReader(bool firstOpen)
        {
            bool noErrors = true;
            try
            {
                if (_reader != null)
                {
                    // Resetting the count keeps each pass's LineNum values equal to the first
                    // pass's, which parseLineNums depends on.
                    NumLines = 0;
                    _reader.Close();
                    _reader.Dispose();
                    _reader = null;
                }
                // With byte order mark detection on, a BOM in the file takes precedence over
                // _encoding.
                _reader = new StreamReader(FileToImport, _encoding, true, bufferSize);

                //Skip empty first lines but record the lines as such.
                string line = string.Empty;
                // Blank leading lines are skipped but still counted, so later line numbers match
                // the file.
                while ((line = _reader.ReadLine()) != null)
                {
                    NumLines++;
                    if (line.Length > 0)
                        break;
                }

                // A file that is empty or holds only blank lines ends here, since OnCriticalError
                // throws and the catch below closes the reader.
                if (line == null)
                    OnCriticalError();

                GedcomLine gedcomLine = new GedcomLine();
                gedcomLine.Parse(line, this);
                _lastLine = gedcomLine.Read(this);

                if (firstOpen)
                {
                    _headerRecord.Process(gedcomLine, this);
                    ++NumRecords;

                    //Check the version after determining the character encoding set.
                    if (_headerRecord.Gedcom == null || (_headerRecord.Gedcom.version != "5.5" &&
                        _headerRecord.dst != "Gedcom55"
                        && IsGedcomVer55x == false))
                    {
                        CriticalError = ImportStrings.GedcomErrorWrongVersion;
                        noErrors = false;
                    }
                }
            }
            catch (Exception)
            {
                Close();
                throw;
            }
            return noErrors;
        }

        /// <summary>
        /// Runs before Import. A failed version check stops here with false. A header that declares
        /// ANSEL or UTF-8 makes the file be reopened in that encoding, which rereads the header
        /// line but does not process it again.
        /// </summary>
        protected override bool InitializeImport()
        {
                DbWrapper.UsePlaceAuthorityForMatchingPlace = false;

                // Started empty for each import; Import examines whatever this list holds after
                // the second pass to choose the day/month order.
                GedcomLine.Dates = new List<string>();
                if (!OpenReader(true))
                {
                    return false;
                }
                else
                {
                    if (_headerRecord.isAnsel)
                    {
                        // _lastLine was read with the wrong encoding, so it is dropped;
                        // OpenReader(false) replaces it.
                        _lastLine = null;
                        _encoding = new GedcomParser.AnselEncoding();
                        if (!OpenReader(false))
                        {
                            return false;
                        }
                    }
                    else if (_headerRecord.isUTF8)
                    {
                        _lastLine = null;
                        _encoding = new UTF8Encoding();
                        if (!OpenReader(false))
                        {
                            return false;
                        }
                    }
                }

                NotifyImportInitialized(GetImportPreviewInfo());
            return true;
        }

        /// <summary>
        /// Maximum is the file length in bytes and needs _reader open, so this only works after
        /// OpenReader.
        /// </summary>
        public override ImportPreviewInfo GetImportPreviewInfo()
        {
            var previewInformation = new ImportPreviewInfo
                                         {
                                             Title = ImportMode == ImportMode.Merge ? ImportStrings.MergeTitle : ImportStrings.GedcomImportTitle,
                                             Maximum = (int)_reader.BaseStream.Length
                                         };

            List<string> lables = new List<string>(5);

            lables.Add("inds||" + ImportStrings.LabelIndividuals + "|0");
            lables.Add("fams||" + ImportStrings.LabelFamilies + "|0");

            previewInformation.Labels=lables.ToArray();

            return previewInformation;
        }

        public override ImportSummaryInfo GetImportSummaryInfo()
        {
            return new ImportSummaryInfo(FileToImport, DatabaseFilename, LogFilename, NumInds, NumFamilies, NumMedia,
                                         NumSources, NumRecords, NumErrors, ImportTime, ImportTimeSpan);
        }

         /// <summary>
         /// Runs after InitializeImport has opened the file and read the header. It logs a summary,
         /// flushes buffered header errors, then makes three passes over the file. Returns false
         /// when cancelled, and true once NotifyImportCompleted has been sent.
         /// </summary>
         protected override bool Import()
        {
            if (IsLogOpen)
            {
                WriteLog(ImportStrings.GedcomImportTitle);
                WriteLog();
                WriteLog(string.Format(ImportStrings.ImportSummaryFile, FileToImport));
                WriteLog(string.Format(ImportStrings.ImportSummaryCreatedBy, _headerRecord.CreatedBy));
                if (_headerRecord.created != null)
                {
                    DateTime date = (DateTime) _headerRecord.created;
                    WriteLog(string.Format(ImportStrings.ImportSummaryCreatedOn, date.ToString("D")));
                }
            }
                // Errors logged before this point were buffered; setting _headerErrors to null
                // makes later LogError calls write straight to the log.
                if (_headerErrors != null)
                {
                    foreach (string err in _headerErrors)
                        WriteLogError(err);
                    _headerErrors = null;
                }

            // The scope covers all three passes and also ends on the early cancel returns inside.
            using (new CommandDescriptionBehaviorScope(CommandDescriptionBehavior.DisableConstraints |
                                                       CommandDescriptionBehavior.WriteNotesTable |
                                                       CommandDescriptionBehavior.WriteFilesTable |
                                                       CommandDescriptionBehavior.WriteSourcesTable |
                                                       CommandDescriptionBehavior.LowerTransactionLevel))
            {
                _gedcomFactTypes = new GedcomFactTypes(FtmDatabase, this);

                // Line numbers of level-0 records already handled; the second and third passes
                // skip any line found here.
                List<int> parseLineNums = new List<int>(50000);
                // First pass: only submitter records and note xref texts are handled, so both are
                // known before other records are imported.
                while ((_lastLine != null) && (_lastLine.Tag != "TRLR"))
                {
                    GedcomLine line = _lastLine;
                    _lastLine = line.Read(this);

                    bool parseLine = false;
                    if (line.Level == 0)
                    {
                        if ((line.Text == "SUBM") && line.IsXRef)
                        {
                            GedcomSubmitter submitter = new GedcomSubmitter();
                            submitter.Process(line, this);
                            SubmitterInfo = submitter.SubmitterInfo;
                            parseLine = true;
                        }
                        else if (line.IsNote && line.IsXRef)
                        {
                            _noteTexts.Add(line.XRef, line.Text);
                        }
                    }

                    // The while test checks only Tag, so a trailer seen in Text also ends the
                    // pass.
                    if (line.Text == "TRLR")
                        _lastLine = null;

                    if (parseLine)
                    {
                        parseLineNums.Add(line.LineNum);
                        ++NumRecords;
                    }
                    else if (_lastLine != null)
                        line.StreamPosition = (int)_reader.BaseStream.Position;

                    if (IsCancelling)
                        return false;
                }

                // Second pass: media, sources, repositories, places and _EVENT_DEFN records, so
                // they are imported before any individual or family in the third pass; reProcess
                // counts the lines left for that pass.
                int reProcess = 0;
                _lastLine = null;
                // Reopening resets NumLines and rereads from the start with the chosen encoding.
                OpenReader(false);
                while ((_lastLine != null) && (_lastLine.Tag != "TRLR"))
                {
                    GedcomLine line = _lastLine;
                    _lastLine = line.Read(this);
                    if ((line.LineNum >= 0) && !parseLineNums.Contains(line.LineNum))
                    {
                        bool parseLine = false;
                        if (line.Level == 0)
                        {
                            parseLine = true;
                            if (line.IsMedia) 
                            {
                                ImportMediaObject(line, null);
                            }
                            else if (line.IsSource) {
                                DoImportSource(line, null);
                            }
                            else if (line.IsRepo)
                            {
                                ImportRepository(line);
                            }
                            else if (line.Tag == "_PLAC")
                            {
                                ImportPlace(line);
                            }
                            else if (line.Tag != "_EVENT_DEFN")
                            {
                                parseLine = false;
                            }
                        }
                        else if (line.Text == "TRLR")
                            _lastLine = null;

                        if (parseLine)
                        {
                            parseLineNums.Add(line.LineNum);
                            ++NumRecords;
                        }
                        else if (_lastLine != null)
                        {
                            line.StreamPosition = (int)_reader.BaseStream.Position;
                            ++reProcess;
                        }
                        if (IsCancelling)
                            return false;
                        line = null;
                    }
                }

                System.GC.Collect();

                // Only when the user hasn't set a date input format: the collected dates are
                // test-parsed with the current day/month order.
                if (!FTM.UI.Common.Properties.DateSettings.Default.DateInputFormatDefaultSet)
                {
                    if (GedcomLine.Dates != null && GedcomLine.Dates.Count > 0)
                    {
                        DateAuthority dateAuth = new DateAuthority();
                        uint? date1 = null;
                        uint? date2 = null;
                        int dateErrors = 0;
                        // Dates are parsed in parallel; only the error count is kept, incremented
                        // through Interlocked once for each date that has an Unrecognized reason.
                        Parallel.ForEach(GedcomLine.Dates, date =>
                        {
                            try
                            {
                                dateAuth.ParseDate(date.Trim(), out date1, out date2);
                            }
                            catch (DateParseException ex)
                            {
                                if (ex.Error.ErrorInfo != null)
                                {
                                    foreach (var errorInfo in ex.Error.ErrorInfo)
                                    {
                                        if (errorInfo.Reason == DateParseErrorType.Unrecognized)
                                        {
                                            Interlocked.Increment(ref dateErrors);
                                            break;
                                        }
                                    }
                                }
                            }
                            return;
                        });

                        // We think that it's a small percentage of dates with dd/mm/yyyy vs. mm/dd/yyyy. We don't 
                        // want a few oddballs to determine the format for the entire site
                        if (dateErrors > 0 && (100 * dateErrors / GedcomLine.Dates.Count) >= 15)
                        {
                            DateAuthority.DayBeforeMonth = !DateAuthority.DayBeforeMonth;
                        }
                    }
                }
                // reProcess tells listeners how many lines the third pass still has to handle.
                NotifyPreProcessCompleted(reProcess);

                // Third pass: every line not yet handled is counted as a record and imported by
                // kind. Notes, media, sources and repositories are chosen by flag first, then the
                // rest by record text.
                int numRecord = 0;
                int numLine = 0;
                _lastLine = null;
                OpenReader(false);
                while ((_lastLine != null) && (_lastLine.Tag != "TRLR"))
                {
                    GedcomLine line = _lastLine;
                    _lastLine = line.Read(this);
                    if ((line.LineNum >= 0) && !parseLineNums.Contains(line.LineNum))
                    {
                        ++numLine;

                        ++NumRecords;

                        if (line.IsNote)
                        {
                            ImportNote(line, null, null);
                        }
                        else if (line.IsMedia)
                        {
                            ImportMediaObject(line, null);
                        }
                        else if (line.IsSource)
                        {
                            DoImportSource(line, null);
                        }
                        else if (line.IsRepo)
                        {
                            ImportRepository(line);
                        }
                        else
                        {
                            // The record type is read from Text, as in the first pass's SUBM test.
                            switch (line.Text)
                            {
                                case "TRAILER":
                                case "TRLR":
                                    _lastLine = null;
                                    break;
                                case "INDIVIDUAL":
                                case "INDI":
                                {
                                    ImportInd(line);
                                    NotifyIncrementedIndividuals();
                                }
                                    break;
                                case "FAMILY":
                                case "FAM":
                                {
                                    ImportFamily(line);
                                    NotifyIncrementedFamilies();
                                }
                                    break;
                                case "REPOSITORY":
                                case "REPO":
                                {
                                    ImportRepository(line);
                                    NotifyIncrementedRepositories();
                                }
                                    break;
                                case "SUBMISSION":
                                case "SUBN":
                                {
                                    NotifyIncrementedSubmissions();
                                }
                                    break;
                                case "SUBMITTER":
                                case "SUBM":
                                {
                                    NotifyIncrementedSubmitters();
                                }
                                    break;
                                // Anything unrecognized is logged as an invalid record and the
                                // import continues.
                                default:
                                {
                                    LogError(line.LineNum, GedcomErrCode.InvalidRecord, line.Text);
                                }
                                    break;
                            }
                        }

                        NotifyRecordsProcessed(++numRecord);
                        // On cancel the lookup tables are dropped before returning false; the
                        // command scope still closes through the using block.
                        if (IsCancelling)
                        {
                            parseLineNums.Clear();
                            parseLineNums = null;

                            _indXRefs = null;
                            _unionFacts = null;
                            _mrgXRefs = null;
                            _noteXRefs = null;
                            _mediaXRefs = null;
                            _sourceXRefs = null;
                            _sourceHash = null;
                            _sourceCitations = null;
                            _sourceCitationHash = null;
                            _repoXRefs = null;
                            _unionized = null;

                            System.GC.Collect();
                            return false;
                        }
                        line = null;

                        if (numLine % 10000 == 0)
                            System.GC.Collect();
                    }
                }

                // Releases all lookup tables; any handler called after this point would find them
                // null.
                parseLineNums.Clear();
                parseLineNums = null;

                _indXRefs = null;
                _unionFacts = null;
                _mrgXRefs = null;
                _noteXRefs = null;
                _mediaXRefs = null;
                _sourceXRefs = null;
                _sourceHash = null;
                _sourceCitations = null;
                _sourceCitationHash = null;
                _repoXRefs = null;
                _unionized = null;

                System.GC.Collect();

                if (!IsCancelling)
                {
                    // NumSources is taken from the database's citation manager rather than counted
                    // here.
                    if (FtmDatabase != null)
                    {
                        NumSources = FtmDatabase.DbCitationManager.SourceCount;
                    }
                    NotifyImportCompleted(GetImportSummaryInfo());
                }
            }
            return !IsCancelling;
        }

        protected override void Close()
        {
            if (_reader != null)
            {
                _reader.Close();
                _reader = null;
            }
        }

        /// <summary>
        /// Always closes the file; relationships are fixed only for a completed import with a
        /// database.
        /// </summary>
        public override void Cleanup(bool importComplete)
        {
            Close();

            if (importComplete)
            {
                if (FtmDatabase != null)
                {
                    FtmDatabase.DbRelationshipManager?.FixRelationShips();
                }
            }
        }

        internal void ImportInd(GedcomLine lines)
        {
            GedcomInd ind = new GedcomInd();
            ind.Process(lines, this);
        }

        internal void ImportPlace(GedcomLine lines)
        {
            GedcomPlace.ProcessPlace(null, lines, this);
        }

        /// <summary>
        /// Returns true without change for fact type ids below 1000. Otherwise it clears IsForInd
        /// and IsForMrg. Only for PAF or AncestQuest header sources does it rebuild the type, with
        /// the PAF 3 reader for major versions below 5 or the PAF 5 reader from 5 up, and then
        /// store it; any other source returns false without storing.
        /// </summary>
        internal bool ImportFactType(GedcomLine lines)
        {
            ImportFactType factType = _gedcomFactTypes.Get(lines.Text);
            if ((int)factType._factTypeId < 1000)
                return true;

            factType.IsForInd = false;
            factType.IsForMrg = false;

            string source = _headerRecord.Source;
            if ((source == "PAF") ||
                (source == "AncestQuest"))
            {
                if (_headerRecord.MajorVersion < 5)
                    factType = new GedcomFactType_Paf3(factType, lines, this).factType;
                else
                    factType = new GedcomFactType_Paf5(factType, lines, this).factType;
            }
            else
                return false;

            _gedcomFactTypes.Put(factType);
            return true;
        }

        internal void ImportFamily(GedcomLine lines)
        {
            GedcomFamily family = new GedcomFamily();
            family.Process(lines, this);
        }

        /// <summary>
        /// Xref notes, whether records or references, go to Process and are counted only when no
        /// owner object is given. Embedded notes are counted every time and chain through
        /// _lastDbNote: consecutive embedded notes on the same DbObject receive the previous
        /// result, while a different or null object starts over. A DbNote argument replaces the
        /// remembered note.
        /// </summary>
        internal IDbNote ImportNote(GedcomLine lines, IDbDataObject DbObject, IDbNote DbNote = null)
        {
            if (!lines.IsNote)
                OnCriticalError();

            GedcomNote note = new GedcomNote();
            if (lines.HasXRef || lines.IsXRef)
            {
                if (DbObject == null)
                    NotifyIncrementedNotes();

                note.Process(lines, this, DbObject);
            }
            else
            {
                if ((DbObject == null) || (_lastDbOjectNote == null) || (DbObject != _lastDbOjectNote))
                {
                    _lastDbOjectNote = null;
                    _lastDbNote = null;
                }

                _lastDbNote = DbNote ?? _lastDbNote;

                NotifyIncrementedNotes();
                
                _lastDbNote = note.ProcessEmbedded(lines, this, DbObject, _lastDbNote);

                _lastDbOjectNote = DbObject;
            }
            return note.note;
        }

        /// <summary>
        /// Owner and result of the last embedded note, kept between ImportNote calls for chaining.
        /// </summary>
        private IDbDataObject _lastDbOjectNote;
        private IDbNote _lastDbNote;

        /// <summary>
        /// An xref above level 0 is a link to a media record. At level 0 it is the record itself
        /// and is counted only without an owner. Embedded media is counted only when
        /// ProcessEmbedded reports true.
        /// </summary>
        internal void ImportMediaObject(GedcomLine lines, IDbDataObject DbObject)
        {
            if (!lines.IsMedia)
                OnCriticalError();

            GedcomObject mediaObject = new GedcomObject();
            if (lines.HasXRef || lines.IsXRef)
            {
                if (lines.Level > 0)
                    mediaObject.ProcessLink(lines, this, DbObject);
                else
                {
                    if (DbObject == null)
                        NotifyIncrementedMedia();
                    mediaObject.Process(lines, this, DbObject);
                }
            }
            else
            {
                if (mediaObject.ProcessEmbedded(lines, this, DbObject))
                    NotifyIncrementedMedia();
            }
        }

        /// <summary>
        /// Citations above level 0 are always counted as sources; level-0 source records are
        /// counted only when no owner object is given.
        /// </summary>
        internal void DoImportSource(GedcomLine lines, IDbDataObject DbObject)
        {
            if (!lines.IsSource)
                OnCriticalError();

            GedcomSource source = new GedcomSource();
            if (lines.Level > 0)
            {
                NotifyIncrementedSources();
                source.ProcessCitation(lines, this, DbObject);
            }
            else
            {
                if (DbObject == null)
                    NotifyIncrementedSources();
                source.Process(lines, this, DbObject);
            }
            source = null;
        }

        internal void ImportRepository(GedcomLine lines)
        {
            GedcomRepository repository = new GedcomRepository();
            repository.Process(lines, this);
        }

        /// <summary>
        /// Every non-null line read through here advances NumLines, keeping LineNum in step with
        /// the file.
        /// </summary>
        public string ReadLine()
        {
            string line = _reader.ReadLine();
            if (line != null)
                NumLines++;

            return line;
        }

        /// <summary>
        /// Never returns normally; callers that continue after it depend on this throw to stop
        /// processing.
        /// </summary>
        public void OnCriticalError()
        {
            throw new Exception(GlobalStrings.ImportErrorWhileImportingFile + FileToImport + "\n\n" +
                                GlobalStrings.FileIsNotACorrectlyFormattedGedcomFile);
        }

        /// <summary>
        /// Prefixes the line number and numeric error code to the code's message. Before the header
        /// summary is written, the error is buffered; afterwards it is logged, except for
        /// Ancestry.com Family Trees imports, whose errors are dropped.
        /// </summary>
        public void LogError(int lineNum, GedcomErrCode errCode, params object[] args)
        {
            string err = String.Format(ImportStrings.GedcomErrorLinePrefix, lineNum, ((int)errCode).ToString()) +
                         GedcomStrings.FormatErrorString(errCode, args);
            
            if (_headerErrors != null)
                _headerErrors.Add(err);
            else if (ImportSource != ImportSource.AncestryDotComTrees)
                WriteLogError(err);
        }


        public void LogError(int lineNum, string errType, string errMsg)
        {
            string err = String.Format(ImportStrings.GedcomErrorLinePrefix, lineNum, errType) + errMsg;

            if (_headerErrors != null)
                _headerErrors.Add(err);
            else if (ImportSource != ImportSource.AncestryDotComTrees)
                WriteLogError(err);
        }

        private readonly HashSet<string> _loggedErrors = new HashSet<string>();

        private void WriteLogError(string errStr)
        {
            // The file is read more than once; each error is logged once.
            if (!_loggedErrors.Add(errStr))
                return;
            if (IsLogOpen)
            {
                // The first error written also adds a heading about errors, while NumErrors is
                // still zero.
                if (NumErrors == 0)
                {
                    WriteLog();
                    WriteLog(ImportStrings.ImportContainsErrors);
                    WriteLog();
                }
                base.WriteLogError(errStr);
            }
            else
                base.WriteLogError(null);
        }

        /// <summary>
        /// Passes a null args array on to the formatting overload.
        /// </summary>
        public void LogError(int lineNum, GedcomErrCode errCode)
        {
            LogError(lineNum, errCode, null);
        }

        private static bool IsNullOrEmpty(string s)
        {
            return ((s == null) || (s.Length == 0));
        }
        /// <summary>
        /// Reads the first 36 hex characters as 18 bytes: chars 0-31 form the Guid and chars 32-35
        /// hold a check pair. A string that is too short, a non-hex character or a failed check
        /// logs InvalidUid and returns a new random Guid.
        /// </summary>
        internal Guid UidStringToGuid(string s, int lineNum)
        {
            if (s.Length < 36)
            {
                LogError(lineNum, GedcomErrCode.InvalidUid);
                return Guid.NewGuid();
            }

            // b0 sums the 16 Guid bytes and b1 sums the running values of b0, both wrapping at
            // 256; e.g. 16 bytes of 0x01 give b0 16 and b1 136, so chars 32-35 must read 1088.
            byte b0 = 0, b1 = 0, b15 = 0;

            int i = 0;
            while (i < 36)
            {
                byte b = 0;
                char c = s[i++];
                if ((c >= '0') && (c <= '9'))
                    b = (byte)((c - '0') << 4);
                else if ((c >= 'A') && (c <= 'F'))
                    b = (byte)((c - 'A' + 10) << 4);
                else if ((c >= 'a') && (c <= 'f'))
                    b = (byte)((c - 'a' + 10) << 4);
                else
                {
                    LogError(lineNum, GedcomErrCode.InvalidUid);
                    return Guid.NewGuid();
                }

                c = s[i++];
                if ((c >= '0') && (c <= '9'))
                    b += (byte)(c - '0');
                else if ((c >= 'A') && (c <= 'F'))
                    b += (byte)(c - 'A' + 10);
                else if ((c >= 'a') && (c <= 'f'))
                    b += (byte)(c - 'a' + 10);
                else
                {
                    LogError(lineNum, GedcomErrCode.InvalidUid);
                    return Guid.NewGuid();
                }

                // i is the index after the byte just read: 34 means the first check byte, 36 the
                // second, and every earlier value feeds the sums.
                switch (i)
                {
                    case 34:
                        b15 = b;
                        break;
                    case 36:
                        if ((b15 != b0) || (b != b1))
                        {
                            LogError(lineNum, GedcomErrCode.InvalidUid);
                            return Guid.NewGuid();
                        }
                        break;
                    default:
                        b0 += b;
                        b1 += b0;
                        break;
                }
            }

            // Only the first 32 characters are parsed, as a Guid without dashes.
            return new Guid(s.Substring(0, 32));
        }
    }
}
