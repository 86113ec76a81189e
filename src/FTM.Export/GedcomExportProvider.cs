/*
 * Exports a family tree database as a GEDCOM text file. DoInitExport opens the output stream,
 * picks the encoding and writes the HEAD record. DoExport then writes the submitter, individuals,
 * families, notes, master sources, repositories and media in that order, skipping the submitter
 * when none is set and media when it is not included, and ends with TRLR. DoCleanup restores the
 * global date formatter that InitCode replaced. Individuals must come before families, because
 * outside whole-file exports CanProcessPerson accepts only people that WriteIndividual has already
 * recorded, and records collect the IDs of the notes, media, sources and repositories they
 * reference so later passes can limit their output to those.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using FTM.Shared;
using FTM.Shared.Utility;
using MyFamily.Shared;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared;
using TaldaTor.Shared.Interfaces;


using FTM.Data.DB;
using FTM.Data.NextDB.Managers;

using FTM.Import.Import.Gedcom;      // gedcom extension methods.
using FTM.Import.Protocols;

using DateRange=MyFamily.Shared.DateRange;
using RtfFormatInfo=MyFamily.Shared.Data.RtfFormatInfo;
using TemplatizedSourceFormatInfo=MyFamily.Shared.Data.TemplatizedSourceFormatInfo;

namespace FTM.Export
{
    /// <summary>
    /// Export provider that streams GEDCOM lines through WriteLine and Write into one StreamWriter,
    /// shaping its output by version (5.5.1 or 5.5.5), target (GedStandard or FTW) and destination
    /// settings.
    /// </summary>
    public class GedcomExportProvider : ExportProvider
    {
        #region Fields

        /// <summary>
        /// Written into the header's SOUR VERS line, cut to its first _maxVersStringLen characters
        /// when longer.
        /// </summary>
        private string _appVersion = Application.ProductVersion;
        /// <summary>
        /// Chooses both the CHAR header value and the Encoding used for the whole file in
        /// DoInitExport.
        /// </summary>
        private Import.GedcomCharSet _gedCharSet = Import.GedcomCharSet.Utf8;
        private SubmitterInfo _submitter;
        
        /// <summary>
        /// When set, individuals and media get _GUID lines and citations and master sources with a
        /// suitable PID get _APID lines.
        /// </summary>
        private bool _includeGUID;

        /// <summary>
        /// Longest application version written into the header; a 19-character version string keeps
        /// only its first 15 characters.
        /// </summary>
        private const int _maxVersStringLen = 15;
        /// <summary>
        /// Number of ADR lines (ADR1 to ADR3) WrapAddressValue fills for 5.5.5 addresses; any text
        /// beyond them is dropped.
        /// </summary>
        private const int _addrLineMaxCount = 3;

        /// <summary>
        /// Fixed xref of the single submitter record, used both by the header's SUBM pointer and by
        /// WriteSumbitter.
        /// </summary>
        private string _submitterXref = @"@SUBM@";

        /// <summary>
        /// Selects between WriteFactStandard and WriteFactFTW and changes how footnotes and source
        /// notes are written.
        /// </summary>
        private GedcomTarget _gedTarget;
        /// <summary>
        /// Compared by order, not only by equality: the code uses tests such as &gt; Ancestral,
        /// &gt;= Descendants and &gt;= Direct to decide between aliases and names, nested causes,
        /// media tags and note xrefs.
        /// </summary>
        private GedcomDest _gedDest;

        /// <summary>
        /// Note IDs referenced by written records in a partial export, in first-seen order without
        /// duplicates; WriteNotes writes only these when not exporting the whole file.
        /// </summary>
        private List<NoteID> _notesXrefs;
        /// <summary>
        /// IDs of people WriteIndividual has written in a partial export; CanProcessPerson uses it
        /// so families only point at exported people.
        /// </summary>
        private List<PersonID> _processedPeople;

        // quick lookup info
        //
        private Dictionary<string, List<IDbNote>> _notesByObject;
        /// <summary>
        /// Person ID mapped to every relationship in which that person is Person1 or Person2, built
        /// in CreateQuickLookups.
        /// </summary>
        private Dictionary<int, List<IDbRelationship>> _relationshipsByPerson;
        /// <summary>
        /// Person ID mapped to that person's child relationships, meaning the families in which
        /// they appear as a child.
        /// </summary>
        private Dictionary<int, List<IDbChildRelationship>> _personChildren;
        /// <summary>
        /// Relationship ID mapped to the child relationships of that family, used by WriteFamilies
        /// for CHIL lines.
        /// </summary>
        private Dictionary<int, List<IDbChildRelationship>> _relationshipChildren;
        /// <summary>
        /// Keyed by "objectID|LinkTableID" as built in DbGetFacts; while null, DbGetFacts asks the
        /// fact manager instead.
        /// </summary>
        private Dictionary<string, List<IDbFact>> _facts;
        /// <summary>
        /// Fact ID mapped to the citations linked to it, built from citation links whose SourceID
        /// matches a known citation.
        /// </summary>
        private Dictionary<int, List<IDbSource>> _sources;
        /// <summary>
        /// Keyed by "citationID|factID"; for a duplicate key, the first link enumerated is kept.
        /// </summary>
        private Dictionary<string, IDbSourceLink> _sourceLinks;

        /// <summary>
        /// While null, WriteNotes and the preprocessing count fall back to every note in the note
        /// manager.
        /// </summary>
        private List<IDbNote> _notes;
        /// <summary>
        /// While null, WriteMasterSources enumerates every master source in the database.
        /// </summary>
        private IList<IDbMasterSource> _masterSources;
        /// <summary>
        /// While null, WriteRepositories enumerates every repository in the database.
        /// </summary>
        private IList<IDbRepository> _repositories;
        /// <summary>
        /// While null, WriteMedia enumerates every media file in the database.
        /// </summary>
        private IList<IDbMediaFile> _media;
        /// <summary>
        /// IDs of media referenced by written records; created in CreateQuickLookups only when
        /// media is included, and WriteMedia uses it as a filter under IncludeOnlySelectedItems.
        /// </summary>
        private HashSet<long> _mediaToExport;

        /// <summary>
        /// Relationship notes withheld in gedz exports; WriteNoteXrefs fills it and WriteNote skips
        /// any note listed here.
        /// </summary>
        private List<int> _notesToNotWrite = new List<int>();

        /// <summary>
        /// Adds two spaces of indentation per level before each line number, here and in the Wrap
        /// helpers, so the file reads as a tree.
        /// </summary>
        private bool _makeEasyToRead;

        /// <summary>
        /// Longest chunk of text the Wrap helpers put on one line before starting a CONC or CONT
        /// line.
        /// </summary>
        private int _maxTextLength = 247; // make room for the concatenation tag
        /// <summary>
        /// Width of each ADRn line in a 5.5.5 address, so three lines hold at most 180 characters.
        /// </summary>
        private int _maxAddressLength = 60;

        /// <summary>
        /// Opened with FileMode.CreateNew in DoInitExport and closed in the finally block of
        /// DoExport.
        /// </summary>
        private FileStream _out;
        private StreamWriter _outWriter;

        /// <summary>
        /// Set once in DoInitExport to match _gedCharSet and passed to _outWriter.
        /// </summary>
        private Encoding _encoding;

        /// <summary>
        /// Reused by WriteNote to turn RTF note text into plain lines.
        /// </summary>
        private RichTextBox _rtb;
        /// <summary>
        /// Culture-fixed formatter installed as Date.DefaultFormatter in InitCode and used by
        /// GetDateString.
        /// </summary>
        private DateFormatInfo _dateFormat;

        /// <summary>
        /// Created only when IncludeOnlySelectedItems is set; WriteSourceCitation fills it and
        /// WriteMasterSources filters on it.
        /// </summary>
        private List<int> _listMasterSourcesUsed;
        /// <summary>
        /// Created only when IncludeOnlySelectedItems is set; WriteRepoCitation fills it and
        /// WriteRepositories filters on it.
        /// </summary>
        private List<int> _listReposUsed;

        /// <summary>
        /// These three hold the DateFormatInfo.Default settings captured in InitCode so DoCleanup
        /// can put them back.
        /// </summary>
        private int _origADCutoffYear;
        private string _origFuzzinessText;
        private CultureInfo _origCulture;

        /// <summary>
        /// Created by WriteIndividuals; only used for living people to find a family name for the
        /// masked NAME line.
        /// </summary>
        private NameAuthority _nameAuth;
        /// <summary>
        /// Reset before each parse and set by _nameAuth_ParseFailure when the parse reports an
        /// empty name.
        /// </summary>
        private bool _nameParseFailed;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// All setup work, including the global date formatter swap, happens in InitCode at
        /// construction time.
        /// </summary>
        public GedcomExportProvider() : base()
        {
            InitCode();
        }

        ~GedcomExportProvider()
        {
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// True for 5.5.5, which changes the header's company address layout, the submitter address
        /// and the wrapping of address values.
        /// </summary>
        private bool GEDCOM555 { get { return GedcomVersion == GedcomVer.v555; } }

        /// <summary>
        /// In gedz exports, family notes are not written as NOTE xrefs and their note records are
        /// left out of the file.
        /// </summary>
        public bool IsGedzExport { get; set; }

        public GedcomTarget GedcomTarget
        {
            get { return _gedTarget; }
            set { _gedTarget = value; }
        }

        public GedcomDest GedcomDest
        {
            get { return _gedDest; }
            set { _gedDest = value; }
        }

        public Import.GedcomCharSet GedcomCharSet
        {
            get { return _gedCharSet; }
            set { _gedCharSet = value; }
        }

        public GedcomVer GedcomVersion { get; set; }

        public string AppVersion
        {
            get { return _appVersion; }
            set { _appVersion = value; }
        }

        public SubmitterInfo SubmitterInfo
        {
            get { return _submitter; }
            set { _submitter = value; }
        }

        public bool IncludeGUID
        {
            get { return _includeGUID; }
            set { _includeGUID = value; }
        }

        /// <summary>
        /// Extension the base class gives the output file.
        /// </summary>
        protected override string ExportFileExtension
        {
            get { return ".ged"; }
        }



        #endregion Properties

        #region Methods

        /// <summary>
        /// Must run before any date is formatted, because Date.DefaultFormatter is global state
        /// that DoCleanup later restores from the saved values.
        /// </summary>
        private void InitCode()
        {
            // Tells the base class this provider reports a preprocessing count, which DoExport
            // supplies through NotifyPreProcessCompleted.
            _performsPreProcess = true;

            _origCulture = DateFormatInfo.Default.Culture;
            _origADCutoffYear = DateFormatInfo.Default.ADCutoffYear;
            _origFuzzinessText = DateFormatInfo.Default.FuzzinessText;

            // Uses a fixed culture instead of the user's, so GEDCOM dates do not change with the
            // machine's regional settings.
            _dateFormat = new DateFormatInfo(new CultureInfo(1033));
            _dateFormat.ADCutoffYear = 0; //tiny year numbers will be treated literally, not as AD years.
            _dateFormat.FuzzinessText = "ABT";
            _dateFormat.DefaultFormat = "dMY";  // if input is unclear how it should be interpreted, this is the safest
            // Replaces the process-wide default formatter, which affects every Date formatted
            // until DoCleanup runs.
            Date.DefaultFormatter = _dateFormat;
        }

        /// <summary>
        /// Opens the output, chooses the encoding and writes the complete HEAD record; DoExport
        /// continues with the same writer.
        /// </summary>
        protected override bool DoInitExport()
        {
            // Created here and not in the constructor, so the control exists only for an export
            // that actually runs.
            _rtb = new RichTextBox();

            // CreateNew makes this throw if the data file already exists, so an existing file is
            // never overwritten; readers may share it while it is written.
            _out = new FileStream(_outputDataFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 81920);

            string charSetString;
            // The branch chosen sets both the CHAR value in the header and the Encoding, so the
            // label always matches the bytes written.
            if (_gedCharSet == Import.GedcomCharSet.Ansel)
            {
                charSetString = "ANSEL";
                _encoding = new GedcomParser.AnselEncoding();
            }
            else if (_gedCharSet == Import.GedcomCharSet.Ascii)
            {
                charSetString = "ASCII";
                _encoding = new ASCIIEncoding();
            }
            else if (_gedCharSet == Import.GedcomCharSet.Utf8)
            {
                charSetString = "UTF-8";
                // The constructor argument true makes the writer emit a UTF-8 byte order mark at
                // the start of the file.
                _encoding = new UTF8Encoding(true);
            }
            else
            {
                charSetString = "ANSI";
                _encoding = Encoding.GetEncoding(1252); // the Windows ANSI code page, which Encoding.Default is only on Windows
            }

            // Every later line goes through this writer, so the encoding chosen above applies to
            // the whole file.
            _outWriter = new StreamWriter(_out, _encoding);

            // The GEDC block writes the version twice, once under GEDC and once under FORM; both
            // lines use the same version test.
            WriteLine(0, @"HEAD");
            WriteLine(1, @"GEDC");
            WriteLine(2, @"VERS " + (GedcomVersion==GedcomVer.v551?"5.5.1":"5.5.5"));
            WriteLine(2, @"FORM LINEAGE-LINKED");
            WriteLine(3, @"VERS " + (GedcomVersion == GedcomVer.v551 ? "5.5.1" : "5.5.5"));

            WriteLine(1, @"CHAR " + charSetString);

            WriteLine(1, @"SOUR FTM");
            WriteLine(2, @"NAME Family Tree Maker for Windows");
            // Versions of at most 15 characters are written whole; longer ones are cut, so
            // "1.2.3.456789012345" keeps "1.2.3.456789012".
            WriteLine(2, string.Format(@"VERS {0:S}", _appVersion.Length <= _maxVersStringLen ? _appVersion : _appVersion.Substring(0, _maxVersStringLen)));
            WriteLine(2, @"CORP The Software GarriVik Company");
            // 5.5.5 gets an empty ADDR with ADDR1 and ADDR2 subrecords, while 5.5.1 puts the first
            // line on ADDR and the second on a CONT line.
            if (GEDCOM555)
            {
                WriteLine(3, @"ADDR");
                WriteLine(4, @"ADDR1 100 Example Street");
                WriteLine(4, @"ADDR2 Sampletown, ST 00000");
            }
            else
            {
                WriteLine(3, @"ADDR 100 Example Street");
                WriteLine(4, @"CONT Sampletown, ST 00000");
            }
            WriteLine(3, @"PHON (555) 010-0100");
            
            // Any target other than FTW, including GedStandard, is labelled DEST FTM.
            if (_gedTarget == GedcomTarget.FTW)
                WriteLine(1, @"DEST FTW");
            else
                WriteLine(1, @"DEST FTM");

            // A fixed culture keeps the month abbreviation in English whatever the user's locale,
            // and the result is uppercased to match GEDCOM month names.
            IFormatProvider usCulture = new CultureInfo("en-US", true);

            WriteLine(1, @"DATE " + DateTime.Now.ToString("d MMM yyyy", usCulture).ToUpper());
            // Only the file name is written, without its directory.
            WriteLine(1, @"FILE " + Path.GetFileName(_outputFile));

            // Points at the submitter record that WriteSumbitter writes later; without submitter
            // details the header holds the literal "Unknown" instead.
            if (_submitter != null)
                WriteLine(1, @"SUBM " + _submitterXref);
            else
                WriteLine(1, @"SUBM Unknown");

            return true;
        }

        /// <summary>
        /// Quick export is not supported by this provider; returning false tells the caller so.
        /// </summary>
        protected override bool DoQuickExport()
        {
            return false;
        }

        /// <summary>
        /// Writes every record section after the header, skipping the later sections once
        /// cancellation is requested, and closes both streams in the finally block whether it
        /// succeeds, is cancelled or throws.
        /// </summary>
        protected override bool DoExport()
        {
            try
            {
                // Filtering has to come before the lookups, because the dictionaries are built
                // from the filtered people, relationships and child lists.
                FilterPeopleToProcess();
                CreateQuickLookups();

                int preCounter = 0;
                
                // The count is a sum of records: collections that are null fall back to the
                // database-wide count, so a selection of 10 people, 4 relationships and no loaded
                // notes, media, sources or repositories reports 14 plus the four manager totals.
                preCounter = (_people != null ? _people.Count : 0);
                preCounter += (_relationships != null ? _relationships.Count : 0);
                preCounter += (_notes != null ? _notes.Count : _dbFrom.DbNoteManager.ObjectsCount);
                preCounter += (_media != null ? _media.Count : _dbFrom.DbMediaFileManager.ObjectsCount);
                preCounter += (_masterSources != null ? _masterSources.Count : _dbFrom.DbMasterSourceManager.ObjectsCount);
                preCounter += (_repositories != null ? _repositories.Count : _dbFrom.DbRepositoryManager.ObjectsCount);

                NotifyPreProcessCompleted(preCounter);

                // The used-ID lists exist only for selected-item exports; they fill while
                // individuals and families are written and filter master sources and repositories
                // afterwards.
                if (IncludeOnlySelectedItems)
                {
                    _listMasterSourcesUsed = new List<int>();
                    _listReposUsed = new List<int>();
                }

                if (_submitter != null)
                    WriteSumbitter();

                // Individuals are always written first; CanProcessPerson in the family pass
                // depends on them being recorded.
                WriteIndividuals();

                if (!_isCancelling)
                    WriteFamilies();

                if (!_isCancelling)
                    WriteNotes();

                // Master sources must follow individuals and families, because WriteSourceCitation
                // fills _listMasterSourcesUsed while they are written, and repositories follow
                // master sources for the same reason with _listReposUsed.
                if (!_isCancelling)
                    WriteMasterSources();

                if (!_isCancelling)
                    WriteRepositories();

                if (!_isCancelling && _includeMedia)
                    WriteMedia();

                // TRLR is written even after a cancellation, so a cancelled file still ends with a
                // trailer.
                WriteLine(0, @"TRLR"); // tell the ged file, that we are done

                NotifyExportWorkFinished();

                // Flushing only when not cancelled; Close in the finally block still writes out
                // whatever the writer has buffered.
                if (!_isCancelling)
                {
                    _outWriter.Flush();
                    _out.Flush();
                }

                return true;
            }
            finally
            {
                _outWriter.Close();
                _out.Close();
            }
        }

        /// <summary>
        /// Puts back the global date settings captured in InitCode; the null check makes repeated
        /// calls do nothing after the first.
        /// </summary>
        protected override void DoCleanup(bool success)
        {
            if (_dateFormat != null)
            {
                DateFormatInfo.Default.ADCutoffYear = _origADCutoffYear;
                DateFormatInfo.Default.FuzzinessText = _origFuzzinessText;
                DateFormatInfo.Default.Culture = _origCulture;
                Date.DefaultFormatter = DateFormatInfo.Default;
                _dateFormat = null;
            }
        }

        /// <summary>
        /// Builds the in-memory multimaps that the DbGet helpers prefer over database queries; a
        /// map left null here makes its helper fall back to the matching manager.
        /// </summary>
        private void CreateQuickLookups()
        {
            // Relationships
            //
            if (_relationships != null && _relationships.Count > 0)
            {
                // The capacity uses _people, so this branch assumes people are loaded whenever
                // relationships are.
                _relationshipsByPerson = new Dictionary<int, List<IDbRelationship>>(_people.Count);
                List<IDbRelationship> relsByPerson;

                foreach (IDbRelationship rel in _relationships.Values)
                {
                    // Records with ID 0 are skipped in both loops, so they never appear in any
                    // lookup.
                    if (rel.ID == 0)
                        continue;

                    // Each relationship is listed under both partners: a relationship 7 between
                    // persons 3 and 5 is added to the lists of 3 and 5, and a missing partner (ID
                    // 0 or less) is skipped.
                    if (rel.Person1ID > 0)
                    {
                        if (!_relationshipsByPerson.TryGetValue(rel.Person1ID, out relsByPerson))
                        {
                            relsByPerson = new List<IDbRelationship>();
                            _relationshipsByPerson.Add(rel.Person1ID, relsByPerson);
                        }
                        relsByPerson.Add(rel);
                    }

                    if (rel.Person2ID > 0)
                    {
                        if (!_relationshipsByPerson.TryGetValue(rel.Person2ID, out relsByPerson))
                        {
                            relsByPerson = new List<IDbRelationship>();
                            _relationshipsByPerson.Add(rel.Person2ID, relsByPerson);
                        }
                        relsByPerson.Add(rel);
                    }
                }
            }

            // ChildRelationships
            //
            if (_listChildren != null && _listChildren.Count > 0)
            {
                // Sized from _relationships, so this branch also assumes relationships are loaded
                // when child relationships are.
                _personChildren = new Dictionary<int, List<IDbChildRelationship>>(_people.Count);
                _relationshipChildren = new Dictionary<int, List<IDbChildRelationship>>(_relationships.Count);
                List<IDbChildRelationship> childrenOf;

                // Each child relationship goes into two maps, by child person and by family, so
                // both WriteIndividual (FAMC) and WriteFamilies (CHIL) can look it up.
                foreach (IDbChildRelationship rel in _listChildren)
                {
                    if (rel.ID == 0)
                        continue;

                    if (!_personChildren.TryGetValue(rel.PersonId, out childrenOf))
                    {
                        childrenOf = new List<IDbChildRelationship>();
                        _personChildren.Add(rel.PersonId, childrenOf);
                    }
                    childrenOf.Add(rel);

                    if (!_relationshipChildren.TryGetValue(rel.RelationshipId, out childrenOf))
                    {
                        childrenOf = new List<IDbChildRelationship>();
                        _relationshipChildren.Add(rel.RelationshipId, childrenOf);
                    }
                    childrenOf.Add(rel);
                }
            }

            // Sources and Source Links
            // NOTE: we need to build these caches in this order with this structure 
            // because we cannot trust the SourceID reference in the SourceLink records.
            // It is sometimes out of sync with the enclosing citation record.
            //
            IList<IDbSource> citations = new List<IDbSource>();
            // All citations are read into a list first because the lookup below is built from them
            // and not from the SourceID that links carry.
            foreach (IDbSource citation in _dbFrom.DbCitationManager.EnumerateAllObjects())
            {
                citations.Add(citation);
            }
            if (citations != null && citations.Count > 0)
            {
                // Dictionary.Add throws on a repeated key, so this relies on citation IDs being
                // unique.
                var dict = new Dictionary<int, IDbSource>(citations.Count);
                foreach (var item in citations)
                {
                    dict.Add(item.ID, item);
                }

                IList<IDbSourceLink> links = new List<IDbSourceLink>();
                foreach (IDbSourceLink sourceLink in _dbFrom.DbCitationLinkManager.EnumerateAllObjects())
                {
                    links.Add(sourceLink);
                }
                if (links != null && links.Count > 0)
                {
                    _sources = new Dictionary<int, List<IDbSource>>();
                    _sourceLinks = new Dictionary<string, IDbSourceLink>(links.Count);

                    List<IDbSource> citList;

                    foreach (var link in links)
                    {
                        IDbSource cit;
                        if (dict.TryGetValue(link.SourceID, out cit))
                        {
                            // A link whose SourceID matches no citation is ignored; for a match
                            // the key is "SourceID|FactID", for example "12|40", which is the same
                            // form DbGetSourceLink builds.
                            var key = link.SourceID.ToString() + "|" + link.AssociatedFactID.ToString();
                            if (!_sourceLinks.ContainsKey(key))
                                _sourceLinks.Add(key, link);

                            // multimap to quickly look up sources by fact (SourceID required for GetSourceLink() will be from source)
                            //
                            if (!_sources.TryGetValue(link.AssociatedFactID, out citList))
                            {
                                citList = new List<IDbSource>();
                                _sources.Add(link.AssociatedFactID, citList);
                            }
                            // The same citation object can be added under many facts, since one
                            // citation may support several facts.
                            citList.Add(cit);
                        }
                    }
                }
            }

            // The set exists only when media is exported; WriteMediaXrefs and the _PHOTO code add
            // to it as records reference media.
            if (_includeMedia)
                _mediaToExport = new HashSet<long>();
        }

        /// <summary>
        /// Whole-file exports accept everyone; otherwise a person counts only if WriteIndividual
        /// has already recorded them, so this gives a correct answer only after WriteIndividuals
        /// has run.
        /// </summary>
        private bool CanProcessPerson(PersonID id)
        {
            if (_doEntireFile)
                return true;

            if (_processedPeople != null && _processedPeople.Contains(id))
                return true;

            return false;
        }

        /// <summary>
        /// Nothing is recorded in whole-file exports, because CanProcessPerson does not look at the
        /// list then.
        /// </summary>
        private void RecordPersonProcessed(PersonID id)
        {
            if (_doEntireFile)
                return;

            if (_processedPeople == null)
                _processedPeople = new List<PersonID>(_people.Count);

            _processedPeople.Add(id);
        }

        /// <summary>
        /// Returns null when the cache exists but holds nothing for this object, so callers must
        /// check for null; the key pairs the object ID with its table's LinkTableID, as in "15|2".
        /// </summary>
        private List<IDbFact> DbGetFacts(IDbDataObject dbo)
        {
            if (_facts != null)
            {
                List<IDbFact> factList;
                // The cast to IDbDataObjectMetaData throws if the object does not implement it.
                _facts.TryGetValue(dbo.ID.ToString() + "|" + ((IDbDataObjectMetaData)dbo).Table.LinkTableID.ToString(), out factList);
                return factList;
            }
            else
                return (List<IDbFact>)_dbFrom.DbFactManager.GetFacts(dbo);
        }

        /// <summary>
        /// With the cache built, a fact with no linked citations yields null instead of an empty
        /// list.
        /// </summary>
        private List<IDbSource> DbGetSources(IDbFact fact)
        {
            if (_sources != null)
            {
                List<IDbSource> sourceList;
                _sources.TryGetValue(fact.ID, out sourceList);
                return sourceList;
            }
            else
                return (List<IDbSource>)_dbFrom.DbCitationLinkManager.GetSources(fact);
        }

        /// <summary>
        /// Looks up the link under the same "citationID|factID" key CreateQuickLookups used;
        /// returns null when no link matches.
        /// </summary>
        private IDbSourceLink DbGetSourceLink(IDbSource source, IDbFact fact)
        {
            if (_sourceLinks != null)
            {
                var key = source.ID.ToString() + "|" + fact.ID.ToString();
                IDbSourceLink link;
                _sourceLinks.TryGetValue(key, out link);
                return link;
            }
            else
                return _dbFrom.DbCitationLinkManager.GetSourceLink(source, fact);
        }

        /// <summary>
        /// Returns null when the person has no relationships in the cache; WriteIndividual checks
        /// for that.
        /// </summary>
        private List<IDbRelationship> DbGetRelationships(IDbPerson person)
        {
            if (_relationshipsByPerson != null)
            {
                List<IDbRelationship> relList;
                _relationshipsByPerson.TryGetValue(person.ID, out relList);
                return relList;
            }
            else
                return (List<IDbRelationship>)_dbFrom.DbRelationshipManager.GetRelationships(person);
        }

        /// <summary>
        /// Families in which this person is a child; null when none are cached.
        /// </summary>
        private List<IDbChildRelationship> DbGetChildRelationships(IDbPerson person)
        {
            if (_personChildren != null)
            {
                List<IDbChildRelationship> list;
                _personChildren.TryGetValue(person.ID, out list);
                return list;
            }
            else
                return (List<IDbChildRelationship>)_dbFrom.DbChildRelationshipManager.GetChildRelationships(person);
        }

        /// <summary>
        /// Child records of one family; null when none are cached, which WriteFamilies handles
        /// before filtering.
        /// </summary>
        private List<IDbChildRelationship> DbGetChildRelationships(IDbRelationship rel)
        {
            if (_relationshipChildren != null)
            {
                List<IDbChildRelationship> list;
                _relationshipChildren.TryGetValue(rel.ID, out list);
                return list;
            }
            else
                return (List<IDbChildRelationship>)_dbFrom.DbChildRelationshipManager.GetChildRelationships(rel);
        }

        /// <summary>
        /// Uses the same "ID|LinkTableID" key form as DbGetFacts, so the two caches must be keyed
        /// alike.
        /// </summary>
        private List<IDbNote> DbGetNotes(IDbDataObject dbo)
        {
            if (_notesByObject != null)
            {
                List<IDbNote> noteList;
                _notesByObject.TryGetValue(dbo.ID.ToString() + "|" + ((IDbDataObjectMetaData)dbo).Table.LinkTableID.ToString(), out noteList);
                return noteList;
            }
            else
                return (List<IDbNote>)_dbFrom.DbNoteManager.GetNotes(dbo);
        }

        /// <summary>
        /// Writes the submitter record whose xref the header already points at; the name is always
        /// written, and for 5.5.1 nothing follows it.
        /// </summary>
        private void WriteSumbitter()
        {
            WriteLine(0, _submitterXref + @" SUBM");

            // The name joins first, middle and last with single spaces and is trimmed: first
            // "Ann", empty middle and last "Lee" give "Ann Lee"; an all-empty name writes "Not
            // Given".
            StringBuilder value = new StringBuilder(_submitter.FirstName);
            if (!string.IsNullOrEmpty(_submitter.MiddleName))
                value.AppendFormat(@" {0}", _submitter.MiddleName);
            if (!string.IsNullOrEmpty(_submitter.LastName))
                value.AppendFormat(@" {0}", _submitter.LastName);

            string name = value.ToString().Trim();
            if (!string.IsNullOrEmpty(name))
                WriteLine(1, @"NAME " + name);
            else
                WriteLine(1, @"NAME Not Given");

            // In 5.5.5 the address parts go as level-2 subrecords under an empty ADDR line, and
            // phone and email as level-1 lines after them.
            if (GEDCOM555)
            {
                Dictionary<string, string> addr = new Dictionary<string, string>();
                addr.AddTrimmed(@"ADDR1", _submitter.Address);
                addr.AddTrimmed(@"ADDR2", _submitter.AddressLine2);
                addr.AddTrimmed(@"CITY", _submitter.City);
                addr.AddTrimmed(@"STAE", _submitter.State);
                addr.AddTrimmed(@"POST", _submitter.PostalCode);
                addr.AddTrimmed(@"CTRY", _submitter.Country);

                Dictionary<string, string> comms = new Dictionary<string, string>();
                comms.AddTrimmed(@"PHON", _submitter.Telephone);
                comms.AddTrimmed(@"EMAIL", _submitter.Email);

                // When both dictionaries are empty, the record ends after NAME, with no empty ADDR
                // line.
                if (addr.Count < 1 && comms.Count < 1)
                    return;
                else
                {
                    WriteLine(1, @"ADDR");
                    foreach (var a in addr)
                    {
                        WriteLine(2, string.Format(@"{0:S} {1:S}", a.Key, a.Value));
                    }
                    foreach (var a in comms)
                    {
                        WriteLine(1, string.Format(@"{0:S} {1:S}", a.Key, a.Value));
                    }
                }
            }
        }

        /// <summary>
        /// Creates the name parser and writes the home person first, then all other selected people
        /// in dictionary order, checking for cancellation before each one.
        /// </summary>
        private void WriteIndividuals()
        {
            _nameAuth = new NameAuthority();
            _nameAuth.ParseFailure += this._nameAuth_ParseFailure;

            if (_people != null && _people.Count > 0)
            {
                bool doHomePerson = false;
                // A NewHomePerson above zero takes precedence over the database's home person.
                int homeID = NewHomePerson > 0 ? NewHomePerson : _dataManager.HomePerson;

                // The home person is written first only if they are part of the export; in a
                // partial export they must be in _people.
                if (homeID > 0 && (_doEntireFile || _people.ContainsKey(homeID)))
                {
                    var homePerson = _dbFrom.DbPersonManager.Get(homeID);
                    if (homePerson != null)
                    {
                        WriteIndividual(homePerson);
                        doHomePerson = true;
                    }
                }

                foreach (var person in _people.Values)
                {
                    if (_isCancelling)
                        return;

                    // home person already written
                    if (doHomePerson && person.ID == homeID)
                    {
                        doHomePerson = false;
                        continue;
                    }

                    WriteIndividual(person);
                }
            }
        }

        /// <summary>
        /// Only an EmptyName parse error sets the flag; other parse errors leave the masked name
        /// built from whatever the parser returned.
        /// </summary>
        void _nameAuth_ParseFailure(object sender, NameParseEventArgs e)
        {
            if (e.Error.Reason == NameParseErrorType.EmptyName)
                _nameParseFailed = true;
        }

        /// <summary>
        /// Writes one INDI record. Living people, when living people are excluded, get only a
        /// masked name, sex, GUID and family links; everyone else also gets names, facts, notes and
        /// media before the FAMS and FAMC pointers.
        /// </summary>
        private void WriteIndividual(IDbPerson person)
        {
            string personXRef;
            List<IDbFact> factsList = null;

            // Recording the person before any output lets later family records include them
            // through CanProcessPerson.
            RecordPersonProcessed((PersonID)person.ID);
            NotifyIncrementedIndividuals();
            NotifyIncrementRecordsProcessed();

            Dictionary<FactTypeID, int> factMaps = new Dictionary<FactTypeID, int>();

            // Start a new individual record
            //
            personXRef = GetXRefInd(person.ID);
            WriteLine(0, personXRef + @" INDI");

            // sex
            //
            string sexVal;
            // Matching is on lowercased text, so "Male", "m" and "0" all map to M, "Female", "f"
            // and "1" to F, and any other value, including an empty one, to U.
            switch (person.Sex.ToLower())
            {
                case "0":
                case "m":
                case "male":
                    sexVal = "M";
                    break;

                case "1":
                case "f":
                case "female":
                    sexVal = "F";
                    break;

                default:
                    sexVal = "U";
                    break;
            }

            bool living = false;

            IDbFact factPreferredName = person.GetFactPreferred((int)FactTypeID.PersonName);
            IDbFact factPreferredSex = person.GetFactPreferred((int)FactTypeID.Sex);
            IList<IDbFact> factAkaList = person.GetFacts((int)FactTypeID.Nickname);

            // A living person in an export that excludes the living keeps only a surname: family
            // name "Smith" gives "NAME Living /Smith/", while an empty family name or an
            // empty-name parse failure gives "NAME Living//".
            if (!IncludeLivingPeople && person.IsLiving(true))
            {
                // only output name if their status is living
                //
                living = true;
                _nameParseFailed = false;

                // name
                //

                IPersonName parsedName = _nameAuth.ParseName(factPreferredName.Text);

                WriteLine(1, @"NAME " + (_nameParseFailed ? @"Living//" : @"Living" + (string.IsNullOrEmpty(parsedName.FamilyName) ? @"//" : @" /" + parsedName.FamilyName + @"/")));

                // Sex is written for a living person only when private facts are included or a
                // non-private sex fact exists; for others, a missing sex fact still writes SEX.
                if (IncludePrivateFacts || (factPreferredSex != null && !factPreferredSex.Private))
                    WriteLine(1, @"SEX " + sexVal);
            }
            else
            {
                // this person is not living, so:

                factsList = DbGetFacts(person);

                // name
                //
                if (!IncludePrivateFacts && factPreferredName.Private)
                {
                    WriteLine(1, @"NAME Private//");
                }
                else
                {
                    string name = person.Name;
                    // The name is cut to _maxTextLength characters so it fits on one line without
                    // continuation.
                    if (name.Length > _maxTextLength )
                       name = name.Substring(0, _maxTextLength);

                    WriteLine(1, @"NAME " + name);

                    WriteFactAttachments(2, factPreferredName);

                    if (factPreferredName.Private)
                        WriteLine(2, @"RESN privacy");
                }

                if (IncludePrivateFacts || factPreferredSex == null || !factPreferredSex.Private)
                    WriteLine(1, @"SEX " + sexVal);

                // Nickname facts with neither date nor place are written as names or aliases;
                // destinations after Ancestral get the alias form, the rest extra NAME lines typed
                // aka. The other nickname facts are written as events below.
                var factAkaExcess = factAkaList.Where(af => af.Date == null && af.Place == null);
                if (factAkaExcess.Any())
                {
                    var akaExcess = factAkaExcess.ToList();
                    if (_gedDest > GedcomDest.Ancestral)
                        WriteAkaFactAsAlia(akaExcess);
                    else
                        WriteAkaFactAsName(akaExcess);
                }
                IEnumerable<IDbFact> facts = factAkaList.Except(factAkaExcess);
                // Preferred nickname facts are written before the others.
                foreach (var fact in facts.OrderByDescending(af => af.IsPreferred))
                    WriteFact(1, fact);
            }

            // Maps the person's NameFactId and SexFactId under these type keys, so the fact loop
            // below skips exactly those facts, which are already written.
            factMaps.Add((FactTypeID)1, person.NameFactId);
            factMaps.Add((FactTypeID)48, person.SexFactId);

            if (_includeGUID)
            {
                WriteLine(1, @"_GUID " + person.Guid.ToString());
            }

            // Facts, notes and media are written only for people not masked as living.
            if (!living)
            {
                if (factsList != null)
                {
                    IDbFact birth = null;
                    IDbFact cause = null;
                    bool wroteCause = false;

                    // Non-preferred facts wait here and are written after all preferred ones, so
                    // each type's preferred fact comes first.
                    List<IDbFact> omittedFacts = new List<IDbFact>(factsList.Count);
                    int pFactID;

                    // write preferred facts
                    //
                    foreach (IDbFact fact in factsList)
                    {
                        if (_isCancelling)
                            break;

                        if (!IncludePrivateFacts && fact.Private)
                            continue;

                        // Address facts are written with their type's tag and the address wrapping
                        // rules, whatever their preferred flag.
                        if (fact.FactTypeId == (int)FactTypeID.Address)
                            WriteLine(1, fact.FactType.Tag + " " + WrapAddressValue(1, fact.Text));

                        else if (fact.FactTypeId == (int)FactTypeID.Nickname)
                            continue;   //skip, process them above

                        else if (fact.FactTypeId == (int)FactTypeID.Sex)
                            continue;   // skip, process it above

                        else if (factMaps.TryGetValue((FactTypeID)fact.FactTypeId, out pFactID) && pFactID == fact.ID)
                            continue;

                        else if (fact.IsPreferred)
                        {
                            // The preferred death fact is held in the variable birth and the cause
                            // of death in cause, so both are written after the other preferred
                            // facts and the cause can be nested under the death.
                            if (fact.FactTypeId == (int)FactTypeID.Death)
                                birth = fact;
                            else if (fact.FactTypeId == (int)FactTypeID.CauseOfDeath)
                                cause = fact;
                            else
                                WriteFact(1, fact);

                            // The first preferred fact of a type is recorded in factMaps.
                            if (pFactID == 0)
                                factMaps.Add((FactTypeID)fact.FactTypeId, fact.ID);
                        }

                        else
                            omittedFacts.Add(fact);
                    }

                    // With automatic reference numbers enabled and no ReferenceId fact present, a
                    // REFN is built from the person ID using the configured format.
                    if (FTM.Shared.Settings.Default.AutoRINPersonEnabled)
                    {
                        if (!factsList.Any(f => f.FactTypeId == (int)FactTypeID.ReferenceId))
                        {
                            string refn = string.Format(RINFormatInfo.AutoRINPersonFormat, person.ID);
                            WriteLine(1, @"REFN " + refn);
                        }
                    }


                    // The held death fact is written here, after all other preferred facts and
                    // before the cause.
                    if (birth != null)
                    {
                        WriteFact(1, birth);
                    }

                    // write cause fact
                    if (cause != null && birth != null && _gedDest < GedcomDest.Descendants)
                    {
                        wroteCause = true;
                        WriteLine(2, @"CAUS " + cause.Text);
                        if (cause.Private)
                            WriteLine(3, @"RESN privacy");
                    }

                    // write omitted facts
                    if (!wroteCause && cause != null)
                        WriteFact(1, cause);

                    // The deferred non-preferred facts come last, with sex facts skipped because
                    // SEX was written above.
                    foreach (IDbFact fact in omittedFacts)
                    {
                        if (_isCancelling)
                            break;

                        if (fact.FactTypeId == (int)FactTypeID.Sex)
                            continue;

                        WriteFact(1, fact);
                    }
                }

                // Note pointers are limited to the first five notes by WriteNoteXrefs.
                WriteNoteXrefs(1, DbGetNotes(person));

                if (_includeMedia)
                {
                    // The preferred photo gets a _PHOTO pointer only for the Ancestral destination
                    // or destinations from Direct on, and is queued for WriteMedia.
                    if (person.PreferredMediaFileId > 0)
                    {
                        if (_includePrivateMedia || !person.PreferredMediaFile.IsPrivate)
                        {
                            if (_gedDest == GedcomDest.Ancestral || _gedDest >= GedcomDest.Direct)
                            {
                                WriteLine(1, @"_PHOTO " + GetXRefMedia(person.PreferredMediaFileId));
                                if (!_mediaToExport.Contains(person.PreferredMediaFileId))
                                    _mediaToExport.Add(person.PreferredMediaFileId);
                            }
                        }
                    }

                    // All other media the person links to become OBJE pointers; private media only
                    // when _includePrivateMedia is set.
                    WriteMediaXrefs(1, person.MediaFilesIds(_includePrivateMedia));
                }
            }

            // The preferred family is written first as FAMS, then the others, skipping the
            // preferred one; in a partial export only relationships in the selection are linked.
            List<IDbRelationship> marriages = DbGetRelationships(person);
            if (marriages != null && marriages.Count > 0)
            {
                // Preferred Spouse/Family
                if (person.PreferredRelationshipId > 0)
                {
                    if (_doEntireFile || _relationships.ContainsKey(person.PreferredRelationshipId))
                        WriteLine(1, @"FAMS " + GetXRefFam(person.PreferredRelationshipId));
                }

                // Other Spouses/Families
                foreach (var rel in marriages)
                {
                    // skip preferred, already added
                    if (rel.ID == person.PreferredRelationshipId)
                        continue;

                    if (_doEntireFile || _relationships.ContainsKey(rel.ID))
                        WriteLine(1, @"FAMS " + GetXRefFam(rel.ID));
                }
            }

            var childRefs = DbGetChildRelationships(person);
            if (childRefs != null && childRefs.Count > 0)
            {
                // Preferred Relationship/Family
                var prefID = person.PreferredChildRelationship != null && person.PreferredChildRelationshipId > 0
                                ? person.PreferredChildRelationship.RelationshipId : 0;

                if (prefID > 0)
                {
                    if (_doEntireFile || _relationships.ContainsKey(prefID))
                        WriteLine(1, @"FAMC " + GetXRefFam(prefID));
                }

                // Other Relationships/Families
                foreach (var child in childRefs)
                {
                    // skip preferred, already added
                    if (child.RelationshipId == prefID)
                        continue;

                    if (_doEntireFile || _relationships.ContainsKey(child.RelationshipId))
                        WriteLine(1, @"FAMC " + GetXRefFam(child.RelationshipId));
                }
            }
        }

        /// <summary>
        /// Writes each nickname as an extra NAME line typed aka, preferred first, with its privacy
        /// flag, notes, citations and media; private nicknames are dropped unless private facts are
        /// included.
        /// </summary>
        private void WriteAkaFactAsName(IList<IDbFact> akaFacts)
        {
            var akaExtraList = akaFacts.Where(akaFact => IncludePrivateFacts || !akaFact.Private);

            foreach (var fact in akaExtraList.OrderByDescending(f => f.IsPreferred))
            {
                WriteLine(1, @"NAME " + fact.Text);

                WriteLine(2, @"TYPE aka");

                if (fact.Private)
                    WriteLine(2, @"RESN privacy");

                WriteNoteXrefs(2, fact.Notes);

                WriteSourceCitation(2, fact);

                WriteMediaXrefs(1, fact.MediaFilesIds(_includePrivateMedia));
            }
        }

        /// <summary>
        /// Writes each included nickname through the standard or FTW fact writer with default type
        /// info and isCustom false, so the fact type's own tag is used instead of EVEN.
        /// </summary>
        private void WriteAkaFactAsAlia(IList<IDbFact> akaFacts)
        {
            var akaExtraList = akaFacts.Where(akaFact => IncludePrivateFacts || !akaFact.Private);

            foreach (var fact in akaExtraList.OrderByDescending(f => f.IsPreferred))
            {
                if (_gedTarget == GedcomTarget.GedStandard)
                    WriteFactStandard(1, fact, FactTypeInfo.Default, false);
                else
                    WriteFactFTW(1, fact, FactTypeInfo.Default, false);
            }
        }

        /// <summary>
        /// Writes one FAM record per relationship, with partner and child pointers limited to
        /// exported people, and withholds facts, notes and media when a partner is living and
        /// living people are excluded.
        /// </summary>
        private void WriteFamilies()
        {
            if (_relationships != null)
            {
                string xrefFam;
                bool male; 
                bool female;
                bool living;

                List<IDbFact> facts;
                List<IDbFact> nonPrefacts;
                IDbPerson p;

                foreach (IDbRelationship rel in _relationships.Values)
                {
                    if (_isCancelling)
                        return;

                    NotifyIncrementedFamilies();
                    NotifyIncrementRecordsProcessed();

                    // A family counts as living as soon as either exported partner is living; the
                    // second partner is not checked once the first one is.
                    living = false; // Assume that this family is not living

                    xrefFam = GetXRefFam(rel.ID);
                    WriteLine(0, xrefFam + @" FAM");

                    // HUSB and WIFE are written only for partners that were exported, so a partial
                    // export never points at a missing INDI.
                    if (rel.Person1ID > 0 && CanProcessPerson((PersonID)rel.Person1ID))
                    {
                        male = true;
                        WriteLine(1, @"HUSB " + GetXRefInd(rel.Person1ID));

                        // get living status if male = true
                        if (!IncludeLivingPeople && !living)
                        {
                            p = _dbFrom.DbPersonManager.Get(rel.Person1ID);
                            if (p != null)
                            {
                                if (p.IsLiving(true))
                                    living = true;
                            }
                        }
                    }
                    else 
                        male = false;

                    if (rel.Person2ID > 0 && CanProcessPerson((PersonID)rel.Person2ID))
                    {
                        female = true;
                        WriteLine(1, @"WIFE " + GetXRefInd(rel.Person2ID));

                        // get living status if female = true
                        if (!IncludeLivingPeople && !living)
                        {
                            p = _dbFrom.DbPersonManager.Get(rel.Person2ID);
                            if (p != null)
                            {
                                if (p.IsLiving(true))
                                    living = true;
                            }
                        }
                    }
                    else
                        female = false;

                    var childList = DbGetChildRelationships(rel);
                    // Children are limited to people in _people, which the sort below needs for
                    // the _people[...] lookups.
                    var filteredChildList = childList == null ? null : childList.Where(a => _people.ContainsKey(a.PersonId)).ToList();
                    if (filteredChildList != null)
                    {
                        // Children are sorted by birth date with undated ones last: a dated x and
                        // undated y return -1, an undated x and dated y return 1, and two undated
                        // children compare equal.
                        filteredChildList.Sort((x, y) =>
                        {
                            string xbd = _people[x.PersonId].BirthDate;
                            string ybd = _people[y.PersonId].BirthDate;

                            if (ybd == null)
                                return xbd == null ? 0 : -1;

                            return xbd == null ? 1 : Date.CreateInstance(xbd).CompareTo(Date.CreateInstance(ybd));
                        });

                        foreach (var child in filteredChildList)
                        {
                            if (_isCancelling)
                                break;

                            // A child must also pass CanProcessPerson, meaning it was written as
                            // an individual.
                            if (CanProcessPerson((PersonID)child.PersonId))
                            {
                                WriteLine(1, @"CHIL " + GetXRefInd(child.PersonId));

                                // extended record types not recognized by gedcom standard will be custom defined
                                //
                                if (male)
                                {
                                    var nature = (RelationshipNature)child.Nature1;
                                    WriteLine(2, @"_FREL " + GetGedcomNatureName(nature));
                                }

                                if (female)
                                {
                                    var nature = (RelationshipNature)child.Nature2;
                                    WriteLine(2, @"_MREL " + GetGedcomNatureName(nature));
                                }

                            }
                        }
                    }

                    // if this family included living people then exit before outputting facts for this family (to protect living people)
                    if (!IncludeLivingPeople && living)
                        continue;

                    // process facts
                    //
                    facts = DbGetFacts(rel);

                    // Preferred facts are written first and non-preferred ones after; private
                    // facts are left out in both passes unless private facts are included.
                    if (facts != null)
                    {
                        nonPrefacts = new List<IDbFact>(facts.Count);

                        foreach (IDbFact fact in facts)
                        {
                            if (_isCancelling)
                                break;

                            if (!IncludePrivateFacts && fact.Private)
                                continue;

                            if (fact.IsPreferred)
                                WriteFact(1, fact);
                            else
                                nonPrefacts.Add(fact);
                        }


                        if (nonPrefacts.Count > 0)
                        {
                            foreach (IDbFact fact in nonPrefacts)
                            {
                                if (_isCancelling)
                                    break;

                                if (!IncludePrivateFacts && fact.Private)
                                    continue;

                                WriteFact(1, fact);
                            }
                        }
                    }

                    // Passes true so that, in gedz exports, these notes are held back instead of
                    // referenced.
                    WriteNoteXrefs(1, DbGetNotes(rel), true);

                    if (_includeMedia)
                        WriteMediaXrefs(1, rel.MediaFilesIds(_includePrivateMedia));
                }
            }
        }

        /// <summary>
        /// Chooses the writer for a fact: types above 1000 and a few built-in types are treated as
        /// custom, GedStandard always uses the standard writer, and the FTW target uses it only for
        /// names, titles, reference IDs, height and weight.
        /// </summary>
        private void WriteFact(int level, IDbFact fact)
        {
            FactTypeInfo factInfo = (FactTypeInfo)fact.FactType.FactClass;
            bool isCustom = (fact.FactTypeId > 1000
                             || fact.FactTypeId == (int)FactTypeID.Arrival
                             || fact.FactTypeId == (int)FactTypeID.Departure
                             || fact.FactTypeId == (int)FactTypeID.Web
                             || fact.FactTypeId == (int)FactTypeID.Nickname
            );


            if (
                   _gedTarget == GedcomTarget.FTW
                && (fact.FactTypeId == (int)FactTypeID.PersonName || fact.FactTypeId == (int)FactTypeID.Title || fact.FactTypeId == (int)FactTypeID.ReferenceId || fact.FactTypeId == (int)FactTypeID.FamilyReferenceId || fact.FactTypeId == (int)FactTypeID.Height || fact.FactTypeId == (int)FactTypeID.Weight)
               )
                WriteFactStandard(level, fact, factInfo, isCustom);
            else if (_gedTarget == GedcomTarget.GedStandard)
                WriteFactStandard(level, fact, factInfo, isCustom);
            else
                WriteFactFTW(level, fact, factInfo, isCustom);
        }

        /// <summary>
        /// Writes a fact as a FACT line with a TYPE, taken from the factType argument or else the
        /// fact type's name, followed by date, place, coordinates and attachments.
        /// </summary>
        private void WriteFact551(int level, IDbFact fact, string factType=null)
        {
            string typeDescription = string.IsNullOrEmpty(factType) ? fact.FactType.Name : factType;

            // Fact text is wrapped with CONC lines one level deeper when it is longer than
            // _maxTextLength or contains line breaks.
            WriteLine(level, string.Format(@"FACT {0}", WrapTextValue(level, fact.Text, false)));

            WriteLine(level + 1, string.Format(@"TYPE {0}", typeDescription));

            // DecodeDate is called twice here; a date that cannot be decoded writes no DATE line.
            if (fact.Date != null && fact.Date.DecodeDate() != null)
                WriteLine(level + 1, string.Format(@"DATE {0}", GetDateString(fact.Date.DecodeDate())));

            if (fact.Place != null && !string.IsNullOrEmpty(fact.Place.Name))
            {
                var pn = fact.Place.Name.DecodePlaceName();

                WriteLine(level + 1, string.Format(@"PLAC {0}", pn != null ? pn.ToString() : fact.Place.Name));

                WritePlaceCoords(level + 1, pn);
                
            }

            WriteFactAttachments(level + 1, fact);
        }
        
        /// <summary>
        /// Writes a fact under its own tag, or as EVEN with a TYPE for custom types, then date,
        /// place, coordinates, attachments and a privacy mark.
        /// </summary>
        private void WriteFactStandard(int level, IDbFact fact, FactTypeInfo info, bool isCustom)
        {
            if (isCustom)
            {
                WriteLine(level, string.Format(@"EVEN {0}", WrapTextValue(level, fact.Text, false)));

                string tdesc = fact.FactTypeId == (int)FactTypeID.Nickname ? @"aka" : fact.FactType.Name;
                WriteLine(level + 1, string.Format(@"TYPE {0}", tdesc));
            }
            else
            {
                bool y = false;

                // A birth, christening or death with no text, date or place is written as "1 DEAT
                // Y" and so on, which marks the event as known to have happened.
                if (string.IsNullOrEmpty(fact.Text) && fact.Date == null && fact.Place == null)
                {
                    if (fact.FactTypeId == (int)FactTypeID.Birth || fact.FactTypeId == (int)FactTypeID.Christening || fact.FactTypeId == (int)FactTypeID.Death)
                        y = true;
                }

                WriteLine(level, string.Format(@"{0} {1}", fact.FactType.Tag, y ? @"Y" : WrapTextValue(level, fact.Text, false)));
            }

            string date = fact.Date;
            if (date != null)   //skip evaluation overhead of decode unless there's data to decode
            {
                var d = date.DecodeDate();
                if (d != null)
                    WriteLine(level + 1, string.Format(@"DATE {0}", GetDateString(d)));
            }

            // The place is decoded into a PlaceName when possible so its coordinates can be
            // written; otherwise the raw name is written, trimmed.
            string place = fact.Place?.Name;
            if (!string.IsNullOrEmpty(place))
            {
                var pn = place.DecodePlaceName();

                WriteLine(level + 1, @"PLAC " + (pn != null ? pn.ToString().Trim() : place.Trim()));

                WritePlaceCoords(level + 1, pn);
            }

            // For the FTW target, height and weight facts get no notes, citations or media.
            if (_gedTarget == GedcomTarget.FTW && (fact.FactTypeId == (int)FactTypeID.Height || fact.FactTypeId == (int)FactTypeID.Weight)) { }
            else
                WriteFactAttachments(level + 1, fact);

            // The privacy mark is written even when private facts are included, so the reader can
            // still tell which facts are private.
            if (fact.Private)
                WriteLine(level + 1, @"RESN privacy");
        }

        /// <summary>
        /// Writes a fact in the FTW layout: custom types as an empty EVEN with a TYPE, nicknames as
        /// "TAG /text/", and other facts as a bare tag, with the text folded into the PLAC value.
        /// </summary>
        private void WriteFactFTW(int level, IDbFact fact, FactTypeInfo info, bool isCustom)
        {
            bool nameFact = false;

            if (isCustom)
            {
                // WriteLine trims the trailing space, so this line comes out as a bare EVEN.
                WriteLine(level, @"EVEN ");

                WriteLine(level + 1, string.Format(@"TYPE {0}", fact.FactType.Name));
            }
            else
            {
                if (fact.FactTypeId == (int)FactTypeID.Nickname)
                {
                    nameFact = true;
                    WriteLine(level, string.Format(@"{0} /{1}/", fact.FactType.Tag, WrapTextValue(level, fact.Text, false)));
                }
                else
                    WriteLine(level, string.Format(@"{0}", fact.FactType.Tag));
            }

            string date = fact.Date;
            if (date != null)   //skip evaluation overhead of decode unless there's data to decode
            {
                var d = date.DecodeDate();
                if (d != null)
                    WriteLine(level + 1, string.Format(@"DATE {0}", GetDateString(d)));
            }

            if (!nameFact)
            {
                string place = null;
                if (fact.Place != null && !string.IsNullOrEmpty(fact.Place.Name))
                {
                    var pn = fact.Place.Name.DecodePlaceName();
                    place = pn != null ? pn.ToString() : fact.Place.Name;
                }

                // Text and place are joined with a slash: "Farmer" with "Ohio" gives
                // "Farmer/Ohio", text alone gives "Farmer/", a place alone stays as it is, and
                // neither writes no PLAC line.
                if (!string.IsNullOrEmpty(place) && !string.IsNullOrEmpty(fact.Text))
                    place = fact.Text + @"/" + place;
                else if (string.IsNullOrEmpty(place) && string.IsNullOrEmpty(fact.Text))
                    place = null;
                else if (string.IsNullOrEmpty(place))
                    place = fact.Text + @"/";

                if (!string.IsNullOrEmpty(place))
                    WriteLine(level + 1, string.Format(@"PLAC {0}", place));
            }

            // Height and weight get no attachments for any target in this writer.
            if (fact.FactTypeId == (int)FactTypeID.Height || fact.FactTypeId == (int)FactTypeID.Weight) { }
            else
                WriteFactAttachments(level + 1, fact);
        }

        /// <summary>
        /// Returns the GEDCOM form of a date: text dates as they are, ranges as "BET x AND y", and
        /// other dates through _dateFormat, with the result uppercased and periods removed so that
        /// "Mar." becomes "MAR".
        /// </summary>
        private string GetDateString(IDate date)
        {
            if (date is TextDate)
                return date.ToString();

            string val = String.Empty;

            if (date is DateRange)
            {
                DateRange r = (DateRange)date;
                int? year = r.Begin.Year;
                int? month = r.Begin.Month;
                int? day = r.Begin.Day;
                DateModifier modInParseRange = r.Begin.Modifier;
                
                //if begin and end of range share year/month, drop them from the begin date
                if((modInParseRange&DateModifier.To) == 0)
                {
                    //compare year
                    if(year==r.End.Year)
                    {
                        year = null;
                        // Clearing these modifier bits along with the dropped year or month keeps
                        // the re-encoded begin date consistent with the parts it still has.
                        modInParseRange &= ~DateModifier.Through;

                        if (month == r.End.Month)
                        {
                            month = null;
                            modInParseRange &= ~DateModifier.Till;
                        }
                    }
                }
                Date newDate = Date.CreateInstance(SDNDate.Encode(year, month, day, modInParseRange));
           
                val = String.Format("BET {0} AND {1}", newDate, r.End);              
            }
            else
            {
                val = ((IFormattableEx)date).ToString(_dateFormat);
            }
            return val.ToUpper().Replace(".", "");
        }

        /// <summary>
        /// Writes a MAP block under the place only when both coordinates are known.
        /// </summary>
        private void WritePlaceCoords(int level, PlaceName pname)
        {
            if (pname != null)
            {
                if (pname.Latitude != null && pname.Longitude != null)
                {
                    WriteLine(level + 1, @"MAP");
                    // Coordinates are stored in radians and written in degrees with a hemisphere
                    // letter: a latitude of 0.7 gives N40.107 and a negative longitude gets W;
                    // InvariantCulture keeps the decimal point a period.
                    WriteLine(level + 2, string.Format(CultureInfo.InvariantCulture, "LATI {0}{1:0.####}", pname.Latitude >= 0 ? "N" : "S", Math.Abs(pname.Latitude.Value / Math.PI * 180)));
                    WriteLine(level + 2, string.Format(CultureInfo.InvariantCulture, "LONG {0}{1:0.####}", pname.Longitude >= 0 ? "E" : "W", Math.Abs(pname.Longitude.Value / Math.PI * 180)));
                }
            }
        }

        /// <summary>
        /// Writes the notes, citations and, when included, media of one fact at the given level; a
        /// null fact writes nothing.
        /// </summary>
        private void WriteFactAttachments(int level, IDbFact fact)
        {
            if (fact == null)
                return;

            WriteNoteXrefs(level, DbGetNotes(fact));

            WriteSourceCitation(level, fact);

            if (_includeMedia)
            {
                WriteMediaXrefs(level, fact.MediaFilesIds(_includePrivateMedia));
            }
        }

        /// <summary>
        /// Writes NOTE pointers for at most the first five notes. The counter increases before the
        /// private check, so skipped private notes still count toward the five.
        /// </summary>
        private void WriteNoteXrefs(int level, IList<IDbNote> notes, bool isRelationshipNotes=false)
        {
            if (notes != null && notes.Count > 0)
            {
                int counter = 0;

                foreach (IDbNote note in notes)
                {
                    if ((++counter) > 5)
                        return;

                    if (!IncludePrivateNotes && note.Private)
                        continue;

                    // In gedz exports, relationship notes are recorded for WriteNote to skip, not
                    // referenced here.
                    if (isRelationshipNotes && IsGedzExport)
                    {
                        if (!_notesToNotWrite.Contains(note.ID))
                            _notesToNotWrite.Add(note.ID);
                    }
                    else
                    {
                        string noteXRef = "";
                        // Research notes get the H xref prefix and other notes N, matching the
                        // xrefs WriteNote gives their records.
                        if (note.Category == ((int)NoteType.ResearchNote).ToString("D"))
                            noteXRef = GetResearchXRefNote(note.ID);
                        else
                            noteXRef = GetXRefNote(note.ID);

                        WriteLine(level, @"NOTE " + noteXRef);

                        // In partial exports each referenced note ID is remembered once, so
                        // WriteNotes can write exactly the records that are pointed at.
                        if (!_doEntireFile)
                        {
                            if (_notesXrefs == null)
                                _notesXrefs = new List<NoteID>();

                            if (!_notesXrefs.Contains((NoteID)note.ID))
                                _notesXrefs.Add((NoteID)note.ID);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes up to the first five notes inline as plain text converted from RTF, skipping
        /// private notes unless they are included.
        /// </summary>
        private void WriteInlineNotes(int level, IList<IDbNote> notes)
        {
            if (notes !=null && notes.Count > 0)
            {
                int counter = 0;
                foreach (IDbNote note in notes)
                {
                    if ((++counter) > 5)
                        return;

                    if (IncludePrivateNotes || !note.Private)
                        WriteInlineNotes(level, GetTextFromRtf(note.Text));
                }
            }
        }

        private void WriteInlineNotes(int level, string note)
        {
            if (!string.IsNullOrEmpty(note))
            {
                // Line breaks are normalized to \n first, so "a\r\nb\rc" splits into three lines.
                note = note.Replace("\r\n", "\n").Replace("\r", "\n"); // sanitize multiple line breaks;
                string[] noteLines = note.Split(new[] { "\n" }, StringSplitOptions.None);
                WriteInlineNotes(level, noteLines);
            }
        }

        /// <summary>
        /// Writes an empty NOTE line and puts the text on continuation lines one level deeper, the
        /// first as CONC and the rest as CONT.
        /// </summary>
        private void WriteInlineNotes(int level, string[] lines)
        {
            if (lines != null && lines.Length > 0)
            {
                WriteLine(level, @"NOTE");
                Write(WrapNoteText(level + 1, lines, true));
            }
        }

        /// <summary>
        /// Whole-file exports write every note; partial exports write only notes in _notesXrefs,
        /// and nothing if no record referenced one.
        /// </summary>
        private void WriteNotes()
        {
            if ((_notes == null || _notes.Count == 0) && _dbFrom.DbNoteManager.ObjectsCount == 0)
                return;

            if (!_doEntireFile)
            {
                if (_notesXrefs != null && _notesXrefs.Count > 0)
                {
                    foreach (var note in _notes ?? _dbFrom.DbNoteManager.EnumerateAllObjects())
                    {
                        if (_isCancelling)
                            return;

                        if (_notesXrefs.Contains((NoteID)note.ID))
                            WriteNote(note);
                    }
                }
            }
            else
            {
                foreach (var note in _notes ?? _dbFrom.DbNoteManager.EnumerateAllObjects())
                {
                    if (_isCancelling)
                        return;

                    WriteNote(note);
                }
            }
        }

        /// <summary>
        /// Writes one note record. Progress is counted before the private and gedz checks, so
        /// skipped notes still advance the counters.
        /// </summary>
        private void WriteNote(IDbNote note)
        {
            NotifyIncrementedNotes();
            NotifyIncrementRecordsProcessed();

            if (!IncludePrivateNotes && note.Private)
                return;

            if (_notesToNotWrite.Count > 0)
            {
                if (_notesToNotWrite.Contains(note.ID))
                    return;
            }

            string noteXRef = "";
            if (note.Category == ((int)NoteType.ResearchNote).ToString("D"))
                noteXRef = GetResearchXRefNote(note.ID);
            else
                noteXRef = GetXRefNote(note.ID);

            WriteLine(0, noteXRef + @" NOTE");

            string[] noteLines = null;

            try
            {
                _rtb.Clear();
                // Windows' RichTextBox refuses text that is not RTF; Mono's takes it and loses its line breaks.
                _rtb.Rtf = note.Text.StartsWith(@"{\rtf") ? note.Text : throw new ArgumentException("The note is not RTF.");
                // Lines from the RichTextBox hold the note's plain text without RTF formatting.
                noteLines = _rtb.Lines;
            }
            catch (Exception)
            {
                // If the text is not RTF or the control rejects it, the raw text is split into
                // lines instead.
                using (var reader = new StringReader(note.Text))
                {
                    List<string> list = new List<string>();
                    while(true)
                    {
                        string line = reader.ReadLine();
                        if (line == null)
                            break;
                        list.Add(line);
                    }

                    noteLines = list.ToArray();
                }
            }

            if (noteLines!=null && noteLines.Length > 0)
            {
                // Lines go at level 1 under the level-0 record, the first as "1 CONC" and the rest
                // as "1 CONT".
                Write(WrapNoteText(1, noteLines, true));
            }
        }

        /// <summary>
        /// Writes one SOUR citation per citation linked to the fact, either inline or as a pointer
        /// to a master source with its page, data, justification, footnotes, notes, media, quality
        /// and first web link.
        /// </summary>
        private void WriteSourceCitation(int level, IDbFact fact)
        {
            var sourceList = DbGetSources(fact);

            if (sourceList != null && sourceList.Count > 0)
            {
                IDbSourceLink link;
                string footnote;
                string footnoteAbbr;
                StringBuilder sbtrue;

                foreach (IDbSource source in sourceList)
                {
                    // Records the master source so a selected-items export writes its SOUR record
                    // later.
                    if (IncludeOnlySelectedItems)
                    {
                        if (!_listMasterSourcesUsed.Contains(source.MasterSourceID))
                            _listMasterSourcesUsed.Add(source.MasterSourceID);
                    }

                    link = DbGetSourceLink(source, fact);
                    // Footnotes are stored as RTF and turned into plain text; empty ones become
                    // null, so their tags are left out below.
                    footnote = source.Footnote.Length > 0 ? GetTextFromRtf(source.Footnote) : null;
                    footnoteAbbr = source.Abbreviated.Length > 0 ? GetTextFromRtf(source.Abbreviated) : null;

                    //Gedcom 5.5 provides just one field (line 3 level) for citations.
                    //So, the code is concatenating the information that was written in multiple fields.
                    //To make sure that the values is distinguished in the other programs that are reading this field, we are adding a caption in front.
                    sbtrue = new StringBuilder();
                    if (!string.IsNullOrEmpty(source.PageNumber))
                        sbtrue.AppendFormat("Details: {0}\n\n", source.PageNumber);
                    if (!string.IsNullOrEmpty(source.Comment))
                        sbtrue.AppendFormat("Citation Text: {0}\n\n", source.Comment);
                    // This reads link.Justification, so it relies on every cached citation having
                    // a matching link in _sourceLinks.
                    if (!string.IsNullOrEmpty(link.Justification))
                        sbtrue.AppendFormat("Justification: {0}\n\n", link.Justification);	
                    if (!string.IsNullOrEmpty(footnote))
                        sbtrue.AppendFormat("Footnote: {0}\n\n", footnote);
                    if (!string.IsNullOrEmpty(footnoteAbbr))
                    {
                        // The abbreviated footnote is added only when it differs from the full
                        // footnote or there is none.
                        if( (string.IsNullOrEmpty(footnote)  ) || (footnote != footnoteAbbr) )	
                        {
                            sbtrue.AppendFormat("Abbreviated Footnote: {0}\n\n", footnoteAbbr);	
                        }
                    }
                    string trueText = sbtrue.ToString();

                    IList<IDbWebLink> webLinks;

                    // A citation without a master source, outside a zip export, is written inline
                    // with its combined text on one line, line breaks turned into spaces.
                    if (source.MasterSourceID == 0 && !_createZipFile)
                    {
                        WriteLine(level, @"SOUR " + WrapTextValue(level, trueText.Replace("\n", " ").Trim() , false));    // Print inline source citation
                    }
                    else
                    {
                        // A zip export writes a bare SOUR line for a citation without a master
                        // source; any other citation points at its master source's record.
                        if (_createZipFile && source.MasterSourceID == 0)
                            WriteLine(level, @"SOUR ");
                        else
                            WriteLine(level, @"SOUR " + GetXRefSource(source.MasterSource.ID));

                        if (!string.IsNullOrEmpty(source.PageNumber))
                        {
                            // GedStandard writes the page on one line, with CRLF replaced by a
                            // space and lone LF removed; other targets keep each line, putting
                            // later lines on CONT lines.
                            if (_gedTarget == GedcomTarget.GedStandard)
                                WriteLine(level + 1, @"PAGE " + source.PageNumber.Replace("\r\n", " ").Replace("\n", ""));
                            else
                            {
                                var sourcePageLines = source.PageNumber.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                                WriteLine(level + 1, @"PAGE " + WrapNoteText(level + 2, sourcePageLines, false));
                            }
                        }

                        if (!string.IsNullOrEmpty(source.Comment))
                        {
                            WriteLine(level + 1, @"DATA");
                            var bodyText = source.Comment.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                            WriteLine(level + 2, @"TEXT " + WrapNoteText(level + 3, bodyText, false));
                        }
                    }

                    // Extension - if PID and IncludeGUID, create "APID"
                    if (_includeGUID && !string.IsNullOrEmpty(source.PID))
                    {
                        // Only a PID starting with "1," is used: "1,123::456" gives "_APID
                        // 123:456"; the code expects a "::" after the prefix.
                        int lastPos = source.PID.IndexOf("1,");
                        if (lastPos == 0)
                        {
                            int colonLastPos = source.PID.IndexOf("::", lastPos + 1);
                            WriteLine(level + 1, string.Format(@"_APID {0}:{1}", source.PID.Substring(2, colonLastPos - 2), source.PID.Substring(colonLastPos + 2)));
                        }
                    }

                    if (!string.IsNullOrEmpty(link.Justification))
                        WriteLine(level+1, @"_JUST " + WrapTextValue(level+1, link.Justification, false));

                    if (!string.IsNullOrEmpty(footnote))
                    {
                        // FTW gets the footnote as a NOTE line; other targets get the _FOOT
                        // extension tag.
                        if (_gedTarget == GedcomTarget.FTW)
                            WriteLine(level + 1, @"NOTE " + WrapTextValue(level + 1, footnote, false));
                        else
                            WriteLine(level+1, @"_FOOT " + WrapTextValue(level+1, footnote, false));
                    }

                    if (!string.IsNullOrEmpty(footnoteAbbr))
                        WriteLine(level + 1, @"_ABBR " + WrapTextValue(level + 1, footnoteAbbr, false));

                    // Source notes are left out for FTW; destinations from Descendants on and
                    // Ancestral get note pointers, the others inline text.
                    if (_gedTarget != GedcomTarget.FTW)
                    {
                        if (_gedDest >= GedcomDest.Descendants || _gedDest == GedcomDest.Ancestral)
                            WriteNoteXrefs(level + 1, DbGetNotes(source));
                        else
                            WriteInlineNotes(level + 1, DbGetNotes(source));
                    }

                    if (_includeMedia)
                    {
                        WriteMediaXrefs(level + 1, source.MediaFilesIds(_includePrivateMedia));
                    }

                    // The link's star rating becomes QUAY only when it is above zero.
                    if (link.Stars > 0)
                        WriteLine(level + 1, @"QUAY " + link.Stars.ToString());

                    // Only the first web link is exported, written both as _LINK and as a NOTE
                    // with the same URL.
                    webLinks = source.WebLinks;
                    if (webLinks != null && webLinks.Count > 0)
                    {
                        WriteLine(level + 1, @"_LINK " + webLinks[0].Url);
                        WriteLine(level + 1, @"NOTE " + webLinks[0].Url);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the master source's fields into template data so the shared source formatter can
        /// render its title and footnote.
        /// </summary>
        private MyFamily.Shared.Data.Source CreateMasterSourceFormatter(IDbMasterSource master)
        {
            MasterSourceData mData = new MasterSourceData();
            mData.ID = (SourceID)master.ID;
            mData.RepositoryID = (RepositoryID)master.RepositoryID;
            mData.Title = master.Title;
            mData.Author = master.Author;
            mData.PublisherName = master.PublisherName;
            mData.PublisherLocation = master.PublisherLocation;
            mData.PublishDate = master.PublishDate;
            mData.CallNumber = master.CallNumber;
            mData.Comment = master.Comments;
            mData.PID = (SourceID)master.PID;

            return new MyFamily.Shared.Data.Source(new TemplatizedSourceData((SourceData)null, (TemplateData)null, mData))
            {
                Data = (object[])master.TemplateData,
                TemplateId = master.SourceType
            };
        }

        /// <summary>
        /// Writes one SOUR record per master source, skipping ones no citation used in
        /// selected-items exports, with title, author, publication, repository pointer, notes and
        /// media.
        /// </summary>
        private void WriteMasterSources()
        {
            if ((_masterSources!=null && _masterSources.Count>0) || _dbFrom.DbMasterSourceManager.ObjectsCount > 0)
            {
                TemplatizedSourceFormatInfo format = new TemplatizedSourceFormatInfo();
                // Clearing Trailing leaves the formatter's trailing text off the rendered title
                // and footnote.
                format.Options &= ~RtfFormatInfo.FormatOptions.Trailing;

                StringBuilder sb;
                string title, footnote;
                string bodyText;

                foreach (var master in _masterSources ?? _dbFrom.DbMasterSourceManager.EnumerateAllObjects())
                {
                    if (IncludeOnlySelectedItems)
                    {
                        if (!_listMasterSourcesUsed.Contains(master.ID))
                            continue;
                    }

                    NotifyIncrementedSources();
                    NotifyIncrementRecordsProcessed();

                    WriteLine(0, GetXRefSource(master.ID) + @" SOUR");

                    // Only PIDs starting with "1," get an _APID line, written as the rest of the
                    // PID after that prefix.
                    if (_includeGUID && !string.IsNullOrEmpty(master.PID) && master.PID.IndexOf("1,") == 0)
                       WriteLine(1, string.Format(@"_APID {0}", master.PID.Substring(2))); 

                    if (!string.IsNullOrEmpty(master.Author))
                        WriteLine(1, @"AUTH " + WrapTextValue(1, master.Author, false));

                    var msource = CreateMasterSourceFormatter(master);

                    title = msource.ToString(format);
                    if (!string.IsNullOrEmpty(title))
                        WriteLine(1, @"TITL " + WrapTextValue(1, title, false));

                    // Publisher parts become one PUBL value such as "Name: X; Location: Y; ";
                    // WriteLine trims the final space.
                    sb = new StringBuilder();
                    if (!string.IsNullOrEmpty(master.PublisherName))
                        sb.AppendFormat("Name: {0}; ", master.PublisherName);

                    if (!string.IsNullOrEmpty(master.PublisherLocation))
                        sb.AppendFormat("Location: {0}; ", master.PublisherLocation);

                    if (!string.IsNullOrEmpty(master.PublishDate))
                        sb.AppendFormat("Date: {0}; ", master.PublishDate);

                    if (sb.Length>0)
                        WriteLine(1, @"PUBL " + WrapTextValue(1, sb.ToString(), false));

                    WriteRepoCitation(1, master);

                    // Write master source notes
                    bodyText = master.Comments;
                    // For template-based sources, the FRN-formatted footnote is put before the
                    // comments, separated by a blank line, and the result is written as an inline
                    // note.
                    footnote = msource.ToString("FRN", format);
                    if (master.SourceType > 0 && !string.IsNullOrEmpty(footnote))
                    {
                        if (!string.IsNullOrEmpty(bodyText))
                            bodyText = footnote + "\n\n" + bodyText;
                        else
                            bodyText = footnote;
                    }
                    WriteInlineNotes(1, bodyText);

                    if (_includeMedia)
                    {
                        WriteMediaXrefs(1, master.MediaFilesIds(_includePrivateMedia));
                    }

                }
            }
        }

        /// <summary>
        /// Writes the repository pointer and call number, and records the repository for
        /// selected-items exports; masters with repository ID 0 or less get nothing.
        /// </summary>
        private void WriteRepoCitation(int level, IDbMasterSource mSource)
        {
            if (mSource != null && mSource.RepositoryID > 0)
            {
                if (IncludeOnlySelectedItems)
                {
                    if (!_listReposUsed.Contains(mSource.RepositoryID))
                        _listReposUsed.Add(mSource.RepositoryID);
                }

                WriteLine(level, @"REPO " + GetXRefRepo(mSource.RepositoryID));
                if (!string.IsNullOrEmpty(mSource.CallNumber))
                    WriteLine(level + 1, @"CALN " + WrapTextValue(level+1, mSource.CallNumber, false));
            }
        }

        /// <summary>
        /// Writes one REPO record per repository that is used or, in whole-file exports, every
        /// repository. NAME, ADDR, EMAIL and PHON are written even when empty, becoming bare tags
        /// once WriteLine trims them.
        /// </summary>
        private void WriteRepositories()
        {
            if ((_repositories != null && _repositories.Count > 0) || _dbFrom.DbRepositoryManager.ObjectsCount > 0)
            {
                foreach (var repo in _repositories ?? _dbFrom.DbRepositoryManager.EnumerateAllObjects())
                {
                    if (IncludeOnlySelectedItems)
                    {
                        if (!_listReposUsed.Contains(repo.ID))
                            continue;
                    }

                    NotifyIncrementedRepositories();
                    NotifyIncrementRecordsProcessed();

                    WriteLine(0, GetXRefRepo(repo.ID) + @" REPO");
                    WriteLine(1, @"NAME " + WrapTextValue(1, repo.Name, false));

                    WriteLine(1, @"ADDR " + WrapAddressValue(1, repo.Address));

                    WriteLine(1, @"EMAIL " + WrapTextValue(1, repo.Email, false));
                    WriteLine(1, @"PHON " + WrapTextValue(1, repo.Phone, false));
                }
            }
        }

        /// <summary>
        /// Writes one OBJE pointer per media ID and queues each ID once for WriteMedia; the long ID
        /// is narrowed to int for the xref.
        /// </summary>
        private void WriteMediaXrefs(int level, IList<long> media)
        {
            if (!_includeMedia)
                return;

            if (media != null && media.Count > 0)
            {
                foreach (long mID in media)
                {
                    if (!_mediaToExport.Contains(mID))
                        _mediaToExport.Add(mID);

                    WriteLine(level, @"OBJE " + GetXRefMedia((int)mID));
                }
            }
        }

        /// <summary>
        /// Writes one OBJE record per exported media file. In zip exports existing files are queued
        /// with unique names and the FILE line holds only that name; otherwise it holds the
        /// resolved path.
        /// </summary>
        private void WriteMedia()
        {
            if (!_includeMedia)
                return;

            int count = _media != null ? _media.Count : _dbFrom.DbMediaFileManager.ObjectsCount;

            if (count <= 0)
                return;

            string mediaPath;

            string path = ".\\";
            string file;
            string ext = null;
            
            // The media directory beside the data file is created if needed, even when no file
            // ends up in it.
            string destDir = GetMediaDirectory(_outputDataFile);
            if (!Directory.Exists(destDir))
                Directory.CreateDirectory(destDir);

            if (_createZipFile)
            {
                path = "";
            }

            foreach (var mediaFile in _media ?? _dbFrom.DbMediaFileManager.EnumerateAllObjects())
            {
                if (_isCancelling)
                    return;

                // Selected-items exports skip media no written record referenced.
                if (IncludeOnlySelectedItems)
                {
                    if (!_mediaToExport.Contains(mediaFile.ID))
                        continue;
                }

                if (!_includePrivateMedia && mediaFile.IsPrivate)
                {
                    continue;
                }

                ext = null;

                // The path sits at index 1 of the media data; a leading "~\" makes it relative to
                // the original media directory, so "~\photos\a.jpg" resolves to that directory
                // plus "photos\a.jpg".
                mediaPath = ((object[])mediaFile.Data)[1] as string;
                if (mediaPath.IndexOf(@"~\").Equals(0))
                    mediaPath = Path.Combine(_origMediaDirectory, mediaPath.Substring(2));

                file = Path.GetFileName(mediaPath);
                // Only files that exist on disk are added to a zip export; missing ones keep their
                // resolved path on the FILE line.
                if (_createZipFile && File.Exists(mediaPath))
                {
                    if (_mediaFilesToZip == null)
                        _mediaFilesToZip = new Dictionary<string, (string, long?)>(Convert.ToInt32(count));

                    file = Path.GetFileName(mediaPath);
                    ext = Path.GetExtension(mediaPath);

                    string name = Path.GetFileNameWithoutExtension(mediaPath);

                    int dup = 0;
                    // Repeated file names get a counter: a second "a.jpg" becomes "a-1.jpg" and a
                    // third "a-2.jpg", so each entry in the zip has its own name.
                    while (_mediaFilesToZip.ContainsKey(file))
                    {
                        file = string.Format("{0}-{1}{2}", name, ++dup, ext);
                    }
                    // record file name mapped to actual path
                    _mediaFilesToZip.Add(file, (mediaPath, mediaFile.WatermarkId));

                    // prepend reference path
                    mediaPath = path + file;
                }

                WriteLine(0, GetXRefMedia(mediaFile.ID) + @" OBJE");
                if (_includeGUID && mediaFile.Guid != Guid.Empty)
                    WriteLine(1, @"_GUID " + mediaFile.Guid.ToString());

                WriteLine(1, @"FILE " + mediaPath);

                // Without a zip entry, the extension is taken from the path written on the FILE
                // line.
                if (ext == null)
                    ext = Path.GetExtension(mediaPath);

                // FORM holds the extension without its dot, such as "jpg"; a file without an
                // extension gives a bare FORM line.
                WriteLine(2, @"FORM " + ext.TrimStart(new char[] { '.' }));

                if (!string.IsNullOrEmpty(mediaFile.Caption))
                    WriteLine(2, @"TITL " + mediaFile.Caption);

                // The Ancestral destination gets the file date and description as _DATE and _TEXT,
                // while destinations from Descendants on get standard DATE and TEXT; other
                // destinations get neither.
                if (_gedDest==GedcomDest.Ancestral)
                {
                    if (!string.IsNullOrEmpty(mediaFile.FileDate))
                    {
                        WriteLine(2, @"_DATE " + mediaFile.FileDate);
                    }

                    if (mediaFile.Description != null && mediaFile.Description.Length > 0)
                    {
                        WriteLine(2, @"_TEXT " + WrapTextValue(2, mediaFile.Description, false));
                    }                        
                }
                else if (_gedDest >= GedcomDest.Descendants)
                {
                    if (!string.IsNullOrEmpty(mediaFile.FileDate))
                    {
                        WriteLine(2, @"DATE " + mediaFile.FileDate);
                    }

                    if (mediaFile.Description != null && mediaFile.Description.Length > 0)
                    {
                        WriteLine(2, @"TEXT " + WrapTextValue(2, mediaFile.Description, false));
                    }                        
                }

                if (mediaFile.IsPrivate)
                {
                    WriteLine(1, @"_PRIV");
                }

                WriteNoteXrefs(1, DbGetNotes(mediaFile));

                NotifyIncrementedMedia();
                NotifyIncrementRecordsProcessed();
            }
        }

        /// <summary>
        /// Formats one GEDCOM line as "level value", for example "2 DATE 1900", and indents it two
        /// spaces per level when _makeEasyToRead is set.
        /// </summary>
        private void WriteLine(int level, string value)
        {
            string outputString;

            if (_makeEasyToRead)
            {
                // Trimming also removes the trailing newline that wrapped values end with, so a
                // value ending in continuation lines does not leave a blank line.
                outputString = string.Format(@"{0}{1} {2}{3}", "".PadLeft(level * 2), level, value.Trim(), Environment.NewLine);
            }
            else
            {
                outputString = string.Format(@"{0} {1}{2}", level, value.Trim(), Environment.NewLine);
            }

            Write(outputString);
        }

        /// <summary>
        /// Empty values are skipped, so an empty wrapped note writes nothing.
        /// </summary>
        private void Write(string value)
        {
            if (string.IsNullOrEmpty(value))
                return;

            _outWriter.Write(value);
        }

        private string GetXRefInd(int id)
        {
            return GetXRef('I', id);
        }

        private string GetXRefFam(int id)
        {
            return GetXRef('F', id);
        }

        private string GetXRefMedia(int id)
        {
            return GetXRef('M', id);
        }

        private string GetXRefNote(int id)
        {
            return GetXRef('N', id);
        }

        private string GetResearchXRefNote(int id)
        {
            return GetXRef('H', id);
        }

        private string GetXRefSource(int id)
        {
            return GetXRef('S', id);
        }

        private string GetXRefRepo(int id)
        {
            return GetXRef('R', id);
        }

        private string GetXRefMediaDesc(int id)
        {
            return GetXRef(@"MD", id);
        }

        private string GetXRef(char prefix, int id, int padLength=0)
        {
            return GetXRef(prefix.ToString(), id, padLength);
        }

        private string GetXRef(string prefix, int id, int padLength = 0)
        {
            return string.Format(@"@{0}{1}@", prefix,
                padLength > 0 ? id.ToString().PadLeft(padLength, '0') : id.ToString());
        }

        private string GetIndentation(int level)
        {
            return "".PadLeft(level * 2);
        }

        private string GetTextFromRtf(string rtf)
        {
            return MyFamily.Shared.Data.RtfUtils.RtfToText(rtf, false);
        }

        /// <summary>
        /// Splits text on line breaks and puts every line, including the first, on its own CONT
        /// line one level down, each cut to _maxTextLength; the result starts with a newline so the
        /// tag line keeps no value.
        /// </summary>
        private string WrapTextByCont(int level, string text)
        {
            string[] lines = text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            string indent = _makeEasyToRead ? GetIndentation(level + 1) : "";

            StringBuilder sb = new StringBuilder(Environment.NewLine);
            foreach (var line in lines)
            {
                if (line.Length > _maxTextLength)
                    sb.AppendLine(string.Format(@"{0}{1} CONT {2}", indent, level + 1, line.Substring(0, _maxTextLength)));
                else
                    sb.AppendLine(string.Format(@"{0}{1} CONT {2}", indent, level + 1, line));
            }

            return sb.ToString();
        }

        /// <summary>
        /// For 5.5.1, addresses up to _maxTextLength are returned as they are and longer ones as
        /// CONT lines. For 5.5.5 the line breaks become spaces and the text is cut into up to three
        /// 60-character ADR lines: a 130-character address gives ADR1, ADR2 and a 10-character
        /// ADR3.
        /// </summary>
        private string WrapAddressValue(int level, string addressText)
        {
            if (string.IsNullOrEmpty(addressText))
                return addressText;

            if (!GEDCOM555)
            {
                if(addressText.Length <= _maxTextLength)
                    return addressText;

                return WrapTextByCont(level, addressText);
            }

            string text = addressText.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
            string indent = _makeEasyToRead ? GetIndentation(level + 1) : "";
            StringBuilder sb = new StringBuilder(Environment.NewLine);

            for (int i = 0; i < _addrLineMaxCount; ++i)
            {
                int pos = _maxAddressLength * i;
                if (pos >= text.Length)
                    break;

                int len = Math.Min(text.Length - pos, _maxAddressLength);

                var line = text.Substring(pos, len);

                sb.AppendLine(string.Format(@"{0}{1} ADR{2} {3}", indent, level + 1, i + 1, line.Trim()));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns text unchanged when it fits and has no line breaks. Otherwise breaks become
        /// spaces and the text is split into chunks of about _maxTextLength on CONC lines, one
        /// level deeper for non-notes; the first chunk stays on the caller's line.
        /// </summary>
        private string WrapTextValue(int level, string text, bool isNote)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // In case our incoming text wasn't already stripped of newlines
            string cleaned = text.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");

            if(text.Length <= _maxTextLength && cleaned==text)
                return text;

            text = cleaned;

            if (!isNote)
                ++level;

            string indent = _makeEasyToRead ? GetIndentation(level) : "";

            int length = text.Length;
            StringBuilder sb = new StringBuilder(length);

            string val;
            int subLength;

            int pos = 0;
            while (pos < length)
            {
                subLength = _maxTextLength;
                if (pos + subLength < length)
                {
                    // The cut moves back while the character at it or just before it is a space,
                    // so no CONC piece begins or ends with a space that a reader could drop.
                    while (subLength > 0 && (text[pos + subLength].Equals(' ') || text[pos + subLength - 1].Equals(' ')))
                        --subLength;

                    // If the whole window is spaces, the cut only avoids a trailing space, and
                    // failing that the text is cut at exactly _maxTextLength characters.
                    if (subLength < 1)
                    {
                        subLength = _maxTextLength;
                        while (subLength > 0 && text[pos + subLength - 1].Equals(' '))
                            --subLength;

                        if (subLength < 1)
                            subLength = _maxTextLength;
                    }

                    val = text.Substring(pos, subLength);
                }
                else
                    val = text.Substring(pos);

                sb.Append(val);
                pos += subLength;

                if (pos < length)
                    sb.Append(string.Format(@"{0}{1}{2} CONC ", Environment.NewLine, indent, level));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds continuation lines for multi-line text: each trimmed line is wrapped with
        /// WrapTextValue, later lines go on CONT lines, and a run of blank lines after the first
        /// collapses into one empty CONT line.
        /// </summary>
        private string WrapNoteText(int level, string[] lines, bool isNote)
        {
            if (lines == null || lines.Length < 1)
                return string.Empty;

            StringBuilder sb = new StringBuilder();

            string indent = _makeEasyToRead ? GetIndentation(level) : "";

            string line;
            string ln;
            bool addCont = false;

            for (int i = 0; i < lines.Length; ++i )
            {
                line = lines[i].Trim();
                if (line.Length == 0 && i > 0)
                {
                    if (!addCont)
                    {
                        sb.Append(string.Format(@"{0}{1}{2} CONT", Environment.NewLine, indent, level));
                        addCont = true;
                    }
                }
                else
                {
                    ln = WrapTextValue(level, line, true);

                    // For notes the first line becomes its own "level CONC text" line, written
                    // right after the record line; otherwise it continues the caller's tag, as in
                    // "PAGE text".
                    if (i == 0)
                    {
                        if (isNote)
                            sb.AppendFormat(@"{0}{1} CONC {2}", indent, level, ln);
                        else
                            sb.Append(ln);
                    }
                    else
                    {
                        sb.Append(string.Format(@"{0}{1}{2} CONT {3}", Environment.NewLine, indent, level, ln));
                    }
                    addCont = false;
                }
            }

            // The closing newline ends the last line when the text is written with Write;
            // WriteLine callers lose it to trimming.
            sb.Append(Environment.NewLine);

            return sb.ToString();
        }

        /// <summary>
        /// The name GedcomChildRel.GetRel reads back for a nature: the first declared of its names
        /// (ToString may give any of them), and "Unknown" for a family membership.
        /// </summary>
        private static string GetGedcomNatureName(RelationshipNature nature)
        {
            if (nature == RelationshipNature.FamMembership)
                return "Unknown";
            // Searches the enum's public static fields in declaration order and takes the first
            // whose value equals the nature; First throws if no field matches.
            return typeof(RelationshipNature).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .First(field => nature.Equals(field.GetValue(null))).Name;
        }

        #endregion Methods

        /// <summary>
        /// Overrides in parent class
        /// </summary>
        protected override bool STAModeUsingDBFrom => true;
    }
}
