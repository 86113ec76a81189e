/*
 * Reads the header's GEDC block, keeping the VERS and FORM text; OpenReader's version check
 * compares the version string, not the parsed verNum.
 */
using System;

namespace FTM.Import
{
    internal class Gedcom : GedcomRecord
    {
        public string version;
        public Version verNum;
        public string form;

        public void Process(GedcomLine line, GedcomImportProvider provider)
        {
            if ((line.Tag != "GEDC") && (line.Tag != "GEDCOM"))
                provider.OnCriticalError();

            ProcessLines(line, provider);
        }

        internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider)
        {
            switch (line.Tag)
            {
                case "VERSION":
                case "VERS":
                {
                    version = line.Text;
                    // Version.Parse needs at least two numeric parts, so text such as 5, or an
                    // empty value, falls back to 0.0.
                    try
                    {
                        verNum = Version.Parse(line.Text);
                    }
                    catch (Exception)
                    {
                        verNum = new Version(0,0);
                    }
                    break;
                }
                case "FORM":
                    form = line.Text; break;
                default:
                    return false;
            }
            return true;
        }
    }
}
