/*
 * Reads the CHIL form of a child link and maps the standard PEDIGREE_LINKAGE_TYPE values, such as
 * birth and sealing, to relationship natures. Both natures start as NotSpecified and change only
 * when a PEDI or PEDIGREE subline is seen, which sets both at once.
 */
namespace FTM.Import {
  using System;

  using FTM.Data;
  using FTM.Data.DB;

using MyFamily.Shared.Interfaces;

internal class GedcomChildRelPaf : GedcomRecord {
    FTM.Data.DB.IDbPerson child;
    internal RelationshipNature RelToFather = RelationshipNature.NotSpecified;
    internal RelationshipNature RelToMother = RelationshipNature.NotSpecified;

    public GedcomChildRelPaf(FTM.Data.DB.IDbPerson child, GedcomLine line, GedcomImportProvider provider) {
      if ((line.Tag != "CHIL") && (line.Tag != "CHILD")) provider.OnCriticalError();
      this.child = child;
      ProcessLines(line, provider);
    }

    public static RelationshipNature GetRel(GedcomLine line, GedcomImportProvider provider) {

      // The text is lowercased but not trimmed, so " birth" matches no case, is logged as
      // UnknownRel and becomes FamMembership.
      switch (line.Text.ToLower()) {
        // In this form "birth" is the word for a natural link.
        case "birth":
          return RelationshipNature.Natural;
        case "adopted":
          return RelationshipNature.Adopted;
        case "step":
          return RelationshipNature.Step;
        case "guardian":
          return RelationshipNature.Guardian;
        case "foster":
          return RelationshipNature.Foster;
        case "sealing":
          return RelationshipNature.Sealed;
        case "private":
          return RelationshipNature.Private;
        case "family member":
        case "unknown":
          return RelationshipNature.FamMembership;
        default:
          provider.LogError(line.LineNum, GedcomErrCode.UnknownRel, line.Text);
          return RelationshipNature.FamMembership;
      }
    }

    override internal bool ProcessLine(GedcomLine line, GedcomImportProvider provider) {
      switch (line.Tag) {
        //CHIL     <INDIVIDUAL_POINTER>
        //+1 PEDI <PEDIGREE_LINKAGE_TYPE>
        //PEDIGREE_LINKAGE_TYPE: = { Enum
        //| adopted
        //| sealing
        //| birth
        //| guardian
        //| foster
        //| step
        //| private
        //| unknown }
        case "PEDIGREE":
        case "PEDI":
          // One pedigree value applies to both parents, because this form has no per-parent tag.
          RelToMother = RelToFather = GetRel(line, provider);
          break;
        default:
          return false;
      }
      return true;
    }
  }
}
