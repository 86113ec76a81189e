/*
 * Turns date text into the packed values that Date is built from, and reports text it cannot read.
 * Parse trims and upper-cases the text, drops an INT prefix and its bracketed phrase, and splits a
 * BET/AND or FROM/TO range into two word lists. ParseValue reads each list: first its leading
 * qualifiers, then either one all-number word through ParseNumeric or month names and numbers, and
 * it checks the ranges before SDNDate.Encode packs the result. A failure comes back as a
 * DateParseErrorInfo, which ParseDate either throws inside a DateParseException or hands to the
 * ParseFailure handlers. DayBeforeMonth is static, so setting it changes how every instance reads
 * numeric dates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using FTM.Data.Errors;
using MyFamily.Shared;

namespace TaldaTor.Shared
{
    /// <summary>
    /// Why a date could not be read: Unrecognized for text of no known shape, OutOfRange for a
    /// year, month or day outside the calendar.
    /// </summary>
    public enum DateParseErrorType
    {
        Unrecognized,
        OutOfRange,
    }

    /// <summary>
    /// One failure: its reason and the text as it was passed to ParseDate, before trimming; null
    /// text is recorded as empty.
    /// </summary>
    public class DateParseErrorInfo
    {
        public DateParseErrorInfo(DateParseErrorType reason, string text)
        {
            Reason = reason;
            Text = text;
        }

        public DateParseErrorType Reason { get; }
        public string Text { get; }
    }

    public class DateParseError
    {
        public enum SeverityLevel
        {
            None,
            Warning,
            Error,
        }

        /// <summary>
        /// ErrorInfo keeps the params array as given; ParseDate always passes exactly one entry.
        /// </summary>
        public DateParseError(SeverityLevel severity, params DateParseErrorInfo[] errorInfo)
        {
            Severity = severity;
            ErrorInfo = errorInfo;
        }

        public SeverityLevel Severity { get; }
        public IList<DateParseErrorInfo> ErrorInfo { get; }
    }

    public class DateParseEventArgs : EventArgs
    {
        public DateParseEventArgs(DateParseError error)
        {
            Error = error;
        }

        public DateParseError Error { get; }
    }

    /// <summary>
    /// Reads dates as people and GEDCOM files write them: "12 JAN 1900", "Jan 12, 1900", "ABT 1850",
    /// "BEF 1900", "AFT 1900", "BET 1900 AND 1910", "FROM 1900 TO 1910", "12/01/1900", "1900-01-12".
    /// </summary>
    public class DateAuthority
    {
        /// <summary>
        /// Full names in upper case, matched by prefix in MonthIndex.
        /// </summary>
        private static readonly string[] MonthNames =
        {
            "JANUARY", "FEBRUARY", "MARCH", "APRIL", "MAY", "JUNE",
            "JULY", "AUGUST", "SEPTEMBER", "OCTOBER", "NOVEMBER", "DECEMBER"
        };

        /// <summary>Whether an all-number date such as 03/04/1900 is read day first.</summary>
        public static bool DayBeforeMonth { get; set; }

        /// <summary>Raised when a date cannot be read; without a handler ParseDate throws DateParseException.</summary>
        public event EventHandler<DateParseEventArgs> ParseFailure;

        /// <summary>Reads a date; null when it cannot be read.</summary>
        public Date ParseDate(string text)
        {
            // When a ParseFailure handler took the failure, low and high are still null here, so
            // the result is null instead of an exception.
            ParseDate(text, out uint? low, out uint? high);
            return Date.CreateInstance(low, high);
        }

        /// <summary>Reads a date; low holds the date (the first one of a range), high the end of a range.</summary>
        public void ParseDate(string text, out uint? low, out uint? high)
        {
            // Set before parsing so that a failure handled by ParseFailure leaves both null.
            low = high = null;
            DateParseErrorInfo failure = Parse(text ?? string.Empty, out uint? first, out uint? second);
            if (failure == null)
            {
                low = first;
                high = second;
                return;
            }

            var error = new DateParseError(DateParseError.SeverityLevel.Error, failure);
            if (ParseFailure == null)
                throw new DateParseException(error);
            ParseFailure(this, new DateParseEventArgs(error));
        }

        private static DateParseErrorInfo Parse(string text, out uint? low, out uint? high)
        {
            low = high = null;
            // Upper-casing lets month names, qualifiers and the BET/AND/FROM/TO keywords match in
            // any case.
            string upper = text.Trim().ToUpperInvariant();
            // Text that opens with a bracket, e.g. "(unknown)", is a phrase and is never read as a
            // date.
            if (upper.Length == 0 || upper.StartsWith("("))
                return new DateParseErrorInfo(DateParseErrorType.Unrecognized, text);

            var words = new List<string>(upper.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries));
            // An interpreted date such as "INT 1900 (census)" is read from the words before its
            // first bracket, without the INT.
            if (words.Count > 0 && words[0] == "INT")
            {
                int phrase = upper.IndexOf('(');
                words = new List<string>((phrase < 0 ? upper : upper.Substring(0, phrase))
                    .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries));
                words.RemoveAt(0);
            }

            DateModifier first = DateModifier.None;
            int split = -1;
            switch (words.Count > 0 ? words[0] : string.Empty)
            {
                case "BET":
                case "BETWEEN":
                    // Either "AND" or a lone "-" word separates the two dates; when both appear,
                    // the later one wins. Split is lowered because the BET word is removed before
                    // the two lists are taken.
                    split = Math.Max(words.IndexOf("AND"), words.IndexOf("-"));
                    if (split < 0)
                        return new DateParseErrorInfo(DateParseErrorType.Unrecognized, text);
                    words.RemoveAt(0);
                    split--;
                    break;
                case "FROM":
                    words.RemoveAt(0);
                    split = words.IndexOf("TO");
                    // With TO the text is a range whose first date carries the To modifier;
                    // without TO it is one date with From, read further down.
                    first = split < 0 ? DateModifier.From : DateModifier.To;
                    break;
            }

            if (split >= 0)
            {
                uint begin = 0;
                // The end date is read first because the start may borrow its year and month from
                // it; the separator word at split belongs to neither list.
                DateParseErrorInfo error = ParseValue(words.GetRange(split + 1, words.Count - split - 1), DateModifier.None, text, out uint end);
                if (error == null)
                    error = ParseValue(words.GetRange(0, split), first, text, out begin, end);
                if (error != null)
                    return error;
                low = begin;
                high = end;
                return null;
            }

            DateParseErrorInfo result = ParseValue(words, first, text, out uint single);
            if (result == null)
                low = single;
            return result;
        }

        private static DateParseErrorInfo ParseValue(List<string> words, DateModifier modifier, string text, out uint value, uint? rangeEnd = null)
        {
            value = 0;
            int index = 0;
            for (; index < words.Count; index++)
            {
                // Leading qualifiers are OR'd together, so "ABT BEF 1900" carries both flags; the
                // first word that is no qualifier ends them.
                DateModifier qualifier = Qualifier(words[index]);
                if (qualifier == DateModifier.None)
                    break;
                modifier |= qualifier;
            }

            int? year = null, month = null, day = null;
            var rest = words.GetRange(index, words.Count - index);
            // A single word with '/', '.' or '-' after its first character is an all-number date,
            // e.g. 12/01/1900 or 1900-01-12.
            if (rest.Count == 1 && (rest[0].IndexOf('/') > 0 || rest[0].IndexOf('.') > 0 || rest[0].IndexOf('-') > 0))
            {
                if (!ParseNumeric(rest[0], out year, out month, out day))
                    return new DateParseErrorInfo(DateParseErrorType.Unrecognized, text);
            }
            else
            {
                foreach (string word in rest)
                {
                    // A month name fills the month only once; a second one falls through to the
                    // number test and fails.
                    int monthIndex = MonthIndex(word);
                    if (monthIndex > 0 && month == null)
                        month = monthIndex;
                    else if (int.TryParse(word.TrimEnd('.'), NumberStyles.None, CultureInfo.InvariantCulture, out int number))
                    {
                        // Up to two digits before any year make a day, so "12 JAN 1900" and "JAN
                        // 12 1900" both give day 12, while "1900 12" fails because the year came
                        // first and the second number has nowhere to go. NumberStyles.None accepts
                        // only digits, so signs and inner spaces fail.
                        if (word.TrimEnd('.').Length <= 2 && day == null && year == null)
                            day = number;
                        else if (year == null)
                            year = number;
                        else
                            return new DateParseErrorInfo(DateParseErrorType.Unrecognized, text);
                    }
                    else
                        return new DateParseErrorInfo(DateParseErrorType.Unrecognized, text);
                }
            }

            // The first date of "BET 3 AND 5 JAN 1900" takes what it leaves out from the second.
            if (rangeEnd != null && year == null && (day != null || month != null))
            {
                // E.g. "BET 3 AND 5 JAN 1900": the end is 5 Jan 1900, so the start's day 3 takes
                // month 1 and year 1900 and gets the Through flag; a start of "JAN" alone takes
                // only the year.
                Date end = Date.CreateInstance(rangeEnd.Value);
                year = end.Year;
                month = month ?? (day != null ? end.Month : null);
                modifier |= DateModifier.Through;
            }

            if (year == null)
                return new DateParseErrorInfo(DateParseErrorType.Unrecognized, text);
            // A day needs a month, so "12 1900" is refused.
            if (day != null && month == null)
                return new DateParseErrorInfo(DateParseErrorType.Unrecognized, text);
            // DateTime.DaysInMonth counts leap years, so 29 FEB 1900 is OutOfRange while 29 FEB
            // 2000 passes; the year and month tests come first, so DaysInMonth only ever sees
            // valid arguments.
            if (year < 1 || year > 9999 || (month != null && (month < 1 || month > 12)) ||
                (day != null && (day < 1 || day > DateTime.DaysInMonth(year.Value, month.Value))))
                return new DateParseErrorInfo(DateParseErrorType.OutOfRange, text);

            value = SDNDate.Encode(year, month, day, modifier);
            return null;
        }

        private static bool ParseNumeric(string word, out int? year, out int? month, out int? day)
        {
            year = month = day = null;
            // Every part must be plain digits, so an empty part as in "1900--01" makes the date
            // unreadable.
            string[] parts = word.Split('/', '.', '-');
            var numbers = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                    return false;
            }

            // A four-digit first part means year-month-day; otherwise DayBeforeMonth decides, so
            // 03/04/1900 is 3 April with it set and 4 March without.
            if (parts.Length == 3 && parts[0].Length == 4)
            {
                year = numbers[0];
                month = numbers[1];
                day = numbers[2];
            }
            else if (parts.Length == 3)
            {
                day = DayBeforeMonth ? numbers[0] : numbers[1];
                month = DayBeforeMonth ? numbers[1] : numbers[0];
                year = numbers[2];
            }
            else if (parts.Length == 2)
            {
                // Two parts are month and year, e.g. 01/1900 is January 1900.
                month = numbers[0];
                year = numbers[1];
            }
            else
                return false;

            // Only the month is checked here; ParseValue checks the year and day.
            return month >= 1 && month <= 12;
        }

        private static DateModifier Qualifier(string word)
        {
            // Abbreviations are accepted with or without their dot because the words were split
            // only at spaces and commas.
            switch (word)
            {
                case "ABT":
                case "ABT.":
                case "ABOUT":
                case "CIRCA":
                case "CA":
                case "CA.":
                case "C.":
                    return DateModifier.About;
                case "EST":
                case "EST.":
                case "ESTIMATED":
                    return DateModifier.Estimated;
                case "CAL":
                case "CAL.":
                case "CALCULATED":
                    return DateModifier.Calculated;
                case "BEF":
                case "BEF.":
                case "BEFORE":
                    return DateModifier.Before;
                case "AFT":
                case "AFT.":
                case "AFTER":
                    return DateModifier.After;
                case "FROM":
                    return DateModifier.From;
                case "TO":
                    // A TO met among the leading words of a date gives Till; the start of a
                    // FROM...TO range gets To from Parse instead.
                    return DateModifier.Till;
                default:
                    return DateModifier.None;
            }
        }

        private static int MonthIndex(string word)
        {
            // Any prefix of at least three letters names a month, so "SEPT", "SEP." and
            // "SEPTEMBER" all give 9; shorter words, which could match two months like "MA", give
            // 0.
            string name = word.TrimEnd('.');
            if (name.Length < 3)
                return 0;
            for (int i = 0; i < MonthNames.Length; i++)
            {
                if (MonthNames[i].StartsWith(name, StringComparison.Ordinal))
                    return i + 1;
            }
            return 0;
        }
    }
}
