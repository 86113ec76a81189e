/*
 * Builds and serves the mapping from GEDCOM fact tags and fact names to the database's fact types
 * during an import. The constructor loads the stored fact types once and fills two case-sensitive
 * tag maps, one for individual facts and one for family (marriage) facts. Each is keyed by raw
 * tag, by fixed aliases and by the lowercased fact name. Lookups go through Get, GetTagged* or
 * GetCustom*, which fall back to case-insensitive custom-name maps. When nothing matches, they
 * create a fact type through Put, which saves it and registers it by name so later lookups find
 * it. The static preCustom maps are shared by all instances, and each entry is consumed once, then
 * removed.
 */
using System;
using System.Collections.Generic;

using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Shared;
using TaldaTor.Shared.Interfaces;

namespace FTM.Import
{
    internal class GedcomFactTypes
    {
        /// <summary>
        /// _dataProvider supplies and saves fact types; _importProvider decides the GEDCOM-version
        /// and source-dependent exclusions and aliases used in the constructor.
        /// </summary>
        IFtmDatabaseNext _dataProvider;
        GedcomImportProvider _importProvider;
        /// <summary>
        /// Keyed by GEDCOM tag, alias or lowercased fact name; InvariantCulture is case-sensitive,
        /// so a lookup by fact name must lowercase it first, as GetCustomInd and Get do.
        /// </summary>
        private Dictionary<string, ImportFactType> taggedInd = new Dictionary<string, ImportFactType>(StringComparer.InvariantCulture);
        /// <summary>
        /// Holds fact types created by Put, keyed by their saved name and matched ignoring case
        /// under the current culture, so "Hobby" and "HOBBY" share one entry.
        /// </summary>
        private Dictionary<string, ImportFactType> customInd = new Dictionary<string, ImportFactType>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Family counterpart of taggedInd, with the same case-sensitive keys.
        /// </summary>
        private Dictionary<string, ImportFactType> taggedMrg = new Dictionary<string, ImportFactType>(StringComparer.InvariantCulture);
        /// <summary>
        /// Family counterpart of customInd, filled by Put for types flagged for marriages.
        /// </summary>
        private Dictionary<string, ImportFactType> customMrg = new Dictionary<string, ImportFactType>(StringComparer.CurrentCultureIgnoreCase);

        // Added these to track CUST prefix fact tags with unique tags (could be any case sensitivity)
        public static Dictionary<string, string> preCustomInd = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Static, so every instance sees the same entries; the key is a custom tag and the value
        /// is the name saved for it, and GetCustomInd or GetCustomMrg removes an entry after using
        /// it.
        /// </summary>
        public static Dictionary<string, string> preCustomMrg = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Everything is loaded once here; fact types created later through Put reach only the
        /// custom maps, never the tag maps.
        /// </summary>
        public GedcomFactTypes(IFtmDatabaseNext db, GedcomImportProvider provider)
        {
            this._dataProvider = db;
            this._importProvider = provider;
            // A null or empty result leaves all four maps empty, so every later lookup falls
            // through to creating new fact types.
            IList<IDbFactType> factTypes = this._dataProvider.DbFactTypeManager.GetAll();
            if ((factTypes != null) && (factTypes.Count > 0))
            {
                foreach (IDbFactType factType in factTypes)
                {
                    // Exclude defaults and other known bad fact types
                    if ((factType.ID == (int)FactTypeID.PersonName) || (factType.ID == (int)FactTypeID.Sex) || (factType.ID == (int)FactTypeID.ReferenceId) || ((factType.ID == (int)FactTypeID.Nickname) && this._importProvider.IsGedcomVer55x) || ((factType.ID == (int)FactTypeID.Address) && ((this._importProvider.ImportSource == ImportSource.FtmOhana) && (this._importProvider.ImportSource == ImportSource.AncestryDotComTrees))))
                    {
                        // Name, sex and reference ID are always skipped, and nickname is skipped
                        // for 5.5.x GEDCOM, so these never resolve through the tag, alias or name
                        // keys.
                        continue;
                    }
                    ImportFactType importFactType = new ImportFactType(factType);
                    // Custom fact types written as EVEN are found by their names below.
                    if (importFactType.IsForInd && factType.Tag != "EVEN")
                    {
                        // Dictionary.Add throws ArgumentException on a repeated key, so two stored
                        // fact types sharing a tag, or a tag equal to an alias added below, stop
                        // the constructor.
                        taggedInd.Add(factType.Tag, importFactType);
                    }
                    if (importFactType.IsForMrg && factType.Tag != "EVEN")
                    {
                        taggedMrg.Add(factType.Tag, importFactType);
                    }
                    // Adds spelled-out aliases for built-in types; each alias goes into the
                    // individual or family map chosen by its case, not by IsForInd or IsForMrg.
                    switch (factType.ID)
                    {
                        case (int)FactTypeID.Birth:
                            taggedInd.Add("BIRTH", importFactType);
                            break;
                        case (int)FactTypeID.Death:
                            taggedInd.Add("DEATH", importFactType);
                            break;
                        case (int)FactTypeID.Marriage:
                            taggedMrg.Add("MARRIAGE", importFactType);
                            break;
                        case (int)FactTypeID.Adoption:
                            taggedInd.Add("ADOPTION", importFactType);
                            break;
                        case (int)FactTypeID.Annulment:
                            taggedMrg.Add("ANNULMENT", importFactType);
                            break;
                        case (int)FactTypeID.Baptism:
                            taggedInd.Add("BAPTISM", importFactType);
                            break;
                        case (int)FactTypeID.BaptismLDS:
                            taggedInd.Add("BAPTISM-LDS", importFactType);
                            break;
                        case (int)FactTypeID.BarMitzvah:
                            taggedInd.Add("BAR_MITZVAH", importFactType);
                            break;
                        case (int)FactTypeID.BatMitzvah:
                            taggedInd.Add("BAS_MITZVAH", importFactType);
                            taggedInd.Add("BAT_MITZVAH", importFactType);
                            break;
                        case (int)FactTypeID.Blessing:
                            taggedInd.Add("BLESSING", importFactType);
                            break;
                        case (int)FactTypeID.Burial:
                            taggedInd.Add("BURIAL", importFactType);
                            break;
                        case (int)FactTypeID.Caste:
                            taggedInd.Add("CASTE", importFactType);
                            break;
                        case (int)FactTypeID.Census:
                            taggedInd.Add("CENSUS", importFactType);
                            break;
                        case (int)FactTypeID.Christening:
                            taggedInd.Add("CHRISTENING", importFactType);
                            break;
                        case (int)FactTypeID.Confirmation:
                            taggedInd.Add("CONFIRMATION", importFactType);
                            break;
                        case (int)FactTypeID.ConfirmationLDS:
                            taggedInd.Add("CONFIRMATION_L", importFactType);
                            taggedInd.Add("CONFIRMATION_LDS", importFactType);
                            break;
                        case (int)FactTypeID.Cremation:
                            taggedInd.Add("CREMATION", importFactType);
                            break;
                        case (int)FactTypeID.Degree:
                            taggedInd.Add("_DEGREE", importFactType);
                            break;
                        case (int)FactTypeID.Divorce:
                            taggedMrg.Add("DIVORCE", importFactType);
                            break;
                        case (int)FactTypeID.Education:
                            taggedInd.Add("EDUCATION", importFactType);
                            break;
                        case (int)FactTypeID.Elected:
                            taggedInd.Add("_ELECTED", importFactType);
                            break;
                        case (int)FactTypeID.Emigration:
                            taggedInd.Add("EMIGRATION", importFactType);
                            break;
                        case (int)FactTypeID.EndowmentLDS:
                            taggedInd.Add("ENDOWMENT", importFactType);
                            break;
                        case (int)FactTypeID.Engagement:
                            taggedMrg.Add("ENGAGEMENT", importFactType);
                            break;
                        case (int)FactTypeID.Excommunication:
                            taggedInd.Add("excommunicated", importFactType);
                            taggedInd.Add("_EXCOMMUNICATED", importFactType);
                            break;
                        case (int)FactTypeID.FirstCommunion:
                            taggedInd.Add("FIRST_COMMUNION", importFactType);
                            break;
                        case (int)FactTypeID.Graduation:
                            taggedInd.Add("GRADUATION", importFactType);
                            break;
                        case (int)FactTypeID.Immigration:
                            taggedInd.Add("IMMIGRATION", importFactType);
                            break;
                        case (int)FactTypeID.MilitaryService:
                            taggedInd.Add("_MILITARY_SERVICE", importFactType);
                            break;
                        case (int)FactTypeID.MissionLDS:
                            // The lowercase "mission" alias is registered only for PAF imports,
                            // while "_MISSION_(LDS)" is added for every source.
                            if (provider.ImportSource == ImportSource.PAF)
                            {
                                taggedInd.Add("mission", importFactType);
                            }
                            taggedInd.Add("_MISSION_(LDS)", importFactType);
                            break;
                        case (int)FactTypeID.Naturalization:
                            taggedInd.Add("NATURALIZATION", importFactType);
                            break;
                        case (int)FactTypeID.Ordination:
                            taggedInd.Add("ORDINATION", importFactType);
                            break;
                        case (int)FactTypeID.Probate:
                            taggedInd.Add("PROBATE", importFactType);
                            break;
                        case (int)FactTypeID.Property:
                            taggedInd.Add("PROPERTY", importFactType);
                            break;
                        case (int)FactTypeID.Retirement:
                            taggedInd.Add("RETIREMENT", importFactType);
                            break;
                        case (int)FactTypeID.SealedToParentsLDS:
                            taggedInd.Add("SEALING_CHILD", importFactType);
                            break;
                        case (int)FactTypeID.Separation:
                            taggedMrg.Add("_SEPARATED", importFactType);
                            break;
                        case (int)FactTypeID.Title:
                            taggedInd.Add("TITLE", importFactType);
                            break;
                        case (int)FactTypeID.Address:
                            taggedInd.Add("ADDRESS", importFactType);
                            break;
                        case (int)FactTypeID.Email:
                            taggedInd.Add("_EMAIL", importFactType);
                            break;
                        case (int)FactTypeID.Web:
                            taggedInd.Add("WEB", importFactType);
                            break;
                        case (int)FactTypeID.Telephone:
                            taggedInd.Add("PHONE", importFactType);
                            break;
                        case (int)FactTypeID.ReferenceId:
                            taggedInd.Add("REFERENCE", importFactType);
                            break;
                        case (int)FactTypeID.Height:
                            taggedInd.Add("_HEIGHT", importFactType);
                            break;
                        case (int)FactTypeID.Weight:
                            taggedInd.Add("_WEIGHT", importFactType);
                            break;
                        case (int)FactTypeID.Medical:
                            taggedInd.Add("_MEDICAL", importFactType);
                            break;
                        case (int)FactTypeID.Nationality:
                            taggedInd.Add("NATIONALITY", importFactType);
                            taggedInd.Add("CITN", importFactType);
                            break;
                        case (int)FactTypeID.Occupation:
                            taggedInd.Add("OCCUPATION", importFactType);
                            break;
                        case (int)FactTypeID.Religion:
                            taggedInd.Add("RELIGION", importFactType);
                            break;
                        case (int)FactTypeID.FamilyReferenceId:
                            taggedMrg.Add("REFERENCE", importFactType);
                            break;
                        case (int)FactTypeID.AdultChristening:
                            taggedInd.Add("ADULT_CHRISTENING", importFactType);
                            break;
                        case (int)FactTypeID.Nickname:  // We also need to add nickname tags 
                            taggedInd.Add("NICK", importFactType);
                            taggedInd.Add("NICKNAME", importFactType);
                            taggedInd.Add("AKA", importFactType);
                            break;
                        case (int)FactTypeID.Residence:
                            taggedInd.Add("RESIDENCE", importFactType);
                            break;
                        case (int)FactTypeID.SealedToSpouseLDS:
                            taggedMrg.Add("SEALING_SPOUSE", importFactType);
                            break;
                        case (int)FactTypeID.MarriageLicense:
                            taggedMrg.Add("MARRIAGE_LICENSE", importFactType);
                            break;
                        case (int)FactTypeID.MarriageContract:
                            taggedMrg.Add("MARRAIGE_CONTRACT", importFactType);
                            break;
                        case (int)FactTypeID.MarriageBann:
                            taggedMrg.Add("MARRIAGE_BANN", importFactType);
                            break;
                        case (int)FactTypeID.MarriageSettlement:
                            taggedMrg.Add("MARR_SETTLEMENT", importFactType);
                            break;
                        case (int)FactTypeID.DivorceFiled:
                            taggedMrg.Add("DIVORCE_FILED", importFactType);
                            break;
                        case (int)FactTypeID.SocialSecurityNumber:  // We also need to add SSN tags 
                            taggedInd.Add("ssn", importFactType);
                            taggedInd.Add("SOC_SEC_NUMBER", importFactType);
                            break;
                        case (int)FactTypeID.Namesake:
                            taggedInd.Add("_NAMESAKE", importFactType);
                            break;
                        default:
                            break;
                    }
                    // The lowercased name is added last and only when the key is free, so a tag or
                    // alias already holding it wins; a type named "Census" adds key "census",
                    // which is distinct from the alias "CENSUS" because this map is
                    // case-sensitive.
                    if (!string.IsNullOrEmpty(factType.Name))
                    {
                        string factTag = factType.Name.ToLower();
                        if ((importFactType.IsForInd) && (!taggedInd.ContainsKey(factTag)))
                        {
                            taggedInd.Add(factTag, importFactType);
                        }
                        if ((importFactType.IsForMrg) && (!taggedMrg.ContainsKey(factTag)))
                        {
                            taggedMrg.Add(factTag, importFactType);
                        }
                    }
                }
            }
        }
        // Standard Tagged Individual fact type
        public ImportFactType GetTaggedInd(string tag)
        {
            // Returns null for an unknown tag instead of throwing; matching is exact and
            // case-sensitive.
            ImportFactType ft = null;
            if (!taggedInd.TryGetValue(tag, out ft))
            {
                return null;
            }
            return ft;
        }

        // Standard Tagged Marriage fact type
        public ImportFactType GetTaggedMrg(string tag)
        {
            // Returns null for an unknown tag; exact, case-sensitive match against the family map.
            ImportFactType ft = null;
            if (!taggedMrg.TryGetValue(tag, out ft))
            {
                return null;
            }
            return ft;
        }

        // Standard Tagged (both) fact type
        private ImportFactType GetTagged(string tag)
        {
            // The individual map is tried first, so a key present in both maps returns the
            // individual type.
            ImportFactType importFactType = GetTaggedInd(tag);
            if (importFactType != null)
            {
                return importFactType;
            }
            return GetTaggedMrg(tag);
        }

        /// <summary>
        /// Resolves a custom individual fact name and creates and saves a new fact type when
        /// nothing matches, so only the AFN shortcut below can yield null.
        /// </summary>
        public ImportFactType GetCustomInd(string name)
        {
            // Exact, case-sensitive comparison; only this spelling takes the AFN route, which
            // returns null if no stored type has tag AFN.
            if (name == "Ancestral File Number")
            {
                return GetTaggedInd("AFN");
            }
            // cid keeps the caller's casing for the custom map and the saved name, while nameLower
            // matches the lowercased fact-name keys in taggedInd.
            string cid = Utils.SafeSubstring(name, 0, 100);
            string nameLower = cid.ToLower();
            ImportFactType importFactType;
            if (taggedInd.TryGetValue(nameLower, out importFactType))
            {
                return importFactType;
            }
            else if (this.customInd.TryGetValue(cid, out importFactType))
            {
                return importFactType;
            }
            else if (this.customInd.TryGetValue(cid + " (custom)", out importFactType))
            {
                return importFactType;
            }
            // Must have been a CUST* prefix fact for some unique tag
            else if (GedcomFactTypes.preCustomInd.ContainsKey(name))
            {
                // The lookup key is the full, unclipped name; it becomes the new type's tag, the
                // stored value becomes its name, and the entry is removed so it is used once.
                cid = Utils.SafeSubstring(GedcomFactTypes.preCustomInd[name], 0, 100);
                importFactType = new ImportFactType(name, cid, true, false);
                importFactType = this.Put(importFactType);
                GedcomFactTypes.preCustomInd.Remove(name);
            }
            else
            {
                // A name already used by a family type gets " (custom)" to keep the two apart; if
                // "Divorce" is stored only as a family type, a new EVEN type "Divorce (custom)" is
                // created, and the next call for "Divorce" hits the second customInd lookup.
                ImportFactType tagMrg = GetTaggedMrg(nameLower);
                if (tagMrg != null)
                {
                    cid += " (custom)";
                }
                // Custom types share the generic EVEN tag, which is why the constructor keeps EVEN
                // out of the tag maps and finds those types by name.
                importFactType = new ImportFactType("EVEN", cid, true, false);
                importFactType = this.Put(importFactType);
            }
            return importFactType;
        }

        /// <summary>
        /// Family counterpart of GetCustomInd with the maps swapped; it has no AFN shortcut.
        /// </summary>
        public ImportFactType GetCustomMrg(string name)
        {
            string cid = Utils.SafeSubstring(name, 0, 100);
            string nameLower = cid.ToLower();
            ImportFactType importFactType;
            // Checks the lowercased name against taggedMrg, then the clipped name and its "
            // (custom)" form against customMrg.
            if (taggedMrg.TryGetValue(nameLower, out importFactType))
            {
                return importFactType;
            }
            else if (this.customMrg.TryGetValue(cid, out importFactType))
            {
                return importFactType;
            }
            else if (this.customMrg.TryGetValue(cid + " (custom)", out importFactType))
            {
                return importFactType;
            }
            else if (GedcomFactTypes.preCustomMrg.ContainsKey(name))
            {
                // Same one-time use as the individual path: the key becomes the tag, the value the
                // name, and the entry is then removed.
                cid = Utils.SafeSubstring(GedcomFactTypes.preCustomMrg[name], 0, 100);
                importFactType = new ImportFactType(name, cid, false, true);
                importFactType = this.Put(importFactType);
                GedcomFactTypes.preCustomMrg.Remove(name);
            }
            else
            {
                // Mirrored suffix rule: a name already used by an individual type is saved as
                // "name (custom)".
                ImportFactType tagInd = GetTaggedInd(nameLower);
                if (tagInd != null)
                {
                    cid += " (custom)";
                }
                importFactType = new ImportFactType("EVEN", cid, false, true);
                importFactType = this.Put(importFactType);
            }
            return importFactType;
        }

        /// <summary>
        /// Dispatches on forInd; both targets create a type when none is found.
        /// </summary>
        public ImportFactType GetCustom(string name, bool forInd)
        {
            if (!forInd)
            {
                return GetCustomMrg(name);
            }
            return GetCustomInd(name);
        }

        /// <summary>
        /// Lookup only: checks saved custom names, individual first and ignoring case, and returns
        /// null without creating anything; the name is not clipped here.
        /// </summary>
        public ImportFactType GetCustom(string name)
        {
            ImportFactType importFactType;
            if (this.customInd.TryGetValue(name, out importFactType))
            {
                return importFactType;
            }
            else if (this.customMrg.TryGetValue(name, out importFactType))
            {
                return importFactType;
            }
            return null;
        }

        /// <summary>
        /// Resolves a raw GEDCOM tag: exact tag or alias, then the lowercased form to hit fact-name
        /// keys, then custom names, and finally creates a type for both individuals and families;
        /// "_HOBBY" with no match tries "_hobby", then the custom maps, then is saved with tag and
        /// name "_HOBBY".
        /// </summary>
        public ImportFactType Get(string tag)
        {
            string cid = Utils.SafeSubstring(tag, 0, 100);
            ImportFactType importFactType = GetTagged(cid);
            if (importFactType == null)
            {
                importFactType = GetTagged(cid.ToLower());
            }
            if (importFactType == null)
            {
                importFactType = GetCustom(cid);
                if (importFactType == null)
                {
                    // The unclipped tag becomes the tag and the clipped text the name.
                    importFactType = new ImportFactType(tag, cid, true, true);
                    this.Put(importFactType);
                }
            }
            return importFactType;
        }

        /// <summary>
        /// Creates a database fact type when the id is 0 and a name is set, or rewrites the stored
        /// row when the id is positive; any other input is returned unchanged with nothing saved.
        /// </summary>
        public ImportFactType Put(ImportFactType factType)
        {
            if ((factType.FactTypeId == 0) && (!string.IsNullOrEmpty(factType.Name)))
            {
                // The row is created first so its ID can be copied back before the fields are
                // filled in and saved.
                IDbFactType dbFactType = this._dataProvider.DbFactTypeManager.CreateFactType();
                factType._factTypeId = (FactTypeID)dbFactType.ID;
                dbFactType.Tag = factType.Tag;
                dbFactType.Name = factType.Name;
                dbFactType.ShortName = factType.ShortName;
                dbFactType.Abbreviation = factType.AbbreviatedName;
                // Every type saved here is classed as a standard custom-named event, plus
                // individual and/or family scope taken from the flags.
                FactTypeInfo factClass = FactTypeInfo.Event | FactTypeInfo.Standard | FactTypeInfo.CustomNamed;
                if (factType.IsForInd)
                {
                    factClass |= FactTypeInfo.Individual;
                }

                if (factType.IsForMrg)
                {
                    factClass |= FactTypeInfo.Marriage;
                }
                dbFactType.FactClass = (int)factClass;
                this._dataProvider.DbFactTypeManager.SaveObject(dbFactType);
                // Rewrapped from the saved row, so callers should use the returned object; it is
                // then registered by name, and an existing entry with the same name is kept.
                factType = new ImportFactType(dbFactType);
                if (factType.IsForInd)
                {
                    if (!this.customInd.ContainsKey(factType.Name))
                    {
                        this.customInd.Add(factType.Name, factType);
                    }
                }
                if (factType.IsForMrg)
                {
                    if (!this.customMrg.ContainsKey(factType.Name))
                    {
                        this.customMrg.Add(factType.Name, factType);
                    }
                }
            }
            else if (factType.FactTypeId > 0)
            {
                // Updating an existing row does not touch the custom maps, and if no row is found
                // nothing is saved.
                IDbFactType dbFactType = this._dataProvider.DbFactTypeManager.Get(factType.FactTypeId);
                if (dbFactType != null)
                {
                    dbFactType.Tag = factType.Tag;
                    dbFactType.Name = factType.Name;
                    dbFactType.ShortName = factType.ShortName;
                    dbFactType.Abbreviation = factType.AbbreviatedName;
                    FactTypeInfo factClass = FactTypeInfo.Event | FactTypeInfo.Standard | FactTypeInfo.CustomNamed;
                    if (factType.IsForInd)
                    {
                        factClass |= FactTypeInfo.Individual;
                    }

                    if (factType.IsForMrg)
                    {
                        factClass |= FactTypeInfo.Marriage;
                    }
                    dbFactType.FactClass = (int)factClass;
                    this._dataProvider.DbFactTypeManager.SaveObject(dbFactType);
                }
            }
            return factType;
        }
    }
}
