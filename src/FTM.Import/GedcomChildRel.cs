/*
 * Reads the sublines under a child-to-family link and records how the child relates to each
 * parent, and whether the link is marked primary. The constructor checks the tag, stores the child
 * and passes the line to the inherited ProcessLines. ProcessLine sets the two natures for each
 * subtag, and GetRel maps pedigree text to a nature.
 */
namespace FTM.Import {
  using System;

  using FTM.Data;
  using FTM.Data.DB;

using MyFamily.Shared.Interfaces;

  internal class GedcomChildRel : GedcomRecord {
    FTM.Data.DB.IDbPerson child;
    internal bool isPrimary;
    internal RelationshipNature RelToFather, RelToMother;

    public GedcomChildRel(FTM.Data.DB.IDbPerson child, GedcomLine line, GedcomImportProvider provider) {
      // Four spellings are accepted, covering both the family-side CHIL form and the
      // individual-side FAMC form; any other tag is reported as critical.
      if ((line.Tag != "CHIL") && (line.Tag != "CHILD") && (line.Tag != "FAMC") && (line.Tag != "FAMILY_CHILD")) provider.OnCriticalError();
      this.child = child;
      ProcessLines(line, provider);
    }

    public static RelationshipNature GetRel(GedcomLine line, GedcomImportProvider provider) {

      // The match ignores case and surrounding spaces, so " Adopted " gives Adopted. Unlisted text
      // is logged and, like "unknown", falls back to FamMembership.
      switch (line.Text.ToLower().Trim()) {
        case "natural" :
          return RelationshipNature.Natural;
        case "adopted" :
          return RelationshipNature.Adopted;
        case "foster" :
          return RelationshipNature.Foster;
        case "step" :
          return RelationshipNature.Step;
        case "private":
          return RelationshipNature.Private;
        case "related":
          return RelationshipNature.Related;
        case "guardian":
          return RelationshipNature.Guardian;
        case "sealed":
          return RelationshipNature.Sealed;
        case "family member":
        case "unknown" :
          return RelationshipNature.FamMembership;
        default:
          provider.LogError(line.LineNum, GedcomErrCode.UnknownRel, line.Text);
          return RelationshipNature.FamMembership;
      }
    }

    override internal bool ProcessLine(GedcomLine line, GedcomImportProvider provider) {
      switch (line.Tag) {
        case "ADOPTION":
        case "ADOP":
          RelToFather = RelToMother = RelationshipNature.Adopted;
          break;
        case "FOSTER":
        case "FOST":
          RelToFather = RelToMother = RelationshipNature.Foster;
          break;
        case "_FREL":
          RelToFather = GetRel(line, provider);
          break;
        case "_MREL":
          RelToMother = GetRel(line, provider);
          break;
        case "PEDIGREE":
        case "PEDI":
          // Later lines override earlier ones: PEDI followed by _FREL leaves the father's nature
          // from _FREL and the mother's from PEDI.
          RelToMother = RelToFather = GetRel(line, provider);
          break;
        case "_PRIMARY":
          // Only an exact "Y" sets it, so "y" or "YES" leaves it false.
          isPrimary = (line.Text == "Y");
          break;
        default:
          return false;
      }
      return true;
    }
  }
}
