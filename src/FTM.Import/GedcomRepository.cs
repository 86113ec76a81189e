using System;
using FTM.Data.DB;

namespace FTM.Import
{
	internal class GedcomRepository : GedcomRecord
	{
		#region Public Properties

		public string _xref;
		public IDbRepository _repository = null;

		public string CallNumber
		{
			get { return _callNumber; }
		}

		public string MediaType
		{
			get { return _mediaType; }
		}

		public string Note
		{
			get { return _note;}
		}

		public IDbRepository Repository
		{
			get { return _repository; }
		}

		#endregion

		#region Private Properties

		private string _callNumber;
		private string _mediaType;
		private string _note;

		#endregion

		/// <summary>
		/// Process a repository
		/// </summary>
		/// <param name="line">Gedcom line to process</param>
		/// <param name="provider">Data provider</param>
		public void Process(GedcomLine line, GedcomImportProvider provider)
		{
			if (!line.IsRepo)
			{
				provider.OnCriticalError();
			}

			// A repository without a cross-reference is logged and skipped, leaving _xref and
			// _repository unset.
			if (!line.IsXRef && !line.HasXRef)
			{
				provider.LogError(line.LineNum, GedcomErrCode.RepoNoXRef);
				return;
			}

			_xref = line.XRef;
			// GetRepositoryID also sets _repository. Only the level-0 definition applies its
			// subordinate lines and saves. A deeper reference just registers or creates the
			// repository.
			if (GetRepositoryID(line.XRef, provider) > 0)
			{
				if (line.Level == 0)
				{
					// Save the repository
					ProcessLines(line, provider);
					provider.FtmDatabase.DbRepositoryManager.SaveObject(_repository);
				}
			}

		}

		/// <summary>
		/// Process a citation
		/// </summary>
		/// <param name="line">Gedcom line to process</param>
		/// <param name="provider">Data provider</param>
		public void ProcessCitation(GedcomLine line, GedcomImportProvider provider)
		{
			// With an empty xref, _repository is left as it was, and the fallbacks below may
			// create one from the note or the media type.
			GetRepositoryID(line.XRef, provider);
			ProcessLines(line, provider);

			// If no repo and we're importing from a non-FT source, create a new repo from the note or media type
			if (provider.ImportSource != GedcomSource.Ancestry)
			{
				if (_repository == null
					&& !string.IsNullOrEmpty(_note))
				{
					// The lower-cased note is the key in _repoXRefs, so citations whose notes
					// differ only in case share one repository.
					GetRepositoryID(_note.ToLower(), provider);
					if (_repository != null)
					{
						_repository.Name = _note;
						provider.FtmDatabase.DbRepositoryManager.SaveObject(_repository);
					}
				}
				// The media type is tried only when the note produced no repository.
				if (_repository == null
					&& !string.IsNullOrEmpty(_mediaType))
				{
					GetRepositoryID(_mediaType.ToLower(), provider);
					if (_repository != null)
					{
						_repository.Name = _mediaType;
						provider.FtmDatabase.DbRepositoryManager.SaveObject(_repository);
					}
				}
			}
		}

		/// <summary>
		/// Get the database ID of the repository we're currently processing
		/// </summary>
		/// <param name="xref">Xref string of repository</param>
		/// <param name="provider">Data provider</param>
		/// <returns>ID of database object</returns>
		private RepositoryID GetRepositoryID(string xref, GedcomImportProvider provider)
		{
			// Assume an invalid ID
			RepositoryID id = (RepositoryID)(-1);
			if (string.IsNullOrEmpty(xref))
			{
				return id;
			}

			// Find corresponding repository database object
			if (!provider._repoXRefs.TryGetValue(xref, out id))
			{
				// None found, create a new one
				_repository = provider.FtmDatabase.DbRepositoryManager.CreateRepository();
				if (_repository != null)
				{
					// The new repository is registered under this key so later references reuse
					// it.
					provider._repoXRefs[xref] = id = (RepositoryID)_repository.ID;
				}
			}
			else
			{
				// Database object already exists for this xref
				_repository = provider.FtmDatabase.DbRepositoryManager.Get((int)id);
			}

			// Return ID of repository
			return id;
		}

		/// <summary>
		/// Process a repository line
		/// </summary>
		/// <param name="line">Gedcom line to process</param>
		/// <param name="provider">Data provider</param>
		internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider)
		{
			switch (line.Tag)
			{
				case IMPORT_GEDCOM.NAME:
					_repository.Name = line.Text;
					return true;
				case IMPORT_GEDCOM.EMAIL:
				case IMPORT_GEDCOM.EMAI:
					_repository.Email = line.Text;
					return true;
				case IMPORT_GEDCOM.ADDRESS:
				case IMPORT_GEDCOM.ADDR:
					var addr = new GedcomAddress(line, provider, null);
					_repository.Address = addr.ToString();
					return true;
				case IMPORT_GEDCOM.PHONE:
				case IMPORT_GEDCOM.PHON:
					// Repeated phone lines are joined with CRLF, e.g. "555" then "556" gives
					// "555\r\n556".
					_repository.Phone += (!string.IsNullOrEmpty(_repository.Phone) ? "\r\n" : "") + line.Text;
					return true;
				case IMPORT_GEDCOM.NOTE:
					// A note pointer resolves to text collected in _noteTexts. An unknown pointer
					// falls back to the line's own text.
					if (line.HasXRef
						&& provider._noteTexts.ContainsKey(line.XRef))
					{
						_note = provider._noteTexts[line.XRef];
						return true;
					}

					_note = line.Text;
					return true;
				case IMPORT_GEDCOM.CALL_NUMBER:
				case IMPORT_GEDCOM.CALN:
					_callNumber = line.Text;
					// MEDI counts only when it is the sole child of the call number.
					if (line.NumLines == 1 && line.Lines[0].Tag == IMPORT_GEDCOM.MEDI)
					{
						_mediaType = line.Lines[0].Text;
					}
					return true;
				case IMPORT_GEDCOM.REFERENCE:
				case IMPORT_GEDCOM.REFN:
				case IMPORT_GEDCOM.REC_ID_NUMBER:
				case IMPORT_GEDCOM.RIN:
				case IMPORT_GEDCOM.CHANGE:
				case IMPORT_GEDCOM.CHAN:
					// These tags are accepted and discarded, so they are not logged as invalid.
					return true;
				default:
					// False lets ProcessLines log InvalidTag unless the tag starts with an
					// underscore.
					return false;
			}
		}
	}
}
