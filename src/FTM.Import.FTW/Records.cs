/*
 * Reads the records of a family-tree database through a Db object: sources, citations, facts,
 * individuals and marriages. An individual is built from a fixed-size record plus a tagged block
 * in AUX.DB, and a marriage from its AUX.DB block alone, located through Db.MarriageOffset.
 * FtwBlock parses a block only on the first Items call and caches it as tag/value pairs. The Read
 * and Get methods of FTWInd and FTWMrg then pick values out of that list by tag. Citations and
 * scrapbook items hold file keys that Db turns into file names and picture bytes only when those
 * are asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FTM.Import.FTW
{
    /// <summary>The code of a fact's field; the codes and their labels come from GENERAL.DB.</summary>
    public enum FIELDCODE : ushort
    {
        /// <summary>The other names a person is known by.</summary>
        SCHEMEKEYNAMES = 0xFFFE,
        /// <summary>The fields locked against editing.</summary>
        LOCKEDFIELD = 0xFFFF,
    }

    /// <summary>
    /// The class that CFACT.m_CreateFactLabelDic compares against each label's class to choose
    /// which labels to keep.
    /// </summary>
    public enum FACT_CLASS : byte
    {
        IND = 0,
        MRG = 1,
    }

    /// <summary>A child's link to a parent.</summary>
    public enum INDSTATUS : byte
    {
        /// <summary>
        /// Parentage statuses are read as raw bytes and cast without a check, so a byte above 6
        /// gives an unnamed value rather than an error.
        /// </summary>
        UNKNOWN = 0,
        BIOLOGIC = 1,
        ADOPTED = 2,
        FOSTER = 3,
        STEPPARENT = 4,
        PRIVATE = 5,
        RELATED = 6,
    }

    /// <summary>
    /// Read as one byte from a marriage block's StatusTag item. A block without that item gives 0,
    /// which is UNKNOWN, because FirstOrDefault returns 0 for a byte.
    /// </summary>
    public enum MRGSTATUS : byte
    {
        UNKNOWN = 0,
        MARRIED = 1,
        DIVORCED = 2,
        ENGAGED = 3,
        SEPARATED = 4,
        SINGLE = 5,
        WIDOWED = 6,
        ANNULLED = 7,
    }

    /// <summary>
    /// Read as one byte from a marriage block's KindTag item, with UNKNOWN as the result when the
    /// item is absent.
    /// </summary>
    public enum MRGKIND : byte
    {
        UNKNOWN = 0,
        SPOUSE = 1,
        PARTNER = 2,
        SINGLE = 3,
        FRIEND = 4,
        PRIVATE = 5,
        OTHER = 6,
    }

    /// <summary>The fact labels of the file.</summary>
    public static class CFACT
    {
        /// <summary>Puts the labels of the class's fields into the dictionary, by field code.</summary>
        public static void m_CreateFactLabelDic(FACT_CLASS factClass, Db db, Dictionary<FIELDCODE, string> labels)
        {
            // The dictionary is not cleared first. A label whose code is already present
            // overwrites the old entry, and a later label with the same code wins over an earlier
            // one.
            foreach (var (code, labelClass, label) in db.Labels)
            {
                if (labelClass == factClass)
                    labels[code] = label;
            }
        }
    }

    /// <summary>
    /// A source record. Citations refer to it by SourceIndex.
    /// </summary>
    public class Source
    {
        /// <summary>
        /// Consumes, in this order: a 32-bit index, eight strings, then the attachment keys. The
        /// reads must follow the file layout exactly, or every later field is misaligned.
        /// </summary>
        internal Source(BinaryReader reader)
        {
            SourceIndex = reader.ReadUInt32();
            Title = Db.ReadString(reader);
            Author = Db.ReadString(reader);
            CallNumber = Db.ReadString(reader);
            PubFacts = Db.ReadString(reader);
            Location = Db.ReadString(reader);
            Medium = Db.ReadString(reader);
            Quality = Db.ReadString(reader);
            Comments = Db.ReadString(reader);
            Attachments = Db.ReadList(reader, r => r.ReadUInt32());
        }

        public uint SourceIndex { get; }
        public string Title { get; }
        public string Author { get; }
        public string CallNumber { get; }
        public string PubFacts { get; }
        /// <summary>Where the source is kept: its repository.</summary>
        public string Location { get; }
        public string Medium { get; }
        public string Quality { get; }
        public string Comments { get; }
        /// <summary>The key of the source's attached pictures.</summary>
        public uint m_srcchain => SourceIndex;
        internal List<uint> Attachments { get; }
    }

    /// <summary>
    /// A citation of a source. It keeps the Db so that the source title and the attachment files
    /// are resolved only when asked for.
    /// </summary>
    public class Citation
    {
        private readonly Db _db;
        private readonly List<uint> _attachments;

        /// <summary>
        /// Layout: a 32-bit source index, four strings, a flag byte (any nonzero value is true),
        /// then the list of 32-bit attachment keys.
        /// </summary>
        internal Citation(Db db, BinaryReader reader)
        {
            _db = db;
            SourceIndex = reader.ReadUInt32();
            Page = Db.ReadString(reader);
            Text = Db.ReadString(reader);
            Annotation = Db.ReadString(reader);
            Pid = Db.ReadString(reader);
            bIncText = reader.ReadByte() != 0;
            _attachments = Db.ReadList(reader, r => r.ReadUInt32());
        }

        /// <summary>
        /// Each element of the list is built by the constructor, so the citation layout repeats
        /// once per element.
        /// </summary>
        internal static List<Citation> ReadList(Db db, BinaryReader reader) =>
            Db.ReadList(reader, r => new Citation(db, r));

        public uint SourceIndex { get; }
        public string Page { get; }
        public string Text { get; }
        public string Annotation { get; }
        /// <summary>The persistent ID of an online record: "database:record".</summary>
        public string Pid { get; }
        /// <summary>Whether the citation's text is shown with it.</summary>
        public bool bIncText { get; }
        /// <summary>
        /// Looked up through Db on every access, not stored with the citation.
        /// </summary>
        public string SourceTitle => _db.SourceTitle(SourceIndex);

        /// <summary>
        /// The index passed to GetAttachedImageData must be below this count; otherwise the List
        /// indexer throws ArgumentOutOfRangeException.
        /// </summary>
        public ushort GetNumAttachments() => (ushort)_attachments.Count;

        /// <summary>The bytes of the attached picture, and its file name.</summary>
        public byte[] GetAttachedImageData(ushort index, bool required, out string filePath)
        {
            // Db turns the key into a file ID and then into a name. That same name is handed back
            // through filePath and used to fetch the bytes, with required passed through
            // unchanged.
            filePath = _db.DBGetFileID(_attachments[index]).FileIdName();
            return _db.DBGetBitmapData(filePath, required);
        }
    }

    /// <summary>
    /// One fact of an individual or a marriage.
    /// </summary>
    public class Fact
    {
        /// <summary>
        /// Layout: a 16-bit field code, the date and comment strings, then the citation list.
        /// </summary>
        internal Fact(Db db, BinaryReader reader)
        {
            // Cast without a check. Codes other than the two named ones are matched to text
            // through the labels that CFACT collects.
            fc = (FIELDCODE)reader.ReadUInt16();
            FactDate = Db.ReadString(reader);
            FactComment = Db.ReadString(reader);
            FactCitationList = Citation.ReadList(db, reader);
        }

        public FIELDCODE fc { get; }
        public string FactDate { get; }
        /// <summary>The fact's description or place.</summary>
        public string FactComment { get; }
        public List<Citation> FactCitationList { get; }
    }

    /// <summary>A date as the file keeps it, as text.</summary>
    public class FtwDate
    {
        public FtwDate(string text)
        {
            DateToString = text;
        }

        public string DateToString { get; }
    }

    /// <summary>
    /// Filled from a ScrapbookTag item of a block. imageData stays null until
    /// FtwBlock.ScrapbookImage loads the bytes into it.
    /// </summary>
    public class ScrapbookImage
    {
        public string fileName;
        public string caption;
        public string category;
        public FtwDate dateOrigin;
        public string description;
        /// <summary>Whether the picture is the person's preferred one.</summary>
        public bool bPrefHP;
        public byte[] imageData;
    }

    /// <summary>A marriage an individual or a parentage refers to.</summary>
    public class MrgRef
    {
        public MrgRef(uint mrg)
        {
            m_mrg = mrg;
        }

        public uint m_mrg { get; }
    }

    /// <summary>
    /// One MarriageTag item of an individual: a marriage number and a preferred flag.
    /// </summary>
    public class IndMrg
    {
        public IndMrg(uint mrg, bool isPreferred)
        {
            this.mrg = new MrgRef(mrg);
            IsPreferred = isPreferred;
        }

        public MrgRef mrg { get; }
        public bool IsPreferred { get; }
    }

    /// <summary>An individual's parents: the marriage, each parent and the individual's status to each.</summary>
    public class IndParentage
    {
        /// <summary>
        /// The setters are internal, so only FtwBlock.ReadBlock fills these values, from a
        /// ParentsTag item.
        /// </summary>
        public MrgRef m_mrgParent { get; internal set; }
        public uint Father { get; internal set; }
        public uint Mother { get; internal set; }
        public INDSTATUS FatherStatus { get; internal set; }
        public INDSTATUS MotherStatus { get; internal set; }
        public bool IsPreferred { get; internal set; }
    }

    /// <summary>
    /// Holds the name exactly as stored. FTWInd.DisplayName is derived from it.
    /// </summary>
    public class FtwName
    {
        public FtwName(string name)
        {
            strName = name;
        }

        public string strName { get; }
    }

    /// <summary>
    /// Filled from an AddressTag item, with the eight strings read in field order.
    /// </summary>
    public class FtwAddress
    {
        public string m_street_1, m_street_2, m_city, m_state, m_zip, m_country, m_phone, m_email;
    }

    /// <summary>
    /// Filled from a MedicalTag item: two 32-bit floats, then the info text and its citations, then
    /// the cause of death and its citations.
    /// </summary>
    public class FtwMedical
    {
        /// <summary>Height in meters.</summary>
        public float m_height;
        /// <summary>Weight in kilograms.</summary>
        public float m_weight;
        public string m_info;
        public List<Citation> m_info_citList;
        public string m_cause_of_death;
        public List<Citation> m_cause_citList;
    }

    /// <summary>The tagged items of an individual's or a marriage's block in AUX.DB.</summary>
    public abstract class FtwBlock
    {
        /// <summary>
        /// Each item in a block starts with one of these tag bytes. A zero byte ends the block,
        /// which is why no tag uses 0.
        /// </summary>
        protected const byte FactTag = 1, UidTag = 2, RefTag = 3, NoteTag = 4, AddressTag = 5, MedicalTag = 6, ScrapbookTag = 7,
            MarriageTag = 8, ParentsTag = 9, HusbandTag = 10, WifeTag = 11, KindTag = 12, StatusTag = 13, ChildTag = 14;

        protected readonly Db _db;
        /// <summary>
        /// Null until the first Items call. After that it holds the whole parsed block, and later
        /// calls only filter it.
        /// </summary>
        private List<(byte tag, object value)> _items;

        protected FtwBlock(Db db)
        {
            _db = db;
        }

        /// <summary>
        /// FTWInd takes the offset from its record; FTWMrg asks Db for it.
        /// </summary>
        protected abstract uint BlockOffset { get; }

        /// <summary>The values of the items with the tag, in order.</summary>
        protected IEnumerable<T> Items<T>(byte tag)
        {
            if (_items == null)
                _items = ReadBlock();
            // The result is deferred, so the casts run when it is enumerated. T must be the exact
            // type ReadBlock stored for that tag, or an InvalidCastException is thrown.
            return _items.Where(item => item.tag == tag).Select(item => (T)item.value);
        }

        private List<(byte, object)> ReadBlock()
        {
            var items = new List<(byte, object)>();
            // Items are read from the block's offset until the end tag. Each case must read
            // exactly the bytes of its item, or the next tag byte is read from the wrong place.
            BinaryReader reader = _db.Aux(BlockOffset);
            for (byte tag = reader.ReadByte(); tag != 0; tag = reader.ReadByte())
            {
                object value;
                switch (tag)
                {
                    case FactTag:
                        value = new Fact(_db, reader);
                        break;
                    case UidTag:
                    case RefTag:
                    case NoteTag:
                        value = Db.ReadString(reader);
                        break;
                    case AddressTag:
                        value = new FtwAddress
                        {
                            m_street_1 = Db.ReadString(reader), m_street_2 = Db.ReadString(reader), m_city = Db.ReadString(reader),
                            m_state = Db.ReadString(reader), m_zip = Db.ReadString(reader), m_country = Db.ReadString(reader),
                            m_phone = Db.ReadString(reader), m_email = Db.ReadString(reader),
                        };
                        break;
                    case MedicalTag:
                        value = new FtwMedical
                        {
                            m_height = reader.ReadSingle(), m_weight = reader.ReadSingle(),
                            m_info = Db.ReadString(reader), m_info_citList = Citation.ReadList(_db, reader),
                            m_cause_of_death = Db.ReadString(reader), m_cause_citList = Citation.ReadList(_db, reader),
                        };
                        break;
                    case ScrapbookTag:
                        // Stored as a tuple of the kind byte, the image and a 32-bit file key.
                        // Tuple elements and initializers are evaluated left to right, so the
                        // reads follow the file order: kind, then the image fields, then the key.
                        value = (kind: reader.ReadByte(), image: new ScrapbookImage
                        {
                            // The file names are Windows paths; here '/' separates their folders.
                            fileName = Db.ReadString(reader).Replace('\\', '/'), caption = Db.ReadString(reader), category = Db.ReadString(reader),
                            dateOrigin = new FtwDate(Db.ReadString(reader)), description = Db.ReadString(reader),
                            bPrefHP = reader.ReadByte() != 0,
                        }, file: reader.ReadUInt32());
                        break;
                    case MarriageTag:
                        // The 32-bit marriage number is read before the preferred byte, because
                        // arguments are evaluated left to right.
                        value = new IndMrg(reader.ReadUInt32(), reader.ReadByte() != 0);
                        break;
                    case ParentsTag:
                        value = new IndParentage
                        {
                            m_mrgParent = new MrgRef(reader.ReadUInt32()), Father = reader.ReadUInt32(), Mother = reader.ReadUInt32(),
                            FatherStatus = (INDSTATUS)reader.ReadByte(), MotherStatus = (INDSTATUS)reader.ReadByte(), IsPreferred = reader.ReadByte() != 0,
                        };
                        break;
                    case HusbandTag:
                    case WifeTag:
                    case ChildTag:
                        // Stored boxed as uint, so these must be read back with Items<uint>.
                        value = reader.ReadUInt32();
                        break;
                    case KindTag:
                    case StatusTag:
                        // Stored boxed as byte. FTWMrg reads them with Items<byte> and casts the
                        // result to MRGKIND or MRGSTATUS.
                        value = reader.ReadByte();
                        break;
                    default:
                        // An unknown tag has no known length, so the rest of the block cannot be
                        // located and reading stops here.
                        throw new InvalidDataException("Unknown item " + tag + " in AUX.DB");
                }
                items.Add((tag, value));
            }
            return items;
        }

        /// <summary>
        /// Counts every scrapbook item, images and OLE objects alike.
        /// </summary>
        protected ushort ScrapbookCount() => (ushort)Items<(byte, ScrapbookImage, uint)>(ScrapbookTag).Count();

        /// <summary>
        /// The index runs over all scrapbook items in file order, and ElementAt throws when it is
        /// not below ScrapbookCount. The callers pass kind 1 for images and 2 for OLE objects.
        /// </summary>
        protected bool IsScrapbookKind(ushort index, byte kind) => Items<(byte kind, ScrapbookImage, uint)>(ScrapbookTag).ElementAt(index).kind == kind;

        /// <summary>A scrapbook picture with its bytes.</summary>
        protected ScrapbookImage ScrapbookImage(ushort index)
        {
            var (_, image, file) = Items<(byte, ScrapbookImage image, uint file)>(ScrapbookTag).ElementAt(index);
            // Writes the bytes into the cached image object, so the same object carries them for
            // later callers; each call reads them again.
            image.imageData = _db.DBGetBitmapData(_db.DBGetFileID(file).FileIdName(), false);
            return image;
        }

        /// <summary>A scrapbook OLE object, saved into the tree's media folder under its file name.</summary>
        protected ScrapbookImage ScrapbookOle(ushort index, string treeFile)
        {
            var (_, image, file) = Items<(byte, ScrapbookImage image, uint file)>(ScrapbookTag).ElementAt(index);
            byte[] data = _db.DBGetBitmapData(_db.DBGetFileID(file).FileIdName(), false);
            // When there are no bytes or no file name, an empty image with every field unset is
            // returned.
            if (data == null || string.IsNullOrEmpty(image.fileName))
                return new ScrapbookImage();
            string mediaFolder = FTM.Shared.FileUtils.TreeMediaDirectory(treeFile);
            Directory.CreateDirectory(mediaFolder);
            // ReadBlock made '/' the separator, so Path.GetFileName keeps only the last part of
            // the name. WriteAllBytes replaces any file already at that path.
            string path = Path.Combine(mediaFolder, Path.GetFileName(image.fileName));
            File.WriteAllBytes(path, data);
            // The returned image points to the written copy. Its imageData stays null and bPrefHP
            // stays false.
            return new ScrapbookImage { fileName = path, caption = image.caption, category = image.category, dateOrigin = image.dateOrigin, description = image.description };
        }

        protected string ReferenceNumber(uint number, string prefix, string suffix)
        {
            // A stored reference number wins. Without one, for example with number 42, prefix "I"
            // and an empty suffix, the result is "I42". If both prefix and suffix are empty, the
            // stored value (null or empty) is returned as it is.
            string stored = Items<string>(RefTag).FirstOrDefault();
            if (!string.IsNullOrEmpty(stored) || (string.IsNullOrEmpty(prefix) && string.IsNullOrEmpty(suffix)))
                return stored;
            return prefix + number + suffix;
        }
    }

    /// <summary>An individual: its IND.DB record, and its block in AUX.DB read by the Read methods.</summary>
    public class FTWInd : FtwBlock
    {
        private readonly byte _flags;
        private readonly uint _offset;

        /// <summary>
        /// Record layout: byte 0 holds the flags, byte 1 the sex character or 0, bytes 4 to 7 the
        /// block offset (read by BitConverter in machine byte order), and bytes 8 to 127 the name
        /// in Db.TextEncoding. A shorter record throws.
        /// </summary>
        public FTWInd(Db db, int index, byte[] record)
            : base(db)
        {
            m_indnum = (uint)index;
            _flags = record[0];
            // For example, a byte 'F' gives "F", and a zero byte gives null.
            sex = record[1] == 0 ? null : ((char)record[1]).ToString();
            _offset = BitConverter.ToUInt32(record, 4);
            // The name field has a fixed width, so any unused bytes at its end are nulls and are
            // trimmed.
            name = new FtwName(Db.TextEncoding.GetString(record, 8, 120).TrimEnd('\0'));
        }

        protected override uint BlockOffset => _offset;

        public uint m_indnum { get; }
        public FtwName name { get; }
        public string sex { get; }
        public string UID { get; private set; }
        public string refId { get; private set; }
        public string indNote { get; private set; }
        public FtwAddress address { get; private set; }
        public FtwMedical medical { get; private set; }
        public List<Fact> indFactArray { get; private set; }
        public List<IndMrg> indMrgArray { get; private set; }
        public List<IndParentage> indParentArray { get; private set; }
        /// <summary>
        /// Not filled here; the count itself comes from DBIndGetNumScrapbookItem.
        /// </summary>
        public ushort uNumScrapbookItem { get; set; }

        /// <summary>The name as it is read: "John Smith".</summary>
        public string DisplayName => string.Join(" ", name.strName.Split(new[] { '/', ' ' }, StringSplitOptions.RemoveEmptyEntries));

        /// <summary>
        /// Bit 0 of the record's first byte.
        /// </summary>
        public bool IsDeleted() => (_flags & 1) != 0;

        /// <summary>
        /// Each Read method fills one property, which stays null until that method runs. Whichever
        /// Read method comes first makes the block be parsed, and only once.
        /// </summary>
        public void ReadIndFacts() => indFactArray = Items<Fact>(FactTag).ToList();
        public void ReadUID() => UID = Items<string>(UidTag).FirstOrDefault();
        /// <summary>
        /// Uses the individual's number together with the Db's individual prefix and suffix, under
        /// the rules of ReferenceNumber.
        /// </summary>
        public void ReadExtra() => refId = ReferenceNumber(m_indnum, _db.IndNumPrefix, _db.IndNumSuffix);
        public void ReadNote() => indNote = Items<string>(NoteTag).FirstOrDefault();
        public void ReadAddress() => address = Items<FtwAddress>(AddressTag).FirstOrDefault();
        public void ReadMedical() => medical = Items<FtwMedical>(MedicalTag).FirstOrDefault();
        public void ReadIndMrgs() => indMrgArray = Items<IndMrg>(MarriageTag).ToList();
        public void ReadIndParentage() => indParentArray = Items<IndParentage>(ParentsTag).ToList();

        public ushort DBIndGetNumScrapbookItem() => ScrapbookCount();
        public bool IsDBIndScrapbookItemImage(ushort index) => IsScrapbookKind(index, 1);
        public bool IsDBIndScrapbookItemOleObject(ushort index) => IsScrapbookKind(index, 2);
        public ScrapbookImage DBIndGetScrapbookImage(ushort index) => ScrapbookImage(index);
        public ScrapbookImage DBIndGetScrapbookItemOle(ushort index, string treeFile) => ScrapbookOle(index, treeFile);
    }

    /// <summary>A marriage: its block in AUX.DB.</summary>
    public class FTWMrg : FtwBlock
    {
        /// <summary>
        /// With readAll true, the block is parsed in the constructor and the note and facts are
        /// filled. Otherwise those two stay null, and the block is parsed on the first Get call.
        /// </summary>
        public FTWMrg(Db db, uint mrg, bool readAll)
            : base(db)
        {
            m_mrg = mrg;
            if (readAll)
            {
                m_MrgNote = Items<string>(NoteTag).FirstOrDefault();
                mrgFactArray = Items<Fact>(FactTag).ToList();
            }
        }

        /// <summary>
        /// Asks Db on each access, but the block is still read only once.
        /// </summary>
        protected override uint BlockOffset => _db.MarriageOffset(m_mrg);

        public uint m_mrg { get; }
        public string m_MrgNote { get; }
        public List<Fact> mrgFactArray { get; }

        /// <summary>
        /// A marriage without this item gives 0, since FirstOrDefault returns 0 for a uint. GetWife
        /// does the same.
        /// </summary>
        public uint GetHusband() => Items<uint>(HusbandTag).FirstOrDefault();
        public uint GetWife() => Items<uint>(WifeTag).FirstOrDefault();
        /// <summary>
        /// Children come in the order of their items in the block.
        /// </summary>
        public List<uint> GetChildren() => Items<uint>(ChildTag).ToList();
        public MRGKIND DBMrgGetMrgKind() => (MRGKIND)Items<byte>(KindTag).FirstOrDefault();
        public MRGSTATUS DBMrgGetMrgStatus() => (MRGSTATUS)Items<byte>(StatusTag).FirstOrDefault();
        /// <summary>
        /// Same rule as individuals, using the marriage number and the Db's marriage prefix and
        /// suffix.
        /// </summary>
        public string DBMrgGetRefID() => ReferenceNumber(m_mrg, _db.MrgNumPrefix, _db.MrgNumSuffix);

        public ushort DBMrgGetNumScrapbookItem() => ScrapbookCount();
        public bool IsDBMrgScrapbookItemImage(ushort index) => IsScrapbookKind(index, 1);
        public bool IsDBMrgScrapbookItemOleObject(ushort index) => IsScrapbookKind(index, 2);
        public ScrapbookImage DBMrgGetScrapbookImage(ushort index) => ScrapbookImage(index);
        public ScrapbookImage DBMrgGetScrapbookItemOle(ushort index, string treeFile) => ScrapbookOle(index, treeFile);
    }
}
