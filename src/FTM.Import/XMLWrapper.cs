using System;
using System.Collections.Generic;
using ImExGEDOld;
using TaldaTor.Shared.Interfaces;
using FTM.Data.NextDB;
using FTM.Data.DB;
using MyFamily.Shared.Interfaces;

namespace FTM.Import
{
  /// <summary>
  /// Wrapper class implements the IImportGedCom COM interface
  /// </summary>
  public class XMLWrapper : IImportGedCom
  {
    private XMLImportProvider _importProvider;
    internal List<XMLParseMarriage> _relationships;
    /// <summary>
    /// Keyed by persona ID. Each list holds that persona's father/mother relationships in arrival
    /// order.
    /// </summary>
    private Dictionary<int, List<XMLChildRelationship>> _children; // PID, RID list (persisting full list rather than XMLParseChild just to verify no dupes)

    private int _recordsToProcess;
    private int _recordsProcessed;
    private bool _updatedRecordsToProcess;
    private int _personaCount = 1000;
    private int _dataCount = 500;

    public XMLWrapper() {
    }

    /// <summary>
    /// Cleanup also clears the flag, so the next import sizes its collections again.
    /// </summary>
    ~XMLWrapper() {
      Cleanup();
    }
    public bool Initialize(XMLImportProvider importProvider) {
      _importProvider = importProvider;
      return true;
    }

    public void UpdateCounts(int recordsToProcess, int personaCount, int relationshipCount, int dataCount) {
      _recordsToProcess = recordsToProcess;
      _personaCount = personaCount;
      _dataCount = dataCount;
    }

    public void Cleanup() {
      _importProvider = null;
      _relationships = null;
      _children = null;
      _updatedRecordsToProcess = false;
      _recordsToProcess = 0;
    }

    /// <summary>
    /// Runs once per import, on the first callback. It relies on every GenerateIDs call having come
    /// first, because the counts it reads are final by then.
    /// </summary>
    private void UpdateRecordsToProcess() {
      if (_updatedRecordsToProcess) { return; }

      // The estimate is raised by half, 1000 becoming 1500. Marriages processed in OnCompletion
      // also count toward _recordsProcessed.
      _recordsToProcess = Convert.ToInt32(_recordsToProcess * 1.5);
      _importProvider.NotifyPreProcessCompleted(_recordsToProcess);
      _updatedRecordsToProcess = true;
      // Integer division, so 1000 personas give 500 here and 1500 for each union list.
      int collectionSize = Convert.ToInt32(_personaCount / 2);
      _relationships = new List<XMLParseMarriage>(collectionSize); // used to process marriages after all personas are in the database -- sometimes personas are defined at the end of the xml file
      _children = new Dictionary<int, List<XMLChildRelationship>>(_personaCount); // Child relationships are stored here and processed after all personas are in the database
      _importProvider._unionFactsProcessed = new List<string>(collectionSize * 3);
      _importProvider._unionFactUsed = new List<string>(collectionSize * 3);
      _importProvider._unionType = new Dictionary<string, RelationshipNature>(collectionSize);
      _importProvider._unionStatus = new Dictionary<string, RelationshipStatus>(collectionSize);
      _importProvider._unionPreferred = new Dictionary<int, int>(collectionSize);
      _importProvider._mrgXRefs = new Dictionary<string, RelationshipID>(collectionSize);
      _importProvider._indXRefs = new Dictionary<int, IndID>(_personaCount);
      _importProvider._repoXRefs = new Dictionary<string, RepositoryID>();
      _importProvider._sourceXRefs = new Dictionary<int, MasterSourceID>(_dataCount);
      _importProvider._sourceCitationHash = new Dictionary<string, SourceID>(_dataCount);
      _importProvider._mediaObjectLookup = new Dictionary<string, int>(collectionSize > 1000 ? 1000 : 100);
    }

    private void NotifyRecordsProcessed() {
      _recordsProcessed++;
      // With 1500 to process, record 1417 (94.47%) is the last one reported and 1418 rounds to 95
      // and stops. A zero total never reports.
      if (_recordsToProcess > 0 && Convert.ToInt32(_recordsProcessed * 100.0 / _recordsToProcess) < 95) { // Slider in ImportWizard resets to zero after OnCompletion event regardless of this value, so keep it at 95 or lower so we have a chance to see it
        _importProvider.NotifyRecordsProcessed(_recordsProcessed);
      }
    }

    #region " IImportGEDCOM implementation "
    // Note: ImportGedcom.GenerateIDs(sType, nCount) always called *before* ImportGedcom.OnData(...) or ImportGedcom.OnPersona(...) so it's okay to set _recordsToProcess directly here
    int IImportGedCom.GenerateIDs(string sType, int nCount)
    {
      // Counts from several calls add up, but persona and data counts take the last value given.
      _recordsToProcess += nCount;
      if (sType == "persona") {
        _personaCount = nCount;
      } else if (sType == "data") {
        _dataCount = nCount;
      }
      // Any non-zero result is passed back unchanged. 0 is what the interop wrapper returns when
      // this throws.
      return 1;
    }

    bool IImportGedCom.OnPersona(int nPID, int fAttributes, string sAssertionXML, string sPIDCookie) {
      UpdateRecordsToProcess();
      var xpp = new XMLParsePerson(_importProvider, nPID, sAssertionXML);
      _importProvider.NotifyIncrementedIndividuals();
      NotifyRecordsProcessed();
      return !_importProvider.IsCancelling;
    }

    bool IImportGedCom.OnRelationship(int nPID, string sRelationshipType, int nRID, int fRelationshipAttributes, string sRelationshipXML, string sCookie) {
      UpdateRecordsToProcess();
      // A zero attribute value is replaced by a fixed default. The flags are only used for child
      // relationships.
      var flags = (XMLRelationshipFlags)(fRelationshipAttributes == 0 ? 524288 : fRelationshipAttributes); // Flag2 is new default in newer versions
      if (sRelationshipType == "husband" || sRelationshipType == "wife") {
        var xpm = new XMLParseMarriage(_importProvider, nPID, sRelationshipType, nRID, sRelationshipXML);
        // Marriages are only queued here and are resolved in OnCompletion, once every persona
        // exists.
        _relationships.Add(xpm);
      } else if (sRelationshipType == "father" || sRelationshipType == "mother") {
        var xcr = new XMLChildRelationship(nPID, nRID, sRelationshipType, flags, sRelationshipXML);
        if (_children.ContainsKey(nPID)) {
          _children[nPID].Add(xcr);
        } else {
          var list = new List<XMLChildRelationship>(4);
          list.Add(xcr);
          _children.Add(nPID, list); // parse these later after all people have been added
        }
      }
      // Others, both asymetric: SPONSOR, PARENT, OWNER (=inverse OBJECT)
      // Other symetric: GODPARENT
      return !_importProvider.IsCancelling;
    }

    bool IImportGedCom.OnData(int nID, string sType, string sDataXML, string sCookie) {
      UpdateRecordsToProcess();
      if (sType == "source") {
        var xps = new XMLParseSource(_importProvider, nID, sDataXML);
        _importProvider.NotifyIncrementedSources();
      } else if (sType == "repository") {
        var xpr = new XMLParseRepository(_importProvider, nID, sDataXML);
        _importProvider.NotifyIncrementedRepositories();
      }
      NotifyRecordsProcessed();
      return !_importProvider.IsCancelling;
    }

    bool IImportGedCom.OnObject(string pszGUID, string pszName, byte[] data, string pszType, string pszSubType, string pszMetaDataXML) {
      return !_importProvider.IsCancelling;
    }

    bool IImportGedCom.OnObjectReference(string pszGUID, int idPersona) {
      return !_importProvider.IsCancelling;
    }

    bool IImportGedCom.OnProgress(int nPercentComplete) {
      return !_importProvider.IsCancelling;
    }

    /// <summary>
    /// Marriages are processed before children. Only marriages whose Process succeeds count as
    /// families and progress.
    /// </summary>
    bool IImportGedCom.OnCompletion() {
      // Parse Relationships and children -- needs to be delayed because Relationship nodes might appear before Persona nodes
      if (_relationships != null && _relationships.Count > 0) {
        foreach (var xpm in _relationships) {
          if (xpm.Process()) {
            _importProvider.NotifyIncrementedFamilies();
            NotifyRecordsProcessed();
          }
        }
      }

      if (_children != null && _children.Count > 0) {
        foreach (int nPID in _children.Keys) {
          // XMLParseChild's constructor does the work for that persona's whole list.
          var xpc = new XMLParseChild(_importProvider, nPID, _children[nPID]);
        }
      }

      // Bypasses the 95% cap in NotifyRecordsProcessed so the bar ends full.
      _importProvider.NotifyRecordsProcessed(_recordsToProcess); // Set thermometer to 100%
      return !_importProvider.IsCancelling;
    }
    #endregion

  }
}
