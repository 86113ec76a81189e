namespace FTM.Shared
{
    /// <summary>The program's settings, with their defaults.</summary>
    public class Settings
    {
        public static Settings Default { get; } = new Settings();

        /// <summary>Whether imported place names are matched to their standard form.</summary>
        public bool UsePlaceAuthority { get; set; } = true;

        /// <summary>Whether people without a reference number are given one made from their ID (RINFormatInfo).</summary>
        public bool AutoRINPersonEnabled { get; set; }

        /// <summary>
        /// Whether the online account may download the images of the records its citations cite. Only the online service
        /// can say so; the program never does.
        /// </summary>
        public bool SyncCanDownloadVeldaniaCitationMedia { get; set; }

        /// <summary>Whether a sync downloads the images of the records its citations cite, where the account may.</summary>
        public bool SyncDownloadVeldaniaCitationMedia { get; set; } = true;

        /// <summary>Where the online record images are (the locator and image-id services answer from it): a folder of this machine.</summary>
        public System.Uri RecordImagesAddress { get; set; } =
            new System.Uri(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FTM Record Images") + System.IO.Path.DirectorySeparatorChar);
    }

    /// <summary>Who submitted a file: the GEDCOM SUBM record. Parts not given are empty.</summary>
    public class SubmitterInfo
    {
        public string FirstName { get; set; } = string.Empty;
        public string MiddleName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string AddressLine2 { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public string PostalCode { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Telephone { get; set; } = string.Empty;
    }
}
