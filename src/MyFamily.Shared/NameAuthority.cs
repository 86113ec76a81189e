/*
 * Splits a line of name text into given names, surname and suffix. Each problem it meets is
 * reported by raising ParseFailure, which may fire several times in one call, and a name is still
 * returned. Slashes choose the surname when there are exactly two of them. Quoted nicknames and
 * leading titles are removed only when there are several, and every part has its runs of spaces
 * and tabs collapsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaldaTor.Shared;
using TaldaTor.Shared.Interfaces;

namespace MyFamily.Shared
{
    public enum NameParseErrorType
    {
        EmptyName,
        /// <summary>The name has no part that can be read.</summary>
        ReadFailure,
        UnbalancedSlashes,
        MultipleTitles,
        MultipleNicknames,
    }

    public class NameParseError
    {
        public NameParseError(NameParseErrorType reason, string title, string nickname)
        {
            Reason = reason;
            Title = title;
            Nickname = nickname;
        }

        public NameParseErrorType Reason { get; }
        /// <summary>The titles taken out of the given names (MultipleTitles).</summary>
        public string Title { get; }
        /// <summary>The nicknames taken out of the given names (MultipleNicknames).</summary>
        public string Nickname { get; }
    }

    public class NameParseEventArgs : EventArgs
    {
        public NameParseEventArgs(NameParseError error)
        {
            Error = error;
        }

        public NameParseError Error { get; }
    }

    /// <summary>
    /// Reads a name with its surname between slashes ("John /Smith/ Jr.");
    /// a name without slashes takes its last word as the surname.
    /// </summary>
    public class NameAuthority
    {
        private static readonly HashSet<string> Titles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Dr", "Mr", "Mrs", "Ms", "Miss", "Rev", "Sir", "Dame", "Lord", "Lady", "Prof", "Capt", "Col", "Gen", "Lt", "Sgt", "Hon"
        };

        /// <summary>
        /// Raised synchronously during ParseName; with no subscriber, problems pass silently.
        /// </summary>
        public event EventHandler<NameParseEventArgs> ParseFailure;

        public IPersonName ParseName(string text)
        {
            text = (text ?? string.Empty).Trim();
            string given, family, suffix = string.Empty;
            string[] parts = text.Split('/');
            // "John /Smith/ Jr." splits into "John ", "Smith" and " Jr."; the spaces are dropped
            // by Words later.
            if (parts.Length == 3)
            {
                given = parts[0];
                family = parts[1];
                suffix = parts[2];
            }
            else if (parts.Length == 1)
            {
                // No slashes: "John Henry Smith" gives given "John Henry" and surname "Smith"; a
                // single word such as "Cher" becomes the given name with an empty surname.
                int lastSpace = text.LastIndexOf(' ');
                given = lastSpace < 0 ? text : text.Substring(0, lastSpace);
                family = lastSpace < 0 ? string.Empty : text.Substring(lastSpace + 1);
            }
            else
            {
                given = parts[0];
                // One slash, or three or more: "John /Smith" gives surname "Smith", and "a/b/c/d"
                // gives "b c d".
                family = string.Join(" ", parts.Skip(1));
                Fail(NameParseErrorType.UnbalancedSlashes, null, null);
            }

            List<string> words = Words(given);
            List<string> nicknames = words.Where(w => w.Length > 1 && w[0] == '"' && w[w.Length - 1] == '"').ToList();
            if (nicknames.Count > 1)
            {
                // A single quoted word is kept in the given names; several are all removed and
                // passed on in the error.
                words.RemoveAll(nicknames.Contains);
                Fail(NameParseErrorType.MultipleNicknames, null, string.Join(" ", nicknames));
            }

            // Only the leading run counts, matched case-insensitively and ignoring trailing dots:
            // "Dr. Rev John" yields "Dr. Rev", which is removed, while one title alone stays.
            List<string> titles = words.TakeWhile(w => Titles.Contains(w.TrimEnd('.'))).ToList();
            if (titles.Count > 1)
            {
                words.RemoveRange(0, titles.Count);
                Fail(NameParseErrorType.MultipleTitles, string.Join(" ", titles), null);
            }

            var name = new PersonName(string.Join(" ", words), string.Join(" ", Words(family)), string.Join(" ", Words(suffix)));
            // This is checked after titles and nicknames are removed, so those removals can leave
            // a name empty.
            if (name.GivenName.Length == 0 && name.FamilyName.Length == 0)
                Fail(NameParseErrorType.EmptyName, null, null);
            return name;
        }

        private static List<string> Words(string text) =>
            text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        private void Fail(NameParseErrorType reason, string title, string nickname)
        {
            ParseFailure?.Invoke(this, new NameParseEventArgs(new NameParseError(reason, title, nickname)));
        }
    }
}
