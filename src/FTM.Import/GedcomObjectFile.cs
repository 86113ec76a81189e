/*
 * Gathers the values under a GEDCOM FILE line for GedcomObject. The constructor takes the line's
 * text as the file reference, then walks the child lines through the inherited ProcessLines, and
 * the caller reads the results back through the read-only properties.
 */
namespace FTM.Import
{
	internal class GedcomObjectFile : GedcomRecord
	{
		#region Public Properties

		public string FileReference
		{
			get { return _fileReference; }
		}

		public string MediaFormat
		{
			get { return _format; }
		}

		public string Title
		{
			get { return _title; }
		}

		public string Date
		{
			get { return _date; }
		}

		public string Text
		{
			get { return _text; }
		}

		public string MediaType
		{
			get { return _type; }
		}

		#endregion

		#region Private/Internal Properties

		private string _fileReference;
		private string _format;
		private string _title;
		private string _date;
		private string _text;
		private string _type;

		#endregion

		#region Constructors

		/// <summary>
		/// Prevent default constructor
		/// </summary>
		private GedcomObjectFile()
		{
		}

		/// <summary>
		/// GEDCOM object file
		/// </summary>
		/// <param name="line">Gedcom line to process</param>
		/// <param name="provider">Data provider</param>
		internal GedcomObjectFile(GedcomLine line, GedcomImportProvider provider)
		{
			if (line.Tag != IMPORT_GEDCOM.FILE)
			{
				provider.OnCriticalError();
			}

			// The line's text is used as the path only when the line has no cross-reference.
			if (!line.IsXRef && !line.HasXRef)
			{
				_fileReference = line.Text;
			}

			ProcessLines(line, provider);
		}

		#endregion

		/// <summary>
		/// Process an object file line
		/// </summary>
		/// <param name="line">Gedcom line to process</param>
		/// <param name="provider">Data provider</param>
		internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider)
		{
			switch (line.Tag)
			{
				case IMPORT_GEDCOM.FORM:
					_format = line.Text;
					// A TYPE that is the only child of FORM sets the media type, and whichever of
					// this and a sibling TYPE line is processed last wins.
					if (line.NumLines == 1 && line.Lines[0].Tag == IMPORT_GEDCOM.TYPE)
					{
						_type = line.Lines[0].Text;
					}
					break;
				case IMPORT_GEDCOM.TITLE:
				case IMPORT_GEDCOM.TITL:
					_title = line.Text;
					break;
				case IMPORT_GEDCOM.DATE:
				case IMPORT_GEDCOM._DATE:
					_date = line.Text;
					break;
				case IMPORT_GEDCOM.TEXT:
				case IMPORT_GEDCOM._TEXT:
					_text = line.Text;
					break;
				case IMPORT_GEDCOM.TYPE:
					_type = line.Text;
					break;
				default:
					provider.LogError(line.LineNum, GedcomErrCode.MediaIgnoreTag, line.Tag);
					break;
			}

			// Returning true for every tag keeps ProcessLines from also logging InvalidTag, so
			// unrecognised tags get only the MediaIgnoreTag entry above.
			return true;
		}
	}
}
