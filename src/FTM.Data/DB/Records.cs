/*
 * Wraps rows of the tree's tables as typed records, each holding its row as the object[] that
 * NextDbRecord keeps and reading or writing fixed column positions with GetInt, GetString, GetBool
 * and Set. Properties that lead to other records look the stored ID up through Db's managers
 * (DbFactManager, DbRelationshipManager, DbCitationLinkManager and others), so each such access
 * loads again rather than caching. A property setter only changes the in-memory row; the change is
 * written when Save runs, which some methods here call themselves (SetFactPreferred,
 * ClearFactPreferred, CountMedia, EnableCalculation) and others leave to the caller. Each class
 * gives its schema table both statically (Table) and through RecordTable. Several also present
 * themselves as the shared IPerson, IFact, IFactType and IRelationship by converting their columns
 * to those types.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Objects;
using MyFamily.Shared;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared.Interfaces;
using FTM.Sync.FileManagement.Hashing.Contracts;

namespace FTM.Data.DB
{
    /// <summary>
    /// Columns 4 to 8 of the person row hold the IDs of the preferred name, sex, birth, death and
    /// marriage facts, in PreferredColumns order. Column 3 keeps a copy of the preferred sex fact's
    /// text, columns 11 to 18 the crop of the preferred picture, 19 the preferred media file and 20
    /// the media count.
    /// </summary>
    public class DbPerson : NextDbRecord, IDbPerson, IPerson
    {
        public DbPerson(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Person;
        public override TableInfo RecordTable => Table;

        /// <summary>
        /// Parsed from column 1 on each access; new Guid throws when the column is null or not in a
        /// GUID format.
        /// </summary>
        public Guid Guid => new Guid(GetString(1));
        PersonID IPerson.ID => (PersonID)ID;
        /// <summary>
        /// Converts the sex string of column 3, not the sex fact itself, through
        /// FTM.Shared.Utils.TranslateSex.
        /// </summary>
        Sex IPerson.Sex => FTM.Shared.Utils.TranslateSex(Sex);

        /// <summary>
        /// Private relationships are left out unless includePrivate is set. The cast needs each
        /// relationship to also be an IRelationship, which DbRelationship is.
        /// </summary>
        IEnumerable<IRelationship> IPerson.GetRelationships(bool includePrivate) =>
            Relationships.Where(r => includePrivate || !r.Private).Cast<IRelationship>();

        IRelationship IPerson.GetPreferredRelationship() => (IRelationship)PreferredRelationship;

        /// <summary>
        /// A person's parents are the relationships their child-relationship rows point to; a row
        /// whose relationship the manager returns as null is skipped.
        /// </summary>
        IEnumerable<IRelationship> IPerson.GetParents() =>
            ChildRelationships.Select(c => c.Relationship).Where(r => r != null).Cast<IRelationship>();

        /// <summary>
        /// Null when there is no preferred child relationship, or when that relationship cannot be
        /// loaded.
        /// </summary>
        IRelationship IPerson.GetPreferredParents() => (IRelationship)PreferredChildRelationship?.Relationship;
        public bool Private { get => GetBool(2); set => Set(2, value); }
        /// <summary>
        /// The raw column 3 value, null when the column is null; SetFactPreferred keeps it in step
        /// when a sex fact becomes preferred.
        /// </summary>
        public string Sex => Data[3]?.ToString();
        /// <summary>
        /// With no loadable name fact the name is "//", a GEDCOM name whose given name and surname
        /// are both empty.
        /// </summary>
        public string Name => Db.DbFactManager.Get(NameFactId)?.Text ?? "//";
        public string BirthDate => Db.DbFactManager.Get(BirthFactId)?.Date;
        /// <summary>
        /// Column = index in PreferredColumns + 4: PersonName 4, Sex 5, Birth 6, Death 7, Marriage
        /// 8.
        /// </summary>
        public int NameFactId => GetInt(4);
        public int SexFactId => GetInt(5);
        public int BirthFactId => GetInt(6);
        public int DeathFactId => GetInt(7);
        public int MarriageFactId => GetInt(8);
        public IList<IDbFact> Facts => Db.DbFactManager.GetFacts(this);
        public int PreferredRelationshipId { get => GetInt(9); set => Set(9, value); }

        public IDbRelationship PreferredRelationship
        {
            get => Db.DbRelationshipManager.Get(PreferredRelationshipId);
            // Setting null stores 0, the value read back as "no preferred relationship".
            set => PreferredRelationshipId = value?.ID ?? 0;
        }
        public int PreferredChildRelationshipId { get => GetInt(10); set => Set(10, value); }
        public IList<IDbRelationship> Relationships => Db.DbRelationshipManager.GetRelationships(this);
        public IList<IDbChildRelationship> ChildRelationships => Db.DbChildRelationshipManager.GetChildRelationships(this);
        public int PreferredMediaFileId { get => GetInt(19); set => Set(19, value); }
        public IDbMediaFile PreferredMediaFile => Db.DbMediaFileManager.Get(PreferredMediaFileId);

        public TaldaTor.Shared.ICropShape PreferredMediaFileCrop
        {
            // A null column 13 (the crop width) counts as no crop being stored. Columns 11 to 18
            // are X, Y, Width, Height, ImageWidth, ImageHeight, Hash and Name, in the order the
            // setter writes them.
            get => Data[13] == null
                ? null
                : new CropRect(GetInt(11), GetInt(12), GetInt(13), GetInt(14), GetInt(15), GetInt(16), GetString(17), GetString(18));
            set
            {
                var crop = value as CropRect;
                // Null clears all eight columns with an array of nulls. A shape that is not a
                // CropRect keeps only X, Y, Width and Height, and the last four columns become
                // null. The setter does not Save.
                object[] columns = value == null
                    ? new object[8]
                    : new object[] { value.X, value.Y, value.Width, value.Height, crop?.ImageWidth, crop?.ImageHeight, crop?.Hash, crop?.Name };
                for (int i = 0; i < columns.Length; i++)
                    Set(11 + i, columns[i]);
            }
        }

        public IDbChildRelationship PreferredChildRelationship
        {
            get => Db.DbChildRelationshipManager.Get(PreferredChildRelationshipId);
            set => PreferredChildRelationshipId = value?.ID ?? 0;
        }

        public void SetFactPreferred(IDbFact fact)
        {
            // A null fact is ignored, and nothing is saved.
            if (fact == null)
                return;
            // The cast throws InvalidCastException for an IDbFact that is not a DbFact.
            var dbFact = (DbFact)fact;
            // The fact is flagged preferred in the fact table only when it belongs to this person:
            // its link table is the person table and its link ID is this person's ID.
            if (dbFact.TableId == Table.LinkTableID && dbFact.LinkId == ID)
                Db.DbFactManager.MakePreferred(dbFact);
            // The preferred-fact column is set, and the person saved, whatever the check above
            // found. For a Birth fact, index 2 selects column 6, BirthFactId.
            int column = Array.IndexOf(PreferredColumns, fact.FactTypeId);
            if (column >= 0)
                Set(column + 4, fact.ID);
            // A preferred sex fact also copies its text into column 3, which the Sex property
            // reads.
            if (fact.FactTypeId == (int)FactTypeID.Sex)
                Set(3, fact.Text);
            Save();
        }

        public void SetPreferredRelationship(IDbRelationship relationship, IDbFact marriageFact = null)
        {
            // Null stores 0. Unlike SetFactPreferred this does not Save, so the caller must.
            PreferredRelationshipId = relationship?.ID ?? 0;
            // The marriage fact ID goes straight into column 8; when marriageFact is null, the
            // previous value stays.
            if (marriageFact != null)
                Set(8, marriageFact.ID);
        }

        public IDbFact GetFactPreferred(int factTypeId)
        {
            // For the five types with a column the stored ID decides, so a 0 there is handed to
            // DbFactManager.Get as it is. Other types take the first of the person's facts of that
            // type whose IsPreferred flag is set.
            int column = Array.IndexOf(PreferredColumns, factTypeId);
            if (column >= 0)
                return Db.DbFactManager.Get(GetInt(column + 4));
            return GetFacts(factTypeId).FirstOrDefault(f => f.IsPreferred);
        }

        public IList<IDbFact> GetFacts(int factTypeId) => Db.DbFactManager.GetFacts(this, factTypeId);

        public void ClearFactPreferred(int factTypeId)
        {
            // Clears both places a preference can live: the column for the five column types, and
            // the IsPreferred flag of each fact of the type. Each fact is saved on its own before
            // the person.
            int column = Array.IndexOf(PreferredColumns, factTypeId);
            if (column >= 0)
                Set(column + 4, 0);
            foreach (IDbFact fact in GetFacts(factTypeId).Where(f => f.IsPreferred))
            {
                fact.IsPreferred = false;
                fact.Save();
            }
            Save();
        }

        public bool IsLiving(bool byBirthDate)
        {
            // Any death, burial or cremation fact, preferred or not, makes the person not living,
            // before the birth date is looked at.
            if (Db.DbFactManager.GetFacts(this).Any(f => f.FactTypeId == (int)FactTypeID.Death || f.FactTypeId == (int)FactTypeID.Burial || f.FactTypeId == (int)FactTypeID.Cremation))
                return false;
            // The birth year is read from the preferred birth fact's date text. For current year
            // Y, a birth year of Y-100 gives false and Y-99 gives true.
            int? born = BirthDate == null ? null : TaldaTor.Shared.Date.CreateInstance(BirthDate).Year;
            // Without byBirthDate, or without a birth date or year, a person with none of those
            // facts counts as living.
            return !byBirthDate || born == null || born > DateTime.Now.Year - 100;
        }

        /// <summary>Adds to the media count, bits 0-15 of the MediaCount column; bits 16-30 are flags kept with it.</summary>
        internal void CountMedia(int change)
        {
            // Only the low 16 bits are counted, and the result wraps within them: 0xFFFF + 1
            // becomes 0, and 0 - 1 becomes 0xFFFF. Bit 31 is dropped by the mask. Example:
            // 0x00030005 with change +1 becomes 0x00030006.
            int value = GetInt(20);
            Set(20, (value & 0x7FFF0000) | (((value & 0xFFFF) + change) & 0xFFFF));
            Save();
        }

        /// <summary>The fact types whose preferred fact the person row holds, from column 4 on.</summary>
        private static readonly int[] PreferredColumns =
            { (int)FactTypeID.PersonName, (int)FactTypeID.Sex, (int)FactTypeID.Birth, (int)FactTypeID.Death, (int)FactTypeID.Marriage };
    }

    /// <summary>
    /// TableId and LinkId name the person or relationship the fact belongs to. Column 3 is the
    /// type, 4 the preferred flag, 5 private, 6 the date text, 7 the place ID and 8 the text.
    /// </summary>
    public class DbFact : NextDbRecord, IDbFact, IFact
    {
        public DbFact(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Fact;
        public override TableInfo RecordTable => Table;

        /// <summary>
        /// Any link table other than the person table is read as a relationship.
        /// </summary>
        public IDbDataObject LinkedDataObject => TableId == Schema.Person.LinkTableID
            ? (IDbDataObject)Db.DbPersonManager.Get(LinkId)
            : Db.DbRelationshipManager.Get(LinkId);
        public int FactTypeId { get => GetInt(3); set => Set(3, value); }
        public IDbFactType FactType => Db.DbFactTypeManager.Get(FactTypeId);
        public bool IsPreferred { get => GetBool(4); set => Set(4, value); }
        public bool Private { get => GetBool(5); set => Set(5, value); }
        public string Date { get => GetString(6); set => Set(6, value); }
        public int PlaceID { get => GetInt(7); set => Set(7, value); }
        public string Text { get => GetString(8); set => Set(8, value); }

        public IDbPlace Place
        {
            // A PlaceID of 0 means no place, and no lookup is made.
            get => PlaceID == 0 ? null : Db.DbPlaceManager.Get(PlaceID);
            set => PlaceID = value?.ID ?? 0;
        }

        IFactType IFact.Type => (IFactType)FactType;
        /// <summary>
        /// An empty or null date gives null. Otherwise the date text is parsed again on each
        /// access, and the place becomes a new Place built from its name alone.
        /// </summary>
        IDate IFact.Date => string.IsNullOrEmpty(Date) ? null : TaldaTor.Shared.Date.CreateInstance(Date);
        IPlace IFact.Place => Place == null ? null : new MyFamily.Shared.Place(new PlaceName(Place.Name));

        /// <summary>
        /// Empty for a person's fact; for a relationship's fact, a single relationship is returned.
        /// </summary>
        public IEnumerable<IDbRelationship> AssociatedRelationships =>
            LinkedDataObject is IDbRelationship relationship ? new[] { relationship } : new IDbRelationship[0];

        public IList<IDbSource> Sources => Db.DbCitationLinkManager.GetSources(this);

        public IDbSourceLink GetSourceLink(IDbSource source) => Db.DbCitationLinkManager.GetSourceLink(source, this);

        /// <summary>
        /// Passes a set holding only this fact's ID, so only this fact's link to the citation is
        /// removed.
        /// </summary>
        public void Remove(IDbSource source) => Db.DbCitationLinkManager.RemoveSourceForFacts(new HashSet<long> { ID }, source);
    }

    public class DbFactType : NextDbRecord, IDbFactType, IFactType
    {
        public DbFactType(FtmDatabaseNext db, object[] data) : base(db, data) { }

        /// <summary>
        /// The row ID is the FactTypeID value, and the label is the type's Name.
        /// </summary>
        FactTypeID IFactType.ID => (FactTypeID)ID;
        string IFactType.Label => Name;

        public static TableInfo Table => Schema.FactType;
        public override TableInfo RecordTable => Table;

        public string Tag { get => GetString(1); set => Set(1, value); }
        public string Name { get => GetString(2); set => Set(2, value); }
        public string ShortName { get => GetString(3); set => Set(3, value); }
        public string Abbreviation { get => GetString(4); set => Set(4, value); }
        public int FactClass { get => GetInt(5); set => Set(5, value); }
    }

    public class DbRelationship : NextDbRecord, IDbRelationship, IRelationship
    {
        public DbRelationship(FtmDatabaseNext db, object[] data) : base(db, data) { }

        /// <summary>
        /// The partners are loaded by Person1ID and Person2ID on each access and cast to IPerson.
        /// </summary>
        IPerson IRelationship.Primary => (IPerson)Db.DbPersonManager.Get(Person1ID);
        IPerson IRelationship.Secondary => (IPerson)Db.DbPersonManager.Get(Person2ID);
        RelationshipNature IRelationship.Nature => (RelationshipNature)Nature;

        public static TableInfo Table => Schema.Relationship;
        public override TableInfo RecordTable => Table;

        public int Person1ID { get => GetInt(1); set => Set(1, value); }
        public int Person2ID { get => GetInt(2); set => Set(2, value); }
        public IList<IDbChildRelationship> ChildRelationships => Db.DbChildRelationshipManager.GetChildRelationships(this);
        public IList<IDbFact> Facts => Db.DbFactManager.GetFacts(this);

        public IList<IDbFact> GetFacts(int factTypeId) => Db.DbFactManager.GetFacts(this, factTypeId);
        public int Nature { get => GetInt(3); set => Set(3, value); }
        public int Status { get => GetInt(4); set => Set(4, value); }
        public bool Private { get => GetBool(5); set => Set(5, value); }
        public int Order1 { get => GetInt(6); set => Set(6, value); }
        public int Order2 { get => GetInt(7); set => Set(7, value); }

        /// <summary>
        /// Builds the row in the column order DbChildRelationship reads: the first slot left null,
        /// then PersonId, RelationshipId, Nature1, Nature2, the private flag as 1 or 0, and Order.
        /// A null nature becomes Natural.
        /// </summary>
        public IDbChildRelationship CreateChildRelationship(IDbPerson child, bool isPrivate, int order, int? natureToPerson1, int? natureToPerson2)
        {
            const int natural = (int)RelationshipNature.Natural;
            return Db.DbChildRelationshipManager.Create(new object[]
                { null, child.ID, ID, natureToPerson1 ?? natural, natureToPerson2 ?? natural, isPrivate ? 1 : 0, order });
        }

        /// <summary>
        /// A public child at order 0, natural to both partners.
        /// </summary>
        public IDbChildRelationship CreateChildRelationship(IDbPerson child) => CreateChildRelationship(child, false, 0, null, null);

        /// <summary>
        /// Only flags the fact through the manager: the relationship row has no preferred-fact
        /// columns, and nothing is saved here.
        /// </summary>
        public void SetFactPreferred(IDbFact fact) => Db.DbFactManager.MakePreferred((DbFact)fact);

        public void Remove(IDbChildRelationship childRelationship) => Db.DbChildRelationshipManager.RemoveObject(childRelationship);
    }

    /// <summary>
    /// Column 5 holds the private flag that CreateChildRelationship writes; this class does not
    /// read it.
    /// </summary>
    public class DbChildRelationship : NextDbRecord, IDbChildRelationship
    {
        public DbChildRelationship(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.ChildRelationship;
        public override TableInfo RecordTable => Table;

        public int PersonId => GetInt(1);
        public int RelationshipId => GetInt(2);
        public IDbRelationship Relationship => Db.DbRelationshipManager.Get(RelationshipId);
        public int Nature1 { get => GetInt(3); set => Set(3, value); }
        public int Nature2 { get => GetInt(4); set => Set(4, value); }
        public int Order { get => GetInt(6); set => Set(6, value); }
    }

    public class DbNote : NextDbRecord, IDbNote
    {
        public DbNote(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Note;
        public override TableInfo RecordTable => Table;

        public string Text { get => GetString(3); set => Set(3, value); }
        public string Category { get => GetString(4); set => Set(4, value); }
        public bool Private { get => GetBool(5); set => Set(5, value); }
    }

    public class DbMediaFile : NextDbRecord, IDbMediaFile, IMediaServiceContainer
    {
        public DbMediaFile(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.MediaFile;
        public override TableInfo RecordTable => Table;

        public string FileName { get => GetString(1); set => Set(1, value); }
        public string Caption { get => GetString(2); set => Set(2, value); }
        public string Description { get => GetString(3); set => Set(3, value); }
        public string FileDate { get => GetString(4); set => Set(4, value); }
        public bool IsPrivate { get => GetBool(6); set => Set(6, value); }

        public Image Thumbnail
        {
            // Each get decodes a new Image from the bytes in column 7, and anything that is not a
            // byte[] gives null. A set stores the image as PNG bytes.
            get => Data[7] is byte[] bytes ? Image.FromStream(new MemoryStream(bytes)) : null;
            set => Set(7, value == null ? null : PngBytes(value));
        }

        public DateTime FileModifiedTime
        {
            // Stored as round-trip "o" text and parsed with RoundtripKind, so the DateTimeKind
            // survives. A null column gives DateTime.MinValue.
            get => Data[10] == null ? DateTime.MinValue : DateTime.Parse(GetString(10), null, System.Globalization.DateTimeStyles.RoundtripKind);
            set => Set(10, value.ToString("o"));
        }
        /// <summary>
        /// Guid.Empty stands for a null column 8.
        /// </summary>
        public Guid Guid => Data[8] == null ? Guid.Empty : new Guid(GetString(8));

        public long? WatermarkId
        {
            // Convert.ToInt64 takes whichever numeric type the stored value has.
            get => Data[9] == null ? (long?)null : Convert.ToInt64(Data[9]);
            set => Set(9, value);
        }

        public string PID { get => GetString(11); set => Set(11, value); }
        /// <summary>
        /// Empty until EnableCalculation writes the hash into column 12.
        /// </summary>
        public string FileHash => GetString(12) ?? string.Empty;
        /// <summary>
        /// Both paths are made absolute. The separator added to the folder keeps a sibling folder
        /// whose name starts the same ("Media2" for "Media") from matching. A file in any subfolder
        /// counts, and a null FileName gives false.
        /// </summary>
        public bool IsInMediaDirectory => FileName != null && Path.GetFullPath(FileName).StartsWith(Path.GetFullPath(Db.MediaDirectory) + Path.DirectorySeparatorChar);

        /// <summary>
        /// A new service is made on each call; it holds the record and writes the hash into it.
        /// </summary>
        public IMediaHashService GetHashService() => new HashService(this);

        private class HashService : IMediaHashService
        {
            private readonly DbMediaFile _mediaFile;

            public HashService(DbMediaFile mediaFile)
            {
                _mediaFile = mediaFile;
            }

            public void EnableCalculation()
            {
                // Reads the whole file and stores its MD5 as 32 lowercase hex digits without
                // dashes. If the file cannot be opened, the exception leaves the column and the
                // row unsaved.
                using (var md5 = System.Security.Cryptography.MD5.Create())
                using (FileStream file = File.OpenRead(_mediaFile.FileName))
                    _mediaFile.Set(12, BitConverter.ToString(md5.ComputeHash(file)).Replace("-", "").ToLowerInvariant());
                _mediaFile.Save();
            }
        }
    }

    public class DbRepository : NextDbRecord, IDbRepository
    {
        public DbRepository(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Repository;
        public override TableInfo RecordTable => Table;

        public string Name { get => GetString(1); set => Set(1, value); }
        public string Address { get => GetString(2); set => Set(2, value); }
        public string Phone { get => GetString(3); set => Set(3, value); }
        public string Email { get => GetString(4); set => Set(4, value); }
    }

    public class DbMasterSource : NextDbRecord, IDbMasterSource
    {
        public DbMasterSource(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.MasterSource;
        public override TableInfo RecordTable => Table;

        public string Title { get => GetString(1); set => Set(1, value); }
        public string Author { get => GetString(2); set => Set(2, value); }
        public string PublisherName { get => GetString(3); set => Set(3, value); }
        public string PublisherLocation { get => GetString(4); set => Set(4, value); }
        public string PublishDate { get => GetString(5); set => Set(5, value); }
        public string CallNumber { get => GetString(6); set => Set(6, value); }
        public string Comments { get => GetString(7); set => Set(7, value); }
        public int RepositoryID { get => GetInt(8); set => Set(8, value); }
        /// <summary>
        /// Queries the citation table each time for rows whose MasterSourceID is this source's ID.
        /// </summary>
        public IList<IDbSource> AssociatedSources => Db.DbCitationManager.Where("MasterSourceID = @p0", ID);
        public string PID { get => GetString(9); set => Set(9, value); }
        public int SourceType { get => GetInt(10); set => Set(10, value); }

        public object TemplateData
        {
            get => GetString(11)?.Split(FieldSeparator).Cast<object>().ToArray();
            // The value must be an object[]. An empty array is stored as "", which reads back as
            // one empty string, because splitting "" yields { "" }.
            set => Set(11, value == null ? null : string.Join(FieldSeparator.ToString(), (object[])value));
        }

        /// <summary>Template field values (an object[]) as XML, as a sync project carries them.</summary>
        public static string SerializeTemplateData(object templateData)
        {
            var xml = new StringWriter();
            // Null becomes an empty array. Each value is written as its ToString, and null values
            // stay null entries.
            TemplateDataSerializer.Serialize(xml, ((object[])templateData ?? new object[0]).Select(v => v?.ToString()).ToArray());
            return xml.ToString();
        }

        /// <summary>The template field values (an object[]) that SerializeTemplateData wrote; null for none.</summary>
        public static object DeserializeTemplateData(string xml) =>
            string.IsNullOrEmpty(xml) ? null : ((string[])TemplateDataSerializer.Deserialize(new StringReader(xml))).Cast<object>().ToArray();

        /// <summary>
        /// One serializer of string[] is shared by both methods, so XML written by one reads back
        /// through the other.
        /// </summary>
        private static readonly System.Xml.Serialization.XmlSerializer TemplateDataSerializer = new System.Xml.Serialization.XmlSerializer(typeof(string[]));

        /// <summary>Separates the template field values in the TemplateData column.</summary>
        private const char FieldSeparator = '\u001F';
    }

    public class DbSource : NextDbRecord, IDbSource
    {
        public DbSource(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Source;
        public override TableInfo RecordTable => Table;

        public int MasterSourceID { get => GetInt(1); set => Set(1, value); }
        public string PageNumber { get => GetString(2); set => Set(2, value); }
        public string Comment { get => GetString(3); set => Set(3, value); }
        /// <summary>
        /// A null footnote or short footnote reads as an empty string.
        /// </summary>
        public string Footnote { get => GetString(4) ?? string.Empty; set => Set(4, value); }
        public string Abbreviated => GetString(5) ?? string.Empty;
        public string PID { get => GetString(6); set => Set(6, value); }
        public bool IncludeComment { get => GetBool(7); set => Set(7, value); }
        public bool IncludeWebLink { get => GetBool(8); set => Set(8, value); }
        /// <summary>
        /// Loads every link of the citation just to test whether there is at least one.
        /// </summary>
        public bool HasSourceLinks => Db.DbCitationLinkManager.GetSourceLinks(ID).Count > 0;
        public IDbMasterSource MasterSource => Db.DbMasterSourceManager.Get(MasterSourceID);
    }

    /// <summary>
    /// Column 2 is the ID of the linked record and column 3 its table's LinkTableID.
    /// </summary>
    public class DbSourceLink : NextDbRecord, IDbSourceLink
    {
        public DbSourceLink(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.SourceLink;
        public override TableInfo RecordTable => Table;

        public int SourceID => GetInt(1);
        /// <summary>
        /// 0 when the link points at something other than a fact, such as a citation linked to a
        /// whole record.
        /// </summary>
        public int AssociatedFactID => GetInt(3) == Schema.Fact.LinkTableID ? GetInt(2) : 0;
        public string Justification => GetString(4);
        public int Stars => GetInt(5);
        /// <summary>Whether the citation was brought in as the fact's source.</summary>
        public bool IsSource { get => GetBool(6); set => Set(6, value); }
        public string ExternalID { get => GetString(7); set => Set(7, value); }
    }

    public class DbWebLink : NextDbRecord, IDbWebLink
    {
        public DbWebLink(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.WebLink;
        public override TableInfo RecordTable => Table;

        public string Url { get => GetString(3); set => Set(3, value); }
        public string Title { get => GetString(4); set => Set(4, value); }
    }

    public class DbPlace : NextDbRecord, IDbPlace
    {
        public DbPlace(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Place;
        public override TableInfo RecordTable => Table;

        public string Name => GetString(1);
        /// <summary>
        /// Counts the facts at the place with a query each time it is read.
        /// </summary>
        public int ReferenceCount => Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM Fact WHERE PlaceID = @p0", ID));
    }

    public class DbTask : NextDbRecord, IDbTask
    {
        public DbTask(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Task;
        public override TableInfo RecordTable => Table;

        public string Text { get => GetString(3); set => Set(3, value); }
        public int Priority { get => GetInt(4); set => Set(4, value); }
    }

    public class DbTag : NextDbRecord, IDbTag
    {
        public DbTag(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Tag;
        public override TableInfo RecordTable => Table;

        public string Name => GetString(2);
    }

    public class DbMediaLink : NextDbRecord, IDbMediaLink
    {
        public DbMediaLink(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.MediaLink;
        public override TableInfo RecordTable => Table;

        public int MediaFileID => GetInt(1);
        /// <summary>
        /// Finds the schema table whose LinkTableID equals TableId; First throws
        /// InvalidOperationException when no table matches.
        /// </summary>
        public IDbDataObject LinkedDataObject => Db.Load(Schema.All.First(t => t.LinkTableID == TableId), LinkId);
    }

    public class DbTagLink : NextDbRecord, IDbTagLink
    {
        public DbTagLink(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.TagLink;
        public override TableInfo RecordTable => Table;
    }

    public class DbStickyNote : NextDbRecord, IDbStickyNote
    {
        public DbStickyNote(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.StickyNote;
        public override TableInfo RecordTable => Table;

        /// <summary>
        /// Read as an int and widened to long.
        /// </summary>
        public long PersonID => GetInt(1);
    }

    public class DbPublication : NextDbRecord, IDbPublication
    {
        public DbPublication(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Publication;
        public override TableInfo RecordTable => Table;

        public string Name { get => GetString(1); set => Set(1, value); }
        public int Category { get => GetInt(2); set => Set(2, value); }
        public string Type { get => GetString(3); set => Set(3, value); }
        public int Attributes { get => GetInt(4); set => Set(4, value); }
        public string Xml { get => GetString(5); set => Set(5, value); }
    }

    public class DbDynamicFilter : NextDbRecord, IDbDynamicFilter
    {
        public DbDynamicFilter(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.DynamicFilter;
        public override TableInfo RecordTable => Table;

        /// <summary>
        /// Column 2 holds the filter type as its int value.
        /// </summary>
        public DF.DataObjectProvider.DynamicFilterType Type => (DF.DataObjectProvider.DynamicFilterType)GetInt(2);
    }

    public class DbDynamicFilterItem : NextDbRecord, IDbDynamicFilterItem
    {
        public DbDynamicFilterItem(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.DynamicFilterItem;
        public override TableInfo RecordTable => Table;

        public string FilterItemSQL => GetString(2);
    }

    public class DbSetting : NextDbRecord
    {
        public DbSetting(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Setting;
        public override TableInfo RecordTable => Table;
    }

    /// <summary>Rows of the tables that callers only copy or make.</summary>
    public class DbLink : NextDbRecord
    {
        /// <summary>
        /// Rows of different tables share this class, so each instance keeps the table it was made
        /// for, and RecordTable returns it.
        /// </summary>
        private readonly TableInfo _table;

        public DbLink(FtmDatabaseNext db, TableInfo table, object[] data) : base(db, data)
        {
            _table = table;
        }

        public override TableInfo RecordTable => _table;
    }
}
