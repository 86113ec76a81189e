using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FTM.Import.FTW.CompoundFile.Storage;

namespace FTM.Import.FTW
{
    /// <summary>
    /// The database of an FTW file. The layout of the file, as read here:
    /// An FTW file is an OLE2 compound file. Numbers are little-endian; a string is a UInt16 byte count followed by
    /// that many bytes of Windows-1252 text.
    /// <list type="bullet">
    /// <item>GENERAL.DB: bytes 0-3 are zero; byte 4 is the version of the program that wrote the file (34 for 3.4,
    /// 40 for 4.0 ... 150 for 15, 160 for 16, 161 for 2006); then the ASCII text "File Format (C) Copyright 1993
    /// Banner Blue Software Inc. - All Rights Reserved". Then, in this order: UInt32 the number of IND.DB records
    /// (record 0 is the header), UInt32 the number of individuals in use; four strings, the prefix and suffix of
    /// automatic reference numbers of individuals, then of marriages; UInt16 the number of sources, and that many
    /// UInt32 source numbers in the order the program lists them; UInt16 the number of fact labels, and that many
    /// labels: UInt16 field code, Byte class (0 individual, 1 marriage), string label; UInt16 the number of files,
    /// and that many file names (a file's number is its place in this list, from 0; its bytes are the stream of
    /// that name); UInt16 the number of marriages, and that many UInt32 offsets in AUX.DB of marriage 1, 2, ...</item>
    /// <item>SOURCE.NDX: the sources, one after another: UInt32 source number, strings title, author, call number,
    /// publication facts, location (the repository), medium, quality, comments; UInt16 the number of attached
    /// pictures, and that many UInt32 file numbers.</item>
    /// <item>IND.DB: records of 128 bytes; record n is individual n. Byte 0 flags (bit 0: deleted), byte 1 sex
    /// ('M', 'F' or 0), bytes 4-7 UInt32 offset of the individual's block in AUX.DB, bytes 8-127 the name
    /// ("John /Smith/"), padded with zeros.</item>
    /// <item>AUX.DB: blocks of items, each a Byte tag and its data, a block ending with tag 0. Tags of an individual:
    /// 1 fact (UInt16 field code, string date, string comment, citations), 2 UID (string), 3 reference number
    /// (string), 4 note (string), 5 address (strings street 1, street 2, city, state, zip, country, phone, email),
    /// 6 medical (Single height in meters, Single weight in kilograms, string information, citations, string cause
    /// of death, citations), 7 scrapbook item, 8 marriage (UInt32 marriage number, Byte preferred), 9 parents
    /// (UInt32 marriage number, UInt32 father, UInt32 mother, Byte status to the father, Byte status to the mother
    /// (INDSTATUS), Byte preferred). Tags of a marriage: 10 husband (UInt32), 11 wife (UInt32), 12 kind (Byte,
    /// MRGKIND), 13 status (Byte, MRGSTATUS), 4 note, 3 reference number, 1 fact, 14 child (UInt32), 7 scrapbook
    /// item. Citations: UInt16 count, and for each UInt32 source number, strings page, text, annotation,
    /// persistent ID ("database:record"), Byte include the text, UInt16 the number of attached pictures and that
    /// many UInt32 file numbers. A scrapbook item: Byte kind (1 picture, 2 OLE object), strings file name, caption,
    /// category, date, description, Byte preferred picture, UInt32 file number of its bytes.</item>
    /// <item>BOOKS (files of version 5.0 and later; a file without books has none): UInt16 the number of books, and
    /// for each strings name and author, UInt16 the number of items, and for each Byte item type (BOOKITEMTYPE),
    /// strings name and title, UInt32 the item's primary individual, string the item's text as RTF.</item>
    /// </list>
    /// </summary>
    public class Db
    {
        internal static readonly Encoding TextEncoding = Encoding.GetEncoding(1252);
        internal const string CopyrightText = "File Format (C) Copyright 1993 Banner Blue Software Inc. - All Rights Reserved";

        private readonly IBaseStorageWrapper _storage;
        private readonly byte _version;
        private readonly string _indPrefix, _indSuffix, _mrgPrefix, _mrgSuffix;
        private readonly List<uint> _sourceOrder;
        private readonly List<(FIELDCODE code, FACT_CLASS factClass, string label)> _labels;
        private readonly List<string> _files;
        private readonly List<uint> _marriageOffsets;
        private Dictionary<uint, Source> _sources;
        private byte[] _aux;

        /// <summary>Reads GENERAL.DB; data that is not of an FTW file throws EndOfStreamException.</summary>
        public Db(byte[] general, IBaseStorageWrapper storage)
        {
            _storage = storage;
            var reader = new BinaryReader(new MemoryStream(general));
            reader.ReadUInt32();
            _version = reader.ReadByte();
            if (Encoding.ASCII.GetString(reader.ReadBytes(CopyrightText.Length)) != CopyrightText)
                throw new EndOfStreamException("GENERAL.DB is not of an FTW file.");
            indTotalCount = reader.ReadUInt32();
            indInUse = reader.ReadUInt32();
            _indPrefix = ReadString(reader);
            _indSuffix = ReadString(reader);
            _mrgPrefix = ReadString(reader);
            _mrgSuffix = ReadString(reader);
            _sourceOrder = ReadList(reader, r => r.ReadUInt32());
            _labels = ReadList(reader, r => ((FIELDCODE)r.ReadUInt16(), (FACT_CLASS)r.ReadByte(), ReadString(r)));
            _files = ReadList(reader, ReadString);
            _marriageOffsets = ReadList(reader, r => r.ReadUInt32());
        }

        public FileObject SRCfileobj { get; } = new FileObject();
        public FileObject AUXfileobj { get; } = new FileObject();
        public FileObject INDfileobj { get; } = new FileObject();

        /// <summary>The number of IND.DB records, the header record 0 included.</summary>
        public uint indTotalCount { get; }
        public uint indInUse { get; }

        public string IndNumPrefix { get; set; }
        public string IndNumSuffix { get; set; }
        public string MrgNumPrefix { get; set; }
        public string MrgNumSuffix { get; set; }

        public bool IsFTWVersion16() => _version == 160;
        public bool IsFTWVersion2006() => _version == 161;
        public bool IsFTMWVersionPre34() => _version < 34;
        public bool IsFTWVersionPre40() => _version < 40;
        public bool IsFTWVersionPre50() => _version < 50;

        public string DBGetAutoRefIndPrefix() => _indPrefix;
        public string DBGetAutoRefIndSuffix() => _indSuffix;
        public string DBGetAutoRefMrgPrefix() => _mrgPrefix;
        public string DBGetAutoRefMrgSuffix() => _mrgSuffix;

        public uint DBSourceGetNumberSources() => (uint)_sourceOrder.Count;

        /// <summary>The number of the source at that place in the program's order.</summary>
        public uint DBSourceGetOrder(uint index) => _sourceOrder[(int)index];

        public Source DBSourceGetSource(uint sourceIndex)
        {
            if (_sources == null)
            {
                _sources = new Dictionary<uint, Source>();
                byte[] data = ReadAll(SRCfileobj);
                var reader = new BinaryReader(new MemoryStream(data));
                while (reader.BaseStream.Position < data.Length)
                {
                    var source = new Source(reader);
                    _sources[source.SourceIndex] = source;
                }
            }
            return _sources.TryGetValue(sourceIndex, out Source found) ? found : throw new KeyNotFoundException("No source " + sourceIndex);
        }

        /// <summary>The number of pictures attached to the source whose chain this is.</summary>
        public ushort DBSrcAttch_GetNumAttchs(uint srcchain) => (ushort)DBSourceGetSource(srcchain).Attachments.Count;

        public uint DBSrcAttch_GetAttchsNth(uint srcchain, ushort n) => DBSourceGetSource(srcchain).Attachments[n];

        public FtwFileId DBGetFileID(uint fileIndex) => new FtwFileId(_files[(int)fileIndex]);

        /// <summary>The bytes of the file's stream; a missing stream gives null, or throws when required.</summary>
        public byte[] DBGetBitmapData(string fileName, bool required)
        {
            var file = new FileObject();
            if (!_storage.FindFileObject(fileName, file))
                return required ? throw new FileNotFoundException("The FTW file has no stream " + fileName) : (byte[])null;
            try
            {
                return ReadAll(file);
            }
            finally
            {
                file.Close();
            }
        }

        internal string SourceTitle(uint sourceIndex)
        {
            try
            {
                return DBSourceGetSource(sourceIndex).Title;
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        internal IEnumerable<(FIELDCODE code, FACT_CLASS factClass, string label)> Labels => _labels;

        /// <summary>A reader of AUX.DB at the offset.</summary>
        internal BinaryReader Aux(uint offset)
        {
            if (_aux == null)
                _aux = ReadAll(AUXfileobj);
            var reader = new BinaryReader(new MemoryStream(_aux));
            reader.BaseStream.Position = offset;
            return reader;
        }

        internal uint MarriageOffset(uint mrg) => _marriageOffsets[(int)mrg - 1];

        internal static string ReadString(BinaryReader reader) => TextEncoding.GetString(reader.ReadBytes(reader.ReadUInt16()));

        /// <summary>A UInt16 count, and that many items.</summary>
        internal static List<T> ReadList<T>(BinaryReader reader, Func<BinaryReader, T> readItem) =>
            Enumerable.Range(0, reader.ReadUInt16()).Select(i => readItem(reader)).ToList();

        /// <summary>The whole stream of the file object.</summary>
        private static byte[] ReadAll(FileObject file)
        {
            var data = new byte[file.Length];
            file.Seek(0, SeekOrigin.Begin);
            file.Read(data, 0, data.Length);
            return data;
        }
    }

    /// <summary>A file of the FTW file: a picture or OLE object stored in the stream of its name.</summary>
    public class FtwFileId
    {
        private readonly string _name;

        public FtwFileId(string name)
        {
            _name = name;
        }

        public string FileIdName() => _name;
    }
}
