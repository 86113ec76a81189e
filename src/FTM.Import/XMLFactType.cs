/*
 * Resolves fact-type tags read during an XML import to ImportFactType objects, and saves a new
 * database fact type when a tag is unknown. The constructor loads the database fact types once and
 * indexes each under a lowercased tag in an individual table, a relationship table, or both.
 * Lookups check those tagged tables first, then the custom tables. If both miss, Put saves a new
 * type and adds it to the custom tables. The two kinds of table use different comparers: tagged
 * keys must be lowercased before lookup, while custom keys match ignoring case.
 */
using System;
using System.Collections.Generic;

using FTM.Data.NextDB;
using FTM.Data.DB;
using TaldaTor.Shared;
using TaldaTor.Shared.Interfaces;

namespace FTM.Import
{
    class XMLFactType
    {
        /// <summary>
        /// Filled on first read of FactTypeMap. Because the field is internal, code elsewhere in
        /// the assembly can read or replace it directly.
        /// </summary>
        internal Dictionary<FactTypeID, string> _factTypeMap;
        private IFtmDatabaseNext _dataProvider;
        /// <summary>
        /// Supplies the tag used for a listed fact type in place of its database tag; any ID not
        /// listed keeps its database tag. The constructor lowercases the result, so mixed-case
        /// values such as "Alias" or "SSN" are stored as "alias" and "ssn".
        /// </summary>
        public Dictionary<FactTypeID, string> FactTypeMap
        {
            get
            {
                if (_factTypeMap == null)
                {
                    // The capacity of 200 is only a starting size; the map holds 61 entries.
                    _factTypeMap = new Dictionary<FactTypeID, string>(200);
                    _factTypeMap.Add(FactTypeID.Adoption, "adoption");
                    _factTypeMap.Add(FactTypeID.AdultChristening, "adultChristening");
                    _factTypeMap.Add(FactTypeID.AFN, "AFN");
                    _factTypeMap.Add(FactTypeID.Aka, "Alias");
                    _factTypeMap.Add(FactTypeID.Baptism, "baptism");
                    _factTypeMap.Add(FactTypeID.BaptismLDS, "baptismLDS");
                    _factTypeMap.Add(FactTypeID.BarMitzvah, "barMitzvah");
                    _factTypeMap.Add(FactTypeID.BatMitzvah, "batMitzvah");
                    _factTypeMap.Add(FactTypeID.Birth, "birth");
                    _factTypeMap.Add(FactTypeID.Blessing, "blessing");
                    _factTypeMap.Add(FactTypeID.Burial, "burial");
                    _factTypeMap.Add(FactTypeID.Caste, "caste");
                    _factTypeMap.Add(FactTypeID.Census, "census");
                    _factTypeMap.Add(FactTypeID.Christening, "christening");
                    _factTypeMap.Add(FactTypeID.Confirmation, "confirmation");
                    _factTypeMap.Add(FactTypeID.ConfirmationLDS, "confirmationLDS");
                    _factTypeMap.Add(FactTypeID.Cremation, "cremation");
                    _factTypeMap.Add(FactTypeID.Death, "death");
                    _factTypeMap.Add(FactTypeID.Degree, "degree");
                    _factTypeMap.Add(FactTypeID.Description, "description");
                    _factTypeMap.Add(FactTypeID.Education, "education");
                    _factTypeMap.Add(FactTypeID.Emigration, "emigration");
                    _factTypeMap.Add(FactTypeID.EndowmentLDS, "endowmentLDS");
                    _factTypeMap.Add(FactTypeID.Excommunication, "excommunication");
                    _factTypeMap.Add(FactTypeID.FirstCommunion, "firstCommunion");
                    _factTypeMap.Add(FactTypeID.Gender, "gender");
                    _factTypeMap.Add(FactTypeID.Graduation, "graduation");
                    _factTypeMap.Add(FactTypeID.Immigration, "immigration");
                    _factTypeMap.Add(FactTypeID.Height, "height");
                    _factTypeMap.Add(FactTypeID.Medical, "medical");
                    _factTypeMap.Add(FactTypeID.Military, "military");
                    _factTypeMap.Add(FactTypeID.Mission, "mission");
                    _factTypeMap.Add(FactTypeID.Name, "name");
                    _factTypeMap.Add(FactTypeID.Nationality, "nationality");
                    _factTypeMap.Add(FactTypeID.Naturalization, "Naturalization");
                    _factTypeMap.Add(FactTypeID.Occupation, "occupation");
                    _factTypeMap.Add(FactTypeID.Ordination, "ordination");
                    _factTypeMap.Add(FactTypeID.Probate, "probate");
                    _factTypeMap.Add(FactTypeID.Property, "property");
                    _factTypeMap.Add(FactTypeID.Rin, "RIN"); // tmg seems to log rin as ref number
                    _factTypeMap.Add(FactTypeID.Religion, "religion");
                    _factTypeMap.Add(FactTypeID.Residence, "residence");
                    _factTypeMap.Add(FactTypeID.Retirement, "retirement");
                    _factTypeMap.Add(FactTypeID.SocialSecurity, "SSN");
                    _factTypeMap.Add(FactTypeID.SealChildLDS, "sealChildLDS");
                    _factTypeMap.Add(FactTypeID.Title, "title");
                    _factTypeMap.Add(FactTypeID.Weight, "weight");
                    _factTypeMap.Add(FactTypeID.Will, "will");
                    _factTypeMap.Add(FactTypeID.Arrival, "arrival");
                    _factTypeMap.Add(FactTypeID.Departure, "departure");
                    _factTypeMap.Add(FactTypeID.Annulment, "annulment");
                    _factTypeMap.Add(FactTypeID.Divorce, "divorce");
                    _factTypeMap.Add(FactTypeID.DivorceFiled, "divorceFiled");
                    _factTypeMap.Add(FactTypeID.Engagement, "engagement");
                    _factTypeMap.Add(FactTypeID.Marriage, "marriage");
                    _factTypeMap.Add(FactTypeID.MarriageBann, "marriageBann");
                    _factTypeMap.Add(FactTypeID.MarriageContract, "marriageContract");
                    _factTypeMap.Add(FactTypeID.MarriageLicense, "marriageLicense");
                    _factTypeMap.Add(FactTypeID.MarriageSettlement, "marriageSettlement");
                    _factTypeMap.Add(FactTypeID.Separation, "separation");
                    _factTypeMap.Add(FactTypeID.SealSpouseLDS, "sealSpouseLDS");
                }
                return _factTypeMap;
            }
        }
        /// <summary>
        /// Tables of fact types read from the database at construction, keyed by lowercased tag
        /// with a case-sensitive invariant-culture comparer. A key in any other case matches only
        /// after the caller lowers it.
        /// </summary>
        private Dictionary<string, ImportFactType> taggedInd = new Dictionary<string, ImportFactType>(StringComparer.InvariantCulture);
        /// <summary>
        /// Tables of fact types saved by Put during this import, keyed by their Tag as given and
        /// matched ignoring case in the current culture, so "Miscrg" and "MISCRG" hit the same
        /// entry.
        /// </summary>
        private Dictionary<string, ImportFactType> customInd = new Dictionary<string, ImportFactType>(StringComparer.CurrentCultureIgnoreCase);
        private Dictionary<string, ImportFactType> taggedMrg = new Dictionary<string, ImportFactType>(StringComparer.InvariantCulture);
        private Dictionary<string, ImportFactType> customMrg = new Dictionary<string, ImportFactType>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Indexes the database fact types by tag. For example, the type whose ID is FactTypeID.Aka
        /// takes "Alias" from FactTypeMap and is stored under "alias". A type not in the map is
        /// stored under its own Tag, lowercased. Dictionary.Add throws if two types reach the same
        /// lowercased tag in one table, so tags must be unique per table.
        /// </summary>
        public XMLFactType(IFtmDatabaseNext db)
        {
            _dataProvider = db;
            IList<IDbFactType> factTypes = _dataProvider.DbFactTypeManager.GetAll();
            // A null or empty list leaves every table empty, so every later lookup ends in
            // creating a new type.
            if (factTypes != null && factTypes.Count > 0)
            {
                ImportFactType ft;
                string tag;
                foreach (IDbFactType factType in factTypes)
                {
                    tag = this.FactTypeMap != null && this.FactTypeMap.ContainsKey((FactTypeID)factType.ID) ? this.FactTypeMap[(FactTypeID)factType.ID] : factType.Tag;
                    // This lowercasing pairs with the ToLower in GetTaggedInd and GetTaggedMrg; a
                    // tag stored in any other case could never be found by them.
                    tag = tag.ToLower();
                    // Person name, sex and address types are never put in the tables, so a lookup
                    // by their tag does not return them.
                    if (factType.ID != (int)FactTypeID.PersonName && factType.ID != (int)FactTypeID.Sex && factType.ID != (int)FactTypeID.Address)
                    {
                        ft = new ImportFactType(factType);
                        // A type flagged for both individuals and relationships is stored in both
                        // tables under the same tag.
                        if (ft.IsForInd)
                        {
                            taggedInd.Add(tag, ft);
                        }
                        if (ft.IsForMrg)
                        {
                            taggedMrg.Add(tag, ft);
                        }
                        // For a few numeric IDs, also stores the type under an extra short alias.
                        // The alias goes into one table only, and Add throws if that alias is
                        // already present there.
                        switch (factType.ID)
                        {
                            case 13: taggedInd.Add("bur", ft); break;
                            case 17: taggedInd.Add("cir", ft); break;
                            case 29: taggedInd.Add("excom", ft); break;
                            case 35: taggedInd.Add("misn", ft); break;
                            case 64: taggedMrg.Add("csid", ft); break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lowercases the tag and looks it up among database types for individuals. Returns null on
        /// a miss rather than creating anything, and throws on a null tag.
        /// </summary>
        public ImportFactType GetTaggedInd(string tag)
        {
            tag = tag.ToLower();
            ImportFactType ft;
            if (!taggedInd.TryGetValue(tag, out ft))
                return null; // default to tag
            else
                return ft;
        }

        /// <summary>
        /// Same lookup as GetTaggedInd, but against the relationship table.
        /// </summary>
        public ImportFactType GetTaggedMrg(string tag)
        {
            tag = tag.ToLower();
            ImportFactType ft;
            if (!taggedMrg.TryGetValue(tag, out ft))
                return null; // default to tag
            else
                return ft;
        }

        /// <summary>
        /// Tries the individual table first, so a tag present in both tables yields the individual
        /// entry.
        /// </summary>
        private ImportFactType GetTagged(string tag)
        {
            tag = tag.ToLower();
            ImportFactType ft = GetTaggedInd(tag);
            if (ft != null)
                return ft;
            else
                return GetTaggedMrg(tag);
        }

        /// <summary>
        /// Returns the individual fact type for name, saving a new one if needed. The text from
        /// SafeSubstring(name, 0, 100) is tried as given and lowercased against database types,
        /// then against types created earlier in this import. Only when all of these miss is a new
        /// type made, with flags (true, false); GetCustomMrg uses (false, true) and Get uses (true,
        /// true).
        /// </summary>
        public ImportFactType GetCustomInd(string name)
        {
            string tag = FTM.Shared.Utils.SafeSubstring(name, 0, 100);
            ImportFactType ft;
            if (taggedInd.TryGetValue(tag, out ft) || taggedInd.TryGetValue(tag.ToLower(), out ft))
                return ft;
            if (customInd.TryGetValue(tag, out ft))
                return ft;

            ft = new ImportFactType(tag, tag, true, false);
            // Put returns the object rebuilt from the saved database row and adds it to the custom
            // table, so the next call with the same name finds it there.
            ft = Put(ft);

            return ft;
        }

        /// <summary>
        /// Relationship counterpart of GetCustomInd. When a new type is needed, orgTag keeps the
        /// incoming text as the tag, while tag may be replaced to become the display name. A tag
        /// that matches an individual type borrows that type's Name, and two abbreviations get full
        /// names. For example, "Miscrg" misses every table and is saved with tag "Miscrg" and name
        /// "Miscarriage".
        /// </summary>
        public ImportFactType GetCustomMrg(string name)
        {
            string tag = FTM.Shared.Utils.SafeSubstring(name, 0, 100);
            string orgTag = tag;
            ImportFactType ft;
            if (taggedMrg.TryGetValue(tag, out ft) || taggedMrg.TryGetValue(tag.ToLower(), out ft))
                return ft;
            if (customMrg.TryGetValue(tag, out ft))
                return ft;
            ImportFactType baseFT;
            // Reached only after both relationship tables miss. The matching individual type
            // supplies only its name; it is not returned.
            if (taggedInd.TryGetValue(tag, out baseFT) || taggedInd.TryGetValue(tag.ToLower(), out baseFT))
                tag = baseFT.Name;
            else if (tag == "BtNb") // Special case for Family Origins only
                tag = "Batch Number";
            else if (tag == "Miscrg") // Special case for Legacy only
                tag = "Miscarriage";

            ft = new ImportFactType(orgTag, tag, false, true);
            ft = Put(ft);
            return ft;
        }

        /// <summary>
        /// Dispatches to the individual or the relationship variant; either one may save a new
        /// type.
        /// </summary>
        public ImportFactType GetCustom(string name, bool forInd)
        {
            if (forInd)
                return GetCustomInd(name);
            else
                return GetCustomMrg(name);
        }

        /// <summary>
        /// Searches only types created during this import, individual first, matching the name
        /// ignoring case. It neither shortens the name nor creates anything, and returns null on a
        /// miss.
        /// </summary>
        public ImportFactType GetCustom(string name)
        {
            ImportFactType ft;
            if (customInd.TryGetValue(name, out ft))
                return ft;
            else if (customMrg.TryGetValue(name, out ft))
                return ft;
            else
                return null;
        }

        /// <summary>
        /// Resolves a tag whose owner is not known. It checks database types (individual, then
        /// relationship), then types created during this import. If all miss, it makes a new type
        /// with flags (true, true), which Put saves and adds to both custom tables.
        /// </summary>
        public ImportFactType Get(string tag)
        {
            string ttag = FTM.Shared.Utils.SafeSubstring(tag, 0, 100);
            ImportFactType ft = GetTagged(ttag);
            if (ft == null)
            {
                ft = GetCustom(ttag);
                if (ft == null)
                {
                    ft = new ImportFactType(ttag, ttag, true, true);
                    ft = Put(ft);
                }
            }
            return ft;
        }

        /// <summary>
        /// Saves a new database fact type when the import type has no ID yet (FactTypeId 0) and a
        /// non-empty name, and returns an ImportFactType built from the saved object. Any other
        /// input is returned as passed. In the saving branch FactClass always includes ImportLog.
        /// For example, a type from GetCustomInd gets ImportLog | Individual, and one from Get gets
        /// ImportLog | Individual | Relationship.
        /// </summary>
        public ImportFactType Put(ImportFactType factType)
        {
            if (factType.FactTypeId == 0 && !string.IsNullOrEmpty(factType.Name))
            {
                IDbFactType aFactType = _dataProvider.DbFactTypeManager.CreateFactType();
                aFactType.Tag = factType.Tag;
                aFactType.Name = factType.Name;
                aFactType.ShortName = factType.ShortName;
                aFactType.Abbreviation = factType.AbbreviatedName;
                FactTypeInfo mask = FactTypeInfo.ImportLog;
                if (factType.IsForInd) mask |= FactTypeInfo.Individual;
                if (factType.IsForMrg) mask |= FactTypeInfo.Relationship;
                aFactType.FactClass = (int)mask;
                _dataProvider.DbFactTypeManager.SaveObject(aFactType);
                // Built from aFactType after SaveObject, so callers receive this object in place
                // of the one they passed in.
                factType = new ImportFactType(aFactType);
                // Keyed by the rebuilt object's Tag. ContainsKey keeps any existing entry for the
                // same tag (ignoring case), which also avoids the exception Add would throw.
                if (factType.IsForInd && !customInd.ContainsKey(factType.Tag))
                {
                    customInd.Add(factType.Tag, factType);
                }
                if (factType.IsForMrg && !customMrg.ContainsKey(factType.Tag))
                {
                    customMrg.Add(factType.Tag, factType);
                }
            }
            else if (factType.FactTypeId > 0)
            {
                _dataProvider.DbFactTypeManager.Get(
                    factType.FactTypeId);
            }
            return factType;
        }
    }
}
