/*
 * Maps each GedcomErrCode to a localized message template for import errors. The table is built
 * lazily on the first lookup. FormatErrorString fills the template's placeholders with the
 * caller's arguments. If the lookup or the formatting throws, it returns a generic unknown-code
 * message that carries the numeric code.
 */
using System;
using System.Collections.Generic;
using FTM.Shared;

namespace FTM.Import {
    public class GedcomStrings {
        /// <summary>
        /// Shared by all callers. It stays null until InitializeErrors runs, which GetErrorString
        /// triggers on demand.
        /// </summary>
        protected static Dictionary<GedcomErrCode, string> errors;
        /// <summary>
        /// The private constructor means the class is used only through its static members.
        /// </summary>
        private GedcomStrings() {
        }

        /// <summary>
        /// Each call replaces the whole table with a fresh one. Success maps to an empty string,
        /// and any code not assigned here makes GetErrorString throw.
        /// </summary>
        public static void InitializeErrors() {
            errors = new Dictionary<GedcomErrCode, string>();
            errors[GedcomErrCode.Success] = String.Empty;
            errors[GedcomErrCode.InvalidLevel] = ImportStrings.GedcomErrorInvalidLevel;
            errors[GedcomErrCode.LevelTooLarge] = ImportStrings.GedcomErrorLevelTooLarge;
            errors[GedcomErrCode.MissingTag] = ImportStrings.GedcomErrorMissingTag;
            errors[GedcomErrCode.InvalidTag] = ImportStrings.GedcomErrorInvalidTag;
            errors[GedcomErrCode.UnknownTag] = ImportStrings.GedcomErrorUnknownTag;
            errors[GedcomErrCode.InvalidXRef] = ImportStrings.GedcomErrorInvalidXref;
            errors[GedcomErrCode.ConcWrong] = ImportStrings.GedcomErrorInvalidConc;
            errors[GedcomErrCode.ContWrong] = ImportStrings.GedcomErrorInvalidCont;
            errors[GedcomErrCode.InvalidRecord] = ImportStrings.GedcomErrorInvalidRecord;
            errors[GedcomErrCode.IndNoXRef] = ImportStrings.GedcomErrorIndNoXref;
            errors[GedcomErrCode.FamNoXRef] = ImportStrings.GedcomErrorFamNoXref;
            errors[GedcomErrCode.FamsNoXRef] = ImportStrings.GedcomErrorFamsNoXref;
            errors[GedcomErrCode.FamcNoXRef] = ImportStrings.GedcomErrorFamcNoXref;
            errors[GedcomErrCode.NoteNoXRef] = ImportStrings.GedcomErrorNoteNoXref;
            errors[GedcomErrCode.NoteIgnoreTag] = ImportStrings.GedcomErrorIgnoreNoteTag;
            errors[GedcomErrCode.NoNotes_XRef] = ImportStrings.GedcomErrorNoNotesForXref;
            errors[GedcomErrCode.NoNotes] = ImportStrings.GedcomErrorNoNotes;
            errors[GedcomErrCode.ChangeIgnoreTag] = ImportStrings.GedcomErrorIgnoreChangeTag;
            errors[GedcomErrCode.ChangeMissing] = ImportStrings.GedcomErrorChanMissingDate;
            errors[GedcomErrCode.ChangeBad] = ImportStrings.GedcomErrorChanParsingFailed;
            errors[GedcomErrCode.TextTooLong] = ImportStrings.GedcomErrorTextTooLong;
            errors[GedcomErrCode.HdrDateMissing] = ImportStrings.GedcomErrorHeaderDateMissing;
            errors[GedcomErrCode.HdrDateBad] = ImportStrings.GedcomErrorHeaderDateBad;
            errors[GedcomErrCode.InvalidUid] = ImportStrings.GedcomErrorInvalidUid;
            errors[GedcomErrCode.HusbNoXRef] = ImportStrings.GedcomErrorHusbNoXref;
            errors[GedcomErrCode.WifeNoXRef] = ImportStrings.GedcomErrorWifeNoXref;
            errors[GedcomErrCode.ChildNoXRef] = ImportStrings.GedcomErrorChildNoXref;
            errors[GedcomErrCode.UnknownRel] = ImportStrings.GedcomErrorUnknownRelationship;
            errors[GedcomErrCode.AgeNotNum] = ImportStrings.GedcomErrorAgeNotNum;
            errors[GedcomErrCode.AgeBadRange] = ImportStrings.GedcomErrorAgeBadRange;
            errors[GedcomErrCode.DateInvalid] = ImportStrings.GedcomErrorDateInvalid;
            errors[GedcomErrCode.CustomFactInvalid] = ImportStrings.GedcomErrorInvalidCustomFact;
            errors[GedcomErrCode.MediaNoXref] = ImportStrings.GedcomErrorMediaNoXref;
            errors[GedcomErrCode.MediaIgnoreTag] = ImportStrings.GedcomErrorIgnoreMediaTag;
            errors[GedcomErrCode.SourceIgnoreTag] = ImportStrings.GedcomErrorIgnoreSouceTag;
            errors[GedcomErrCode.SourceNoXRef] = ImportStrings.GedcomErrorSourceNoXref;
            errors[GedcomErrCode.RepoIgnoreTag] = ImportStrings.GedcomErrorIgnoreRepoTag;
            errors[GedcomErrCode.RepoNoXRef] = ImportStrings.GedcomErrorRepoNoXref;
            errors[GedcomErrCode.InvalidData] = ImportStrings.GedcomErrorInvalidData;
            errors[GedcomErrCode.InvalidPath] = ImportStrings.GedcomErrorInvalidMediaPath;
        }

        /// <summary>Give a GedcomErrCode, return the error string associated with it.</summary>
        /// <remarks>The returned string may have one or more place holders for runtime formatting.</remarks>
        public static string GetErrorString(GedcomErrCode error) {
            // Lazy initialization, so callers do not have to call InitializeErrors first.
            if (errors == null) {
                InitializeErrors();
            }
            if (errors.ContainsKey(error)) {
                return errors[error];
            } else {
                // This exception is caught by FormatErrorString and turned into the generic
                // unknown-code message.
                throw new Exception("Unknown GedcomErrCode: " + error.ToString());
            }
        }

        /// <summary>Formats the string associated with the given GedcomErrCode, inserting the
        /// substitution parameters passed.
        /// </summary>
        /// <param name="code">GedcomErrCode for the type of string being retrieved</param>
        /// <param name="args">Optional substitution parameters for the string</param>
        /// <returns>Formatted string for the given GedcomErrCode</returns>
        public static string FormatErrorString(GedcomErrCode code, params object[] args) {
            try {
                // A null args returns the raw template with its placeholders left unfilled.
                // Calling with no arguments passes an empty array rather than null, so
                // String.Format still runs on the template.
                return (args == null) ? GetErrorString(code) : String.Format(GetErrorString(code), args);
            } catch (Exception) {
                // This path covers both an unknown code and a FormatException from a template that
                // needs more arguments than were given. For example, an unmapped code 999 yields
                // GedcomErrorUnknownCode formatted with "999".
                return String.Format(ImportStrings.GedcomErrorUnknownCode, ((int)code).ToString());
            }
        }
    }
}
