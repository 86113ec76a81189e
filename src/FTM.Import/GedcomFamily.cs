/*
 * Imports one family record. It links husband and wife into a union relationship, attaches the
 * children, and turns the remaining sublines into relationship facts, notes, media and status.
 * ProcessLine first runs over all sublines: it resolves HUSB and WIFE at once but queues children
 * and fact lines in factLines. ProcessMarriageFacts then builds the relationship and replays the
 * queue through ProcessMarriageFact, because every fact and child needs the relationship to exist.
 * Preference is tracked per family in factsUsed and across the whole import in the provider's
 * _unionized and _unionFacts maps.
 */
namespace FTM.Import {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using FTM.Data;
  using FTM.Data.DB;
  using FTM.Shared;
  using MyFamily.Shared.Interfaces;
  using TaldaTor.Shared.Interfaces;

  internal class GedcomFamily : GedcomRecord {
    GedcomFact unionFact = null;
    /// <summary>
    /// Stays Meeting unless a Legacy _MSTAT line picks another nature.
    /// </summary>
    RelationshipNature relationshipNature = RelationshipNature.Meeting;
    IDbPerson father;
    IDbPerson mother;
    IDbRelationship unionRelationship;
    List<GedcomLine> factLines = new List<GedcomLine>();
    /// <summary>
    /// Holds the fact types already seen in this family; the first fact of each type is the
    /// preferred one.
    /// </summary>
    Dictionary<int, bool> factsUsed = new Dictionary<int, bool>();
    /// <summary>
    /// Set by a Legacy _MSTAT of Friends or Partners, so the next MARR line becomes a custom
    /// Meeting fact instead of a marriage.
    /// </summary>
    bool isMeetingNature;
    bool hasFamilyMembers;
    /// <summary>
    /// Running position for each child; it is pre-incremented, so the first child gets 1.
    /// </summary>
    int childOrder;

    /// <summary>
    /// Set at the top of Process and read by ProcessLine for _MSTAT, so Process must run before any
    /// subline is handled.
    /// </summary>
    GedcomImportProvider _provider;

    ~GedcomFamily() {
      unionFact = null;
      father = null;
      mother = null;
      unionRelationship = null;
      factLines = null;
      factsUsed = null;
      _provider = null;
    }

    public void Process(GedcomLine line, GedcomImportProvider provider) {
      _provider = provider;
      // The record type is checked in the line's text. A mismatch is reported as critical, but the
      // xref check still follows.
      if (line.Text != "FAM" && line.Text != "FAMILY") {
        provider.OnCriticalError();
      }

      // Without an xref the family cannot be referenced, so none of its lines are read.
      if (!line.IsXRef) {
        provider.LogError(line.LineNum, GedcomErrCode.FamNoXRef);
        return;
      }

      ProcessLines(line, provider);
      // A family with no resolved spouse and no child carrying an xref gets no relationship, and
      // its queued lines are never processed.
      if (hasFamilyMembers) {
        ProcessMarriageFacts(provider);
      }
    }

    /// <summary>
    /// Returns true only the first time a fact type is asked for within this family; later calls
    /// for the same type return false.
    /// </summary>
    private bool IsPreferred(FactTypeID factType) {
      if (factsUsed.ContainsKey((int)factType))
        return false;
      factsUsed.Add((int)factType, true);
      return true;
    }

    /// <summary>
    /// Global across the import: the key joins person ID and fact type number, so person 12 with
    /// type number n gives "12-n". Only the first family that gives a person a fact of that type
    /// marks it as that person's preferred fact.
    /// </summary>
    private bool IsFirstUnionFact(IDbPerson person, FactTypeID factType) {
      string key = string.Format("{0}-{1}", person.ID, (int)factType);

      if (_provider._unionFacts.ContainsKey(key))
        return false;

      _provider._unionFacts.Add(key, true);

      return true;
    }

    /// <summary>
    /// The first family processed for a person becomes that person's preferred relationship; later
    /// families leave it alone.
    /// </summary>
    private bool IsFirstUnion(IndID id) {
      if (_provider._unionized.ContainsKey(id))
        return false;

      _provider._unionized.Add(id, id);

      return true;
    }

    private void ProcessMarriageFacts(GedcomImportProvider provider) {

      if (father != null && mother != null) {
        // handle self-referential families
        if (father.ID.Equals(mother.ID)) {
          if (father.Sex.TranslateSex() != Sex.Female) {
            mother = null;
          }
          else {
            father = null;
          }
        }
      }

      if (father != null && mother != null) {
        // Both orders are set to one past the manager's current object count.
        unionRelationship = provider.FtmDatabase.DbRelationshipManager.CreateRelationship(father, mother);
        unionRelationship.Order1 = provider.FtmDatabase.DbRelationshipManager.ObjectsCount + 1;
        unionRelationship.Order2 = provider.FtmDatabase.DbRelationshipManager.ObjectsCount + 1;
        unionRelationship.Nature = (int)relationshipNature;
        unionRelationship.Status = (int)RelationshipStatus.Ongoing;
        provider.FtmDatabase.DbRelationshipManager.SaveObject(unionRelationship);
      }
      else {
        // With one or no partner the relationship is still created, so children and facts have an
        // owner. Its nature and status are not set here, and it is saved only if there are queued
        // lines.
        unionRelationship = provider.FtmDatabase.DbRelationshipManager.CreateRelationship(father, mother);
      }


      if ((father != null) && IsFirstUnion(father.ID)) {
        father.SetPreferredRelationship(unionRelationship, null);
        provider.FtmDatabase.DbPersonManager.SaveObject(father);
      }

      if ((mother != null) && IsFirstUnion(mother.ID)) {
        mother.SetPreferredRelationship(unionRelationship, null);
        provider.FtmDatabase.DbPersonManager.SaveObject(mother);
      }

      if (factLines.Count > 0) {
        // Queued lines, children included, are replayed in file order, so children receive order
        // numbers in that order.
        for (int i = 0; i < factLines.Count; i++) {
          unionFact = null;
          ProcessMarriageFact(factLines[i], provider);
        }
        factLines.Clear();
        provider.FtmDatabase.DbRelationshipManager.SaveObject(unionRelationship);
      }
    }

    private void ProcessMarriageFact(GedcomLine line, GedcomImportProvider provider) {
      bool preferred = false;

      ImportFactType factType = null;

      // Only the first MARR after a Friends or Partners status becomes a Meeting. The flag is then
      // cleared, so further MARR lines use the normal marriage type.
      if (isMeetingNature && line.Tag == "MARR") {
        factType = provider._gedcomFactTypes.GetCustomMrg("Meeting");
        isMeetingNature = false;
      }
      else {
        factType = provider._gedcomFactTypes.GetTaggedMrg(line.Tag);
        // An underscore tag with no known type becomes a custom fact type named after the tag. The
        // ID and photo tags are excluded and go to the switch below.
        if (factType == null && line.Tag.Substring(0, 1) == "_" &&
            line.Tag != "_GUID" && line.Tag != "_UID" && line.Tag != "_PHOTO") {
          if (provider.ImportSource == ImportSource.Legacy && (line.Tag == "_UNKN" || line.Tag == "_UNKNOWN")) {
            /// after lot of experemnts with Legacy I found that the action should be similar to one done for individual - _UNKN with _DEAT tag. We should add a marriage - unknown ending
            factType = provider._gedcomFactTypes.GetCustomMrg("Unknown-Ending");
          }
          else if (provider.ImportSource == ImportSource.Legacy && (line.Tag == "_DETS" || line.Tag == "_DEATH_OF_SPOUSE")) {
            factType = provider._gedcomFactTypes.GetCustomMrg("Death of one spouse");
          }
          else {
            factType = provider._gedcomFactTypes.GetCustomMrg(line.Tag);
          }
        }
      }
      if (factType != null) {
        // Divorce, separation and annulment facts also set the relationship status. A Legacy _MEND
        // with a known fact type takes its status from the line's text.
        if ((FactTypeID)factType.FactTypeId == FactTypeID.Divorce)
          unionRelationship.Status = (int)RelationshipStatus.Dissolution;
        else if ((FactTypeID)factType.FactTypeId == FactTypeID.Separation)
          unionRelationship.Status = (int)RelationshipStatus.Separation;
        else if ((FactTypeID)factType.FactTypeId == FactTypeID.Annulment)
          unionRelationship.Status = (int)RelationshipStatus.Annulled;
        else if (line.Tag == "_MEND" && provider.ImportSource == ImportSource.Legacy) {
          unionRelationship.Status = (int)GetRelationshipStatus(line.Text);
        }
        // Family-level preference is decided here. Person-level preference below depends only on
        // whether this is that person's first fact of the type in the whole import.
        preferred = IsPreferred((FactTypeID)factType.FactTypeId);
        unionFact = new GedcomFact(unionRelationship, factType, preferred, line, provider);

        if ((father != null) && (unionFact.fact != null) && IsFirstUnionFact(father, (FactTypeID)factType.FactTypeId)) {
          father.SetFactPreferred(unionFact.fact);
        }
        if ((mother != null) && (unionFact.fact != null) && IsFirstUnionFact(mother, (FactTypeID)factType.FactTypeId)) {
          mother.SetFactPreferred(unionFact.fact);
        }
      }
      else {
        switch (line.Tag) {
          case "RESTRICTION":
          case "RESN":
            unionRelationship.Private = true;
            break;
          case "_STAT":
          case "_MEND":
            unionRelationship.Status = (int)GetRelationshipStatus(line.Text);
            break;
          case "_DETS":
          case "_DEATH_OF_SPOUSE":
            unionRelationship.Status = (int)RelationshipStatus.DissolutionWithDeathOfOneSpouse;
            break;
          case "EVEN":
          case "EVENT":
            // An event's type comes from its TYPE subline. With no sublines or no TYPE line it
            // defaults to "Other"; an empty TYPE text skips the event.
            string factTypeName = line.Lines?.Where(ln => ln.Tag == "TYPE").FirstOrDefault()?.Text ?? "Other";
            if (!string.IsNullOrEmpty(factTypeName)) {
              factType = provider._gedcomFactTypes.GetCustomMrg(factTypeName);
              if (factType != null) {
                preferred = IsPreferred((FactTypeID)factType.FactTypeId);
                GedcomFact fact = new GedcomFact(unionRelationship, factType, preferred, line, provider);
                // Unlike the typed facts above, an event is made preferred on the persons only if
                // it was also the first of its type in this family.
                if (fact.fact != null && preferred) {
                  if ((father != null) && IsFirstUnionFact(father, (FactTypeID)factType.FactTypeId)) {
                    father.SetFactPreferred(fact.fact);
                  }
                  if ((mother != null) && IsFirstUnionFact(mother, (FactTypeID)factType.FactTypeId)) {
                    mother.SetFactPreferred(fact.fact);
                  }
                }
                fact = null;
              }
            }
            break;
          case "CHIL":
          case "CHILD":
            if (!line.HasXRef) {
              provider.LogError(line.LineNum, GedcomErrCode.ChildNoXRef);
            }
            else {
              IDbPerson child = null;
              IndID childID;
              // An unknown child xref creates a placeholder person with a sex value and an empty
              // name. It is stored in _indXRefs so later uses of the same xref reuse this person.
              if (!provider._indXRefs.TryGetValue(line.XRef, out childID)) {
                child = provider.FtmDatabase.DbPersonManager.CreatePerson(0, Guid.Empty);
                var childSexFact = provider.DbWrapper.CreatePreferredFact(child, FactTypeID.Sex, "2");
                var childNameFact = provider.DbWrapper.CreatePreferredFact(child, FactTypeID.Name, "//");
                child.SetFactPreferred(childSexFact);
                child.SetFactPreferred(childNameFact);
                provider._indXRefs[line.XRef] = childID = child.ID;
              } else {
                child = provider.FtmDatabase.DbPersonManager.Get(childID.Val);
              }

              int? fatherChildRelNat = null, motherChildRelNat = null;
              // Natures come only from sublines; a bare CHIL line passes null for both.
              if (line.NumLines > 0) {
                GedcomChildRel cr = new GedcomChildRel(child, line, provider);
                fatherChildRelNat = (int)cr.RelToFather;
                motherChildRelNat = (int)cr.RelToMother;
              }

              var childRelationship =
                  unionRelationship.CreateChildRelationship(child, unionRelationship.Private, ++childOrder,
                  fatherChildRelNat, motherChildRelNat);
              // Both paths set the child's preferred parent relationship only when none exists
              // yet, so the first family that lists the child wins.
              var extendedMan = provider.FtmDatabase.DbChildRelationshipManager as FTM.Data.NextDB.Managers.Extended.IExtendedDbChildRelationshipManager;
              if(extendedMan != null) {
                extendedMan.SetPreferredChildRelationshipIfAbsent(child, childRelationship);
              } else {
                if (child.PreferredChildRelationshipId == 0) {
                  child.PreferredChildRelationship = childRelationship;
                }
              }
              provider.FtmDatabase.DbPersonManager.SaveObject(child);
            }
            break;
          case "NOTE":
            provider.ImportNote(line, unionRelationship);
            break;
          case "OBJECT":
          case "OBJE":
            provider.ImportMediaObject(line, unionRelationship);
            break;
          // These tags are accepted and ignored; other unmatched tags are also dropped without a
          // log entry.
          case "_UID":
          case "REFERENCE":
          case "REFN":
          case "REC_ID_NUMBER":
          case "RIN":
          case "REC_FILE_NUMBER":
          case "RFN":
          case "SUBMITTER":
          case "SUBM":
          case "CHILDREN_COUNT":
          case "NCHI":
            break;
        }
      }
    }

    override internal bool ProcessLine(GedcomLine line, GedcomImportProvider provider) {
      switch (line.Tag) {
        //HUSBAND     <INDIVIDUAL_POINTER>
        //WIFE     <INDIVIDUAL_POINTER>
        //CHIL     <INDIVIDUAL_POINTER>
        case "HUSBAND":
        case "HUSB":
          // A missing pointer is logged only on top-level lines; deeper lines with this tag are
          // skipped without a log entry.
          if (!line.HasXRef) {
            if (line.Level == 1) {
              provider.LogError(line.LineNum, GedcomErrCode.HusbNoXRef);
            }
          }
          else {
            IndID indID;
            // Uses the same placeholder scheme as for children, with the husband's sex value.
            if (!provider._indXRefs.TryGetValue(line.XRef, out indID)) {
              father = provider.FtmDatabase.DbPersonManager.CreatePerson(0, Guid.Empty);
              var fatherSexFact = provider.DbWrapper.CreatePreferredFact(father, FactTypeID.Sex, "0");
              var fatherNameFact = provider.DbWrapper.CreatePreferredFact(father, FactTypeID.Name, "//");
              father.SetFactPreferred(fatherSexFact);
              father.SetFactPreferred(fatherNameFact);
              provider._indXRefs[line.XRef] = indID = father.ID;
            }
            else {
              father = provider.FtmDatabase.DbPersonManager.Get(indID.Val);
            }
            if (!hasFamilyMembers && father !=null) {
              hasFamilyMembers = true;
            }
          }
          break;
        case "WIFE":
          if (!line.HasXRef) {
            if (line.Level == 1) {
              provider.LogError(line.LineNum, GedcomErrCode.WifeNoXRef);
            }
          }
          else {
            IndID indID;
            if (!provider._indXRefs.TryGetValue(line.XRef, out indID)) {
              mother = provider.FtmDatabase.DbPersonManager.CreatePerson(0, Guid.Empty);
              var motherSexFact = provider.DbWrapper.CreatePreferredFact(mother, FactTypeID.Sex, "1");
              var motherNameFact = provider.DbWrapper.CreatePreferredFact(mother, FactTypeID.Name, "//");
              mother.SetFactPreferred(motherSexFact);
              mother.SetFactPreferred(motherNameFact);
              provider._indXRefs[line.XRef] = indID = mother.ID;
            }
            else {
              mother = provider.FtmDatabase.DbPersonManager.Get(indID.Val);
            }
            if (!hasFamilyMembers && mother !=null) {
              hasFamilyMembers = true;
            }
          }
          break;
        case "CHIL":
        case "CHILD":
          // A child line without an xref is still queued, so its error is logged later, but it
          // does not make the family count as having members.
          if (!hasFamilyMembers && line.HasXRef) {
            hasFamilyMembers = true;
          }
          factLines.Add(line);
          break;
        case "_MSTAT":
          // Only Legacy files give meaning to this tag; unlisted texts keep the current nature.
          if (_provider.ImportSource == ImportSource.Legacy) {
            switch (line.Text) {
              case "Friends":
                relationshipNature = RelationshipNature.Cohabitation;
                isMeetingNature = true;
                break;
              case "Other":
                relationshipNature = RelationshipNature.Other;
                break;
              case "Partners":
                relationshipNature = RelationshipNature.Partnership;
                isMeetingNature = true;
                break;
              case "Private":
                relationshipNature = RelationshipNature.Private;
                break;
              case "Single":
                relationshipNature = RelationshipNature.PromiscuousMarriage;
                break;
              case "Unknown":
                relationshipNature = RelationshipNature.Unknown;
                break;
            }
          }
          break;
        default:
          // Every other tag waits in the queue until the relationship exists.
          factLines.Add(line);
          break;
      }
      return true;
    }

    /// <summary>
    /// Case and outer spaces are ignored, so " Divorced " gives Dissolution; null, empty or
    /// unlisted text gives NotSpecified.
    /// </summary>
    internal RelationshipStatus GetRelationshipStatus(string status) {
      if (string.IsNullOrEmpty(status))
        return RelationshipStatus.NotSpecified;

      status = status.ToLower().Trim();
      RelationshipStatus result = RelationshipStatus.NotSpecified;
      switch (status) {
        case "annulled":
        case "annulment":
          result = RelationshipStatus.Annulled;
          break;
        case "ongoing":
          result = RelationshipStatus.Ongoing;
          break;
        case "separation":
        case "separated":
          result = RelationshipStatus.Separation;
          break;
        case "divorce":
        case "divorced":
          result = RelationshipStatus.Dissolution;
          break;
        case "death of one spouse":
          result = RelationshipStatus.DissolutionWithDeathOfOneSpouse;
          break;
        default:
          result = RelationshipStatus.NotSpecified;
          break;
      }

      return result;
    }
  }
}
