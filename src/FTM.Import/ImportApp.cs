using System;
using FTM.Data;
using FTM.Data.DF;

namespace FTM.Import
{
  /// <summary>
  /// CreateTask stores these as their int values, so High is 0 and Low is 2. Reordering the members
  /// changes stored priorities.
  /// </summary>
  public enum TaskPriority
  {
      High,
      Medium,
      Low
  }

  /// <summary>
  /// Codes are grouped by range: file errors from 0x0001, dates from 0x0032, names from 0x0046,
  /// objects from 0x004B and owner from 0x0064. The top two values of the 16-bit range mark unknown
  /// results.
  /// </summary>
  public enum ImportEventCode: UInt16 
  {
// File Errors - Return code in this set

    Success          = 0x0000,
    FileInvalid      = 0x0001,
    NotOpen          = 0x0002,
    NotFound         = 0x0003,
    Open             = 0x0004,
    Create           = 0x0005,
    ReadOnly         = 0x0006,
    AlreadyOpen      = 0x0007,
    CorruptOpen      = 0x0008,
    WrongSchema      = 0x0009,
    DatabaseError    = 0x000A,
    ImportNotSupported = 0x000F,
    ImportInvalid    = 0x0010,
    ImportVersion    = 0x0011,
    ImportFailedSys  = 0x0012,
    FindID           = 0x0014,
    FindRow          = 0x0015,
    FindFailed       = 0x0016,
    DeleteRow        = 0x0017,
    RecordMismatch   = 0x0018,

    NoteNameNull     = 0x0019,
   
// Date Errors.
    DateInvalid      = 0x0032,    
    DateZero         = 0x0033,    
    DateDualZero     = 0x0034,
    DateNotDual      = 0x0035,
    DateIsDual       = 0x0036,
    DateYear         = 0x0037,
    DateMonth        = 0x0038,
    DateDay          = 0x0039,
    DateStrPackedEmpty = 0x003A,
    DateStrPackedInvalid = 0x003B,

// Name Errors.
    NameAllDots      = 0x0046,
    NameChar         = 0x0047,
    NameReserved     = 0x0048,
  
// Object Errors
    RenameError        = 0x004B,
    RenameErrorArgs    = 0x004C,
    DeleteError        = 0x004D,
    
// Owner Errors
    NameBadOwner       = 0x0064,
    Unknown          = 0xFFFF,
    UnknownCode      = 0xFFFE,
  } 

  /// <summary>
  /// Maximum string lengths by kind. Note is 1048576, which is 2^20.
  /// </summary>
  public enum MaxStrLen
  {
    Note  =1048576,
    Long  = 120,
    Name  = 100,
    Place = 200,
    Short = 30,
    Date  = 35,
    Temple = 6,
  }

  public delegate bool ShowImportDialog(ImportPreviewInfo info);

  /// <summary>
  /// Specifies whether a record is new or being merged in an existing record.
  /// </summary>
  public enum ImportMode
  {
    /// <summary>
    /// Imports as a new record, overwriting any existing record
    /// </summary>
    New,

    /// <summary>
    /// Matches the record by fingerprint and merges its data with the existing record
    /// </summary>
    Merge
  };

  /// <summary>
  /// Import sources.
  /// </summary>
  public enum ImportSource
  {
    /// <summary>
    /// Family Tree Maker version 3.0 to 4.0 file
    /// </summary>
    FtmOld = 0,

    /// <summary>
    /// Family Tree Maker for Windows 2011 file
    /// </summary>
    FtmOhana = 1,

    /// <summary>
    /// Older Family Tree Maker formats, or Ancestry.com original format
    /// </summary>
    Legacy = 2,

    /// <summary>
    /// PAF format
    /// </summary>
    PAF = 3,

    /// <summary>
    /// Zenvazo / Palladium Family Origins format
    /// </summary>
    FamilyOrigins = 4,

    /// <summary>
    /// RootsMagic format 
    /// </summary>
    RootsMagic = 5,

    /// <summary>
    /// TMG format
    /// </summary>
    TMG = 6,

    /// <summary>
    /// Ancestral Quest format
    /// </summary>
    AncestralQuest = 7,

    /// <summary>
    /// Ancestry.com Trees format
    /// </summary>
    AncestryDotComTrees = 8,

    /// <summary>
    /// Generations format
    /// </summary>
    Generations = 9,

    /// <summary>
    /// GEDitCOM format
    /// </summary>
    GEDitCOM = 10,

    /// <summary>
    /// Reunion format
    /// </summary>
    Reunion = 11,

    /// <summary>
    /// A catch-all value for formats that do not have any special detail
    /// and do not have a valid value in the Priority property
    /// </summary>
    Other = 12,

    /// <summary>
    /// A GEDCOM file
    /// </summary>
    Gedcom = 13,

    /// <summary>
    /// A file whose program is not known
    /// </summary>
    Unknown = 14,

    /// <summary>
    /// World Family Tree format
    /// </summary>
    WFT = 15
  }

  public enum ImportExceptionType
  {
    NotSupportedFileType
    , NotSupportedVersionGeneral
    , FTW4OrOlder
    , Unknown
  }

  /// <summary>
  /// Flag bits are far apart: Step is bit 0, Biological bit 19, Adopted bit 20, Foster bit 21 and
  /// Guardian bit 30. Step combined with Adopted is 0x00100001.
  /// </summary>
  [Flags]
  public enum XMLRelationshipFlags
  {
      None= 0,
      Step = 1,
      Adopted = 0x00100000,
      Foster = 0x00200000,
      Biological = 0x00080000,
      Guardian = 0x40000000
  }
}
