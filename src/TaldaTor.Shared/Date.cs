using System;
using System.Globalization;
using System.Text;

namespace TaldaTor.Shared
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
        Between = 0x20,
        From = 0x40,
        To = 0x80,
    }

    /// <summary>
    /// A date value packed into a number: day in bits 0-4, month in bits 5-8, year in bits 9-22,
    /// the modifiers from bit 23. Packed values of plain dates sort in date order.
    /// </summary>
    public static class SDNDate
    {
        private const int MonthShift = 5, YearShift = 9, ModifierShift = 23;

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

    /// <summary>One date, possibly qualified (ABT, BEF, ...), made from packed values.</summary>
    public class Date
    {
        internal static readonly string[] MonthAbbreviations =
            { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };

        private readonly uint _value;

        protected Date(uint value)
        {
            _value = value;
        }

        public int? Year => SDNDate.Year(_value);
        public int? Month => SDNDate.Month(_value);
        public int? Day => SDNDate.Day(_value);
        public DateModifier Modifier => SDNDate.Modifier(_value);

        /// <summary>A date from the low and high values DateAuthority.ParseDate gives; a range when both are set.</summary>
        public static Date CreateInstance(uint? low, uint? high)
        {
            if (low == null && high == null)
                return null;
            if (low == null || high == null)
                return new Date(low ?? high.Value);
            return new DateRange(new Date(low.Value), new Date(high.Value));
        }

        /// <summary>The date in the form it is stored in a fact, which DateAuthority reads back.</summary>
        public virtual string EncodeDate()
        {
            var text = new StringBuilder();
            DateModifier modifier = Modifier;
            if ((modifier & DateModifier.About) != 0) text.Append("ABT ");
            if ((modifier & DateModifier.Estimated) != 0) text.Append("EST ");
            if ((modifier & DateModifier.Calculated) != 0) text.Append("CAL ");
            if ((modifier & DateModifier.Before) != 0) text.Append("BEF ");
            if ((modifier & DateModifier.After) != 0) text.Append("AFT ");
            if ((modifier & DateModifier.Between) != 0) text.Append("BET ");
            if ((modifier & DateModifier.From) != 0) text.Append("FROM ");
            if ((modifier & DateModifier.To) != 0) text.Append("TO ");
            if (Day != null) text.Append(Day.Value.ToString(CultureInfo.InvariantCulture)).Append(' ');
            if (Month != null) text.Append(MonthAbbreviations[Month.Value - 1]).Append(' ');
            if (Year != null) text.Append(Year.Value.ToString(CultureInfo.InvariantCulture));
            return text.ToString().TrimEnd();
        }

        public override string ToString() => EncodeDate();
    }

    /// <summary>A date range: BET .. AND .., FROM .. TO ...</summary>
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

        public override string EncodeDate()
        {
            string joint = (Begin.Modifier & DateModifier.Between) != 0 ? " AND " : " ";
            return Begin.EncodeDate() + joint + End.EncodeDate();
        }
    }
}
