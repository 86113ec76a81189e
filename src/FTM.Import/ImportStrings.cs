/*
 * Gathers the import's user-visible texts as constants: window titles, counter labels, summary and
 * log lines, and the messages for GEDCOM lines and records that cannot be read. Texts with {0} or
 * {1} are composite format strings for string.Format. string.Format throws a FormatException when
 * a placeholder has no argument, so a caller must pass one value for each placeholder up to the
 * highest. The GEDCOM error messages carry no line number or error code themselves;
 * GedcomErrorLinePrefix holds both.
 */
namespace FTM.Import
{
    /// <summary>The texts of the import: titles, labels, the log and the GEDCOM error messages.</summary>
    public static class ImportStrings
    {
        public const string GedcomImportTitle = "GEDCOM Import";
        public const string FtwImportTitle = "Family Tree Maker for Windows Import";
        public const string ImportTitle = "Import";
        public const string ImportUnknownErrorRestart = "The import failed with an unknown error. Restart the program and try again.";
        public const string ImportBooksCaption = "Import Books";
        public const string LabelMedia = "Media";
        public const string LabelBooks = "Books";
        public const string LabelBookItems = "Book items";
        public const string ImportSummaryTitle = "Summary";
        /// <summary>
        /// Each summary line takes one value; with 3, ImportSummaryErrors reads "Errors: 3" and
        /// ImportSummaryFamilies reads "Books: 3".
        /// </summary>
        public const string ImportSummaryFamilies = "Books: {0}";
        public const string ImportSummaryIndividuals = "Book items: {0}";
        public const string ImportSummaryErrors = "Errors: {0}";
        public const string MergeTitle = "Merge";
        public const string LabelIndividuals = "Individuals";
        public const string LabelFamilies = "Families";
        public const string LabelSources = "Sources";
        /// <summary>
        /// The file, creator and creation-date lines each put their single value after the colon
        /// and space, as in "File: tree.ged".
        /// </summary>
        public const string ImportSummaryFile = "File: {0}";
        public const string ImportSummaryCreatedBy = "Created by: {0}";
        public const string ImportSummaryCreatedOn = "Created on: {0}";
        public const string ImportCreatedByUnknown = "Unknown";
        public const string ImportContainsErrors = "The import found these errors:";
        public const string ImportFileHasNoDataError = "The file holds no people to import.";
        /// <summary>
        /// Takes the kind of date first and the text second: ("birth", "Easter 1850") gives: The
        /// birth date "Easter 1850" cannot be read; it was kept as text.
        /// </summary>
        public const string ErrorInvalidDate = "The {0} date \"{1}\" cannot be read; it was kept as text.";

        public const string GedcomErrorLinePrefix = "Line {0}: error {1}: ";
        public const string GedcomErrorWrongVersion = "The file is not GEDCOM 5.5, 5.5.1 or 5.5.5.";
        public const string GedcomErrorUnknownCode = "Unknown error {0}.";
        public const string GedcomErrorInvalidLevel = "The level number is not valid.";
        public const string GedcomErrorLevelTooLarge = "The level number is larger than 99.";
        public const string GedcomErrorMissingTag = "The line has no tag.";
        /// <summary>
        /// {0} is the tag; with "_XYZ" this gives "The tag _XYZ is not valid here; it was skipped."
        /// </summary>
        public const string GedcomErrorInvalidTag = "The tag {0} is not valid here; it was skipped.";
        public const string GedcomErrorUnknownTag = "The tag {0} is unknown.";
        public const string GedcomErrorInvalidXref = "The cross-reference {0} is not valid.";
        public const string GedcomErrorInvalidConc = "CONC is not below the line it continues.";
        public const string GedcomErrorInvalidCont = "CONT is not below the line it continues.";
        public const string GedcomErrorInvalidRecord = "The record {0} is not valid; it was skipped.";
        /// <summary>
        /// None of the no-cross-reference messages, from the individual's down to the repository's,
        /// has a placeholder, so each is used as it stands.
        /// </summary>
        public const string GedcomErrorIndNoXref = "The individual has no cross-reference.";
        public const string GedcomErrorFamNoXref = "The family has no cross-reference.";
        public const string GedcomErrorFamsNoXref = "FAMS has no cross-reference.";
        public const string GedcomErrorFamcNoXref = "FAMC has no cross-reference.";
        public const string GedcomErrorNoteNoXref = "The note has no cross-reference.";
        public const string GedcomErrorIgnoreNoteTag = "The tag {0} of the note was skipped.";
        public const string GedcomErrorNoNotesForXref = "There is no note {0}.";
        public const string GedcomErrorNoNotes = "There are no notes.";
        public const string GedcomErrorIgnoreChangeTag = "The tag {0} of the change date was skipped.";
        public const string GedcomErrorChanMissingDate = "The change date has no DATE.";
        public const string GedcomErrorChanParsingFailed = "The change date {0} cannot be read.";
        /// <summary>
        /// Takes two values, the tag or item and then the character count, so ("NOTE", 300) gives
        /// "The text of NOTE is too long (300 characters)."
        /// </summary>
        public const string GedcomErrorTextTooLong = "The text of {0} is too long ({1} characters).";
        public const string GedcomErrorHeaderDateMissing = "The header has no DATE.";
        public const string GedcomErrorHeaderDateBad = "The header date {0} cannot be read.";
        public const string GedcomErrorInvalidUid = "The unique ID is not valid.";
        public const string GedcomErrorHusbNoXref = "HUSB has no cross-reference.";
        public const string GedcomErrorWifeNoXref = "WIFE has no cross-reference.";
        public const string GedcomErrorChildNoXref = "CHIL has no cross-reference.";
        public const string GedcomErrorUnknownRelationship = "The relationship {0} is unknown.";
        /// <summary>
        /// {0} is the age text; with "abc" the message reads "The age abc is not a number."
        /// </summary>
        public const string GedcomErrorAgeNotNum = "The age {0} is not a number.";
        public const string GedcomErrorAgeBadRange = "The age {0} is out of range.";
        public const string GedcomErrorDateInvalid = "The date {0} is not valid.";
        public const string GedcomErrorInvalidCustomFact = "The custom fact {0} is not valid.";
        public const string GedcomErrorMediaNoXref = "The media object has no cross-reference.";
        public const string GedcomErrorIgnoreMediaTag = "The tag {0} of the media object was skipped.";
        public const string GedcomErrorIgnoreSouceTag = "The tag {0} of the source was skipped.";
        public const string GedcomErrorSourceNoXref = "The source has no cross-reference.";
        public const string GedcomErrorIgnoreRepoTag = "The tag {0} of the repository was skipped.";
        public const string GedcomErrorRepoNoXref = "The repository has no cross-reference.";
        public const string GedcomErrorInvalidData = "The data {0} is not valid.";
        /// <summary>
        /// Has no placeholder, so the message names no path.
        /// </summary>
        public const string GedcomErrorInvalidMediaPath = "The media path is not a local file; the media object was skipped.";
    }
}
