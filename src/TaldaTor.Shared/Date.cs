using System;
using System.Globalization;
using System.Linq;
using System.Text;
using MyFamily.Shared;
using MyFamily.Shared.Interfaces;

namespace TaldaTor.Shared
{
    /// <summary>One date, possibly qualified (ABT, BEF, ...), made from packed values.</summary>
    public class Date : IDate, IFormattableEx, IComparable<Date>
    {
        internal static readonly string[] MonthAbbreviations =
            { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };

        private readonly uint _value;

        protected Date(uint value)
        {
            _value = value;
        }

        /// <summary>The format ToString() writes dates in.</summary>
        public static DateFormatInfo DefaultFormatter { get; set; } = DateFormatInfo.Default;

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

        public static Date CreateInstance(uint value) => new Date(value);

        /// <summary>The date stored in a fact; text that is no date gives a date without a value.</summary>
        public static Date CreateInstance(string encoded)
        {
            try
            {
                new DateAuthority().ParseDate(encoded, out uint? low, out uint? high);
                return CreateInstance(low, high);
            }
            catch (FTM.Data.Errors.DateParseException)
            {
                return new Date(0);
            }
        }

        /// <summary>The date in the form it is stored in a fact, which DateAuthority reads back.</summary>
        public virtual string EncodeDate()
        {
            var text = new StringBuilder(Qualifiers(Modifier, "ABT ", "EST ", "CAL ", "BEF ", "AFT ", "FROM ", "TO "));
            if (Day != null) text.Append(Day.Value.ToString(CultureInfo.InvariantCulture)).Append(' ');
            if (Month != null) text.Append(MonthAbbreviations[Month.Value - 1]).Append(' ');
            if (Year != null) text.Append(Year.Value.ToString(CultureInfo.InvariantCulture));
            return text.ToString().TrimEnd();
        }

        /// <summary>The date as the format writes it, e.g. "Abt. 12 Jan 1900".</summary>
        public virtual string ToString(IFormatProvider formatProvider)
        {
            var format = formatProvider as DateFormatInfo ?? DefaultFormatter;
            var text = new StringBuilder(Qualifiers(Modifier, format.FuzzinessText + " ", "Est. ", "Cal. ", "Bef. ", "Aft. ", "From ", "To "));
            string month = Month == null ? null : format.Culture.DateTimeFormat.GetAbbreviatedMonthName(Month.Value);
            string day = Day?.ToString(CultureInfo.InvariantCulture);
            string year = Year == null ? null : Year.Value.ToString(CultureInfo.InvariantCulture) + (Year < format.ADCutoffYear ? " AD" : "");
            string[] parts = format.DefaultFormat == "dMY"
                ? new[] { day, month, year }
                : new[] { month, day == null ? null : day + (year == null ? "" : ","), year };
            return text.Append(string.Join(" ", parts.Where(part => part != null))).ToString().Trim();
        }

        public override string ToString() => ToString(DefaultFormatter);

        /// <summary>Orders dates by year, month and day; a date without a value comes first.</summary>
        public int CompareTo(Date other) => (_value & SDNDate.ValueMask).CompareTo(other._value & SDNDate.ValueMask);

        private static string Qualifiers(DateModifier modifier, string about, string estimated, string calculated,
            string before, string after, string from, string till)
        {
            var text = new StringBuilder();
            if ((modifier & DateModifier.About) != 0) text.Append(about);
            if ((modifier & DateModifier.Estimated) != 0) text.Append(estimated);
            if ((modifier & DateModifier.Calculated) != 0) text.Append(calculated);
            if ((modifier & DateModifier.Before) != 0) text.Append(before);
            if ((modifier & DateModifier.After) != 0) text.Append(after);
            if ((modifier & DateModifier.From) != 0) text.Append(from);
            if ((modifier & DateModifier.Till) != 0) text.Append(till);
            return text.ToString();
        }
    }
}
