/*
 * Imports master sources and attaches source citations to facts. The constructor wraps data XML
 * and immediately fills a master source found or created through the provider's _sourceXRefs map.
 * ProcessSourceCitation uses the same map, so citations and their master source meet on the same
 * integer ID whichever arrives first. ProcessSourceCitation builds or reuses a citation by content
 * hash and links it to the given fact, using static state to avoid linking one citation twice to
 * the same fact in a row.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using FTM.Data.DB;
using FTM.Data.NextDB;
using SharedFTMSecure;

namespace FTM.Import {
  /// <summary>
  /// Parsing data XML for master sources and source citations
  /// </summary>
  internal class XMLParseSource {
    private XMLImportProvider _importProvider;
    private IDbMasterSource _source;
    private int _nID;
    private string _xml;

    public XMLParseSource(XMLImportProvider importProvider, int nID, string xml) {
      _importProvider = importProvider;
      _nID = nID;
      _xml = "<data>" + xml + "</data>";
      Process();
    }
    private void Process() {
      if (_importProvider._sourceXRefs.TryGetValue(_nID, out var xSourceId)) {
        _source = _importProvider.FtmDatabase.DbMasterSourceManager.Get((int)xSourceId);
      } else {
        _source = _importProvider.FtmDatabase.DbMasterSourceManager.CreateMasterSource();
        _importProvider._sourceXRefs.Add(_nID, (MasterSourceID)_source.ID);
      }
      XmlDocument xDoc = new XmlDocument();
      try {
        xDoc.LoadXml(_xml);
        StringBuilder sb = new StringBuilder(); // source quality and source medium go into the master source comments
        XmlNode xNode = xDoc.FirstChild; // 'data'
        xNode = xNode.FirstChild;

        while (xNode != null) {
          if (xNode.Name == "note") {
            // Each note replaces Comments, so only the last note element is kept.
            var note = new XMLParseNote(xNode);
            _source.Comments = note.NoteText;
          } else if (xNode.Name == "object") {
            var xpo = new XMLParseObject(_importProvider, _source, xNode);
          } else if (xNode.Name == "title") {
            _source.Title = xNode.InnerText;
          } else if (xNode.Name == "author") {
            _source.Author = xNode.InnerText;
          } else if (xNode.Name == "publisher") {
            _source.PublisherName = xNode.InnerText;
          } else if (xNode.Name == "callnumber") {
            _source.CallNumber = xNode.InnerText;
          } else if (xNode.Name == "ftmSourceLocation" || xNode.Name == "repository") {
            // Repository references use the lower-cased text as key in the map XMLParseRepository
            // fills with ID strings, so matching text reuses that repository. Otherwise a
            // repository named with the original text is created and saved at once.
            if (!_importProvider._repoXRefs.TryGetValue(xNode.InnerText.ToLower(), out var xRepoId)) {
              IDbRepository repo = _importProvider.FtmDatabase.DbRepositoryManager.CreateRepository();
              xRepoId = (RepositoryID)repo.ID;
              repo.Name = xNode.InnerText;
              _importProvider.FtmDatabase.DbRepositoryManager.SaveObject(repo);
              _importProvider._repoXRefs.Add(xNode.InnerText.ToLower(), xRepoId);
            }
            _source.RepositoryID = (int)xRepoId;
          } else if (xNode.Name == "ftmSourceQuality") {
            sb.AppendLine("Source Quality: " + xNode.InnerText);
          } else if (xNode.Name == "ftmSourceMedia") {
            sb.AppendLine("Source Medium: " + xNode.InnerText);
          }
          xNode = xNode.NextSibling;
        }
        // Quality and medium lines come first and any note follows after a blank line, e.g.
        // "Source Quality: 3", "Source Medium: Book", blank, note text.
        if (sb.Length > 0) {
          if (!string.IsNullOrEmpty(_source.Comments)) {
            sb.AppendLine();
            sb.AppendLine(_source.Comments);
          }
          _source.Comments = sb.ToString();
        }
      } catch (Exception ex) {
        throw ex;
      }
      _importProvider.FtmDatabase.DbMasterSourceManager.SaveObject(_source);
    }

    /// <summary>
    /// Both caches are static, so they are shared by every import in the process and persist
    /// between calls.
    /// </summary>
    private static IDbFact _lastFact = null;  // Cached value to see if we've moved to another fact so we can reset the _linkedSources cache
    private static List<IDbSource> _linkedSources = new List<IDbSource>(10); // Any sources already linked to current fact being processed so we don't duplicate citation links

    internal static void ProcessSourceCitation(XMLImportProvider importProvider, IDbFact fact, XmlNode node) {
      XmlNode xChild = node.FirstChild;
      int masterID = 0;
      string pageNumber = string.Empty;
      string text = string.Empty;
      string footnote = string.Empty;
      // Citations default to the footnote except for PAF imports; an ftmSourceInFootnote value
      // starting with Y or N overrides this, and any other value keeps the default.
      bool inFootnote = importProvider.ImportSource == ImportSource.PAF ? false : true;
      string dateRecordMade = null;
      string hash;
      while (xChild != null) {
        switch (xChild.Name) {
          case "source": // MasterSourceID
            // A non-numeric source value makes Convert.ToInt32 throw out of the whole call.
            masterID = Convert.ToInt32(xChild.InnerText);
            break;
          case "page":
            pageNumber = xChild.InnerText.Trim();
            break;
          case "note":
            var note = new XMLParseNote(xChild);
            footnote = note.NoteText;
            break;
          case "text":
            note = new XMLParseNote(xChild);
            text = note.NoteText;
            break;
          case "ftmSourceInFootnote":  // In Text or Footnote
            if (xChild.InnerText.StartsWith("Y", StringComparison.OrdinalIgnoreCase)) {
              inFootnote = true;
            } else if (xChild.InnerText.StartsWith("N", StringComparison.OrdinalIgnoreCase)) {
              inFootnote = false;
            }
            break;
          case "date": // PAF creation date
            if (importProvider.ImportSource == ImportSource.PAF) {
              dateRecordMade = xChild.InnerText;
            }
            break;
          default:
            break;
        }
        xChild = xChild.NextSibling;
      }

      string xml;
      // With a master source, the hash key is the plain concatenation of ID, page, text and
      // footnote, e.g. 12, "p. 5", "", "" gives "12p. 5". Without one, the whole citation XML is
      // hashed, so identical inputs map to one citation record.
      if (masterID != 0) {
        xml = string.Format("{0}{1}{2}{3}", masterID, pageNumber, text, footnote);
      } else {
        xml = node.OuterXml;
      }
      hash = HashUtil.GetHash(xml, HashUtil.HashType.MD5, HashStandard.Raw);
      // An unknown master ID, including 0, gets an empty master source registered under that ID,
      // so all citations without a source node share one.
      if (!importProvider._sourceXRefs.TryGetValue(masterID, out var xMasterId)) {
        xMasterId = (MasterSourceID)importProvider.FtmDatabase.DbMasterSourceManager.CreateMasterSource().ID;
        importProvider._sourceXRefs.Add(masterID, xMasterId);
      }
      IDbSource source;
      // A citation found by hash is reused as stored; its fields are not updated from this node.
      if (importProvider._sourceCitationHash.TryGetValue(hash, out var xSourceId)) {
        source = importProvider.FtmDatabase.DbCitationManager.Get((int)xSourceId);
      } else {
        source = importProvider.FtmDatabase.DbCitationManager.CreateSource();
        importProvider._sourceCitationHash.Add(hash, (SourceID)source.ID);
        if (!string.IsNullOrEmpty(dateRecordMade)) {
          // For PAF, the record date is added to the page text, after a blank line when a page was
          // already present.
          if (pageNumber.Length > 0) {
            pageNumber += "\r\n\r\n";
          }
          pageNumber += string.Format(FTM.Shared.GlobalStrings.DateRecordWasMade, dateRecordMade);
        }
        source.MasterSourceID = (int)xMasterId;
        source.PageNumber = pageNumber;
        source.Comment = text;
        if (!string.IsNullOrEmpty(footnote)) {
          // PAF footnotes go into the Footnote field; other sources store the footnote as a
          // separate note attached to the citation.
          if (importProvider.ImportSource == ImportSource.PAF) {
            source.Footnote = footnote;
          } else {
            IDbNote agFootnote = importProvider.FtmDatabase.DbNoteManager.CreateNote(source);
            agFootnote.Text = footnote;
            importProvider.FtmDatabase.DbNoteManager.SaveObject(agFootnote);
          }
        }
        source.IncludeComment = inFootnote;
        importProvider.FtmDatabase.DbCitationManager.SaveObject(source);
      }

      // The duplicate check only covers consecutive calls for the same fact object; moving to
      // another fact clears the list.
      if (_lastFact == null || _lastFact != fact) {
        _lastFact = fact;
        _linkedSources.Clear();
      }

      if (!_linkedSources.Contains(source)) {
        // After linking, the new link is fetched back so it can be marked as a source link and
        // saved.
        importProvider.FtmDatabase.DbCitationLinkManager.AddSource(fact, source);
        var citationLink = importProvider.FtmDatabase.DbCitationLinkManager.GetSourceLink(source, fact);
        citationLink.IsSource = true;
        importProvider.FtmDatabase.DbCitationLinkManager.SaveObject(citationLink);
        _linkedSources.Add(source);
      }
    }
  }
}
