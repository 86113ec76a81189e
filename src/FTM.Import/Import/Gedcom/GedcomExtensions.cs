/*
 * Dictionary helper that stores a trimmed value only when something remains after trimming.
 */
using System;
using System.Collections.Generic;
using MyFamily.Shared.Interfaces;
using FTM.Data.DB;

namespace FTM.Import.Import.Gedcom
{
	static class GedcomExtensions
	{
		/// <summary>
		/// A whitespace-only value returns false and leaves any existing entry unchanged.
		/// </summary>
		internal static bool AddTrimmed(this Dictionary<string, string> dest, string key, string value)
		{
			string temp = value.Trim();
			if (!String.IsNullOrEmpty(temp))
			{
				dest[key] = temp;
				return (true);
			}
			return(false);
		}
	}
}
