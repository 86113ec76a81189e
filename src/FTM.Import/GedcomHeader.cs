/*
 * Reads the header record: character set, destination, language, creation date, GEDCOM version
 * block, source program and any custom schema block. Process first replaces the static custom
 * fact-type tables with empty dictionaries, and only then reads the header lines.
 */
namespace FTM.Import {
  using System;
  using System.Collections.Generic;

  internal class GedcomHeader : GedcomRecord {
    public Gedcom Gedcom {
      get;
      set;
    }
    public string charset = "";
    public string dst;
    public string language;
    public bool isAnsel;
    public bool isUTF8;
    public DateTime? created;
    FileSourceRecord src = new FileSourceRecord();

    public GedcomHeader() {
    }

    public string Source {
      get { return src.source; }
    }
    public decimal Version {
      get { return src.verNum; }
    }
    public int MajorVersion {
      get { return src.majorVer; }
    }
    /// <summary>
    /// Falls back step by step. With no source it returns a fixed unknown text; with no version,
    /// the name or else the source. Otherwise it returns the name (or the source if the name is
    /// empty), a space and the version, so source "X" with version "5" and no name gives "X 5".
    /// </summary>
    public string CreatedBy {
      get {
        if (src.source.Length == 0) {
          return ImportStrings.ImportCreatedByUnknown;
        }
        if (src.version.Length == 0) {
          if (src.name.Length != 0) {
            return src.name;
          }
          return src.source;
        }
        return (src.name.Length == 0 ? src.source : src.name) + " " + src.version;
      }
    }

    public void Process(GedcomLine line, GedcomImportProvider provider) {
      if ((line.Tag != "HEAD") && (line.Tag != "HEADER")) provider.OnCriticalError();
      GedcomFactTypes.preCustomInd = new Dictionary<string, string>();
      GedcomFactTypes.preCustomMrg = new Dictionary<string, string>();
      ProcessLines(line, provider);
    }

    override internal bool ProcessLine(GedcomLine line, GedcomImportProvider provider) {
      switch (line.Tag) {
        case "CHARACTER":
        case "CHAR":
          charset = line.Text;
          // These are exact, case-sensitive matches; any other value leaves both flags false.
          isAnsel = (charset == "ANSEL");
          isUTF8 = (charset == "UTF-8");
          break;
        case "DESTINATION":
        case "DEST":
          dst = line.Text;
          break;
        case "DATE":
          GedcomDateTime dt = new GedcomDateTime();
          created = dt.Process(line, provider, GedcomErrCode.HdrDateMissing, GedcomErrCode.HdrDateBad);
          break;
        case "GEDCOM":
        case "GEDC":
          Gedcom = new Gedcom();
          Gedcom.Process(line, provider);
          break;
        case "LANGUAGE":
        case "LANG":
          language = line.Text;
          break;
        case "SOURCE":
        case "SOUR":
          src.Process(line, provider);
          break;
        case "_SCHEMA":
          // The default source is applied only when no SOUR line has filled it yet, so the result
          // depends on line order.
          if (src.source.Length == 0) {
            src.source = "FTW";
            src.name = "Family Tree Maker";
          }
          FTMSchema fs = new FTMSchema();
          // Each subline of the schema block is handed to FTMSchema one at a time.
          foreach (GedcomLine subline in line.Lines) {
            fs.Process(subline, provider);
          }
          break;
        default:
          break;
      }
      return true;
    }
  }
}
