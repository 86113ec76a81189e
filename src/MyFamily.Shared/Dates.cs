using System;
using System.Globalization;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared;

namespace MyFamily.Shared
{
    /// <summary>Qualifiers a date value carries.</summary>
    [Flags]
    public enum DateModifier
    {
        None = 0,
        About = 0x01,
        Estimated = 0x02,
        Calculated = 0x04,
        Before = 0x08,
        After = 0x10,
        /// <summary>A single date "FROM x".</summary>
        From = 0x20,
        /// <summary>A single date "TO x".</summary>
        Till = 0x40,
        /// <summary>On the first date of a range: the range is "FROM a TO b", not "BET a AND b".</summary>
        To = 0x80,
        /// <summary>On the first date of a range: its year (and month) were given only with the second date.</summary>
        Through = 0x100,
        /// <summary>Whether a date has its year, and its month (the parts a date value holds are those not 0).</summary>
        Year = 0x200,
        Month = 0x400,
    }

    /// <summary>
    /// A date value packed into a number: day in bits 0-4, month in bits 5-8, year in bits 9-22,
    /// the modifiers from bit 23. The values of plain dates sort in date order.
    /// </summary>
    public static class SDNDate
    {
        private const int MonthShift = 5, YearShift = 9, ModifierShift = 23;
        internal const uint ValueMask = (1u << ModifierShift) - 1;

        public static uint Encode(int? year, int? month, int? day, DateModifier modifier)
        {
            return (uint)(day ?? 0) | ((uint)(month ?? 0) << MonthShift) | ((uint)(year ?? 0) << YearShift)
                   | ((uint)modifier << ModifierShift);
        }

        internal static int? Day(uint sdn) => NullIfZero((int)(sdn & 0x1F));
        internal static int? Month(uint sdn) => NullIfZero((int)((sdn >> MonthShift) & 0xF));
        internal static int? Year(uint sdn) => NullIfZero((int)((sdn >> YearShift) & 0x3FFF));
        internal static DateModifier Modifier(uint sdn) => (DateModifier)(sdn >> ModifierShift);

        private static int? NullIfZero(int value) => value == 0 ? (int?)null : value;
    }

    /// <summary>A range of two dates: "BET a AND b", or "FROM a TO b" when the first date has DateModifier.To.</summary>
    public class DateRange : Date
    {
        public DateRange(Date begin, Date end)
            : base(SDNDate.Encode(begin.Year, begin.Month, begin.Day, begin.Modifier))
        {
            Begin = begin;
            End = end;
        }

        public Date Begin { get; }
        public Date End { get; }

        private bool IsSpan => (Begin.Modifier & DateModifier.To) != 0;

        public override string EncodeDate() =>
            (IsSpan ? "FROM " : "BET ") + Begin.EncodeDate() + (IsSpan ? " TO " : " AND ") + End.EncodeDate();

        public override string ToString(IFormatProvider formatProvider) =>
            (IsSpan ? "From " : "Bet. ") + Begin.ToString(formatProvider) + (IsSpan ? " to " : " and ") + End.ToString(formatProvider);
    }

    /// <summary>A stored date that is text, not a date.</summary>
    public class TextDate : IDate
    {
        private readonly string _text;

        public TextDate(string text)
        {
            _text = text;
        }

        public override string ToString() => _text;

        public string ToString(IFormatProvider formatProvider) => _text;

        public int? Year => null;
        public int? Month => null;
        public int? Day => null;
        public DateModifier Modifier => DateModifier.None;
    }

    /// <summary>How dates are written.</summary>
    public class DateFormatInfo : IFormatProvider
    {
        public DateFormatInfo(CultureInfo culture)
        {
            Culture = culture;
        }

        public static DateFormatInfo Default { get; } = new DateFormatInfo(CultureInfo.CurrentCulture);

        public CultureInfo Culture { get; set; }
        /// <summary>Years below this are written with "AD".</summary>
        public int ADCutoffYear { get; set; } = 100;
        /// <summary>The word for an approximate date.</summary>
        public string FuzzinessText { get; set; } = "Abt.";
        /// <summary>The order of day, month and year: "dMY" writes "12 Jan 1900", else "Jan 12, 1900".</summary>
        public string DefaultFormat { get; set; } = "MdY";

        public object GetFormat(Type formatType) => formatType == typeof(DateFormatInfo) ? this : null;
    }
}
