using System;
using System.Globalization;
using System.Linq;
using MyFamily.Shared.Interfaces;

namespace MyFamily.Shared
{
    /// <summary>
    /// A place name read as "place, city, county, state, country" from the right: the last part is the
    /// country, then Geo1 (state), Geo2 (county), Geo3 (city) and Geo4 (all that comes before).
    /// Stored as the name, followed by "|latitude|longitude" (radians) when it has a position.
    /// </summary>
    public class PlaceName : IPlaceName
    {
        public PlaceName(string name)
            : this(name, null, null, null)
        {
        }

        public PlaceName(string name, string standardizedName, float? latitude, float? longitude)
        {
            string[] parts = (name ?? string.Empty).Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            int count = parts.Length;
            Country = Part(parts, count - 1);
            Geo1 = Part(parts, count - 2);
            Geo2 = Part(parts, count - 3);
            Geo3 = Part(parts, count - 4);
            Geo4 = count > 4 ? string.Join(", ", parts.Take(count - 4)) : string.Empty;
            Latitude = latitude;
            Longitude = longitude;
        }

        public string Geo1 { get; }
        public string Geo2 { get; }
        public string Geo3 { get; }
        public string Geo4 { get; }
        public string Country { get; }
        public float? Latitude { get; }
        public float? Longitude { get; }

        public string EncodePlaceName()
        {
            string name = ToString();
            if (Latitude == null || Longitude == null)
                return name;
            return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}", name, Latitude, Longitude);
        }

        public override string ToString() =>
            string.Join(", ", new[] { Geo4, Geo3, Geo2, Geo1, Country }.Where(p => p.Length > 0));

        private static string Part(string[] parts, int index) => index >= 0 ? parts[index] : string.Empty;
    }

    public class Place : IPlace
    {
        public Place(IPlaceName name)
        {
            Name = name;
        }

        public IPlaceName Name { get; }

        public override string ToString() => Name.ToString();
    }

    /// <summary>Matches place names against the standard form of their parts.</summary>
    public class PlaceAuthority
    {
        /// <summary>The standard place for a name, or null when the name holds no place.</summary>
        public IPlace FindMatch(string name)
        {
            var placeName = new PlaceName(name);
            return placeName.Country.Length == 0 ? null : new Place(placeName);
        }
    }

    /// <summary>How place names are written.</summary>
    public static class PlaceNameFormatInfo
    {
        /// <summary>The country the user lives in, which place names there may leave out.</summary>
        public static string HomeCountry { get; set; }
    }
}
