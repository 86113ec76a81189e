/*
 * Turns one spouse relationship from the import into a database relationship linking two people,
 * reusing or creating the relationship and both persons through the provider's cross-reference
 * maps. The constructor only stores its inputs, and Process does the work. Process needs the
 * provider's union and person maps (_unionStatus, _unionType, _unionPreferred, _mrgXRefs,
 * _indXRefs) to be allocated first. It returns true only when it fills in a relationship that had
 * no people yet, and false for child types or a union already completed.
 */
using System;
using FTM.Data.DB;
using FTM.Data.NextDB;
using TaldaTor.Shared.Interfaces;
using MyFamily.Shared.Interfaces;
using SexType = TaldaTor.Shared.Interfaces.PersonGender;
using SharedFTMSecure;

namespace FTM.Import {
  /// <summary>
  /// Parsing assertion XML for a marriage relationship
  /// </summary>
  internal class XMLParseMarriage {
    private XMLImportProvider _importProvider;
    private IDbPerson _personA;
    private IDbPerson _personB;
    private IDbRelationship _relationship;
    private int _nPID;
    private int _nRID;
    private string _relType;
    private string _xml;

    /// <summary>
    /// Only the two spouse types count as a marriage; "custom", which Process still handles, reads
    /// as false here and so as true for IsChild.
    /// </summary>
    public bool IsMarriage { get { if (_relType == "husband" || _relType == "wife") { return true; } else { return false; } } }
    public bool IsChild { get { return !IsMarriage; } }

    public XMLParseMarriage(XMLImportProvider importProvider, int nPID, string relType, int nRID, string xml) {
      _importProvider = importProvider;
      if (!string.IsNullOrEmpty(xml)) { _xml = "<data>" + xml + "</data>"; }
      _nPID = nPID;
      _nRID = nRID;
      _relType = relType;
    }

    public bool Process() {
      string mrg = null;
      if (_relType == "husband" || _relType == "wife" || _relType == "custom") {
        // The union key is built from both IDs and is used for every union lookup below.
        mrg = _importProvider.GenerateUnionXref(_nPID, _nRID);
      } else {
        // This is a child relationship; it will be processed separately
        return false;
      }

      RelationshipID xRelID;
      if (_importProvider.GetDbRelationshipId(mrg, out xRelID)) {
        _relationship = _importProvider.FtmDatabase.DbRelationshipManager.Get((int)xRelID);
        // A relationship found under the key that already has either person set was completed
        // earlier, so it is left untouched and not counted again.
        if (_relationship.Person1ID > 0 || _relationship.Person2ID > 0) {
          // We have already processed this union, so skip it
          return false;
        }
      } else {
        // Relationships are created with no people and registered at once, so a later lookup of
        // the same key finds this record.
        _relationship = _importProvider.FtmDatabase.DbRelationshipManager.CreateRelationship(null, null);
        _importProvider._mrgXRefs.Add(mrg, (RelationshipID)_relationship.ID);
      }
      if (_importProvider._unionStatus.TryGetValue(mrg, out var status)) {
        _relationship.Status = (int)status;
      } else {
        // Without a recorded status or nature, the union defaults to documented marriage and
        // marital nature.
        _relationship.Status = (int)RelationshipStatus.MarriedDocumented;
      }
      RelationshipNature type;
      if (_importProvider._unionType.TryGetValue(mrg, out type)) {
        _relationship.Nature = (int)type;
      } else {
        _relationship.Nature = (int)RelationshipNature.Marital;
      }

      IndID xPersonAId;
      if (_importProvider.GetDbPersonId(_nPID, out xPersonAId)) {
        _personA = _importProvider.FtmDatabase.DbPersonManager.Get((int)xPersonAId);
      } else {
        // A person not yet imported gets a placeholder record with fixed birth-name and gender
        // facts, and is registered so later records reuse it instead of creating a duplicate.
        _personA = _importProvider.FtmDatabase.DbPersonManager.CreatePerson(0, Guid.Empty);
        xPersonAId = (IndID)_personA.ID;
        _importProvider._indXRefs.Add(_nPID, xPersonAId);

        IDbFact fact = _importProvider.DbWrapper.CreatePreferredFact(_personA, FactTypeID.NameBirth, "//");
        _personA.SetFactPreferred(fact);
        fact = _importProvider.DbWrapper.CreatePreferredFact(_personA, FactTypeID.Gender, "2");
        _personA.SetFactPreferred(fact);
      }
      IndID xPersonBId;
      if (_importProvider.GetDbPersonId(_nRID, out xPersonBId)) {
        _personB = _importProvider.FtmDatabase.DbPersonManager.Get((int)xPersonBId);
      } else {
        _personB = _importProvider.FtmDatabase.DbPersonManager.CreatePerson(0, Guid.Empty);
        xPersonBId = (IndID)_personB.ID;
        _importProvider._indXRefs.Add(_nRID, xPersonBId);

        IDbFact fact = _importProvider.DbWrapper.CreatePreferredFact(_personB, FactTypeID.NameBirth, "//");
        _personB.SetFactPreferred(fact);
        fact = _importProvider.DbWrapper.CreatePreferredFact(_personB, FactTypeID.Gender, "2");
        _personB.SetFactPreferred(fact);
      }

      if (_relationship.Person1ID == 0 || _relationship.Person2ID == 0) {
        // Person B goes first only when its Sex string equals the numeric text of Male; in every
        // other case, including an unknown sex, person A becomes Person1.
        if (_personB.Sex == ((int)SexType.Male).ToString()) {
          _relationship.Person1ID = _personB.ID;
          _relationship.Person2ID = _personA.ID;
        } else {
          _relationship.Person1ID = _personA.ID;
          _relationship.Person2ID = _personB.ID;
        }
        _importProvider.FtmDatabase.DbRelationshipManager.SaveObject(_relationship);
      }

      // A person takes this union as preferred when no preference was recorded for them or when
      // the recorded preferred partner is the other person here.
      if (!_importProvider._unionPreferred.ContainsKey(_nPID) || _importProvider._unionPreferred[_nPID] == _nRID) {
        _personA.PreferredRelationshipId = _relationship.ID;
        _importProvider.FtmDatabase.DbPersonManager.SaveObject(_personA);
      }
      if (!_importProvider._unionPreferred.ContainsKey(_nRID) || _importProvider._unionPreferred[_nRID] == _nPID) {
        _personB.PreferredRelationshipId = _relationship.ID;
        _importProvider.FtmDatabase.DbPersonManager.SaveObject(_personB);
      }

      _importProvider.FtmDatabase.DbRelationshipManager.SaveObject(_relationship);

      return true;
    }
  }
}
