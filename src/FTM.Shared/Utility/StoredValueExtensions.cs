using FTM.Data.Errors;
using MyFamily.Shared;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared;

namespace FTM.Shared.Utility
{
    /// <summary>Reads the dates and place names stored in a tree.</summary>
    public static class StoredValueExtensions
    {
        /// <summary>The stored date: a date or range, or TextDate for text that is no date; null for none.</summary>
        public static IDate DecodeDate(this string stored)
        {
            if (string.IsNullOrWhiteSpace(stored))
                return null;
            try
            {
                new DateAuthority().ParseDate(stored, out uint? low, out uint? high);
                return Date.CreateInstance(low, high);
            }
            catch (DateParseException)
            {
                return new TextDate(stored);
            }
        }

        /// <summary>The stored place name with its position, if it has one.</summary>
        public static PlaceName DecodePlaceName(this string stored)
        {
            if (string.IsNullOrEmpty(stored))
                return null;
            string[] parts = stored.Split('|');
            if (parts.Length == 3 && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float latitude)
                && float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float longitude))
                return new PlaceName(parts[0], null, latitude, longitude);
            return new PlaceName(stored);
        }
    }
}
