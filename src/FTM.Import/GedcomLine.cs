/*
 * Holds one parsed GEDCOM line and, after Read, the tree of its subordinate lines. Parse splits a
 * raw string into level, tag or xref, and text. It also flags note, media, source and repository
 * records and collapses doubled @ signs. Read pulls the following lines from the provider, folds
 * CONC and CONT into this line's text, and attaches deeper lines as children recursively. It
 * returns the first line that does not belong to this one, so the caller carries that line forward
 * as the next record. A static Dates list gathers up to 50 DATE texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FTM.Import
{
    class GedcomLine
    {
        /// <summary>
        /// Stays -1 until Parse copies provider.LineNum.
        /// </summary>
        private int _lineNum = -1;
        private int _level = -1;
        private string _tag = "";
        private string _text = "";
        private bool _doneToString = false;
        private bool _isNote;
        private bool _isMedia;
        private bool _isSource;
        private bool _isRepo;

        /// <summary>
        /// The children in file order. The list stays null until Read adds the first child, which
        /// is why NumLines and FindSubTag guard against null.
        /// </summary>
        public List<GedcomLine> Lines;

        // The position in the memory stream, used for O(1) access during 2nd pass record matching (where seeking with MoveNext on the IDataReader is at least a O(n/2) operation)
        public int StreamPosition;

        private static readonly char[] _xrefDelimiters = new char[] { '@', ':', '!' };

        /// <summary>
        /// Shared by all instances. Read appends to it only while it holds fewer than 50 entries.
        /// </summary>
        public static List<string> Dates = new List<string>();

        public int LineNum => _lineNum;
        public int Level => _level;
        public string Tag => _tag;
        public string Text => _text;
        public bool IsTextNullOrEmpty => (_text == null || _text.Length == 0);
        public bool IsNote => _isNote;
        public bool IsMedia => _isMedia;
        public bool IsSource => _isSource;
        public bool IsRepo => _isRepo;

        public int NumLines => Lines == null ? 0 : Lines.Count;

        public bool IsXRef => (_tag.Length > 0 && _tag[0] == '@');
        public bool HasXRef => (_text.Length > 0 && _text[0] == '@');

        /// <summary>
        /// The defining xref in the tag wins over a pointer in the text.
        /// </summary>
        public string XRef
        {
            get
            {
                if (IsXRef)
                    return GetXRef(_tag);
                if (HasXRef)
                    return GetXRef(_text);
                return null;
            }
        }

        public GedcomLine()
        {
        }

        ~GedcomLine()
        {
            _text = null;
            _tag = null;

            if (Lines != null)
                Lines.Clear();
            Lines = null;
        }
                       
        /// <summary>
        /// Returns false for a blank line, a non-digit level, a level over 99 or a bad tag. Every
        /// case except the blank line logs an error.
        /// </summary>
        public bool Parse(string lineStr, GedcomImportProvider provider)
        {
            _lineNum = provider.LineNum;

            // Skip the white space at the beginning of the line.
            int readPos = 0;
            for (; readPos < lineStr.Length && Char.IsWhiteSpace(lineStr[readPos]); readPos++) { }

            if (readPos == lineStr.Length)
                return false; // Error, blank line.

            // Read the level.
            _level = 0;
            while (readPos < lineStr.Length)
            {
                char c = lineStr[readPos++];
                if (c == ' ')
                    break;
                if (c < '0' || c > '9')
                {
                    provider.LogError(_lineNum, GedcomErrCode.InvalidLevel);
                    return false;
                }
                // Digits accumulate until the first space, which the loop also consumes. For
                // example, "12 NAME" gives 1 and then 10*1+2=12.
                _level = (10 * _level) + (c - '0');
            }

            if (_level > 99)
            {
                provider.LogError(_lineNum, GedcomErrCode.LevelTooLarge);
                return false;
            }

            // Parse the [xref] tag [text]

            // Read the tag.
            if (readPos >= lineStr.Length)
            {
                provider.LogError(_lineNum, GedcomErrCode.MissingTag);
                return false;
            }
            int startTag = readPos;
            for (; readPos < lineStr.Length; readPos++)
            {
                if (lineStr[readPos] == ' ')
                    break;
            }
            int tagLength = readPos - startTag;
            _tag = lineStr.Substring(startTag, tagLength);
            if (string.IsNullOrEmpty(_tag))
            {
                // This recovers files of unknown origin where a level is followed by two spaces
                // and text containing @. The line becomes an EMAIL line, and readPos lands on the
                // second space so the text after it is taken.
                if(string.Equals(provider.ImportSource, ImportSource.Unknown) && lineStr.IndexOf("1  ") > -1 && lineStr.LastIndexOf("@") > -1)
                {
                    _tag = "EMAIL";
                    readPos = lineStr.IndexOf("1  ") + 2;
                }
                else
                {
                    provider.LogError(_lineNum, GedcomErrCode.InvalidRecord, lineStr);
                    return false;
                }

            }
            else if (_tag[0] == '@')
            {
                // The 22-character limit counts both @ delimiters.
                if (tagLength > 22) // "@" + _xrefMaxLen + "@"
                {
                    provider.LogError(_lineNum, GedcomErrCode.InvalidXRef, _tag);
                    return false;
                }
            }
            else if (tagLength > 31)
            {
                provider.LogError(_lineNum, GedcomErrCode.InvalidTag, _tag);
                return false;
            }

            if (_tag == "NOTE")
                _isNote = true;
            else if (_tag == "OBJE" || _tag == "OBJECT" || _tag == "_PHOTO")
                _isMedia = true;
            else if (_tag == "SOUR" || _tag == "SOURCE")
                _isSource = true;
            else if (_tag == "REPO" || _tag == "REPOSITORY")
                _isRepo = true;

            // Read the text.
            if (++readPos < lineStr.Length)
            {
                _text = lineStr.Substring(readPos);

                // For root-level XRef, assume that the XRef text always match the tag.
                // This is an optimization to avoid reading addition text possibly containing
                // characters not allowed in XRef (: and @).
                if (_level == 0 && _tag[0] == '@')
                {
                    if (_text == "NOTE")
                    {
                        _isNote = true;
                        _text = "";
                    }
                    else if (_text.StartsWith("NOTE "))
                    {
                        _isNote = true;
                        // readPos+5 skips "NOTE ". For example, "0 @N1@ NOTE Some text " gives
                        // IsNote and the text "Some text".
                        _text = lineStr.Substring(readPos + 5).TrimEnd();
                    }
                    else if (_text == "OBJE" || _text.StartsWith("OBJE ") || _text == "OBJECT" || _text.StartsWith("OBJECT "))
                    {
                        _isMedia = true;
                        _text = "";
                    }
                    else if (_text == "SOUR" || _text.StartsWith("SOUR ") || _text == "SOURCE" || _text.StartsWith("SOURCE "))
                    {
                        _isSource = true;
                        _text = "";
                    }
                    else if (_text == "REPO" || _text.StartsWith("REPO ") || _text == "REPOSITORY" || _text.StartsWith("REPOSITORY "))
                    {
                        _isRepo = true;
                        _text = "";
                    }
                    else
                    {
                        // This handles record types other than NOTE, OBJE, SOUR and REPO. Only the
                        // first word is kept, so "0 @I1@ INDI extra" gives the text "INDI".
                        var temp = _text.Trim();
                        if (temp.Contains(" "))
                        { // The XRef line is not a simple line, so we have to take it apart.
                            var pieces = temp.Split(new[] { ' ' }, 2);
                            _text = pieces[0];
                        }
                        else
                        { // If we are just a root XRef, then we need to strip the trailing space off.
                            // Only the listed record types followed by exactly one trailing space
                            // are trimmed. Other text keeps its whitespace.
                            if (TextTrimExpected(_text))
                            {
                                _text = temp;
                            }
                        }
                    }
                }
            }

            // Runs on every line, including xref records and the EMAIL recovery case.
            _text = ProcessAts(_text);
            return true;
        }

        /// <summary>
        /// Requires an exact match that includes the single trailing space.
        /// </summary>
        private bool TextTrimExpected(string text)
        {
            switch (text)
            {
                case "INDI ":
                case "INDIVIDUAL ":
                case "FAM ":
                case "FAMILY ":
                case "SUBMITTER ":
                case "SUBMISSION ":
                case "SUBM ":
                case "SUBN ":
                    return true;
                default:
                    return false;
            }
        }

        private string ProcessAts(string text)
        {
            if (string.IsNullOrEmpty(text) || !text.Contains("@"))
                return text;

            var pos = 0;
            var builder = new StringBuilder(text.Length);
            var found = false;

            while (pos < text.Length)
            {
                var next = text.IndexOf('@', pos);

                // When no @ remains, or the @ is the last character, the rest of the text is
                // copied as is.
                if (next < 0 || next >= (text.Length - 1))
                {
                    // No more at's, so just append whats left and done (covers any atted @ references as well)
                    builder.Append(text.Substring(pos, text.Length - pos));
                    pos = text.Length;
                    break;
                }

                /**
                 *  '@@' (i.e. the first ATSIGN is not delimited) 
                 *  '@@userid@' (i.e. the first ATSIGN is not delimited) 
                 *  '@#' (i.e. the EscapeCharacter_ENUM follows, which indicates that the 
                 *  escaped character has no delimiting ATSIGN. 
    　           *  Note: the Escape_Character always follows the Delimiting ATSIGN. 
                 *  '@#DCHARSET': 
                 * 
                **/
                if (found)
                {
                    // Inside an @# escape, an @@ pair is copied without collapsing. Any other @
                    // closes the escape.
                    if (text[next + 1] != '@')
                        found = false;

                    // append current text thru next +1 since ats can only go in pairs (unless end)
                    builder.Append(text.Substring(pos, next - pos + 2));
                }
                else if (text[next + 1] == '#') // start a new escaped thing
                {
                    found = true;

                    // append up to and including the "@#"
                    builder.Append(text.Substring(pos, next - pos + 2));
                }
                else if (text[next + 1] == '@')  // already atted ats
                {
                    // Copies up to the first @ only, and pos then skips past the second one.
                    builder.Append(text.Substring(pos, next - pos + 1));
                }
                else
                {
                    // A lone @ is copied together with the character after it, so a pointer such
                    // as @I1@ survives.
                    builder.Append(text.Substring(pos, next - pos + 2));
                }

                pos = next + 2;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Null or empty text always passes. Text that is too long logs TextTooLong with its length
        /// and returns false, but the text is not truncated.
        /// </summary>
        public bool VerifyTextLength(int maxLen, GedcomImportProvider provider)
        {
            if (IsTextNullOrEmpty || _text.Length <= maxLen)
                return true;

            provider.LogError(_lineNum, GedcomErrCode.TextTooLong, _tag, _text.Length);
            return false;
        }

        /// <summary>
        /// Call this after Parse. The builder starts from the current text and collects
        /// continuations. The return value is the next line at this line's level or above, or null
        /// at the end of input.
        /// </summary>
        public GedcomLine Read(GedcomImportProvider provider)
        {
            string lineStr;
            var builder = new StringBuilder(_text);

            while ((lineStr = provider.ReadLine()) != null)
            {
                // Empty strings are skipped. Lines that fail Parse are skipped here too, after
                // Parse has logged any error.
                if (lineStr.Length <= 0)
                    continue;

                var line = new GedcomLine();
                if (!line.Parse(lineStr, provider))
                    continue;

                // CONC and CONT are reserved tags, not custom tags.
                if (line._level == 0)
                {
                    // A level-0 line ends this line even when this line is nested several levels
                    // deep.
                    _text = builder.ToString();
                    builder = null;
                    return line;
                }
                if (line._tag == "CONC" || line._tag == "CONCATENATION")
                {
                    if (line._level > _level)
                    {
                        // When AppendSpaceOnConc is set, a space is inserted unless the text
                        // already ends with one. For example, "Jo" plus CONC "hn" gives "Jo hn".
                        if (provider.AppendSpaceOnConc && (builder.Length > 0 && !builder.ToString().EndsWith(" ")))
                            builder.Append(" ");
                        builder.Append(line._text);
                    }
                    else
                        provider.LogError(line._lineNum, GedcomErrCode.ConcWrong);
                    continue;
                }
                if (line._tag == "CONT" || line._tag == "CONTINUED")
                {
                    // CONT joins with a carriage return, so "a" plus CONT "b" gives "a\rb". A
                    // continuation at this line's level or shallower is logged and dropped.
                    if (line._level > _level)
                        builder.Append("\r" + line._text);
                    else
                        provider.LogError(line._lineNum, GedcomErrCode.ContWrong);
                    continue;
                }

                // Read the rest of the lines that are children of this one.
                while (line != null && line._level > _level)
                {
                    // Each child's Read returns the next line it did not absorb. The loop keeps
                    // adopting lines that are deeper than this one. The first line at this level
                    // or above ends the loop and is passed up to the caller.
                    if (Lines == null)
                        Lines = new List<GedcomLine>();
                    Lines.Add(line);
                    if (line.Tag == "DATE" && Dates.Count < 50)
                        Dates.Add(line.Text);
                    line = line.Read(provider);
                }

                _text = builder.ToString();
                builder = null;
                return line;
            }

            // The end of input returns null without storing the text built so far.
            return null;
        }

        /// <summary>
        /// Returns null for a string that does not start with @. Only the part before the first @,
        /// : or ! delimiter after that is kept, and anything longer than 22 characters is cut to
        /// 22.
        /// </summary>
        public static string GetXRef(string str)
        {
            if (string.IsNullOrEmpty(str) || str[0] != '@')
                return null;

            string[] pieces = str.Split(_xrefDelimiters, 2, StringSplitOptions.RemoveEmptyEntries);

            if (pieces.Length == 0)
                return null;

            // Cut it off at the mix length. #hack
            if (pieces[0].Length <= 22)
                return pieces[0].TrimEnd(_xrefDelimiters);

            return pieces[0].Substring(0, 22);
        }

        /// <summary>
        /// Searches direct children only and returns the first match.
        /// </summary>
        public GedcomLine FindSubTag(string tag)
        {
            if (NumLines == 0)
                return null;

            foreach (GedcomLine line in Lines)
            {
                if (line.Tag == tag)
                    return line;
            }

            return null;
        }

        public override string ToString()
        {
            if(!_doneToString)
            {
                _doneToString = true;
            }

            return string.Format("{0} {1} {2} {3}", Level, XRef, Tag, Text);
        }

        /// <summary>
        /// True when any direct child is RESN or RESTRICTION with the text "privacy" in any letter
        /// case. Other values such as "confidential" give false.
        /// </summary>
        public bool HasPrivacy => NumLines > 0 && Lines != null && Lines.Any(l => l != null && l.Tag != null && (l.Tag == "RESN" || l.Tag == "RESTRICTION") && (l.Text?.ToLowerInvariant() == "privacy"));
    }
}
