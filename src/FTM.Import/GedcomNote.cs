using System;
using System.Diagnostics;
using FTM.Data.DB;

namespace FTM.Import
{
	/// <summary>
	/// Merges NOTE records and embedded notes into a note on the record that refers to them.
	/// </summary>
	internal class GedcomNote : GedcomRecord
	{
		/// <summary>
		/// Process a note
		/// </summary>
		/// <param name="line">Gedcom line to process</param>
		/// <param name="provider">Data provider</param>
		/// <param name="DbObject">Person or Source object to store note for</param>
		public void Process(GedcomLine line, GedcomImportProvider provider, IDbDataObject DbObject)
		{
			if (!line.IsNote)
			{
				provider.OnCriticalError();
			}

			if (!line.IsXRef && !line.HasXRef)
			{
				provider.LogError(line.LineNum, GedcomErrCode.NoteNoXRef);

				return;
			}

			xref = line.XRef;
			var noteType = "0";
			var isPerson = DbObject is IDbPerson;
			// The category is "1" only for an xref containing "H" attached to a person; every
			// other case uses "0".
			if (xref.Contains("H")
				&& isPerson)
			{
				noteType = "1";
			}

			// A NOTE record's text goes into the notes of the records that point to it.
			if (DbObject == null)
			{
				// The xref is already recorded by this point, but a note with no target stores
				// nothing.
				return;
			}

			// The first note of the same category is reused, so repeated NOTE references
			// accumulate in one note.
			note = provider.FtmDatabase.DbNoteManager.GetFirstNoteWithCategory(
						DbObject,
						noteType,
						true);
			if (note == null)
			{
				note =
					provider.FtmDatabase.DbNoteManager.CreateNote(
						DbObject,
						noteType.Equals("1") ? "1" : "0");
			}
			else
			{
				if (noteType.Equals("1"))
				{
					note.Category = "1";
				}
				else
				{
					note.Category = "0";
				}

			    note.Save();
			}

			string text;
			provider._noteTexts.TryGetValue(xref, out text);
			if (!string.IsNullOrEmpty(note.Text))
			{
				// TrimEnd with an empty array strips trailing whitespace. "A " plus text "B" gives
				// "A\r\n\r\nB". Text is null when _noteTexts has no entry for the xref.
				note.Text = note.Text.TrimEnd(new char[] { }) + "\r\n\r\n" + text;
            }
            else
			{
				note.Text = text;
			}

			// Child lines run before the single save, so RESN privacy is stored with the text.
			ProcessLines(line, provider);
			provider.FtmDatabase.DbNoteManager.SaveObject(note);
		}

		/// <summary>
		/// Process and embedded note
		/// </summary>
		/// <param name="line">Gedcom line to process</param>
		/// <param name="provider">Data provider</param>
		/// <param name="DbObject">Person, Event or Source object to store note for</param>
		/// <param name="note">Note to override with</param>
		public IDbNote ProcessEmbedded(GedcomLine line, GedcomImportProvider provider, IDbDataObject DbObject, IDbNote note)
		{
			if (line.Tag != IMPORT_GEDCOM.NOTE)
			{
				provider.OnCriticalError();
			}

			// Find or create note
			var notes = DbObject != null ? provider.FtmDatabase.DbNoteManager.GetNotes(DbObject) : null;
			// Embedded notes append to the first existing note of any category and force category
			// "0". Their separator is "\n\n".
			if (notes != null && notes.Count > 0)
			{
				note = notes[0];
			}
			else
			{
				note = provider.FtmDatabase.DbNoteManager.CreateNote(DbObject);
			}

			if (note != null)
			{
				note.Category = "0";
				if (string.IsNullOrEmpty(note.Text))
				{
					note.Text = line.Text;
                }
                else
				{
					note.Text = note.Text + "\n\n" + line.Text;
				}

				// ProcessLine dereferences this.note for RESN, so it must be set before
				// ProcessLines.
				this.note = note;
				ProcessLines(line, provider);
				provider.FtmDatabase.DbNoteManager.SaveObject(note);
			}

			return note;
		}

		/// <summary>
		/// Process a note line
		/// </summary>
		/// <param name="line">Gedcom line to process</param>
		/// <param name="provider">Data provider</param>
		internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider)
		{
			switch (line.Tag)
			{
				case IMPORT_GEDCOM.RESTRICTION:
				case IMPORT_GEDCOM.RESN:
					note.Private = true;
					return true;
				case IMPORT_GEDCOM.SOURCE:
				case IMPORT_GEDCOM.SOUR:
				case IMPORT_GEDCOM.TITLE:
				case IMPORT_GEDCOM.TITL:
				case IMPORT_GEDCOM.REFERENCE:
				case IMPORT_GEDCOM.REFN:
				case IMPORT_GEDCOM.REC_ID_NUMBER:
				case IMPORT_GEDCOM.RIN:
				// These tags are consumed without storing anything.
				case IMPORT_GEDCOM.CHANGE:
				case IMPORT_GEDCOM.CHAN:
					return true;
				default:
					return false;
			}
		}

		#region Public Properties

		public string xref;
		public IDbNote note = null;

		#endregion
	}
}
