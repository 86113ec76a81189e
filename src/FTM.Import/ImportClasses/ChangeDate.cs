/*
 * Reads a GEDCOM change record and keeps the last-change timestamp from its DATE subline,
 * including any TIME under it. A NOTE subline is logged as ignored, and any other tag is handed
 * back by returning false.
 */
using System;
using FTM.Data.DB;
using FTM.Shared;

namespace FTM.Import
{
    /// <summary>
    /// The CHAN tag indicates the date that the associated record was last changed.
    /// </summary>
    class ChangeDate : GedcomRecord
    {
        public DateTime? changed;

        /// <summary>
        /// Returns true only when a DATE subline parsed into a value. A wrong tag still raises the
        /// critical-error callback before the sublines are read.
        /// </summary>
        public bool Process(GedcomLine line, GedcomImportProvider provider)
        {
            if (line.Tag != "CHAN" && line.Tag != "CHANGE")
                provider.OnCriticalError();

            ProcessLines(line, provider);
            
            return changed != null;
        }

        internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider)
        {
            switch (line.Tag)
            {
                case "DATE":
                    GedcomDateTime gdt = new GedcomDateTime();
                    // When the DATE text is empty or fails to parse, this is null and
                    // GedcomDateTime has already logged ChangeMissing or ChangeBad. A second DATE
                    // line overwrites the first.
                    changed = gdt.Process(line, provider,
                        GedcomErrCode.ChangeMissing, GedcomErrCode.ChangeBad);
                    break;
                case "NOTE":
                    provider.LogError(line.LineNum, GedcomErrCode.ChangeIgnoreTag, new object[] { "NOTE" });
                    break;
                default:
                    return false;
            }
            return true;
        }
    }
}
