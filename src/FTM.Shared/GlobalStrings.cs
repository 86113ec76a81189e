namespace FTM.Shared
{
    public static class GlobalStrings
    {
        public const string LivingGivenName = "Living";
        public const string Address = "Address: ";
        public const string Address1WithColon = "Address 1: ";
        public const string Address2WithColon = "Address 2: ";
        public const string Address3WithColon = "Address 3: ";
        public const string CityWithColon = "City: ";
        public const string StateWithColon = "State: ";
        public const string PostalCodeWithColon = "Postal code: ";
        public const string CountryWithColon = "Country: ";
        public const string Phone = "Phone: ";
        public const string EmailWithColon = "Email: ";
        public const string FaxWithColon = "Fax: ";
        public const string W3WithColon = "Web: ";
        public const string ImportErrorWhileImportingFile = "Error while importing the file ";
        public const string FileIsNotACorrectlyFormattedGedcomFile = "The file is not a correctly formatted GEDCOM file.";
    }
}
