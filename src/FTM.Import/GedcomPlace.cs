/*
 * Stores a fact's place from a PLAC line. When a MAP child carries LATI and LONG lines, it adds
 * their coordinates, converted to radians, through a PlaceName.
 */
using System.Diagnostics;
using System.Globalization;
using FTM.Data.DB;
using MyFamily.Shared;
using TaldaTor.Shared;

namespace FTM.Import
{
	internal class GedcomPlace
	{
		/// <summary>
		/// Process a place
		/// </summary>
		/// <param name="line">Gedcom line to process</param>
		/// <param name="provider">Data provider</param>
		internal static void ProcessPlace(IDbFact fact, GedcomLine line, GedcomImportProvider provider)
		{
			GedcomLine mapLine = null;

			if (line.NumLines > 0)
			{
				mapLine = line.Lines.Find(l => l.Tag.ToUpper() == "MAP");
			}

			if (mapLine == null)
			{
				provider.DbWrapper.CreateOrGetPlace(fact, line.Text, null, true);
				return;
			}

			float? lati = null;
			float? longi = null;

			for (int i = 0; i < mapLine.NumLines; i++)
			{
				// Skipping empty text keeps the Text[0] hemisphere check from failing on an empty
				// string.
				if (string.IsNullOrEmpty(mapLine.Lines[i].Text))
				{
					continue;
				}

				if (mapLine.Lines[i].Tag == "LATI")
				{
					// The first character is the hemisphere letter and the rest is degrees, so
					// "S12.5" gives 12.5 and then -12.5. An unparsable number gives null, which
					// stays null when negated.
					lati = float.TryParse(mapLine.Lines[i].Text.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : (float?)null;
					if (mapLine.Lines[i].Text[0] == 'S') 
					{
						lati *= -1;
					}
				}
				else if (mapLine.Lines[i].Tag == "LONG")
				{
					longi = float.TryParse(mapLine.Lines[i].Text.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : (float?)null;
					if (mapLine.Lines[i].Text[0] == 'W')
					{
						longi *= -1;
					}
				}
			}

			// A missing coordinate stays null through the conversion, and 45.5 degrees becomes
			// about 0.794 radians.
			var name = new PlaceName(line.Text, null, (float?)((lati * System.Math.PI) / 180.0d), (float?)((longi * System.Math.PI) / 180.0d));
			provider.DbWrapper.CreateOrGetPlace(fact, line.Text, name, true);
		}
	}
}
