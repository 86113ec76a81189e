/*
 * Attaches one imported child to the unions of its parents. The constructor finds or creates the
 * child person and splits the child's relationship records into father and mother import IDs. It
 * then calls Process for each father-mother pair, and afterwards for any father or mother left
 * without a matched pair. Process joins a pair only when a union for that pair is already
 * registered in the provider's _mrgXRefs table; otherwise it finds or creates a single-parent
 * union. Persons are mapped through _indXRefs. A person missing there is created as a placeholder
 * named "//" with a gender, and registered so that later references reuse it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using TaldaTor.Shared;
using TaldaTor.Shared.Interfaces;
using MyFamily.Shared.Interfaces;
using Gender = TaldaTor.Shared.Interfaces.PersonGender;
using FTM.Data.DB;
using FTM.Data.NextDB;

namespace FTM.Import
{
    internal class XMLParseChild
    {
        private XMLImportProvider _importProvider;
        private IDbPerson _child;
        /// <summary>
        /// Import ID of the child; the child is registered under this key in _indXRefs.
        /// </summary>
        private int _nPID;
        /// <summary>
        /// Relationship flag for each parent import ID; only the first record for a given parent is
        /// kept.
        /// </summary>
        private Dictionary<int, XMLRelationshipFlags> _relationshipNature;

        /// <summary>
        /// Does nothing when childRels is null or empty, which leaves _child and
        /// _relationshipNature null. Process depends on both, so it must not be called on such an
        /// instance.
        /// </summary>
        public XMLParseChild(XMLImportProvider importProvider, int nPID, List<XMLChildRelationship> childRels)
        {
            _importProvider = importProvider;
            _nPID = nPID;

            if (childRels != null && childRels.Count > 0)
            {
                IndID id;
                if (_importProvider.GetDbPersonId(_nPID, out id))
                {
                    _child = _importProvider.FtmDatabase.DbPersonManager.Get((int)id);
                }
                else
                {
                    // The child has not been seen yet, so a placeholder is created with name "//"
                    // and unknown gender. It is registered under _nPID so that later lookups of
                    // this import ID return it instead of creating a second person.
                    _child = _importProvider.FtmDatabase.DbPersonManager.CreatePerson(0, Guid.Empty);
                    _importProvider._indXRefs.Add(_nPID, (IndID)_child.ID);
                    IDbFact fact = _importProvider.DbWrapper.CreatePreferredFact(_child, FactTypeID.Name, "//");
                    _child.SetFactPreferred(fact);
                    fact = _importProvider.DbWrapper.CreatePreferredFact(_child, FactTypeID.Gender, ((int)Gender.Unknown).ToString());
                    _child.SetFactPreferred(fact);
                }
                List<int> fathers = new List<int>();
                List<int> mothers = new List<int>();
                _relationshipNature = new Dictionary<int, XMLRelationshipFlags>(childRels.Count);
                foreach (XMLChildRelationship rel in childRels)
                {
                    // RelType must match "father" or "mother" exactly. Any other value still
                    // records a flag below but takes part in no union.
                    if (rel.RelType == "father")
                    {
                        fathers.Add(rel.ParentId);
                    }
                    else if (rel.RelType == "mother")
                    {
                        mothers.Add(rel.ParentId);
                    }
                    if (!_relationshipNature.ContainsKey(rel.ParentId))
                    {
                        _relationshipNature.Add(rel.ParentId, rel.RelFlag);
                    }
                }
                // Pairing example: fathers [F], mothers [M1, M2], with a union registered only for
                // F and M1. Process(F, M1) succeeds and M1 is marked parsed. Process(F, M2)
                // returns false, but done stays true, so F gets no single-parent call. Afterwards
                // M2 is still unparsed and goes to Process(0, M2). If no pair had matched, F would
                // get Process(F, 0).
                if (fathers.Count > 0)
                {
                    bool done = false;
                    List<int> parsedMothers = new List<int>(mothers.Count);
                    foreach (int fid in fathers)
                    {
                        done = false;
                        if (mothers.Count > 0)
                        {
                            foreach (int mid in mothers)
                            {
                                if (Process(fid, mid))
                                {
                                    done = true;
                                    if (!parsedMothers.Contains(mid))
                                    {
                                        parsedMothers.Add(mid);
                                    }
                                }
                            }
                        }
                        if (!done)
                        {
                            Process(fid, 0);
                        }
                    }
                    // The count check only avoids the loop when every mother matched; the loop
                    // itself skips each mother already joined to some father.
                    if (parsedMothers.Count != mothers.Count) // some left over
                    {
                        foreach (int mid in mothers)
                        {
                            if (!parsedMothers.Contains(mid))
                            {
                                Process(0, mid);
                            }
                        }
                    }
                }
                else if (mothers.Count > 0)
                {
                    // With no fathers, each mother gets her own single-parent union.
                    foreach (int mid in mothers)
                    {
                        Process(0, mid);
                    }
                }
            }
        }

        /// <summary>
        /// Links the child to the union of fID and mID, where 0 means that parent is absent.
        /// Returns false only when both parents are given and no union for the pair is registered.
        /// The union is looked up by the xref from GenerateUnionXref. Missing parents are created
        /// as placeholders; a missing union is created and registered in _mrgXRefs under that xref.
        /// </summary>
        public bool Process(int fID, int mID)
        {
            string xref = _importProvider.GenerateUnionXref(fID, mID);
            RelationshipID relID;
            IDbRelationship relationship = null;
            if (_importProvider.GetDbRelationshipId(xref, out relID))
            {
                relationship = _importProvider.FtmDatabase.DbRelationshipManager.Get((int)relID);
            }
            else
            {
                //create union without spouse since we cannot confirm existence.
                if (fID > 0 && mID > 0)
                {
                    // Returning false makes the constructor fall back to single-parent unions for
                    // this father and mother.
                    return false;
                }
            }
            IDbPerson pfather = null;
            IDbPerson pmother = null;
            IndID pid;
            // The mother is resolved before the father. Each missing parent becomes a placeholder
            // whose gender fact matches the role.
            if (mID > 0)
            {
                if (_importProvider.GetDbPersonId(mID, out pid))
                {
                    pmother = _importProvider.FtmDatabase.DbPersonManager.Get((int)pid);
                }
                else
                {
                    pmother = _importProvider.FtmDatabase.DbPersonManager.CreatePerson(0, Guid.Empty);
                    _importProvider._indXRefs.Add(mID, (IndID)pmother.ID);
                    IDbFact fact = _importProvider.DbWrapper.CreatePreferredFact(pmother, FactTypeID.Name, "//");
                    pmother.SetFactPreferred(fact);
                    fact = _importProvider.DbWrapper.CreatePreferredFact(pmother, FactTypeID.Gender, ((int)Gender.Female).ToString());
                    pmother.SetFactPreferred(fact);
                }
            }
            if (fID > 0)
            {
                if (_importProvider.GetDbPersonId(fID, out pid))
                {
                    pfather = _importProvider.FtmDatabase.DbPersonManager.Get((int)pid);
                }
                else
                {
                    pfather = _importProvider.FtmDatabase.DbPersonManager.CreatePerson(0, Guid.Empty);
                    _importProvider._indXRefs.Add(fID, (IndID)pfather.ID);
                    IDbFact fact = _importProvider.DbWrapper.CreatePreferredFact(pfather, FactTypeID.Name, "//");
                    pfather.SetFactPreferred(fact);
                    fact = _importProvider.DbWrapper.CreatePreferredFact(pfather, FactTypeID.Gender, ((int)Gender.Male).ToString());
                    pfather.SetFactPreferred(fact);
                }
            }
            // New union: created with whichever parents are present (the other is null), then set
            // to a spouse relationship with undefined status and saved.
            if (relationship == null)
            {
                relationship = _importProvider.FtmDatabase.DbRelationshipManager.CreateRelationship(pfather, pmother);
                _importProvider._mrgXRefs.Add(xref, (RelationshipID)relationship.ID);
                relationship.Nature = (int)RelationshipNature.Spouse;
                relationship.Status = (int)RelationshipStatus.Undefined;
                _importProvider.FtmDatabase.DbRelationshipManager.SaveObject(relationship);
            }
            else
            {
                // Existing single-parent union: the present parent is written into its slot,
                // Person2 for a mother and Person1 for a father. That parent also gets this union
                // as preferred relationship if it has none.
                if (fID == 0 && mID > 0)
                {
                    if (pmother != null && pmother.PreferredRelationshipId == 0)
                    {
                        pmother.PreferredRelationshipId = relationship.ID;
                        _importProvider.FtmDatabase.DbPersonManager.SaveObject(pmother);
                    }
                    relationship.Person2ID = pmother.ID;
                    _importProvider.FtmDatabase.DbRelationshipManager.SaveObject(relationship);
                }
                else if (mID == 0 && fID > 0)
                {
                    if (pfather != null && pfather.PreferredRelationshipId == 0)
                    {
                        pfather.PreferredRelationshipId = relationship.ID;
                        _importProvider.FtmDatabase.DbPersonManager.SaveObject(pfather);
                    }
                    relationship.Person1ID = pfather.ID;
                    _importProvider.FtmDatabase.DbRelationshipManager.SaveObject(relationship);
                }
            }
            // Natures come from the flags the constructor stored: Nature1 follows the father and
            // Nature2 the mother. A parent with no stored flag leaves that nature at its default.
            IDbChildRelationship childRel = relationship.CreateChildRelationship(_child);
            if (fID > 0 && _relationshipNature.ContainsKey(fID))
                childRel.Nature1 = (int)GetNatureFromFlag(_relationshipNature[fID]);
            if (mID > 0 && _relationshipNature.ContainsKey(mID))
                childRel.Nature2 = (int)GetNatureFromFlag(_relationshipNature[mID]);
            // Only the first union the child joins becomes its preferred child relationship; later
            // calls leave it unchanged.
            if (_child.PreferredChildRelationshipId == 0)
            {
                _child.PreferredChildRelationship = childRel;
                _importProvider.FtmDatabase.DbPersonManager.SaveObject(_child);
            }
            return true;
        }

        /// <summary>
        /// Maps an import relationship flag to a database nature; any value not listed maps to
        /// Unknown.
        /// </summary>
        private RelationshipNature GetNatureFromFlag(XMLRelationshipFlags flag)
        {
            switch (flag)
            {
                default: return RelationshipNature.Unknown;
                case XMLRelationshipFlags.Adopted: return RelationshipNature.Adopted;
                case XMLRelationshipFlags.Biological: return RelationshipNature.Biological;
                case XMLRelationshipFlags.Foster: return RelationshipNature.FosterCare;
                case XMLRelationshipFlags.Guardian: return RelationshipNature.Guardianship;
                case XMLRelationshipFlags.Step: return RelationshipNature.Step;
            }
        }
    }

    /// <summary>
    /// Helper class for parsing a child's relationships into a List
    /// </summary>
    internal class XMLChildRelationship
    {
        internal int ChildId;
        internal int ParentId;
        internal string RelType;
        internal XMLRelationshipFlags RelFlag;
        /// <summary>
        /// Null when no XML was given; otherwise the fragment wrapped in a data element.
        /// </summary>
        internal string Xml;
        /// <summary>
        /// The wrapping gives the fragment a single root element, so several sibling elements can
        /// be loaded together as one XML document.
        /// </summary>
        public XMLChildRelationship(int childId, int parentId, string relType, XMLRelationshipFlags relFlag, string xml)
        {
            ChildId = childId;
            ParentId = parentId;
            RelType = relType;
            RelFlag = relFlag;
            if (!string.IsNullOrEmpty(xml))
            {
                Xml = "<data>" + xml + "</data>";
            }
        }
    }
}
