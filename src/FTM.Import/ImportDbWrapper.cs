/*
 * Provides the database side of an import: creating facts on people and relationships, turning
 * place strings into stored places, creating "Import Error" tasks and finding or creating fact
 * types. When a fact type first carries text or a place, the wrapper sets the matching class flags
 * on the type and saves it. Fact types and place-authority matches are cached across calls until
 * Cleanup. When ImportSource is Gedcom, Save moves a fact's text into a place through
 * CreateOrGetPlace. ImportFactType holds fact-type metadata, normalizes names for non-default
 * types and either creates a new database fact type or loads an existing one.
 */
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Objects;
using InstallerLib;
using MyFamily.Shared;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils = FTM.Shared.Utils;

#nullable enable
namespace FTM.Import
{
    /// <summary>
    /// Serves one import against a single IFtmDatabaseNext; its caches last across calls until
    /// Cleanup empties them.
    /// </summary>
    public class ImportDbWrapper
    {
        private IFtmDatabaseNext _dbManager;
        public ImportSource ImportSource
        {
            get { return _importSource; }
            set { _importSource = value; }
        }
        /// <summary>
        /// Only the Gedcom value changes behaviour, in Save, where a modified fact's text is moved
        /// into a place.
        /// </summary>
        private ImportSource _importSource = ImportSource.Other;
        private PlaceAuthority _auth;
        /// <summary>
        /// Holds fact types found by GetFactType or made by CreateFactType, searched before the
        /// database; nothing is removed except by Cleanup.
        /// </summary>
        private IList<IDbFactType> _factTypeCache;
        /// <summary>
        /// Keyed by the exact string passed to FindMatchPlaceName; only successful authority
        /// matches are stored, so a string that fails to match is looked up again on every call.
        /// </summary>
        private Dictionary<string, IPlaceName> _placeNameCache = new Dictionary<string, IPlaceName>();
        public ImportDbWrapper(IFtmDatabaseNext dbManager)
        {
            // Matching is on by default; when false, FindMatchPlaceName wraps the raw string and
            // skips both the authority and the cache.
            UsePlaceAuthorityForMatchingPlace = true;

            _dbManager = dbManager;
            _auth = new PlaceAuthority();
            _factTypeCache = new List<IDbFactType>();
        }

        //Public methods
        public IDbFact? CreateFact(IDbPerson person, FactTypeID factTypeID, string? val, bool isPreferred)
        {
            IDbFact? fact;
            if (isPreferred)
            {
                fact = _dbManager.DbFactManager.CreateFactPreferred(person, (int)factTypeID, true);
            }
            else
            {
                fact = _dbManager.DbFactManager.CreateFact(person, 0, (int)factTypeID);
            }
            if (fact != null && !String.IsNullOrEmpty(val))
            {
                fact.Text = val;
                fact.Save();
                // The mask test needs every bit of PureRoleSystemFact to be set; the OR adds any
                // missing bits, and the type is saved so the flag persists.
                if (fact.FactType != null && (fact.FactType.FactClass & (int)FactTypeInfo.PureRoleSystemFact) != (int)FactTypeInfo.PureRoleSystemFact)
                {
                    fact.FactType.FactClass |= (int)FactTypeInfo.PureRoleSystemFact;
                    fact.FactType.Save();
                }
            }

            return fact;
        }

        public IDbFact? CreateFact(IDbPerson person, FactTypeID factTypeID, string? val)
        {
            return CreateFact(person, factTypeID, val, false);
        }

        /// <summary>
        /// Unlike the relationship version, the result is not passed through Save.
        /// </summary>
        public IDbFact? CreatePreferredFact(IDbPerson person, FactTypeID factTypeID, string? val)
        {
            return CreateFact(person, factTypeID, val, true);
        }

        /// <summary>
        /// Same steps as the person overload, for a relationship: create a preferred or plain fact,
        /// and when val has text, write it, save, and flag the fact type as PureRoleSystemFact.
        /// </summary>
        public IDbFact? CreateFact(IDbRelationship relation, FactTypeID factTypeID, string? val, bool isPreferred)
        {
            IDbFact fact;
            if (isPreferred)
            {
                fact = _dbManager.DbFactManager.CreateFactPreferred(relation, (int)factTypeID, true);
            }
            else
            {
                fact = _dbManager.DbFactManager.CreateFact(relation, 0, (int)factTypeID);
            }
            if (val != null && val.Length > 0)
            {
                fact.Text = val;
                fact.Save();
                if ((fact.FactType.FactClass & (int)FactTypeInfo.PureRoleSystemFact) != (int)FactTypeInfo.PureRoleSystemFact)
                {
                    fact.FactType.FactClass |= (int)FactTypeInfo.PureRoleSystemFact;
                    fact.FactType.Save();
                }
            }

            return fact;
        }

        public IDbFact? CreateFact(IDbRelationship relation, FactTypeID factTypeID, string? val)
        {
            return CreateFact(relation, factTypeID, val, false);
        }

        /// <summary>
        /// After creation the fact goes through Save, which may also flag its type as place-bearing
        /// and, for Gedcom imports, turn its text into a place.
        /// </summary>
        public IDbFact CreatePreferredFact(IDbRelationship relation, FactTypeID factTypeId, string? val)
        {
            IDbFact fact = CreateFact(relation, factTypeId, val, true);
            Save(fact);
            return fact;
        }

        /// <summary>
        /// The cache is searched first, so a cached type matching the predicate wins over any
        /// database type. On a cache miss, the full fact-type list is loaded and its first match is
        /// cached. A miss in both is not remembered, so each repeat reloads the list.
        /// </summary>
        public IDbFactType? GetFactType(Func<IDbFactType, bool> predicate)
        {
            IDbFactType? ft = _factTypeCache.FirstOrDefault(predicate);
            if (ft != null)
            {
                return ft;
            }

            ft = _dbManager.DbFactTypeManager.GetAll().FirstOrDefault(predicate);
            if (ft != null)
            {
                _factTypeCache.Add(ft);
            }

            return ft;
        }
        /// <summary>
        /// The ImportFactType constructor normalizes the name, short name and abbreviation before
        /// CreateDbFactType stores them. The result is cached so a later GetFactType with a
        /// matching predicate finds it without the database.
        /// </summary>
        public IDbFactType CreateFactType(string tag, string name, bool forInd, bool forMrg)
        {
            ImportFactType importFactType = new ImportFactType(tag, name, forInd, forMrg);
            IDbFactType ft = ImportFactType.CreateDbFactType(_dbManager, importFactType);
            _factTypeCache.Add(ft);
            return ft;
        }
        /// <summary>
        /// Returns null for a null or empty string. Otherwise it may split the string on its last
        /// slash, picks an encoding (an explicit placeName, the raw string, or a place-authority
        /// match), creates the place, links it to the fact by ID and saves the place. The fact
        /// itself is not saved here.
        /// </summary>
        public IDbPlace? CreateOrGetPlace(IDbFact? fact, string? placeNameString, IPlaceName? placeName = null, bool needsToTrimBySlash = true)
        {
            if (string.IsNullOrEmpty(placeNameString))
            {
                return null;
            }

            //Find out whether the last slash separates a slash-separated pair of place names
            //or merely sits between digits, in which case the string is kept whole.

            string placeNameEncoded = placeNameString;
            // Only the last slash is used; commas are not examined.
            int lastCommaOrSlashPos = placeNameString.LastIndexOf("/");
            IDbPlace? place = null;

            if ((lastCommaOrSlashPos > -1) & needsToTrimBySlash)
            {
                bool found4Digit = false;
                // A slash at the very start or end skips the digit test, so the string is still
                // split. For example, "Boston/" sets the fact text to "Boston" and leaves an empty
                // place part, which creates no place.
                if ((lastCommaOrSlashPos > 0) && (lastCommaOrSlashPos < (placeNameString.Length - 1)))
                {
                    /*  Confirm that the last slash is embedded in a string of the form "A/B"
                        Don't do the normal FTW/Gedcom interpretation ( "primary name/full name") if the slash is surrounded by digits.
                    */

                    try
                    {
                        // Convert.ToInt32 throws on a non-digit character, so found4Digit becomes
                        // true only when digits sit on both sides of the slash. For example,
                        // "12/34 Main St" is kept whole.
                        Convert.ToInt32(placeNameString.Substring(lastCommaOrSlashPos - 1, 1));
                        Convert.ToInt32(placeNameString.Substring(lastCommaOrSlashPos + 1, 1));
                        found4Digit = true;
                    }
                    catch (Exception)
                    {
                        found4Digit = false;
                    }
                }

                if (!found4Digit)
                {
                    if (fact != null)
                    {
                        // The part before the slash replaces the fact's text. For example,
                        // "Springfield/Boston, MA" gives fact text "Springfield" and place string
                        // "Boston, MA".
                        fact.Text = placeNameString.Substring(0, lastCommaOrSlashPos).Trim();    //FtwV3 legacy purposes
                    }
                    placeNameEncoded = placeNameString.Substring(lastCommaOrSlashPos + 1).Trim();    //i.e. after/FTM legacy purposes
                }
            }

            // A supplied IPlaceName takes precedence over the string, but the slash split above
            // may already have changed fact.Text.
            if (placeName != null)
            {
                placeNameEncoded = placeName.EncodePlaceName();
            }
            else if (!string.IsNullOrEmpty(placeNameEncoded))
            {
                // In this edition, the raw string is encoded with no authority lookup.
                if (RegistryManager.IsStarterEdition)
                {
                    placeNameEncoded = (new PlaceName(placeNameEncoded)).EncodePlaceName();
                }
                else
                {
                    IPlaceName? parsedPlaceName = FindMatchPlaceName(placeNameEncoded);

                    // The authority lookup runs whatever the setting, but its result is used only
                    // when the global UsePlaceAuthority setting is on.
                    if (parsedPlaceName != null && FTM.Shared.Settings.Default.UsePlaceAuthority)
                    {
                        string matchedPlaceNameString = "";

                        System.Text.StringBuilder builder = new System.Text.StringBuilder();

                        // Rebuilds the matched name as "Geo4, Geo3, Geo2, Geo1, Country", skipping
                        // empty parts. No separator is added when the text so far ends in a space.
                        if (!string.IsNullOrEmpty(parsedPlaceName.Geo4))
                        {
                            builder.Append(parsedPlaceName.Geo4);
                        }
                        if (!string.IsNullOrEmpty(parsedPlaceName.Geo3))
                        {
                            if ((builder.Length > 0) && (builder[builder.Length - 1] != ' '))
                            {
                                builder.Append(", ");
                            }
                            builder.Append(parsedPlaceName.Geo3);
                        }
                        if (!string.IsNullOrEmpty(parsedPlaceName.Geo2))
                        {
                            if ((builder.Length > 0) && (builder[builder.Length - 1] != ' '))
                            {
                                builder.Append(", ");
                            }
                            builder.Append(parsedPlaceName.Geo2);
                        }
                        if (!string.IsNullOrEmpty(parsedPlaceName.Geo1))
                        {
                            if ((builder.Length > 0) && (builder[builder.Length - 1] != ' '))
                            {
                                builder.Append(", ");
                            }
                            builder.Append(parsedPlaceName.Geo1);
                        }
                        if (!string.IsNullOrEmpty(parsedPlaceName.Country))
                        {
                            if ((builder.Length > 0) && (builder[builder.Length - 1] != ' '))
                            {
                                builder.Append(", ");
                            }
                            builder.Append(parsedPlaceName.Country);
                        }

                        matchedPlaceNameString = builder.ToString();
                        // The comparison is exact and case-sensitive. Input "A, B, C" that matches
                        // Geo2 "A", Geo1 "B" and Country "C" rebuilds the same text and takes the
                        // authority encoding. Input "a, b, c" falls back to encoding the raw
                        // string.
                        if (placeNameEncoded.Equals(matchedPlaceNameString))
                        {
                            placeNameEncoded = parsedPlaceName.EncodePlaceName();
                        }
                        else
                        {
                            placeNameEncoded = (new PlaceName(placeNameEncoded)).EncodePlaceName();
                        }
                    }
                    else
                    {
                        placeNameEncoded = (new PlaceName(placeNameEncoded)).EncodePlaceName();
                    }
                }
            }
            else
            {
                // Reached when the slash split left an empty place part; no place is created.
                placeNameEncoded = null;
            }

            if (placeNameEncoded != null)
            {
                place = _dbManager.DbPlaceManager.CreatePlace(placeNameEncoded);
                if (fact != null)
                {
                    // Only the ID is set on the fact; the caller has to save the fact for the link
                    // to persist.
                    fact.PlaceID = place.ID;
                }
            }

            if (place != null)
            {
                place.Save();
            }

            return place;        
        }

        /// <summary>
        /// Reuses the "Import Error" tag or creates it. The task is linked to obj when one is
        /// given, then tagged, given its priority as an int and its text, and saved.
        /// </summary>
        public IDbTask CreateTask(IDbDataObject? obj, string info, TaskPriority priority)
        {
            IDbTag? tag = _dbManager.DbTagManager.GetTag("Import Error", NextDbUtil.Tag);
            if (tag == null)
            {
                tag = _dbManager.DbTagManager.CreateTag(0, "Import Error", false, null, false, NextDbTaskMetaData.Table.LinkTableID);
            }

            IDbTask task;
            if (obj != null)
            {
                task = _dbManager.DbTaskManager.CreateTask(obj);
            }
            else
            {
                task = _dbManager.DbTaskManager.CreateTask();
            }

            _dbManager.DbTagLinkManager.AttachTag(task, tag);
            task.Priority = (int)priority;
            task.Text = info;
            task.Save();

            return task;
        }
        /// <summary>
        /// For a modified fact, the text may first be moved into a place. Then the fact type is
        /// flagged PureRoleSystemFact if text remains, and PlaceSystemFact plus
        /// NonPreferredPureRoleSystemFact if a place is present, and the type is saved. The flags
        /// sit on the shared fact type, so they carry over to every fact of that type. The fact is
        /// saved last.
        /// </summary>
        public void Save(IDbFact fact)
        {
            if (fact != null)
            {
                // Both flags are read once from the fact type, before any changes, and the local
                // copies are updated as flags are added.
                bool isPureRole = ((fact.FactType.FactClass & (int)FactTypeInfo.PureRoleSystemFact) == (int)FactTypeInfo.PureRoleSystemFact);
                bool isPlace = ((fact.FactType.FactClass & (int)FactTypeInfo.PlaceSystemFact) == (int)FactTypeInfo.PlaceSystemFact);
                if (fact.Modified)
                {
                    // The text is cleared before conversion, so a string with no slash leaves the
                    // fact textless. With a slash, CreateOrGetPlace writes the part before it back
                    // into Text.
                    if ((_importSource == ImportSource.Gedcom) && fact.Place == null && !isPureRole && !string.IsNullOrEmpty(fact.Text))
                    {
                        string text = fact.Text;
                        fact.Text = null;
                        fact.Place = CreateOrGetPlace(fact, text, null);
                    }

                    // This runs after the Gedcom conversion, so it sees any text put back by the
                    // slash split.
                    if (!isPureRole && !string.IsNullOrEmpty(fact.Text))
                    {
                        fact.FactType.FactClass |= (int)FactTypeInfo.PureRoleSystemFact;
                        isPureRole = true;
                        fact.FactType.Save();
                    }

                    if (!isPlace && fact.Place != null)
                    {
                        fact.FactType.FactClass |= (int)FactTypeInfo.PlaceSystemFact | (int)FactTypeInfo.NonPreferredPureRoleSystemFact;
                        isPlace = true;
                        fact.FactType.Save();
                    }
                }

            }
            fact.Save();
        }

        /// <summary>
        /// With matching off, a new PlaceName is returned and nothing is cached. Otherwise the
        /// cache is tried, then PlaceAuthority.FindMatch, and only a non-null match is cached. A
        /// null result sends CreateOrGetPlace to encoding the raw string.
        /// </summary>
        private IPlaceName? FindMatchPlaceName(string name)
        {
            if (!UsePlaceAuthorityForMatchingPlace)
            {
                return new PlaceName(name);
            }

            if (_placeNameCache.ContainsKey(name))
            {
                return _placeNameCache[name];
            }

            IPlace? pl = _auth.FindMatch(name);
            if (pl == null)
            {
                return null;
            }

            IPlaceName placeName = pl.Name;
            _placeNameCache[name] = placeName;
            return placeName;
        }

        /// <summary>
        /// Only the caches are emptied; the wrapper stays usable, and later lookups go back to the
        /// database and the place authority.
        /// </summary>
        public void Cleanup()
        {
            _placeNameCache.Clear();
            _factTypeCache.Clear();
        }

        public bool UsePlaceAuthorityForMatchingPlace { get; set; }
    }

    /// <summary>
    /// Fact-type metadata used during import. Its name setters normalize values unless the id
    /// counts as default.
    /// </summary>
    public class ImportFactType
    {
        internal FactTypeID _factTypeId;
        /// <summary>
        /// A value of 0 means no field code, and GetFTWFactTypeDictionary skips such entries.
        /// </summary>
        internal int _ftwFieldCode;
        internal string _name;
        internal string _shortName;
        internal string _abbrev;
        internal string _tag;
        internal bool _isForInd;
        internal bool _isForUnion;

        /// <summary>
        /// Pairs of fact type id and field code read by GetFTWFactTypeDictionary. The first,
        /// default-constructed entry has field code 0, so it is skipped like the other zero-code
        /// entries.
        /// </summary>
        internal static readonly ImportFactType[] FTWFieldCodes = new ImportFactType[]
        {
            new ImportFactType(),
            new ImportFactType((FactTypeID)53, 68),
            new ImportFactType((FactTypeID)2, 8),
            new ImportFactType((FactTypeID)16, 2162),
            new ImportFactType((FactTypeID)12, 2108),
            new ImportFactType((FactTypeID)17, 0),
            new ImportFactType((FactTypeID)3, 9),
            new ImportFactType((FactTypeID)13, 2126),
            new ImportFactType((FactTypeID)20, 2198),
            new ImportFactType((FactTypeID)45, 2270),
            new ImportFactType((FactTypeID)40, 2180),
            new ImportFactType((FactTypeID)57, 0),
            new ImportFactType((FactTypeID)1, 1),
            new ImportFactType((FactTypeID)65, 2120),
            new ImportFactType((FactTypeID)46, 2),
            new ImportFactType((FactTypeID)47, 280),
            new ImportFactType((FactTypeID)82, 2246),
            new ImportFactType((FactTypeID)54, 0),
            new ImportFactType((FactTypeID)8, 2072),
            new ImportFactType((FactTypeID)27, 2264),
            new ImportFactType((FactTypeID)43, 2234),
            new ImportFactType((FactTypeID)7, 2060),
            new ImportFactType((FactTypeID)18, 2174),
            new ImportFactType((FactTypeID)19, 2186),
            new ImportFactType((FactTypeID)66, 0),
            new ImportFactType((FactTypeID)30, 2066),
            new ImportFactType((FactTypeID)9, 2084),
            new ImportFactType((FactTypeID)11, 2096),
            new ImportFactType((FactTypeID)62, 2204),
            new ImportFactType((FactTypeID)14, 2138),
            new ImportFactType((FactTypeID)29, 2054),
            new ImportFactType((FactTypeID)39, 2168),
            new ImportFactType((FactTypeID)5, 2048),
            new ImportFactType((FactTypeID)38, 2144),
            new ImportFactType((FactTypeID)25, 2252),
            new ImportFactType((FactTypeID)33, 2090),
            new ImportFactType((FactTypeID)60, 2132),
            new ImportFactType((FactTypeID)67, 2216),
            new ImportFactType((FactTypeID)15, 2150),
            new ImportFactType((FactTypeID)41, 2192),
            new ImportFactType((FactTypeID)23, 2228),
            new ImportFactType((FactTypeID)32, 2078),
            new ImportFactType((FactTypeID)21, 2210),
            new ImportFactType((FactTypeID)61, 2156),
            new ImportFactType((FactTypeID)34, 2102),
            new ImportFactType((FactTypeID)24, 2240),
            new ImportFactType((FactTypeID)35, 2114),
            new ImportFactType((FactTypeID)42, 2222),
            new ImportFactType((FactTypeID)83, 0),
            new ImportFactType((FactTypeID)55, 0),
            new ImportFactType((FactTypeID)56, 0),
            new ImportFactType((FactTypeID)64, 97),
            new ImportFactType((FactTypeID)4, 14348),
            new ImportFactType((FactTypeID)28, 8198),
            new ImportFactType((FactTypeID)74, 8228),
            new ImportFactType((FactTypeID)75, 8216),
            new ImportFactType((FactTypeID)76, 8210),
            new ImportFactType((FactTypeID)77, 8204),
            new ImportFactType((FactTypeID)78, 8222),
            new ImportFactType((FactTypeID)6, 14432),
            new ImportFactType((FactTypeID)44, 14468),
            new ImportFactType((FactTypeID)22, 14444),
            new ImportFactType((FactTypeID)81, 8192),
        };

        /// <summary>
        /// Length limits for non-default types: Name is cut to 100 characters, ShortName is passed
        /// to RemoveWhitespaceMaxLen with 30, and the fallback abbreviation keeps 10 characters.
        /// </summary>
        public enum MaxLen
        {
            Name = 100,
            ShortName = 30,
            Abbrev = 10,
        }

        /// <summary>
        /// Used only for the first table entry; every field keeps its default value.
        /// </summary>
        private ImportFactType()
        {
        }

        /// <summary>
        /// The id stays at its default 0, so IsDefaultType is false and all three setters
        /// normalize. One name feeds all three; for example, "Military Service" gives the
        /// abbreviation "MS".
        /// </summary>
        public ImportFactType(string tag, string name, bool forInd, bool forMrg)
        {
            if (forInd)
            {
                IsForInd = true;
            }

            if (forMrg)
            {
                IsForMrg = true;
            }

            Tag = tag;
            Name = name;
            ShortName = name;
            AbbreviatedName = name;
        }

        /// <summary>
        /// The id is set before the setters run, so IsDefaultType is already right when they decide
        /// whether to normalize. The individual and marriage flags require every bit of their
        /// FactTypeInfo value to be set.
        /// </summary>
        public ImportFactType(IDbFactType ft)
        {
            _factTypeId = (FactTypeID)ft.ID;
            Tag = ft.Tag;
            Name = ft.Name;
            ShortName = ft.ShortName;
            AbbreviatedName = ft.Abbreviation;
            IsForInd = (ft.FactClass & (int)FactTypeInfo.SystemIndividualFact) == (int)FactTypeInfo.SystemIndividualFact;
            IsForMrg = (ft.FactClass & (int)FactTypeInfo.SystemMarriageFact) == (int)FactTypeInfo.SystemMarriageFact;
        }

        /// <summary>
        /// Names come from FactTypeFormatInfo in the "G", "S" and "A" formats. For ids from 1 to
        /// 999, the setters store them unchanged.
        /// </summary>
        internal ImportFactType(FactTypeID factTypeId, int ftwFieldCode)
        {
            _factTypeId = factTypeId;
            _ftwFieldCode = ftwFieldCode;

            Name = FactTypeFormatInfo.Default.Format("G", factTypeId, null);
            ShortName = FactTypeFormatInfo.Default.Format("S", factTypeId, null);
            AbbreviatedName = FactTypeFormatInfo.Default.Format("A", factTypeId, null);
            _isForInd = true;
        }

        /// <summary>
        /// Maps field codes to database fact types for table entries with a non-None id and a
        /// non-zero code. A type is included only if it exists and has every bit of info set. For a
        /// repeated code, the earliest qualifying entry wins.
        /// </summary>
        public static Dictionary<int, IDbFactType> GetFTWFactTypeDictionary(IFtmDatabaseNext db, FactTypeInfo info)
        {
            Dictionary<int, IDbFactType> dict = new Dictionary<int, IDbFactType>();

            foreach (ImportFactType ft in FTWFieldCodes)
            {
                if ((ft.FactTypeId != (int)FactTypeID.None) && (ft._ftwFieldCode != 0))
                {
                    IDbFactType dbft = db.DbFactTypeManager.Get(ft.FactTypeId);
                    if (dbft != null && (dbft.FactClass & (int)info) == (int)info && !dict.ContainsKey(ft._ftwFieldCode))
                    {
                        dict.Add(ft._ftwFieldCode, dbft);
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// With id None and a non-empty name, it creates and saves a fact type flagged pure-role,
        /// non-preferred pure-role and place, plus the individual or marriage flags. With a
        /// positive id, it loads the existing type. Any other case returns null.
        /// </summary>
        public static IDbFactType? CreateDbFactType(IFtmDatabaseNext db, ImportFactType factType)
        {
            IDbFactType? ft = null;
            if ((factType.FactTypeId == (int)FactTypeID.None) && !string.IsNullOrEmpty(factType.Name))
            {
                ft = db.DbFactTypeManager.CreateFactType();
                ft.Tag = factType.Tag;
                ft.Name = factType.Name;
                ft.ShortName = factType.ShortName;
                ft.Abbreviation = factType.AbbreviatedName;
                FactTypeInfo info = FactTypeInfo.PureRoleSystemFact | FactTypeInfo.NonPreferredPureRoleSystemFact | FactTypeInfo.PlaceSystemFact;
                if (factType.IsForInd)
                {
                    info |= FactTypeInfo.SystemIndividualFact;
                }
                if (factType.IsForMrg)
                {
                    info |= FactTypeInfo.SystemMarriageFact;
                }
                ft.FactClass = (int) info;
                db.DbFactTypeManager.SaveObject(ft);
                factType = new ImportFactType(ft);
            }
            else if (factType.FactTypeId > (int)FactTypeID.None)
            {
                ft = db.DbFactTypeManager.Get(factType.FactTypeId);
            }

            return ft;
        }

        public int FactTypeId
        {
            get { return (int)_factTypeId; }
        }

        public bool IsForInd
        {
            get { return _isForInd; }
            set { _isForInd = value; }
        }

        public bool IsForMrg
        {
            get { return _isForUnion; }
            set { _isForUnion = value; }
        }

        public string Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        /// <summary>
        /// Non-default names are cut to 100 characters by SafeSubstring; default-type names are
        /// stored as given.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                if (!IsDefaultType && (_name != value))
                {
                    string newVal = Utils.SafeSubstring(value, 0, (int)MaxLen.Name);
                    if (_name != newVal)
                    {
                        _name = newVal;
                    }
                }
                else if (IsDefaultType)
                {
                    _name = value;
                }
            }
        }

        public string ShortName
        {
            get { return _shortName; }
            set
            {
                if (!IsDefaultType && (_shortName != value))
                {
                    // Non-default short names are stored as returned by RemoveWhitespaceMaxLen
                    // with a limit of 30.
                    string newVal = Utils.RemoveWhitespaceMaxLen(value, (int)MaxLen.ShortName);
                    if (newVal != value)
                    {
                        _shortName = newVal;
                    }
                    else
                    {
                        _shortName = value;
                    }
                }
                else if (IsDefaultType)
                {
                    _shortName = value;
                }
            }
        }

        /// <summary>
        /// Null or empty input gives "". If the value has at least two whitespace-separated words,
        /// the result is the first letters of the first two words in upper case. Otherwise the
        /// first 10 characters are uppercased. For example, "Census" gives "CENSUS", and "  Birth "
        /// (no second word) gives "  BIRTH ", leading spaces included.
        /// </summary>
        public string AbbreviatedName
        {
            get { return _abbrev; }
            set
            {
                if (!IsDefaultType && (_abbrev != value))
                {
                    if (value == null || value.Length == 0)
                    {
                        _abbrev = "";
                        return;
                    }
                    string newVal = null;
                    int i = 0;
                    while (i < value.Length && char.IsWhiteSpace(value[i]))
                    {
                        i++;
                    }

                    // Starts one past the first non-space character. For an all-whitespace value,
                    // i already equals the length, so the fallback branch is used.
                    int j = i + 1;
                    while (j < value.Length && !char.IsWhiteSpace(value[j]))
                    {
                        j++;
                    }

                    if (j < value.Length)
                    {
                        while (j < value.Length && char.IsWhiteSpace(value[j]))
                        {
                            j++;
                        }

                        if (j < value.Length)
                        {
                            newVal = (value[i].ToString() + value[j].ToString()).ToUpper();
                        }
                    }

                    if (newVal == null)
                    {
                        newVal = value.Length > (int)MaxLen.Abbrev ? value.Substring(0, (int)MaxLen.Abbrev).ToUpper() : value.ToUpper();
                    }

                    if (_abbrev != newVal)
                    {
                        _abbrev = newVal;
                    }
                }
                else if (IsDefaultType)
                {
                    _abbrev = value;
                }
            }
        }

        /// <summary>
        /// Ids from 1 to 999 count as default, and the name setters store values for them
        /// unchanged. Id 0 and ids of 1000 or more get normalized.
        /// </summary>
        public bool IsDefaultType
        {
            get { return (int)_factTypeId > 0 && (int)_factTypeId < 1000; }
        }
    }
}
