namespace FTM.Shared
{
    /// <summary>The program's settings, with their defaults.</summary>
    public class Settings
    {
        public static Settings Default { get; } = new Settings();

        /// <summary>Whether imported place names are matched to their standard form.</summary>
        public bool UsePlaceAuthority { get; set; } = true;
    }

    /// <summary>Who submitted a file: the GEDCOM SUBM record.</summary>
    public class SubmitterInfo
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Address { get; set; }
        public string Email { get; set; }
        public string Telephone { get; set; }
    }
}
