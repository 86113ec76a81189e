namespace FTM.Shared
{
    public static class GlobalStrings
    {
        public const string LivingGivenName = "Living";
        public const string None = "None";
        public const string WrongFtwFormat = "The file is not a Family Tree Maker for Windows file.";
        public const string SourceMedium = "Medium: {0}";
        public const string SourceQuality = "Quality: {0}";
        public const string GenealogyBook = "Genealogy Book";
        public const string FTWBookImport_ImportedFromFTWFile = "This book was imported from the Family Tree Maker for Windows book \"{0}\".";
        public const string FTWBookImport_ImportedIntoFTM2010 = "{0} (imported)";
        public const string FTWBookImport_ImportedFromFTWFileFailed = "The {2} item \"{0}\" about {1} could not be imported.";
        public const string FTWBookImport_ImportMessage = "Import of {0}";
        public const string FTWBookImport_Missing = "{0} (missing)";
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
