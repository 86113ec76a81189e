/*
 * Base for record importers, in which ProcessLines hands each child line to the subclass's
 * ProcessLine.
 */
using System;

namespace FTM.Import
{
	internal abstract class GedcomRecord
	{
		internal void ProcessLines(GedcomLine baseLine, GedcomImportProvider provider)
		{
			// Check each line
			if ((baseLine.Lines != null) && (baseLine.Lines.Count > 0))
			{
				foreach (var line in baseLine.Lines)
				{
					// Unhandled tags are logged unless they start with an underscore, which GEDCOM
					// uses for user-defined tags.
					if (!ProcessLine(line, provider) && !line.Tag.StartsWith("_"))
					{
						provider.LogError(line.LineNum, GedcomErrCode.InvalidTag, line.Tag);
					}
				}
			}
		}

		internal abstract bool ProcessLine(GedcomLine line, GedcomImportProvider provider);
	}
}
