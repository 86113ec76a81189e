/*
 * Imports GEDCOM sources into the tree database. Process handles a level-0 SOUR record: it finds
 * or creates the master source for its xref, fills it from the subordinate lines and saves it.
 * ProcessCitation handles a SOUR line under a record. It finds the master source by xref, or by a
 * hash of the line's text. It reuses any citation with the same master, page, text and note, and
 * links the citation to the record. ProcessLine uses _isCitation to decide whether a tag fills
 * master-source fields or citation fields. The provider's dictionaries, and the static _lastObject
 * and _linkedSources, carry state across instances.
 */
using System.Collections.Generic;
using FTM.Data.DB;
using SharedFTMSecure;

namespace FTM.Import
{
    /// <summary>
    /// SOUR records become master sources, with their repository; SOUR lines under facts and records
    /// become citations of those sources, linked to what they support.
    /// </summary>
    internal class GedcomSource : GedcomRecord
    {
        /// <summary>The import source of files from Ancestry.com trees.</summary>
        internal const ImportSource Ancestry = ImportSource.AncestryDotComTrees;

        /// <summary>The record the last citations were linked to, and those links by citation.</summary>
        internal static IDbDataObject _lastObject;
        /// <summary>
        /// Static, so shared by every instance. It is replaced whenever a different record arrives,
        /// so duplicate links are skipped only among consecutive citations of the same record.
        /// </summary>
        internal static Dictionary<string, IDbSourceLink> _linkedSources = new Dictionary<string, IDbSourceLink>();

        private IDbMasterSource _master;
        private bool _isCitation;
        private string _page;
        private string _text;
        private string _note;
        private readonly List<GedcomLine> _citationLines = new List<GedcomLine>();

        /// <summary>Imports a level-0 SOUR record into its master source.</summary>
        public void Process(GedcomLine line, GedcomImportProvider provider, IDbDataObject dbObject)
        {
            // A record with no xref of either kind logs an error, and nothing is created or saved.
            if (!line.IsXRef && !line.HasXRef)
            {
                provider.LogError(line.LineNum, GedcomErrCode.SourceNoXRef);
                return;
            }

            // The master may already exist, made earlier by a citation that pointed to this xref.
            // The record then fills it in, and it is saved only after the lines have set its
            // fields.
            _master = GetMasterSource(line.XRef, provider);
            ProcessLines(line, provider);
            provider.FtmDatabase.DbMasterSourceManager.SaveObject(_master);
        }

        /// <summary>Imports a SOUR line under a record as a citation linked to dbObject.</summary>
        public void ProcessCitation(GedcomLine line, GedcomImportProvider provider, IDbDataObject dbObject)
        {
            // This must be set before ProcessLines, so that TEXT, NOTE and OBJE lines fill
            // citation fields and do not change the master source.
            _isCitation = true;
            if (line.HasXRef)
                _master = GetMasterSource(line.XRef, provider);
            else
            {
                // A SOUR line with no pointer is keyed by a hash of its text. Two such lines with
                // the same text share one master source, which is saved at once and recorded under
                // that hash.
                string key = HashUtil.GetHash(line.Text);
                if (provider._sourceHash.TryGetValue(key, out MasterSourceID id))
                    _master = provider.FtmDatabase.DbMasterSourceManager.Get((int)id);
                else
                {
                    _master = provider.FtmDatabase.DbMasterSourceManager.CreateMasterSource();
                    _master.Title = line.Text;
                    provider.FtmDatabase.DbMasterSourceManager.SaveObject(_master);
                    provider._sourceHash[key] = (MasterSourceID)_master.ID;
                }
            }

            ProcessLines(line, provider);

            // For example, the same master and page with different TEXT gives a different key and
            // so a new citation. An identical line reuses the first citation found.
            string citationKey = HashUtil.GetHash($"{_master.ID}|{_page}|{_text}|{_note}");
            IDbSource citation;
            bool isNew = !provider._sourceCitationHash.TryGetValue(citationKey, out SourceID citationId);
            if (isNew)
            {
                citation = provider.FtmDatabase.DbCitationManager.CreateSource();
                citation.MasterSourceID = _master.ID;
                citation.PageNumber = _page;
                citation.Comment = _text;
                provider.FtmDatabase.DbCitationManager.SaveObject(citation);
                provider._sourceCitationHash[citationKey] = (SourceID)citation.ID;
                // Notes and media objects are attached only when the citation is created. A reused
                // citation keeps those of its first occurrence.
                foreach (GedcomLine citationLine in _citationLines)
                {
                    if (citationLine.IsNote)
                        provider.ImportNote(citationLine, citation);
                    else
                        provider.ImportMediaObject(citationLine, citation);
                }
            }
            else
                citation = provider.FtmDatabase.DbCitationManager.Get((int)citationId);

            // With no record, the citation is still created or found, but it is not linked to
            // anything.
            if (dbObject == null)
                return;
            // This compares references, so a different object for the same record starts a fresh
            // link set.
            if (_lastObject != dbObject)
            {
                _lastObject = dbObject;
                _linkedSources = new Dictionary<string, IDbSourceLink>();
            }
            if (!_linkedSources.ContainsKey(citationKey))
                _linkedSources[citationKey] = provider.FtmDatabase.DbCitationLinkManager.AddSource(dbObject, citation);
        }

        /// <summary>
        /// An unknown xref gets a new master whose ID is recorded right away, before its fields are
        /// set. The master is not saved here.
        /// </summary>
        private static IDbMasterSource GetMasterSource(string xref, GedcomImportProvider provider)
        {
            if (provider._sourceXRefs.TryGetValue(xref, out MasterSourceID id))
                return provider.FtmDatabase.DbMasterSourceManager.Get((int)id);
            IDbMasterSource master = provider.FtmDatabase.DbMasterSourceManager.CreateMasterSource();
            provider._sourceXRefs[xref] = (MasterSourceID)master.ID;
            return master;
        }

        /// <summary>Adds the text of a TEXT or NOTE line of the source record to its comments, on a line of its own.</summary>
        private void AddComments(string text) =>
            _master.Comments = string.IsNullOrEmpty(_master.Comments) ? text : _master.Comments + "\r\n" + text;

        internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider)
        {
            switch (line.Tag)
            {
                // Citation
                case "PAGE":
                    _page = line.Text;
                    return true;
                // The lines under DATA, such as TEXT and DATE, go through this same switch.
                case "DATA":
                    ProcessLines(line, provider);
                    return true;
                case "QUAY":
                case "EVEN":
                    return true;

                // Source record
                case "TITL":
                case "TITLE":
                    _master.Title = line.Text;
                    return true;
                case "AUTH":
                case "AUTHOR":
                    _master.Author = line.Text;
                    return true;
                case "PUBL":
                case "PUBLICATION":
                    _master.PublisherName = line.Text;
                    return true;
                // The call number is copied even when no repository results.
                case "REPO":
                case "REPOSITORY":
                    var repository = new GedcomRepository();
                    repository.ProcessCitation(line, provider);
                    if (repository.Repository != null)
                        _master.RepositoryID = repository.Repository.ID;
                    _master.CallNumber = repository.CallNumber;
                    return true;
                case "ABBR":
                case "REFN":
                case "RIN":
                case "CHAN":
                case "_UID":
                    return true;

                // Both
                case "TEXT":
                    // In a citation a later TEXT replaces an earlier one; in a record each TEXT is
                    // appended.
                    if (_isCitation)
                        _text = line.Text;
                    else
                        AddComments(line.Text);
                    return true;
                case "DATE":
                    return true;
                case "NOTE":
                    // A pointer to a known note uses that note's text. An unknown pointer falls
                    // back to the line's own text.
                    if (!_isCitation)
                        AddComments(line.HasXRef && provider._noteTexts.TryGetValue(line.XRef, out string note) ? note : line.Text);
                    else
                    {
                        _note = line.Text;
                        _citationLines.Add(line);
                    }
                    return true;
                case "OBJE":
                case "OBJECT":
                    if (!_isCitation)
                        provider.ImportMediaObject(line, _master);
                    else
                        _citationLines.Add(line);
                    return true;
                // False means the tag is not handled here.
                default:
                    return false;
            }
        }
    }
}
