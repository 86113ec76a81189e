/*
 * Builds FTW files for the tests as compound files. The adder methods gather labels, sources,
 * files, people and marriages in memory, and Save lays them out as the GENERAL.DB, SOURCE.NDX,
 * IND.DB, AUX.DB, per-file and BOOKS streams. Each person and each marriage owns a Block whose
 * tagged items are appended by chained calls. Save copies every block into AUX.DB and records
 * where each one starts: people in IND.DB, marriages in GENERAL.DB. All adding must happen before
 * Save, which reads the lists when it runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using OpenMcdf;

namespace FTM.Tests
{
    /// <summary>Writes FTW files in the layout FTM.Import.FTW.Db documents, for the tests.</summary>
    internal sealed class FtwFileWriter
    {
        private static readonly Encoding Text = Encoding.GetEncoding(1252);
        /// <summary>
        /// Each label is the code that facts use, a class byte and the label text, written in the
        /// order they were added.
        /// </summary>
        private readonly List<(ushort code, byte factClass, string label)> _labels = new List<(ushort, byte, string)>();
        /// <summary>
        /// Source fills this stream record by record, and _sourceOrder keeps the same numbers in
        /// the same order for GENERAL.DB.
        /// </summary>
        private readonly MemoryStream _sources = new MemoryStream();
        private readonly List<uint> _sourceOrder = new List<uint>();
        /// <summary>
        /// A file's number is its index in this list, while _streams maps each name to its bytes.
        /// </summary>
        private readonly List<string> _files = new List<string>();
        private readonly Dictionary<string, byte[]> _streams = new Dictionary<string, byte[]>();
        private readonly List<(byte flags, char sex, string name, Block items)> _people = new List<(byte, char, string, Block)>();
        private readonly List<Block> _marriages = new List<Block>();

        public byte Version { get; set; } = 160;
        public string[] AutoReference { get; set; } = { "", "", "", "" };
        public bool WithoutAux { get; set; }

        public void Label(ushort code, byte factClass, string label) => _labels.Add((code, factClass, label));

        /// <summary>Adds a stream of bytes and gives its file number.</summary>
        public uint File(string name, byte[] data)
        {
            // Adding a name twice lists it twice and gives it a new number, but the later bytes
            // replace the earlier ones, so only one stream is written under that name.
            _files.Add(name);
            _streams[name] = data;
            return (uint)_files.Count - 1;
        }

        public void Source(uint number, string title, string author, string location, params uint[] pictures)
        {
            var w = new BinaryWriter(_sources);
            w.Write(number);
            // After title and author come a string built from the number, two fixed strings, the
            // location and three more fixed strings.
            foreach (string text in new[] { title, author, "CN-" + number, "Boston, 1900", location, "Book", "Good", "Kept in the archive" })
                Str(w, text);
            // Pictures are file numbers as returned by File, written as a ushort count and then
            // uints.
            w.Write((ushort)pictures.Length);
            foreach (uint picture in pictures)
                w.Write(picture);
            _sourceOrder.Add(number);
        }

        /// <summary>Adds individual n (from 1 on).</summary>
        public Block Person(char sex, string name, bool deleted = false)
        {
            var block = new Block();
            // The block itself is kept, so items chained onto it after this call still reach the
            // file.
            _people.Add(((byte)(deleted ? 1 : 0), sex, name, block));
            return block;
        }

        /// <summary>Adds marriage n (from 1 on).</summary>
        public Block Marriage()
        {
            var block = new Block();
            _marriages.Add(block);
            return block;
        }

        public byte[] Books { get; set; }

        public void Save(string path)
        {
            var aux = new MemoryStream();
            // IND.DB holds 128 bytes per person plus an empty first record, so person n starts at
            // byte 128 × n; for example, the third person starts at byte 384.
            var ind = new byte[128 * (_people.Count + 1)];
            for (int i = 0; i < _people.Count; i++)
            {
                var (flags, sex, name, items) = _people[i];
                int at = 128 * (i + 1);
                ind[at] = flags;
                ind[at + 1] = (byte)sex;
                // Offset 4 holds where the person's block starts in AUX.DB; the position is read
                // before the block is written.
                BitConverter.GetBytes((uint)aux.Position).CopyTo(ind, at + 4);
                // The name follows at offset 8 with no length and is padded by the record's zero
                // bytes; CopyTo throws if the encoded name is longer than 120 bytes.
                Text.GetBytes(name).CopyTo(ind, at + 8);
                items.WriteTo(aux);
            }
            // Marriage blocks come after all the people's blocks, and their start offsets go into
            // GENERAL.DB in marriage order, so marriage n is entry n − 1.
            var offsets = new List<uint>();
            foreach (Block marriage in _marriages)
            {
                offsets.Add((uint)aux.Position);
                marriage.WriteTo(aux);
            }

            var general = new MemoryStream();
            var g = new BinaryWriter(general);
            // The header is an int 0, the version, fixed ASCII text, the IND.DB record count
            // including the empty first record, and the count of people not deleted; four people
            // with one deleted give 5 and 3.
            g.Write(0);
            g.Write(Version);
            g.Write(Encoding.ASCII.GetBytes("File Format (C) Copyright 1993 Banner Blue Software Inc. - All Rights Reserved"));
            g.Write((uint)_people.Count + 1);
            g.Write((uint)_people.FindAll(p => p.flags == 0).Count);
            // The AutoReference strings have no count before them, so the array's length decides
            // how many are written.
            foreach (string text in AutoReference)
                Str(g, text);
            g.Write((ushort)_sourceOrder.Count);
            _sourceOrder.ForEach(g.Write);
            g.Write((ushort)_labels.Count);
            foreach (var (code, factClass, label) in _labels)
            {
                g.Write(code);
                g.Write(factClass);
                Str(g, label);
            }
            g.Write((ushort)_files.Count);
            _files.ForEach(name => Str(g, name));
            g.Write((ushort)offsets.Count);
            offsets.ForEach(g.Write);

            using (RootStorage root = RootStorage.Create(path, OpenMcdf.Version.V3, StorageModeFlags.None))
            {
                Write(root, "GENERAL.DB", general.ToArray());
                Write(root, "SOURCE.NDX", _sources.ToArray());
                Write(root, "IND.DB", ind);
                // A file without AUX.DB is what the import tests expect to be refused.
                if (!WithoutAux)
                    Write(root, "AUX.DB", aux.ToArray());
                foreach (var stream in _streams)
                    Write(root, stream.Key, stream.Value);
                if (Books != null)
                    Write(root, "BOOKS", Books);
            }
        }

        private static void Write(RootStorage root, string name, byte[] data)
        {
            using (CfbStream stream = root.CreateStream(name))
                stream.Write(data, 0, data.Length);
        }

        internal static void Str(BinaryWriter w, string text)
        {
            // A null string is written as an empty one: a zero length and no bytes.
            byte[] bytes = Text.GetBytes(text ?? "");
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        /// <summary>A picture of the size, as PNG bytes.</summary>
        public static byte[] Picture(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(Color.SteelBlue);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>A citation: source number, page, text, annotation, persistent ID, attached pictures.</summary>
        public sealed class Cite
        {
            public uint Source;
            public string Page, Text, Annotation, Pid;
            public uint[] Pictures = new uint[0];

            /// <summary>
            /// A citation is the source number, four strings, a fixed byte 1 and its picture file
            /// numbers as a ushort count and uints; null strings are written as empty.
            /// </summary>
            internal void WriteTo(BinaryWriter w)
            {
                w.Write(Source);
                foreach (string text in new[] { Page, Text, Annotation, Pid })
                    Str(w, text);
                w.Write((byte)1);
                w.Write((ushort)Pictures.Length);
                foreach (uint picture in Pictures)
                    w.Write(picture);
            }
        }

        /// <summary>The tagged items of an individual's or marriage's block.</summary>
        public sealed class Block
        {
            private readonly MemoryStream _data = new MemoryStream();
            /// <summary>
            /// Each access wraps the same stream in a new writer that is never disposed, so writes
            /// land in call order and the stream stays open.
            /// </summary>
            private BinaryWriter W => new BinaryWriter(_data);

            /// <summary>
            /// Tag 1 is the label code, the date and comment strings, then the citations as a
            /// ushort count and their records.
            /// </summary>
            public Block Fact(ushort code, string date, string comment, params Cite[] cites)
            {
                W.Write((byte)1);
                W.Write(code);
                Str(W, date);
                Str(W, comment);
                Cites(cites);
                return this;
            }

            public Block Uid(string uid) => Item(2, uid);
            public Block Reference(string reference) => Item(3, reference);
            public Block Note(string note) => Item(4, note);

            public Block Address(params string[] parts)
            {
                W.Write((byte)5);
                // The parts have no count before them, so callers must pass as many as the layout
                // expects; FamilyFtw passes eight.
                foreach (string part in parts)
                    Str(W, part);
                return this;
            }

            public Block Medical(float meters, float kilograms, string information, string causeOfDeath)
            {
                W.Write((byte)6);
                // Height and weight are 4-byte floats, and each text is followed by an empty
                // citation list.
                W.Write(meters);
                W.Write(kilograms);
                Str(W, information);
                Cites();
                Str(W, causeOfDeath);
                Cites();
                return this;
            }

            public Block Scrapbook(byte kind, string fileName, string caption, string category, string date, bool preferred, uint file)
            {
                W.Write((byte)7);
                W.Write(kind);
                // The fifth string is the caption with "A " before it.
                foreach (string text in new[] { fileName, caption, category, date, "A " + caption })
                    Str(W, text);
                W.Write((byte)(preferred ? 1 : 0));
                W.Write(file);
                return this;
            }

            public Block Marriage(uint marriage, bool preferred)
            {
                W.Write((byte)8);
                W.Write(marriage);
                W.Write((byte)(preferred ? 1 : 0));
                return this;
            }

            public Block Parents(uint marriage, uint father, uint mother, byte fatherStatus, byte motherStatus)
            {
                W.Write((byte)9);
                W.Write(marriage);
                W.Write(father);
                W.Write(mother);
                W.Write(fatherStatus);
                W.Write(motherStatus);
                W.Write((byte)1);
                return this;
            }

            public Block Husband(uint individual) => Number(10, individual);
            public Block Wife(uint individual) => Number(11, individual);
            public Block Child(uint individual) => Number(14, individual);

            public Block Kind(byte kind) => Byte(12, kind);
            public Block Status(byte status) => Byte(13, status);

            internal void WriteTo(Stream aux)
            {
                // A zero byte after the items ends the block, so none of the tags is 0.
                _data.WriteTo(aux);
                aux.WriteByte(0);
            }

            private void Cites(params Cite[] cites)
            {
                // Called with no arguments, this writes only a zero count.
                W.Write((ushort)cites.Length);
                foreach (Cite cite in cites)
                    cite.WriteTo(W);
            }

            private Block Item(byte tag, string text)
            {
                W.Write(tag);
                Str(W, text);
                return this;
            }

            private Block Number(byte tag, uint value)
            {
                W.Write(tag);
                W.Write(value);
                return this;
            }

            private Block Byte(byte tag, byte value)
            {
                W.Write(tag);
                W.Write(value);
                return this;
            }
        }
    }
}
