using System;
using System.Linq;
using TaldaTor.Shared.Interfaces;

namespace FTM.Import
{
    // Ex) Factory = AddictionIntense\t_FCTY
    // combined with next line
    // Ex) 1 TITL Addiction Intense
    class GedcomFactType_Paf3 : GedcomRecord
    {
        /// <summary>
        /// Filled in place by ProcessLine as the following tag lines are read.
        /// </summary>
        public ImportFactType factType;

        public GedcomFactType_Paf3(ImportFactType factType, GedcomLine lines, GedcomImportProvider provider)
        {
            this.factType = factType;
            ProcessLines(lines, provider);
        }

        // Overriden from GedcomRecord
        internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider)
        {
            switch (line.Tag)
            {
                case "TYPE":
                    // Only "I" and "M" set a flag, and flags are only ever set to true. Any other
                    // value leaves both unchanged.
                    if (line.Text == "I")
                        factType.IsForInd = true;
                    if (line.Text == "M")
                        factType.IsForMrg = true;
                    break;
                case "TITL":
                    factType.Name = line.Text;
                    // An ABBR under TITL sets ShortName. An ABBR at TITL's own level sets _abbrev
                    // instead.
                    if (line.FindSubTag("ABBR") != null)
                        factType.ShortName = line.FindSubTag("ABBR").Text;
                    break;
                case "ABBR":
                    factType._abbrev = line.Text;
                    break;
                // Phrasing tags are accepted but not imported.
                case "_VERB":
                case "_PREP":
                    break;
                default:
                    return false;
            }
            return true;
        }
    }

    // With PAF 5.0.3, The Factory database now contains all the events that you see listed in PAF 5.0, and 
    // the fact types are all divided up into individual, marriage, ordinance, and other lds.The file has
    // expanded to include more phrasing options.Instead of a maximum of three variables, there can be a 
    // total of eight possible variables.
    // Single fact:
    class GedcomFactType_Paf5 : GedcomRecord
    {
        /// <summary>
        /// Filled in place by ProcessLine. Same fields as the PAF 3 reader, with more ignored
        /// phrasing tags.
        /// </summary>
        public ImportFactType factType;

        public GedcomFactType_Paf5(ImportFactType factType, GedcomLine lines, GedcomImportProvider provider)
        {
            this.factType = factType;
            ProcessLines(lines, provider);
        }

        // Overriden from GedcomRecord
        internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider)
        {
            switch (line.Tag)
            {
                case "TYPE":
                    if (line.Text == "I")
                        factType.IsForInd = true;
                    if (line.Text == "M")
                        factType.IsForMrg = true;
                    break;
                case "TITL":
                    factType.Name = line.Text;
                    if (line.FindSubTag("ABBR") != null)
                        factType.ShortName = line.FindSubTag("ABBR").Text;
                    break;
                case "ABBR":
                    factType._abbrev = line.Text;
                    break;
                // Sentence and phrasing variants and display flags are accepted but not imported.
                // Returning true keeps them from being reported as unhandled.
                case "_SENM":
                case "_SENDOM":
                case "_SENPOM":
                case "_SENDPM":
                case "_SENF":
                case "_SENDOF":
                case "_SENPOF":
                case "_SENDPF":
                case "_SENU":
                case "_SENDOU":
                case "_SENPOU":
                case "_SENDPU":
                case "_DATE_TYPE":
                case "_PLACE_TYPE":
                case "_DESC_FLAG":
                case "_CONF_FLAG":
                    break;
                default:
                    return false;
            }
            return true;
        }
    }

   /// <summary>
   /// Pairs a GEDCOM tag with the fact type used for it by default.
   /// </summary>
   class GedcomFactType {
        public FactTypeID type;
        public string tag;

        public GedcomFactType(FactTypeID defaultFactType, string gedcomTag)
        {
            type = defaultFactType;
            tag = gedcomTag;
        }
    }

}
