using System;
using FTM.Data.DB;
using MyFamily.Shared;
using TaldaTor.Shared;
using TaldaTor.Shared.Interfaces;

namespace FTM.Import
{
    /// <summary>
    /// Builds one name fact for a person from a NAME, ALIA or ALIAS line, then applies the child
    /// tags under it to that fact or to separate facts.
    /// </summary>
    class GedcomName : GedcomRecord
    {
        private bool _parseFailed;
        private IDbPerson person;
        private bool _isPreferredName;
        public IDbFact NameFact;
        public FactTypeID FactTypeID;
        public string AKA;
        public string Prefix;
        public string Family;
        public string Given;
        public string Nickname;
        public string Suffix;
        private DateParseError dateError;
        private string nameStr;
        private string surnamePrefix;

        private static bool IsNullOrEmpty(string s)
        {
            return s == null || s.Length == 0;
        }

        public GedcomName(GedcomLine line, GedcomImportProvider provider, IDbPerson person, bool isPreferred)
        {
            if (line.Tag != "NAME" && line.Tag != "ALIA" && line.Tag != "ALIAS")
                provider.OnCriticalError();

            // ALIA/ALIAS become alias facts only in files older than 5.5x; in 5.5x files they are
            // stored as ordinary person names.
            if (!provider.IsGedcomVer55x && (line.Tag == "ALIA" || line.Tag == "ALIAS"))
            {
                FactTypeID = FactTypeID.PersonNameAlias; // 46;
            }
            else
                FactTypeID = FactTypeID.PersonName; // 1

            this.person = person;
            _isPreferredName = isPreferred;

            // Empty text counts as no name: no parsing is done and the fact is created with null
            // text.
            nameStr = IsNullOrEmpty(line.Text) ? null : line.Text;

            var nameAuth = new NameAuthority();
            // _parseFailed is only ever set here and never reset, so a failure in the first parse
            // also blocks the suffix rebuild further down.
            nameAuth.ParseFailure += nameAuth_ParseFailure;
            IPersonName personName = null;

            if (nameStr != null)
            {
                personName = nameAuth.ParseName(nameStr);
                // Person names keep the parsed Text and aliases keep ToString(); when parsing
                // fails, the raw line text is stored unchanged.
                if(!_parseFailed)
                {
                    // This is to keep the name cleaned of markup
                    if (FactTypeID == FactTypeID.PersonName)
                        nameStr = personName.Text;
                    else
                        nameStr = personName.ToString();
                }
            }

            // The fact must exist before ProcessLines, because the OBJE, SOUR, NOTE, DATE, PLAC
            // and RESN handlers attach to NameFact.
            NameFact = provider.DbWrapper.CreateFact(person, FactTypeID, nameStr, _isPreferredName);

            // The fact is saved here only to record privacy; otherwise it is left as CreateFact
            // returned it.
            if (line.HasPrivacy)
            {
                NameFact.Private = line.HasPrivacy;
                NameFact.Save();
            }

            ProcessLines(line, provider);

            // The GedcomName class reports a name. That means that it needs to handle
            // the NAME and the ALIA tags. It will HAVE to handle any child tags beneath
            // it, too, including the NICK, NPFX, etc.

            // Save the individual parts if present: there may be children tags after the NAME line 
            // created above that only have part of the name. If we don't have children, don't save
            // here, since the text of this tag is already saved within the NAME line it represents.
            if (!string.IsNullOrEmpty(Suffix) && personName != null)
            {
                // The suffix is stored in a different GEDCOM tag. This makes the construction of a PersonName NameFact
                // a two-part process. We don't want to support the suffix internally on person name, nor as a Sentence...
                // so we have to build it up here to make sure those layers of specificity are preserved.
                string lastName;
                // The name is rebuilt from its parts, e.g. SPFX "van", SURN "Berg", GIVN "Jan",
                // NSFX "Jr" gives PersonName("Jan", "van Berg", "Jr"). Without SURN, the whole
                // parsed name text stands in for the surname.
                if (!string.IsNullOrEmpty(surnamePrefix))
                {
                    lastName = surnamePrefix + " " + (string.IsNullOrEmpty(Family) ? personName.Text : Family);
                }
                else
                {
                    lastName = string.IsNullOrEmpty(Family) ? personName.Text : Family;
                }
                var pn = new PersonName(Given, lastName, Suffix);
                // The rebuilt name is parsed again so it is normalised like the first one, and it
                // is saved only if neither parse failed.
                personName = nameAuth.ParseName(pn.Text);

                if (!_parseFailed)
                {
                    NameFact.Text = personName.Text;
                    NameFact.Save();
                }
            }
        }

        void nameAuth_ParseFailure(object sender, NameParseEventArgs e)
        {
            _parseFailed = true;
        }

        internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider)
        {
            switch (line.Tag)
            {
                // Multilples
                case "NAME_PREFIX":
                case "NPFX":
                    // NOTE: IF there is a name prefix under a NAME
                    // line, then these name part tags are assumed to be after the NAME and hence
                    // they are separated from it - all created as independent facts.
                    Prefix = line.Text;
                    // A prefix becomes its own fact immediately and does not change NameFact's
                    // text.
                    provider.DbWrapper.CreateFact(person, FactTypeID.PersonNamePrefix, line.Text, _isPreferredName);
                    break;
                case "GIVEN_NAME":
                case "GIVN":
                    Given = line.Text;
                    break;
                case "NICKNAME":
                case "NICK":
                    Nickname = line.Text;
                    // The Nickname fact type is created on the first NICK if it is missing; later
                    // NICK lines find it by name.
                    var factType = provider.DbWrapper.GetFactType(a => a.Name == "Nickname") ?? provider.DbWrapper.CreateFactType("NICK", "Nickname", true, false);
                    if(factType != null)
                    {
                        var nickname = provider.DbWrapper.CreatePreferredFact(person, (FactTypeID)factType.ID, line.Text);
                        nickname.Private = line.HasPrivacy;
                        nickname.Save();
                    }
                    break;
                case "SURN_PREFIX":
                case "SPFX":
                    // Prefix, surname, given name and suffix are only stored here for the rebuild
                    // after ProcessLines; a repeated tag overwrites the earlier value.
                    surnamePrefix = line.Text;
                    break;
                case "SURNAME":
                case "SURN":
                    Family = line.Text;
                    break;
                case "NAME_SUFFIX":
                case "NSFX":
                    Suffix = line.Text;
                    break;

                case "_AKA":
                    AKA = line.Text;
                    // Each _AKA adds a separate alias fact and leaves NameFact untouched.
                    var profile = provider.DbWrapper.CreateFact(person, FactTypeID.PersonNameAlias, line.Text);
                    profile.Private = line.HasPrivacy;
                    profile.Save();
                    break;

                // Reference others
                case "OBJECT":
                case "OBJE":
                    provider.ImportMediaObject(line, NameFact);
                    break;

                case "SOURCE":
                case "SOUR":
                    provider.DoImportSource(line, NameFact);
                    break;
                case "NOTE":
                    provider.ImportNote(line, NameFact, null);
                    break;

                case "DATE":
                    // Date and place are applied only to alias facts. On a person name the tag is
                    // still reported as handled but ignored.
                    if (FactTypeID != FactTypeID.PersonName && !string.IsNullOrEmpty(line.Text))
                    {
                        // dateError is shared across DATE lines and the handler only sets it on
                        // failure, so it must be cleared before each parse.
                        dateError = null;
                        var dateAuth = new DateAuthority();
                        dateAuth.ParseFailure += dateAuth_ParseFailure;
                        uint? lowDate;
                        uint? highDate;
                        dateAuth.ParseDate(line.Text.Trim(), out lowDate, out highDate);

                        // A reported error with severity None still counts as a successful parse.
                        if (dateError == null || dateError.Severity == DateParseError.SeverityLevel.None)
                            NameFact.Date = TaldaTor.Shared.Date.CreateInstance(lowDate, highDate).EncodeDate();
                        else
                        {
                            // Fallback option: keep as text, raise a task.
                            NameFact.Date = line.Text.Trim();
                            TaskPriority pri = TaskPriority.High;
                            var errStr = String.Format(ImportStrings.ErrorInvalidDate, NameFact.FactType.Name, line.Text);
                            provider.LogError(line.LineNum, GedcomErrCode.InvalidDate.ToString(), errStr);
                            if (person != null)
                                provider.DbWrapper.CreateTask(person, errStr, pri);
                        }
                    }
                    break;

                case "PLACE":
                case "PLAC":
                    if (FactTypeID != FactTypeID.PersonName)
                    {
                        GedcomPlace.ProcessPlace(NameFact, line, provider);
                    }
                    break;

                case "RESN":
                case "RESTRICTION":
                    if (NameFact != null)
                    {
                        // Privacy follows the line's flag, so this can also clear it.
                        NameFact.Private = line.HasPrivacy;
                        NameFact.Save();
                    }
                    break;

                default:
                    return false;
            }

            return true;
        }

        private void dateAuth_ParseFailure(object sender, DateParseEventArgs e)
        {
            dateError = e.Error;
        }
    }
}
