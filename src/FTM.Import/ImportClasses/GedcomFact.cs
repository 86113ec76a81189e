using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Data.DB;
using TaldaTor.Shared;
using FTM.Shared;
using TaldaTor.Shared.Interfaces;
using FactTypeID = TaldaTor.Shared.Interfaces.FactTypeID;

namespace FTM.Import
{
    /// <summary>
    /// Wraps one imported fact and applies its GEDCOM subtags to it. When the source line is an
    /// empty birth, death or burial, fact stays null, so callers must check fact before using it.
    /// </summary>
    class GedcomFact : GedcomRecord
    {
        public IDbFact fact;								// used to store date, place, media, source and note link data
        public List<IDbFact> linkedFacts;
        public bool forInd;
        private IDbPerson _person;
        private IDbRelationship _relationship;
        private DateParseError dateError;
        private IDbNote _note;

        ~GedcomFact()
        {
            fact = null;
            _person = null;
            _relationship = null;
            dateError = null;
            linkedFacts = null;
        }

        // Construct object for an individual attribute
        public GedcomFact(IDbPerson ind, ImportFactType factType, bool preferred, GedcomLine line,
            GedcomImportProvider provider)
        {
            // An empty birth, death or burial with no subtags is skipped rather than stored as a
            // blank event.
            if (IsFactEmpty(line, factType))
            {
                fact = null;
                return;
            }
            _person = ind;
            forInd = true;

            // if line.Text == "Y" and numLines == 0 then no preexisting Attribute exists, so create one
            bool preferOnEmpty = (line.Text.ToUpper() == "Y" && line.NumLines == 0) && preferred;
            fact = provider.DbWrapper.CreateFact(ind, factType._factTypeId, preferOnEmpty ? string.Empty : line.Text, preferred);

            // only need to process if sub tags found.
            ProcessLines(line, provider);

            if (line.HasPrivacy)
            {
                fact.Private = line.HasPrivacy;
                fact.Save();
            }

            provider.DbWrapper.Save(fact);
            return;
        }

        // Construct object for an individual attribute
        public GedcomFact(IDbFact dbFact, GedcomLine line, GedcomImportProvider provider)
        {
            fact = dbFact;
            // only need to process if sub tags found.
            ProcessLines(line, provider);

            if (line.HasPrivacy)
            {
                fact.Private = line.HasPrivacy;
                fact.Save();
            }
        }

        // Construct object for a relationship attribute
        public GedcomFact(IDbRelationship relationship, ImportFactType factType,
            bool preferred, GedcomLine line, GedcomImportProvider provider)
        {
            if (IsFactEmpty(line, factType))
            {
                fact = null;
                return;
            }
            _relationship = relationship;
            forInd = false;

            fact = provider.DbWrapper.CreateFact(relationship, (FactTypeID)factType.FactTypeId, line.Text, preferred);

            // only need to process if sub tags found.
            ProcessLines(line, provider);

            if (line.HasPrivacy)
            {
                fact.Private = line.HasPrivacy;
                fact.Save();
            }

            provider.DbWrapper.Save(fact);
        }

        /// <summary>
        /// Only birth, death and burial count as empty. Other fact types with no text and no
        /// subtags are still created.
        /// </summary>
        private bool IsFactEmpty(GedcomLine line, ImportFactType ft)
        {
            // Check for empty birth, death or burial facts
            switch (ft.FactTypeId)
            {
                case FT.BIRTH:
                case FT.DEATH:
                case FT.BURIAL:
                    if (line.NumLines == 0 && string.IsNullOrEmpty(line.Text))
                        return true;
                    break;
            }
            return false;
        }

        private void AddLinkedFact(IDbFact linkedFact)
        {
            if (linkedFacts == null)
                linkedFacts = new List<IDbFact>();
            linkedFacts.Add(linkedFact);
        }

        // Overriden from GedcomRecord
        // Handles subtags under EVEN, BIRT, and CHR 
        // Note that GedcomFact is not used for all Individual attributes
        // Things like FACT, OCCU, and RELI do not have subtags, so they are
        // processed inline in the GedcomIndividual constructor.  This could
        // be changed here if a use is found for it.
        internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider) {

		// Returning false tells the caller this tag was not handled here.
		switch ( line.Tag ) {
			case "DATE":
				if ( !String.IsNullOrEmpty(line.Text) ) {

					DateAuthority _dateAuth = new DateAuthority();
					_dateAuth.ParseFailure += new EventHandler<DateParseEventArgs>(dateAuth_ParseFailure);

					// At most two parse attempts. Warnings are accepted, but any error or
					// exception on the last attempt keeps the trimmed raw text as the date and
					// logs it, so the date is never dropped.
					bool parsed = false;
					int parseTry = 0;
					int maxParseTries = 2;
					while (!parsed && parseTry < maxParseTries) {

						try {
							// Try to read this date format.
							dateError = null;
							uint? dateUpper, dateLower;
							_dateAuth.ParseDate(line.Text.Trim(), out dateUpper, out dateLower);

							if (dateError == null || dateError.Severity == DateParseError.SeverityLevel.Warning) {
								fact.Date = Date.CreateInstance(dateUpper, dateLower).EncodeDate();
								parsed = true;
							} else {
								// Last parse attempt: keep the supplied text as the date so the import goes on.
								if (parseTry == maxParseTries - 1) {
									fact.Date = line.Text.Trim();
									provider.LogError(line.LineNum, GedcomErrCode.InvalidDate.ToString(), String.Format(ImportStrings.ErrorInvalidDate, fact.FactType.Name, line.Text));
								}
							}
						} catch (Exception) {
							if (parseTry == maxParseTries - 1) {
								fact.Date = line.Text.Trim();
								provider.LogError(line.LineNum, GedcomErrCode.InvalidDate.ToString(), String.Format(ImportStrings.ErrorInvalidDate, fact.FactType.Name, line.Text));
							}
						}
						parseTry++;
					}

					// Only linked facts created by subtags that came before DATE get this date.
					// NPFX or NICK lines after DATE keep no date.
					if (!(linkedFacts == null)) {
						if (linkedFacts.Count > 0) {
							foreach (IDbFact linkedFact in linkedFacts) {
								linkedFact.Date = fact.Date;
								linkedFact.Save();
							}
						}
					}
				}

				break;

           // Child restriction
            case "RESN":
                // Matches "privacy" regardless of case and surrounding spaces. Any other value
                // leaves Private unchanged.
                if (line.Text.ToLower().Trim() == "privacy")
                    fact.Private = true;
                break;

            case "_PRIM":
                // _person is null for relationship facts, so _PRIM is ignored there.
                if (line.Text.ToLower().Trim() == "y")
                    _person?.SetFactPreferred(fact);
                break;

            case "PLACE":
            case "PLAC":
                // WFT address facts store the address in PLAC tags
                if (provider.ImportSource == ImportSource.WFT &&
                    (fact.FactTypeId == FT.RESIDENCE || fact.FactTypeId == FT.OTHER)) { // Address or Other residence text
                    fact.Text = line.Text;
                } else {
                    GedcomPlace.ProcessPlace(fact, line, provider);
                }
                break;

            case "ADDRESS":
            case "ADDR":  // Add address to text
                // Address, phone, email, fax and web lines all build one shared note per fact,
                // separated by a blank line. The note is saved after each addition.
                GedcomAddress addr = new GedcomAddress(line, provider, null);
                if (_note == null) {
                    _note = fact.CreateNote();
                } else {
                    _note.Text += "\r\n\r\n";
                }
                _note.Text += addr.AddressForNote();
                provider.FtmDatabase.DbNoteManager.SaveObject(_note);
                break;

            case "PHONE":
            case "PHON":
                if (_note == null) {
                    _note = fact.CreateNote();
                } else {
                    _note.Text += "\r\n\r\n";
                }
                _note.Text = _note.Text + GlobalStrings.Phone + line.Text;
                provider.FtmDatabase.DbNoteManager.SaveObject(_note);
                break;

            case "EMAIL":
                if (_note == null) {
                    _note = fact.CreateNote();
                } else {
                    _note.Text += "\r\n\r\n";
                }
                _note.Text = _note.Text + GlobalStrings.EmailWithColon + line.Text;
                provider.FtmDatabase.DbNoteManager.SaveObject(_note);
                break;

            case "FAX":
                if (_note == null) {
                    _note = fact.CreateNote();
                } else {
                    _note.Text += "\r\n\r\n";
                }
                _note.Text = _note.Text + GlobalStrings.FaxWithColon + line.Text;
                provider.FtmDatabase.DbNoteManager.SaveObject(_note);
                break;

            case "WWW":
                if (_note == null) {
                    _note = fact.CreateNote();
                } else {
                    _note.Text += "\r\n\r\n";
                }
                _note.Text = _note.Text + GlobalStrings.W3WithColon + line.Text;
                provider.FtmDatabase.DbNoteManager.SaveObject(_note);
                break;

            // Set preferred name if encountered in alternate names
            case "NPFX":
                // Creates a separate preferred prefix fact on the person and links it so a later
                // DATE is copied onto it.
                AddLinkedFact(provider.DbWrapper.CreatePreferredFact(_person, FactTypeID.Prefix, line.Text));
                break;

            // Combine the given name and surname in a preferred name
            case "GIVN":
                // save to the preferred name attr for temporary storage
                if (fact.FactTypeId == FT.NAME)
                    fact.Text = line.Text;
                break;
            case "SURN":
            case "NSFX":
                if (fact.FactTypeId == FT.NAME) {
                    // Append to the given name already stored in the preferred name
                    if (fact.Text != null && fact.Text.Length > 0) {
                        fact.Text = fact.Text + " " + line.Text;
                    }
                }
                break;
            case "NICK":
                AddLinkedFact(provider.DbWrapper.CreateFact(_person, FactTypeID.Nickname, line.Text));
                break;

            case "CAUSE":
            case "CAUS":
                IDbFact causeFact = null;
                // For a death fact the cause becomes its own preferred cause-of-death fact.
                // Otherwise it is appended to the text with "; ", e.g. "fever" then "flu" gives
                // "fever; flu".
                if (fact.FactTypeId == FT.DEATH) { // Yes! Death facts contain cause of death
                    // convert to cause of death fact
                    causeFact = provider.DbWrapper.CreatePreferredFact(_person, FactTypeID.CauseOfDeath, line.Text);
                    if (line.HasPrivacy) {
                        // provide private support for cause of death
                        causeFact.Private = line.HasPrivacy;
                        causeFact.Save();
                    }
                } else {
                    // just save it in the cause field
                    if (fact.Text != null && fact.Text.Length > 0) {
                        fact.Text = fact.Text + "; " + line.Text;
                    } else {
                        fact.Text = line.Text;
                    }
                }
                // Only the first child line is checked for a source. The citation goes to the
                // cause-of-death fact when one was created, else to this fact.
                if (line.Lines != null && line.Lines.Count > 0 &&
                  (line.Lines[0].Tag.ToUpper() == "SOUR" || line.Lines[0].Tag.ToUpper() == "SOURCE")) {
                    // Import data for cause of death section source citation here
                    provider.DoImportSource(line.Lines[0], causeFact == null ? (IDbDataObject)fact : causeFact);
                }
                break;

            // 1 NOTE text
            //   2 CONC text
            //   2 CONT text
            // Individual Note Link
            case "NOTE":
                // Passes the address/phone note, which may still be null, so the note import can
                // use it.
                provider.ImportNote(line, fact, _note);
                break;

            // Source citation
            case "SOURCE":
            case "SOUR":
                provider.DoImportSource(line, fact);
                break;

            case "OBJECT":
            case "OBJE":
                provider.ImportMediaObject(line, fact);
                // Records on the provider that at least one fact carries media.
                provider.HasFactMedia = true; // note that there is media for this fact
                break;

            case "TEMPLE":
            case "TEMP":
                provider.DbWrapper.CreateOrGetPlace(fact, line.Text, null, true);
                break;

            // Two ways this can show up:
            // Status and Status_
            case "STATUS":
            case "STAT":
                fact.Text = line.Text.Trim();
                break;

            // These tags are recognised but not imported. Returning true keeps them from being
            // treated as unhandled.
            case "AGE":
            case "TYPE":
            case "FAMILY_CHILD":
            case "FAMC":
            case "HUSBAND":
            case "HUSB":
            case "WIFE":
            case "AGENCY":
            case "AGNC":
            case "CHANGE":
            case "CHAN":
                break;

            default:
                return false;
            }

            return true;
        }

        /// <summary>
        /// Raised by DateAuthority during ParseDate. The date loop reads dateError right after each
        /// call.
        /// </summary>
        private void dateAuth_ParseFailure(object sender, DateParseEventArgs e)
        {
            dateError = e.Error;
        }
    }
}
