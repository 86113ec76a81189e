using System;

namespace MyFamily.Shared.LocationConfiguration
{
    /// <summary>The addresses of the online services, from the RecordImagesAddress setting.</summary>
    public class LocationProvider
    {
        public static LocationProvider Current { get; } = new LocationProvider();

        /// <summary>The address of an image of an online database: "&lt;database id&gt;/&lt;image id&gt;.jpg" under the record images address.</summary>
        public Uri GetGetMediaURL(string databaseId, string imageId) =>
            new Uri(FTM.Shared.Settings.Default.RecordImagesAddress, $"{Uri.EscapeDataString(databaseId)}/{Uri.EscapeDataString(imageId)}.jpg");
    }
}
