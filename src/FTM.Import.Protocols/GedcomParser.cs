/*
 * Converts between ANSEL bytes and .NET strings for GEDCOM reading. Encoding splits text into
 * decomposed form and writes each letter's combining marks before the letter. Decoding collects
 * mark bytes until a letter arrives, then composes the letter with them. One table, Specials,
 * drives both directions; Bytes is its inverse. AnselDecoder keeps unattached marks between calls,
 * while the Encoding's own GetChars and GetCharCount use a fresh decoder with flush set.
 */
using System.Collections.Generic;
using System.Text;

namespace FTM.Import.Protocols
{
    public static class GedcomParser
    {
        /// <summary>
        /// ANSEL (ANSI Z39.47), the character set of GEDCOM files with "CHAR ANSEL": ASCII below 0x80,
        /// special letters from 0xA1 and combining diacritics from 0xE0, written before the letter they mark.
        /// Decoded text is in Unicode composed form.
        /// </summary>
        public class AnselEncoding : Encoding
        {
            /// <summary>
            /// Byte-to-character table used for decoding. Keys from 0xE0 upward are treated as
            /// marks; all other entries are letters.
            /// </summary>
            private static readonly Dictionary<byte, char> Specials = new Dictionary<byte, char>
            {
                { 0xA1, '\u0141' }, { 0xA2, '\u00D8' }, { 0xA3, '\u0110' }, { 0xA4, '\u00DE' }, { 0xA5, '\u00C6' },
                { 0xA6, '\u0152' }, { 0xA7, '\u02B9' }, { 0xA8, '\u00B7' }, { 0xA9, '\u266D' }, { 0xAA, '\u00AE' },
                { 0xAB, '\u00B1' }, { 0xAC, '\u01A0' }, { 0xAD, '\u01AF' }, { 0xAE, '\u02BC' }, { 0xB0, '\u02BB' },
                { 0xB1, '\u0142' }, { 0xB2, '\u00F8' }, { 0xB3, '\u0111' }, { 0xB4, '\u00FE' }, { 0xB5, '\u00E6' },
                { 0xB6, '\u0153' }, { 0xB7, '\u02BA' }, { 0xB8, '\u0131' }, { 0xB9, '\u00A3' }, { 0xBA, '\u00F0' },
                { 0xBC, '\u01A1' }, { 0xBD, '\u01B0' }, { 0xC0, '\u00B0' }, { 0xC1, '\u2113' }, { 0xC2, '\u2117' },
                { 0xC3, '\u00A9' }, { 0xC4, '\u266F' }, { 0xC5, '\u00BF' }, { 0xC6, '\u00A1' }, { 0xC7, '\u00DF' },
                { 0xC8, '\u20AC' },
                { 0xE0, '\u0309' }, { 0xE1, '\u0300' }, { 0xE2, '\u0301' }, { 0xE3, '\u0302' }, { 0xE4, '\u0303' },
                { 0xE5, '\u0304' }, { 0xE6, '\u0306' }, { 0xE7, '\u0307' }, { 0xE8, '\u0308' }, { 0xE9, '\u030C' },
                { 0xEA, '\u030A' }, { 0xEB, '\uFE20' }, { 0xEC, '\uFE21' }, { 0xED, '\u0315' }, { 0xEE, '\u030B' },
                { 0xEF, '\u0310' }, { 0xF0, '\u0327' }, { 0xF1, '\u0328' }, { 0xF2, '\u0323' }, { 0xF3, '\u0324' },
                { 0xF4, '\u0325' }, { 0xF5, '\u0333' }, { 0xF6, '\u0332' }, { 0xF7, '\u0326' }, { 0xF8, '\u031C' },
                { 0xF9, '\u032E' }, { 0xFA, '\uFE22' }, { 0xFB, '\uFE23' }, { 0xFE, '\u0313' },
            };

            private static readonly Dictionary<char, byte> Bytes = new Dictionary<char, byte>();

            /// <summary>
            /// Builds the reverse table once, before first use, so that encoding can look
            /// characters up.
            /// </summary>
            static AnselEncoding()
            {
                foreach (var pair in Specials)
                    Bytes[pair.Value] = pair.Key;
            }

            /// <summary>
            /// Decoding also requires the byte to be in Specials, so an unlisted byte at or above
            /// 0xE0 is decoded as an unknown letter.
            /// </summary>
            private static bool IsCombining(byte b) => b >= 0xE0;

            public override string WebName => "ansel";

            /// <summary>
            /// Counts by encoding the whole range, with the same result GetBytes would write.
            /// </summary>
            public override int GetByteCount(char[] chars, int index, int count) => Encode(chars, index, count).Count;

            public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
            {
                List<byte> encoded = Encode(chars, charIndex, charCount);
                // CopyTo throws if bytes has too little room after byteIndex.
                encoded.CopyTo(bytes, byteIndex);
                return encoded.Count;
            }

            /// <summary>
            /// A fresh decoder with flush true, so marks left at the end are counted as characters
            /// of their own.
            /// </summary>
            public override int GetCharCount(byte[] bytes, int index, int count) =>
                new AnselDecoder().GetCharCount(bytes, index, count, true);

            public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex) =>
                new AnselDecoder().GetChars(bytes, byteIndex, byteCount, chars, charIndex, true);

            public override int GetMaxByteCount(int charCount) => charCount * 4 + 4;

            public override int GetMaxCharCount(int byteCount) => byteCount + 1;

            public override Decoder GetDecoder() => new AnselDecoder();

            private static List<byte> Encode(char[] chars, int index, int count)
            {
                // FormD splits composed letters. For "é" the text becomes 'e' followed by U+0301;
                // if Bytes holds a combining byte for U+0301, that byte is written first, then 'e'
                // as 0x65.
                string text = new string(chars, index, count).Normalize(NormalizationForm.FormD);
                var result = new List<byte>(text.Length);
                int i = 0;
                while (i < text.Length)
                {
                    char letter = text[i++];
                    int marks = i;
                    // The scan stops at the first character that has no combining byte. That
                    // character then goes through the next pass as a letter.
                    while (i < text.Length && Bytes.TryGetValue(text[i], out byte mark) && IsCombining(mark))
                        i++;
                    for (int m = marks; m < i; m++)
                        result.Add(Bytes[text[m]]);
                    // ASCII passes through unchanged. Any other letter without a table entry
                    // becomes '?'.
                    if (letter < 0x80)
                        result.Add((byte)letter);
                    else
                        result.Add(Bytes.TryGetValue(letter, out byte b) ? b : (byte)'?');
                }
                return result;
            }

            /// <summary>Keeps diacritics that end one block of bytes for the letter that starts the next.</summary>
            private class AnselDecoder : Decoder
            {
                /// <summary>
                /// Marks read but not yet attached to a letter. They survive between calls until a
                /// letter, a flush or Reset.
                /// </summary>
                private readonly List<char> _pendingMarks = new List<char>();

                public override int GetCharCount(byte[] bytes, int index, int count) => GetCharCount(bytes, index, count, false);

                /// <summary>
                /// Counting works on a copy of the pending marks, so it leaves the decoder's state
                /// unchanged.
                /// </summary>
                public override int GetCharCount(byte[] bytes, int index, int count, bool flush) =>
                    Decode(bytes, index, count, flush, new List<char>(_pendingMarks)).Length;

                public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex) =>
                    GetChars(bytes, byteIndex, byteCount, chars, charIndex, false);

                public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex, bool flush)
                {
                    // Passes the live list, so marks that end this buffer stay for the letter that
                    // starts the next call.
                    string text = Decode(bytes, byteIndex, byteCount, flush, _pendingMarks);
                    text.CopyTo(0, chars, charIndex, text.Length);
                    return text.Length;
                }

                public override void Reset() => _pendingMarks.Clear();

                private static string Decode(byte[] bytes, int index, int count, bool flush, List<char> marks)
                {
                    var text = new StringBuilder(count);
                    for (int i = index; i < index + count; i++)
                    {
                        byte b = bytes[i];
                        // Mark bytes are only queued here; they produce output once a letter
                        // follows.
                        if (IsCombining(b) && Specials.ContainsKey(b))
                        {
                            marks.Add(Specials[b]);
                            continue;
                        }

                        // Bytes at or above 0x80 with no table entry become U+FFFD.
                        char letter = b < 0x80 ? (char)b : Specials.TryGetValue(b, out char c) ? c : '\uFFFD';
                        // The letter comes first, then its marks, and FormC merges them into one
                        // precomposed character where Unicode has one.
                        text.Append((letter + new string(marks.ToArray())).Normalize(NormalizationForm.FormC));
                        marks.Clear();
                    }

                    // On flush, leftover marks are written out on their own, uncomposed.
                    if (flush)
                    {
                        text.Append(marks.ToArray());
                        marks.Clear();
                    }
                    return text.ToString();
                }
            }
        }
    }
}
