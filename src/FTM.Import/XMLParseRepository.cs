/*
 * Builds or updates one repository record from its data XML. The constructor wraps the XML in a
 * data element and processes it at once, looking up the repository by its numeric ID as a string
 * key, copying name, notes and address, then saving.
 */
using System;
using System.Management;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using FTM.Data.DB;
using FTM.Data.NextDB;

namespace FTM.Import {
  /// <summary>
  /// Parsing data XML for a repository
  /// </summary>
  internal class XMLParseRepository {
    private XMLImportProvider _importProvider;
    private IDbRepository _repo;
    private int _nID;
    private string _xml;

    public XMLParseRepository(XMLImportProvider importProvider, int nID, string xml) {
      _importProvider = importProvider;
      _nID = nID;
      _xml = "<data>" + xml + "</data>";

      Process();
    }

    private void Process() {
      // Keys are strings because XMLParseSource adds repository names to the same map; this path
      // uses the ID's decimal text.
      if (_importProvider._repoXRefs.TryGetValue(_nID.ToString(), out var xRepoId)) {
        _repo = _importProvider.FtmDatabase.DbRepositoryManager.Get((int)xRepoId);
      } else {
        _repo = _importProvider.FtmDatabase.DbRepositoryManager.CreateRepository();
        _importProvider._repoXRefs.Add(_nID.ToString(), (RepositoryID)_repo.ID);
      }
      XmlDocument xDoc = new XmlDocument();
      try {
        xDoc.LoadXml(_xml);
        XmlNode xNode = xDoc.FirstChild; // 'data'
        xNode = xNode.FirstChild;

        while (xNode != null) {
          if (xNode.Name == "name") {
            _repo.Name = xNode.InnerText;
          } else if (xNode.Name == "note") {
            new XMLParseNote(_importProvider, _repo, xNode);
          } else if (xNode.Name == "address") {
            // Only line children count, and they are joined with " / ", so lines "12 High St" and
            // "Leeds" give "12 High St / Leeds".
            XmlNode xChild = xNode.FirstChild;
            StringBuilder sbAddress = new StringBuilder();
            bool first = true;
            while (xChild != null) {
              if (xChild.Name == "line") {
                if (!first) {
                  sbAddress.AppendFormat(" / {0}", xChild.InnerText); // delimiting lines using a forward-slash
                } else {
                  sbAddress.Append(xChild.InnerText);
                  first = false;
                }
              }
              xChild = xChild.NextSibling;
            }
            // An address with no lines leaves any earlier Address value unchanged.
            if (sbAddress.Length > 0) {
              _repo.Address = sbAddress.ToString();
            }
          }
          xNode = xNode.NextSibling;
        }
      } catch (Exception ex) {
        throw ex;
      }
      // The save runs only after the whole XML parses; a load or parse exception is rethrown
      // before it is reached.
      _importProvider.FtmDatabase.DbRepositoryManager.SaveObject(_repo);
    }
  }
}
