/*
 * Holds GEDCOM tag names as string constants, each valued as the tag itself. 26 of the 38 come in
 * pairs of a short tag and a spelled-out long form, such as ADDR with ADDRESS, RIN with
 * REC_ID_NUMBER and _PRIV with _PRIVATE. The other 12, such as BLOB, FILE and _PHOTO, have no
 * partner here.
 */
namespace FTM.Import
{
    /// <summary>GEDCOM tags, in the short and the long form the import reads.</summary>
    internal static class IMPORT_GEDCOM
    {
        public const string ADDR = "ADDR";
        public const string ADDRESS = "ADDRESS";
        public const string BLOB = "BLOB";
        public const string CALL_NUMBER = "CALL_NUMBER";
        public const string CALN = "CALN";
        public const string CHAN = "CHAN";
        public const string CHANGE = "CHANGE";
        public const string DATE = "DATE";
        public const string EMAI = "EMAI";
        public const string EMAIL = "EMAIL";
        public const string FILE = "FILE";
        public const string FORM = "FORM";
        public const string MEDI = "MEDI";
        public const string NAME = "NAME";
        public const string NOTE = "NOTE";
        public const string OBJE = "OBJE";
        public const string OBJECT = "OBJECT";
        public const string PHON = "PHON";
        public const string PHONE = "PHONE";
        public const string PLAC = "PLAC";
        public const string PLACE = "PLACE";
        public const string REC_ID_NUMBER = "REC_ID_NUMBER";
        public const string REFERENCE = "REFERENCE";
        public const string REFN = "REFN";
        public const string RESN = "RESN";
        public const string RESTRICTION = "RESTRICTION";
        public const string RIN = "RIN";
        public const string SOUR = "SOUR";
        public const string SOURCE = "SOURCE";
        public const string TEXT = "TEXT";
        public const string TITL = "TITL";
        public const string TITLE = "TITLE";
        public const string TYPE = "TYPE";
        /// <summary>
        /// Tags that start with an underscore are the user-defined tags GEDCOM allows beside its
        /// standard ones, so _DATE and _TEXT stand apart from DATE and TEXT.
        /// </summary>
        public const string _DATE = "_DATE";
        public const string _PHOTO = "_PHOTO";
        public const string _PRIV = "_PRIV";
        public const string _PRIVATE = "_PRIVATE";
        public const string _TEXT = "_TEXT";
    }
}
