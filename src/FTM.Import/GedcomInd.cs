/*
 * Imports one individual record from a GEDCOM file into the person database. Process finds or
 * creates the person for the record's xref, runs the inherited ProcessLines, and ProcessLine maps
 * each child tag to facts, addresses, names, notes, sources or media on that person. The factsUsed
 * dictionary records which fact types have been seen, so the first fact of each type becomes
 * preferred and later ones do not. After the children are handled, Process adds a default name and
 * gender fact where none was set and saves the person. The first name fact and its source links
 * are kept so that person-level SOUR lines attach to that name.
 */
using FTM.Data.DB;
using FTM.Data.NextDB;
using TaldaTor.Shared.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FTM.Import
{
    class GedcomInd : GedcomRecord
    {
        /// <summary>
        /// The person being filled in. Process sets it before any child line is handled, and every
        /// branch of ProcessLine writes to it.
        /// </summary>
        private IDbPerson ind;
        /// <summary>
        /// The most recent name fact from a NAME line. Its text starts the error log entry when
        /// processing throws.
        /// </summary>
        private IDbFact nameFact;
        /// <summary>
        /// Holds the ids of fact types that already have a preferred fact for this person. Only the
        /// presence of a key matters, because the stored value is always true.
        /// </summary>
        private Dictionary<int, bool> factsUsed = new Dictionary<int, bool>();
        /// <summary>
        /// The provider captured in Process, so ProcessLine can pass it to GedcomAddress and
        /// GedcomName.
        /// </summary>
        private GedcomImportProvider _provider;
        /// <summary>
        /// The name fact from the first non-AKA NAME line. Person-level SOUR lines are attached to
        /// it, and they are dropped if no such line came first.
        /// </summary>
        private IDbFact firstNameFact;
        /// <summary>
        /// The GedcomSource link set captured right after the first name fact was built. It is
        /// restored before each person-level source import.
        /// </summary>
        private Dictionary<string, IDbSourceLink> nameFactSources;

        ~GedcomInd()
        {
            ind = null;
            _provider = null;
            nameFact = null;
            factsUsed = null;
        }

        /// <summary>
        /// A wrong tag only triggers OnCriticalError. A record without an xref logs IndNoXRef and
        /// returns before any person is created.
        /// </summary>
        public void Process(GedcomLine line, GedcomImportProvider provider)
        {
            _provider = provider;
            if (line.Text != "INDI" && line.Text != "INDIVIDUAL")
                provider.OnCriticalError();
            if (!line.IsXRef)
            {
                provider.LogError(line.LineNum, GedcomErrCode.IndNoXRef);
                return;
            }

            IndID indId;
            // An earlier reference may already have created a person under this xref, so that
            // person is reused. Otherwise an empty person is created and its id is registered, so
            // later references resolve to it.
            if (provider._indXRefs.TryGetValue(line.XRef, out indId))
                ind = provider.FtmDatabase.DbPersonManager.Get(indId.Val);
            else
            {
                // Create an empty individual.
                ind = provider.FtmDatabase.DbPersonManager.CreatePerson(0, Guid.Empty);
                provider._indXRefs[line.XRef] = indId = (IndID)ind.ID;
            }
            // Exceptions from the child lines are logged with the last name text and a stack
            // trace. This lets the defaults below and the save still run for a partly imported
            // person.
            try
            {
            ProcessLines(line, provider);
            }
            catch (Exception e)
            {
                provider.LogError(-1, "GedcomInd", (nameFact != null ? (nameFact.Text + "; ") : string.Empty) + e.StackTrace);
            }
            // Every person ends up with a name fact. If no line marked the name type as used, a
            // preferred fact with the text "//" is created.
            if (!factsUsed.ContainsKey((int)FactTypeID.PersonName))
            {
                var fact = provider.DbWrapper.CreatePreferredFact(ind, FactTypeID.PersonName, "//");
                // Marking the type as used keeps factsUsed consistent with the preferred facts now
                // on the person.
                factsUsed.Add((int)FactTypeID.PersonName, true);
                ind.SetFactPreferred(fact);
            }
            // A zero SexFactId causes a preferred declared-gender fact to be added, holding the
            // literal value shown.
            if (ind.SexFactId == 0)
            {
                var fact = provider.DbWrapper.CreatePreferredFact(ind, FactTypeID.PersonGenderDeclared, 2.ToString());
                ind.SetFactPreferred(fact);
            }
            // The single save of the person, done after all facts and flags such as Private have
            // been set.
            provider.FtmDatabase.DbPersonManager.SaveObject(ind);
        }

        /// <summary>
        /// Returns true only the first time a fact type is asked for, and records that type.
        /// Because of this side effect, it must be called once per fact created. For example, the
        /// first BIRT gives true and the second BIRT gives false.
        /// </summary>
        bool IsPreferred(int factType)
        {
            if (factsUsed.ContainsKey(factType))
                return false;

            factsUsed.Add(factType, true);
            return true;
        }

        /// <summary>
        /// A null line or a line numbered 0 gives false. If more than one TYPE child exists, Single
        /// throws, and the catch turns that into false as well.
        /// </summary>
        static bool IsAKAline(GedcomLine line)
        {
            try
            {
                if (line == null || line.LineNum == 0)
                    return false;

                // This is true only when exactly one TYPE child exists and its text is AKA in any
                // letter case. For example, "2 TYPE aka" gives true and no TYPE child gives false.
                return line.Lines.Any(l => l.Tag == "TYPE") && line.Lines.Single(l => l.Tag == "TYPE").Text.ToUpper() == "AKA";
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when the child tag was consumed and false when it is left unhandled.
        /// Fact-type tables are checked before the special tags in the switch.
        /// </summary>
        internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider)
        {
            bool bPreferred = false;
            // Known fact tags are looked up first. Underscore tags other than the four excluded
            // ones fall back to the custom table, so _GUID, _UID, _FSFTID and _PHOTO reach the
            // switch. Parse never produces an empty tag, which Substring relies on.
            ImportFactType factType = provider._gedcomFactTypes.GetTaggedInd(line.Tag);
            if ((factType == null) &&
                    line.Tag.Substring(0, 1) == "_" &&
                        line.Tag != "_GUID" &&
                            line.Tag != "_UID" &&
                                line.Tag != "_FSFTID" &&
                                    line.Tag != "_PHOTO")
            {
                factType = provider._gedcomFactTypes.GetCustomInd(line.Tag);
            }
            // For files of unknown origin, a tag that maps to the generic Unknown fact type is not
            // imported as a fact. It goes through the switch instead.
            bool bUnknown = (provider.ImportSource == ImportSource.Unknown && factType != null && factType.FactTypeId == (int)FactTypeID.Unknown);
            if (factType != null && !bUnknown)
            {
                bPreferred = IsPreferred((int)factType._factTypeId);
                GedcomFact gedFact = new GedcomFact(ind, factType, bPreferred, line, provider);
                // GedcomFact may produce no fact. In that case nothing is made preferred, even
                // though the type is already marked as used.
                if (gedFact.fact != null && bPreferred)
                    ind.SetFactPreferred(gedFact.fact);
                gedFact = null;
                return true;
            }

            // The tag wasn't recognized as a fact, so try the special tags for individuals.
            switch (line.Tag)
            {
                // Special fact types we should be able to ignore entirely: (these are user defined, actually)
                case "FAMILY_SPOUSE":
                case "FAMS":
                case "FAMILY_CHILD":
                case "FAMC":
                case "_UID":
                case "CHANGET":
                case "CHAN":
                case "AFN":
                case "REC_ID_NUMBER":
                case "RIN":
                case "REC_FILE_NUMBER":
                case "RFN":
                case "ANCES_INTEREST":
                case "ANCI":
                case "DESCENDANT_INT":
                case "DESI":
                case "SUBMITTER":
                case "SUBM":
                case "CHILDREN_COUNT":
                case "NCHI":
                case "MARRIAGE_COUNT":
                case "NMR":
                    // Breaking out returns true, so every tag in this group counts as handled and
                    // is dropped.
                    break;

                // Separated Address fields.
                case "ADDRESS":
                case "ADDR":
                    // Only the first address becomes the preferred address fact. Later addresses
                    // are still created by GedcomAddress.
                    bPreferred = IsPreferred((int)FactTypeID.AddressPreferred);
                    GedcomAddress gedAddr = new GedcomAddress(line, _provider, ind);
                    if (bPreferred)
                        ind.SetFactPreferred(gedAddr.AddrFact);
                    break;

                case "RESTRICTION":
                case "RESN":
                    // Some programs use 1 RESTRICTION confidential to denote a person is living, but
                    // that does not apply here since we have the living flag.
                    ind.Private = true;
                    break;

                // Calculated.
                case "SEX":
                    // Only the first character is checked, and the check is case-sensitive. "M" or
                    // "Male" gives male and "F…" gives female. A lowercase letter, an empty value
                    // or anything else stays Unknown.
                    int sex = (int)PersonGender.Unknown;
                    // Import 1st letter of M or F.
                    if (line.Text.Length > 0 && line.Text[0] == 'M')
                        sex = (int)PersonGender.Male;
                    else if (line.Text.Length > 0 && line.Text[0] == 'F')
                        sex = (int)PersonGender.Female;

                    bPreferred = IsPreferred((int)FactTypeID.PersonGenderDeclared);
                    // Every SEX line creates a gender fact. When the line has children, the
                    // GedcomFact overload that takes this existing fact attaches them.
                    var f = provider.DbWrapper.CreateFact(ind, FactTypeID.PersonGenderDeclared, sex.ToString());
                    if (bPreferred)
                        ind.SetFactPreferred(f);
                    if (line.NumLines > 0)
                        new GedcomFact(f, line, provider);
                    break;

                // Complicated personal name fields.
                case "NAME":
                    // A NAME line with no children, or without a single AKA TYPE child, becomes a
                    // name fact. An AKA-typed name goes to the else branch.
                    if (line.NumLines == 0 || !IsAKAline(line))
                    {
                        bPreferred = IsPreferred((int)FactTypeID.PersonName);
                        GedcomName gedName = new GedcomName(line, _provider, ind, bPreferred);
                        if (bPreferred)
                            ind.SetFactPreferred(gedName.NameFact);
                        nameFact = gedName.NameFact;
                        if (firstNameFact == null)
                            firstNameFact = nameFact;

                        // After GedcomName has handled the NAME's own children, GedcomSource's
                        // static state may point at the first name fact. Its link set is then
                        // saved for later person-level SOUR lines.
                        if (GedcomSource._lastObject == firstNameFact)
                            nameFactSources = GedcomSource._linkedSources;

                        if (line.HasPrivacy)
                        {
                            nameFact.Private = line.HasPrivacy;
                            nameFact.Save();
                        }
                        break;
                    }
                    else
                    {
                        // Only in pre-5.5 files is an AKA name imported as an ALIA-type fact. In
                        // 5.5.x files nothing is created, yet the line is still reported as
                        // handled.
                        if (!provider.IsGedcomVer55x)
                        {
                            factType = provider._gedcomFactTypes.GetTaggedInd("ALIA");
                            if (factType != null)
                            {
                                bPreferred = IsPreferred(factType.FactTypeId);
                                GedcomFact gedFact = new GedcomFact(ind, factType, bPreferred, line, provider);
                                if (gedFact.fact != null && bPreferred)
                                    ind.SetFactPreferred(gedFact.fact);

                                if (line.HasPrivacy)
                                {
                                    gedFact.fact.Private = line.HasPrivacy;
                                    gedFact.fact.Save();
                                }

                                gedFact = null;
                            }

                            break;
                        }
                    }
                    break;

                // Complicated personal name fields.
                case "ALIAS":
                case "ALIA":
                    // An ALIA line that points to another record is ignored and counted as
                    // handled.
                    if (line.HasXRef)
                        return true;

                    // of a GEDCOM 5.5 file an alias is one more name (see GedcomName)
                    bPreferred = IsPreferred(provider.IsGedcomVer55x ? (int)FactTypeID.PersonName : (int)FactTypeID.PersonNameAlias);
                    GedcomName gedNameAlias = new GedcomName(line, _provider, ind, bPreferred);
                    if (bPreferred)
                        ind.SetFactPreferred(gedNameAlias.NameFact);

                    // Unlike NAME, the alias's Private flag is always set and saved, even to
                    // false.
                    gedNameAlias.NameFact.Private = line.HasPrivacy;
                    gedNameAlias.NameFact.Save();
                    break;

                // Notes.
                case "NOTE":
                    provider.ImportNote(line, ind, null);
                    break;

                case "_FSFTID":
                    // Only the first _FSFTID is stored. Later ones are dropped completely rather
                    // than kept as alternates.
                    bPreferred = IsPreferred((int)FactTypeID.FamilySearchID);
                    if (bPreferred)
                    {
                        IDbFact factFSID = provider.DbWrapper.CreatePreferredFact(ind, FactTypeID.FamilySearchID, line.Text);
                        ind.SetFactPreferred(factFSID);
                    }
                    break;

                // Import pointers to source records.
                case "SOURCE":
                case "SOUR":
                    // Person-level citations go on the first name fact, not on the person. They
                    // are discarded when no NAME line came first.
                    if (firstNameFact != null)
                    {
                        if (nameFactSources != null)
                        {
                            // GedcomSource keeps static state between calls. Resetting it to the
                            // first name fact and its saved link set means this import sees the
                            // same state as when that name was created, even if other facts were
                            // processed in between.
                            GedcomSource._lastObject = firstNameFact;
                            GedcomSource._linkedSources = nameFactSources;
                        }
                        provider.DoImportSource(line, firstNameFact);
                    }
                    break;

                case "_PHOTO":
                case "OBJECT":
                case "OBJE":
                    provider.ImportMediaObject(line, ind);
                    break;

                // Family tree feed fact types.
                case "EVENT":
                case "EVEN":
                case "FACT":
                    // The event type comes from the first child, or from the second child when the
                    // first is CAUS. For example, "1 EVEN" followed by "2 CAUS x" and "2 TYPE
                    // Arrival" gives tag TYPE and value Arrival, which maps to ARVL.
                    string tag = null;
                    string val = null;
                    if (line.NumLines > 1)
                    {
                        tag = line.Lines[0].Tag;
                        val = line.Lines[0].Text;

                        if (tag == "CAUS" && line.Lines.Count > 1)
                        {
                            tag = line.Lines[1].Tag;
                            val = line.Lines[1].Text;
                        }
                    }
                    else if (line.NumLines == 1)
                    {
                        tag = line.Lines[0].Tag;
                        val = line.Lines[0].Text;
                    }

                    // With a single child, the line's own text must be non-empty. With several
                    // children, no text is needed. A line without children imports nothing.
                    if (line.NumLines > 1 || (line.NumLines == 1 && !string.IsNullOrEmpty(line.Text)))
                    {
                        if (tag == "TYPE" && !string.IsNullOrEmpty(val))
                        {
                            // Arrival, Departure and AKA map to built-in tags. Any other TYPE text
                            // is looked up as a custom fact type by that text.
                            if (val == "Arrival")
                                factType = provider._gedcomFactTypes.GetTaggedInd("ARVL");
                            else if (val == "Departure")
                                factType = provider._gedcomFactTypes.GetTaggedInd("DPRT");
                            else if (val.ToUpper() == "AKA")
                                factType = provider._gedcomFactTypes.GetTaggedInd("ALIA");
                            else
                                factType = provider._gedcomFactTypes.GetCustomInd(val);

                            if (factType != null)
                            {
                                bPreferred = IsPreferred(factType.FactTypeId);
                                GedcomFact gedFact = new GedcomFact(ind, factType, bPreferred, line, provider);
                                if (gedFact.fact != null && bPreferred)
                                    ind.SetFactPreferred(gedFact.fact);
                                gedFact = null;
                            }
                        }
                    }
                    break;

                case "IDENT_NUMBER":
                case "IDNO":
                    // This needs a value plus a first child of TYPE with non-empty text. That text
                    // names the custom fact type that stores the value.
                    if (!string.IsNullOrEmpty(line.Text) && 
                        line.NumLines > 0 && 
                        line.Lines[0].Tag == "TYPE" &&
                        !string.IsNullOrEmpty(line.Lines[0].Text))
                    {
                        factType = provider._gedcomFactTypes.GetCustomInd(line.Lines[0].Text);
                        if (factType != null)
                        {
                            bPreferred = IsPreferred((int)factType._factTypeId);
                            IDbFact idFact = provider.DbWrapper.CreateFact(ind, (FactTypeID)factType.FactTypeId, line.Text, bPreferred);
                            if (bPreferred)
                                ind.SetFactPreferred(idFact);
                        }
                    }
                    break;
                case "CAUS":
                    // Only Reunion files turn a person-level CAUS into a cause-of-death fact. For
                    // other sources, false leaves the tag unhandled.
                    if (provider.ImportSource == ImportSource.Reunion)
                    {
                        // Reunion specific tag of tags.
                        bPreferred = IsPreferred((int)FactTypeID.PersonCauseOfDeathDeclared);
                        IDbFact causFact = provider.DbWrapper.CreateFact(ind, FactTypeID.PersonCauseOfDeathDeclared, line.Text);
                        if (bPreferred)
                            ind.SetFactPreferred(causFact);

                        if (line.HasPrivacy)
                        {
                            causFact.Private = line.HasPrivacy;
                            causFact.Save();
                        }
                    }
                    else
                        return false;
                    break;

                case "REFERENCE":
                case "REFN":
                    // Each REFN value is stored under the custom "User Reference Number" type, and
                    // the first one becomes preferred.
                    ImportFactType userRefType = provider._gedcomFactTypes.GetCustomInd("User Reference Number");
                    IDbFact refFact = provider.DbWrapper.CreateFact(ind, (FactTypeID)userRefType.FactTypeId, line.Text);
                    if (IsPreferred(userRefType.FactTypeId))
                        ind.SetFactPreferred(refFact);

                    if (line.HasPrivacy)
                    {
                        refFact.Private = line.HasPrivacy;
                        refFact.Save();
                    }
                    break;

                // All else fails return false.
                default:
                    // An unrecognized tag returns false, leaving it unhandled.
                    return false;
            }

            return true;
        }
    }
}
