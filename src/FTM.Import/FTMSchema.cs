/*
 * Reads an FTM schema block for individuals (INDI) or families (FAM) and records custom fact
 * labels: each child tag with exactly one sub-line tagged LABL or LABEL adds the tag and its label
 * text to preCustomInd or preCustomMrg, chosen by block type.
 */
using System;

namespace FTM.Import
{
    internal class FTMSchema : GedcomRecord
    {
        private FTMSchemaType _type = FTMSchemaType.INDI;

        public void Process(GedcomLine line, GedcomImportProvider provider)
        {
            if ((line.Tag != "INDI") && (line.Tag != "INDIVIDUAL") &&
                (line.Tag != "FAM") && (line.Tag != "FAMILY"))
                provider.OnCriticalError();

            // _type must be set before ProcessLines, since ProcessLine picks the list from it.
            if ((line.Tag == "INDI") || (line.Tag == "INDIVIDUAL"))
                _type = FTMSchemaType.INDI;
            else
                _type = FTMSchemaType.FAM;

            ProcessLines(line, provider);
        }

        internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider)
        {
            if (!String.IsNullOrEmpty(line.Tag) && (line.NumLines == 1))
            {
                if ((line.Lines[0].Tag == "LABL") || (line.Lines[0].Tag == "LABEL"))
                {
                    if (_type == FTMSchemaType.INDI)
                        GedcomFactTypes.preCustomInd.Add(line.Tag, line.Lines[0].Text);
                    else
                        GedcomFactTypes.preCustomMrg.Add(line.Tag, line.Lines[0].Text);
                }
            }
            
            return true;
        }
        
    }
}
