namespace FTM.Import
{
    /// <summary>
    /// Provides enumerations for gedcom import error type.
    /// </summary>
    public enum GedcomErrCode
    {
        /// <summary>Success</summary>
        Success,
        /// <summary>Invalid record level</summary>
        InvalidLevel,
        /// <summary>Level Too Large</summary>
        LevelTooLarge,
        /// <summary>Missing Tag</summary>
        MissingTag,
        /// <summary>Invalid GEDCOM tag</summary>
        InvalidTag,
        /// <summary>Unknown FTM tag</summary>
        UnknownTag,
        /// <summary>Invalid cross-reference ID</summary>
        InvalidXRef,
        /// <summary>CONC without Value</summary>
        ConcWrong,
        /// <summary>CONT without Value. Some programs output a blank value</summary>
        ContWrong,
        /// <summary>Invalid record format</summary>
        InvalidRecord,
        /// <summary>Missing Individual Reference</summary>
        IndNoXRef,
        /// <summary>Missing Note Reference</summary>
        NoteNoXRef, // 5.5.1
        /// <summary>TIME</summary>
        NoteIgnoreTag, //  5.5.1
        /// <summary>Missing CHAN Value</summary>
        ChangeIgnoreTag, //   5.5.1
        /// <summary>Wrong CHAN</summary>
        ChangeMissing, // 5.5.1
        /// <summary>Wrong CHAN</summary>
        ChangeBad, // 5.5.1
        /// <summary>Missing REF Reference</summary>
        NoNotes_XRef, // 5.5.1
        /// <summary>No Notes</summary>
        NoNotes, // 5.5.1
        /// <summary>TEXT Too Big</summary>
        TextTooLong, // 5.5.1
        /// <summary>DATE Is Missing</summary>
        HdrDateMissing,// 5.5.1
        /// <summary>DATE Is Wrong</summary>
        HdrDateBad, // 5.5.1
        /// <summary>Invalid UUID</summary>
        InvalidUid, // 6.0
        /// <summary>FAM XRef is missing</summary>
        FamNoXRef,
        /// <summary>Husb/Mother XRef missing</summary>
        HusbNoXRef,
        /// <summary>Wife/Father XRef missing</summary>
        WifeNoXRef,
        /// <summary>Child XRef missing</summary>
        ChildNoXRef,
        /// <summary>Relationship type missing</summary>
        UnknownRel,
        /// <summary>FAMS missing</summary>
        FamsNoXRef,
        /// <summary>FAMC missing</summary>
        FamcNoXRef,
        /// <summary>Age is not a number</summary>
        AgeNotNum,
        /// <summary>Age is not in a valid range</summary>
        AgeBadRange,
        /// <summary>Date is not valid</summary>
        DateInvalid,
        /// <summary>Invalid Fact Link Type</summary>
        CustomFactInvalid,
        /// <summary>Missing Media Xref</summary>
        MediaNoXref,
        /// <summary>Media tag is ignored</summary> 
        MediaIgnoreTag,
        /// <summary>Source tag is ignored</summary> 
        SourceIgnoreTag,
        /// <summary>No source Xref</summary> 
        SourceNoXRef,
        /// <summary>No repository Xref</summary> 
        RepoNoXRef,
        /// <summary>Repository tag is ignored</summary> 
        RepoIgnoreTag,
        /// <summary>Invalid data</summary>
        InvalidData,
        /// <summary>Invalid date</summary>
        InvalidDate,
        /// <summary>Invalid path</summary>
        InvalidPath,
    };
}
