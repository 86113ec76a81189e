/*
 * Builds a SubmitterInfo from a level-0 submitter record, filling name, address, email and phone.
 * Names go through NameAuthority, whose ParseFailure event stores the reported error so that
 * flagged title and nickname parts can be put back into the first name.
 */
using System;
using FTM.Shared;
using MyFamily.Shared;
using TaldaTor.Shared;
using TaldaTor.Shared.Interfaces;

namespace FTM.Import
{
    internal class GedcomSubmitter : GedcomRecord
    {
        private SubmitterInfo submitter;
        private NameParseError _parseError;

        public SubmitterInfo SubmitterInfo { get { return submitter; } }

        public void Process(GedcomLine line, GedcomImportProvider provider)
        {
            if ((line.Text != "SUBM") && (line.Text != "SUBMITTER"))
                provider.OnCriticalError();

            // ProcessLine writes into this object, so it must exist before ProcessLines runs.
            submitter = new SubmitterInfo();
            ProcessLines(line, provider);
        }

        internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider)
        {
            switch (line.Tag)
            {
                case "NAME":
                    {
                        NameAuthority auth = new NameAuthority ();
                        auth.ParseFailure += new EventHandler<NameParseEventArgs>(auth_ParseFailure);
                        IPersonName ptr = auth.ParseName (line.Text);
                        submitter.FirstName = ptr.GivenName;
                        submitter.LastName = ptr.FamilyName;
                        // A suffix is appended to the family name, e.g. given John, family Smith
                        // and suffix Jr. give LastName Smith Jr.
                        if (!string.IsNullOrEmpty(ptr.NameSuffix))
                            submitter.LastName += " " + ptr.NameSuffix;
                        // On MultipleTitles the title goes before the first name; on
                        // MultipleNicknames the nickname goes after it.
                        if (_parseError != null)
                        {
                            if (_parseError.Reason == NameParseErrorType.MultipleTitles)
                                submitter.FirstName = _parseError.Title + " " + submitter.FirstName;

                            if (_parseError.Reason == NameParseErrorType.MultipleNicknames)
                                submitter.FirstName = submitter.FirstName + " " + _parseError.Nickname;
                        }
                        break;
                    }
                case "ADDRESS":
                case "ADDR":
                    submitter.Address = line.Text;
                    break;
                case "EMAIL":
                case "EMAI":
                    submitter.Email = line.Text;
                    break;
                case "PHONE":
                case "PHON":
                    submitter.Telephone = line.Text;
                    break;
                // Other tags return false, marking them as not handled here.
                default:
                    return false;
            }
            return true;
        }

        void auth_ParseFailure(object sender, NameParseEventArgs e)
        {
            _parseError = e.Error;
        }
    }
}
