/*
 * Holds shared texts as constants: the labels of addresses and contact details, and the names of
 * relationship types and statuses. It also holds the book import's messages, the import and export
 * error texts, and the progress lines shown while processing people, relationships and online tree
 * data. Texts with {0}, {1} or {2} are composite format strings and need one argument for each
 * placeholder up to the highest.
 */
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
        /// <summary>
        /// Puts the book's name before the suffix: "Family Book" gives "Family Book (imported)".
        /// FTWBookImport_Missing works the same way with "(missing)".
        /// </summary>
        public const string FTWBookImport_ImportedIntoFTM2010 = "{0} (imported)";
        /// <summary>
        /// The placeholders are not in reading order: {2} is the kind of item, {0} its name and {1}
        /// what it is about. So ("Chart 1", "the family", "tree") gives: The tree item "Chart 1"
        /// about the family could not be imported.
        /// </summary>
        public const string FTWBookImport_ImportedFromFTWFileFailed = "The {2} item \"{0}\" about {1} could not be imported.";
        public const string FTWBookImport_ImportMessage = "Import of {0}";
        public const string FTWBookImport_Missing = "{0} (missing)";
        /// <summary>
        /// Each label from here down to W3WithColon ends in a colon and a space, so the value can
        /// be appended straight after it, as in "City: " followed by the city.
        /// </summary>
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
        public const string Friends = "Friends";
        public const string Partners = "Partners";
        public const string Single = "Single";
        public const string PrivateRelationshipType = "Private Relationship";
        public const string OtherRelationshipType = "Other Relationship";
        public const string UnknownRelationshipType = "Unknown Relationship";
        public const string Ongoing = "Ongoing";
        public const string DeathOfOneSpouse = "Death of One Spouse";
        public const string PrivateRelationshipStatus = "Private Status";
        public const string OtherRelationshipStatus = "Other Status";
        public const string NoneRelationshipStatus = "No Status";
        public const string UnknownRelationshipStatus = "Unknown Status";
        public const string DateRecordWasMade = "Date the record was made: {0}";
        public const string FatalErrorIntGedcomImportExportLibraryWhileExporting = "Fatal error in the GEDCOM import/export library while exporting: {0}";
        /// <summary>
        /// Takes two values, {0} and {1}, separated by a single space.
        /// </summary>
        public const string ErrorDuringImportInternalErrorWhileImportingGedcom = "Internal error while importing GEDCOM: {0} {1}";
        public const string InternalErrorWhileImportingFile = "Internal error while importing the file: {0}";
        public const string InternalErrorWhileExportingGedcom = "Internal error while exporting GEDCOM: {0}";
        public const string ProcessPeopleNoFormatting = "Processing people";
        /// <summary>
        /// The counting progress lines take the item reached and then the total: 5 and 200 give
        /// "Processing people: 5 of 200". The NoFormatting lines and the other lines without
        /// placeholders show no counts.
        /// </summary>
        public const string ProcessPeopleFormatting = "Processing people: {0} of {1}";
        public const string ProcessingDataFromAncestry = "Processing the data from the online tree";
        public const string ProcessRelatedInfoNoFormatting = "Processing citations, media and web links";
        public const string ProcessRelatedInfoFormatting = "Processing citations, media and web links: {0} of {1}";
        public const string AnalyzingCitationMedia = "Looking up the images of cited records";
        public const string AnalyzeCitationMediaFormatting = "Looking up the images of cited records: {0} of {1}";
        public const string ProcessRelationships = "Processing relationships";
        public const string PreparingDataToBeUploadedToAncestry = "Preparing the data to upload to the online tree";
        public const string ProcessRelationshipsCreateSpousalFormatting = "Processing spouses: {0} of {1}";
        public const string ProcessRelationshipsDetermineParentsFormatting = "Processing parents: {0} of {1}";
        public const string UnableToInitializeGedcomImportExportLibrary = "Unable to initialize the GEDCOM import/export library: {0}";
    }
}
