using System;
using System.Diagnostics;
using System.IO;
using FTM.Data.DB;

namespace FTM.Import
{
	/// <summary>
	/// Imports media objects, whether as level-0 records, links by xref or embedded OBJE blocks,
	/// into media file records.
	/// </summary>
	internal class GedcomObject : GedcomRecord
	{
		/// <summary>
		/// Process an object
		/// </summary>
		/// <param name="line">Gedcom line to process</param>
		/// <param name="provider">Data provider</param>
		public void Process(GedcomLine line, GedcomImportProvider provider, IDbDataObject DbObject)
		{
			if (!line.IsMedia || line.Level != 0)
			{
				provider.OnCriticalError();
			}

			if (!line.IsXRef && !line.HasXRef)
			{
				provider.LogError(line.LineNum, GedcomErrCode.MediaNoXref);
				return;
			}

			// When the xref lookup misses, TryGetValue resets id to 0, so a failed creation
			// returns 0. Any non-positive ID means there is no media file.
			if (GetMediaFile(line, provider) > 0)
			{
				ProcessLines(line, provider);
				SaveMedia(provider);
				SetAsDefaultImage(line, provider, DbObject);
			}
        }

		/// <summary>
		/// Process an object link
		/// </summary>
		/// <param name="line">Gedcom line to process</param>
		/// <param name="provider">Data provider</param>
		public void ProcessLink(GedcomLine line, GedcomImportProvider provider, IDbDataObject DbObject)
		{
			if (GetMediaFile(line, provider) > 0)
			{
				provider.FtmDatabase.DbMediaLinkManager.AddMediaFile(DbObject, _mediaFile, -1);
				SetAsDefaultImage(line, provider, DbObject);
			}
		}

		/// <summary>
		/// Process an embedded object
		/// </summary>
		/// <param name="line">Gedcom line to process</param>
		/// <param name="provider">Data provider</param>
		public bool ProcessEmbedded(GedcomLine line, GedcomImportProvider provider, IDbDataObject DbObject)
		{
			if (line.Tag != IMPORT_GEDCOM.OBJE
				&& line.Tag != IMPORT_GEDCOM.OBJECT)
			{
				provider.OnCriticalError();
			}

			if (DbObject != null)
			{
				// Each embedded object creates a new media file; there is no xref to share it.
				_mediaFile = provider.FtmDatabase.DbMediaFileManager.CreateMediaFile(DbObject, -1);
			}
			else
			{
				return false;
			}

			if (_mediaFile != null)
			{
				// Only Ancestry imports take the OBJE line text as the file reference; other
				// sources rely on a FILE child.
				if (provider.ImportSource == GedcomSource.Ancestry
					&& !string.IsNullOrEmpty(line.Text))
				{
					_fileReference = line.Text;
				}

				ProcessLines(line, provider);

				// Validation must follow ProcessLines, because a FILE child sets _fileReference.
				if (!ValidateMedia())
				{
					provider.LogError(line.LineNum, GedcomErrCode.InvalidPath);

					// remove invalid object
					provider.FtmDatabase.DbMediaFileManager.RemoveObject(_mediaFile);
					return false;
				}

				SaveMedia(provider);
				SetAsDefaultImage(line, provider, DbObject);
				return true;
			}

			return false;
		}

		private void SetAsDefaultImage(GedcomLine line, GedcomImportProvider provider, IDbDataObject dbo)
		{
			if (_mediaFile == null)
			{
				return;
			}

			// Only a _PHOTO line makes the file the person's preferred image.
			if (line.Tag != IMPORT_GEDCOM._PHOTO)
			{
				return;
			}

			var person = dbo as IDbPerson;
			if (person == null)
			{
				return;
			}

			person.PreferredMediaFileId = _mediaFile.ID;
			var manager = provider.FtmDatabase.DbPersonManager;
			manager.SaveObject(person);
		}

		/// <summary>
		/// Get the media file to process
		/// </summary>
		/// <param name="line">Gedcom line to process</param>
		/// <param name="provider">Data provider</param>
		/// <returns>ID of media file</returns>
		private FileID GetMediaFile(GedcomLine line, GedcomImportProvider provider)
		{
			FileID id = (FileID)(-1);

			// Find corresponding media file database object
			if (!provider._mediaXRefs.TryGetValue(line.XRef, out id))
			{
				// None found, create a new one
				_mediaFile = provider.FtmDatabase.DbMediaFileManager.CreateMediaFile();
				if (_mediaFile != null)
				{
					// Caching xref to ID lets later links to the same xref reuse this record
					// instead of creating duplicates.
					provider._mediaXRefs[line.XRef] = id = (FileID)_mediaFile.ID;
				}
			}
			else
			{
				// Database object already exists for this xref
				_mediaFile = provider.FtmDatabase.DbMediaFileManager.Get((int)id);
			}

			// Return ID of media file
			return id;
		}

		/// <summary>
		/// Determine if file path is valid, i.e. not referencing a remote object
		/// </summary>
		private bool ValidateMedia()
		{
			if (_mediaFile == null)
			{
				return false;
			}

			// validates a url/path
			if (!string.IsNullOrEmpty(_fileReference))
			{
				try
				{
					Uri uri = new Uri(_fileReference, UriKind.RelativeOrAbsolute);
					// Relative paths and file URIs pass; any other absolute scheme is rejected as
					// remote.
					if (uri.IsAbsoluteUri && uri.Scheme != Uri.UriSchemeFile)
					{
						return false;
					}
				}
				catch (UriFormatException eee)
				{
					Trace.Fail(eee.Message);
					// invalid path or URL
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Set all the media file's properties
		/// </summary>
		/// <param name="provider">Data provider</param>
		private void SaveMedia(GedcomImportProvider provider)
		{
			if (_mediaFile != null)
			{
				_mediaFile.Caption = _title;
				// FILE children override the date; otherwise any date set directly by a DATE line
				// stays.
				_mediaFile.FileDate = _date ?? _mediaFile.FileDate;
				_mediaFile.Description = _text;
				_mediaFile.FileName = _fileReference;

				if (!string.IsNullOrEmpty(_photoLocation))
				{
					if (!String.IsNullOrEmpty(_mediaFile.Description))
					{
						_mediaFile.Description += "\r\n\r\n";
					}
					_mediaFile.Description += "Location: " + _photoLocation;
				}

				if (_fileReference != null)
				{
					bool validFile = false;

					// Check for existence of media file 
					if (!File.Exists(_fileReference))
					{
						// A path containing ":\" is taken as a drive path and is not retried
						// relative to the GEDCOM folder. A file not found anywhere keeps its
						// original reference with validFile false.
						if (!_fileReference.Contains(":\\"))
						{
							// try media directory relative to selected gedcom file
							var fi = new FileInfo(provider.FileToImport);
							string fileReference = Path.Combine(fi.DirectoryName, _fileReference);
							if (File.Exists(fileReference))
							{
								_fileReference = fileReference;
								_mediaFile.FileName = _fileReference;
								validFile = true;
							}
						}
					}
					else
					{
						_mediaFile.FileName = _fileReference;
						validFile = true;
					}

					// Files are moved only for gedz imports, and only from inside the import
					// folder, so files elsewhere on disk are never moved.
					if (validFile && provider._isGedzImport && IsInImportFolder(_mediaFile.FileName, provider))
					{
						// Move the file into the tree's media folder
						try
						{
							if (!Directory.Exists(provider.FtmDatabase.MediaDirectory))
							{
								Directory.CreateDirectory(provider.FtmDatabase.MediaDirectory);
							}

							var filePath = Path.Combine(provider.FtmDatabase.MediaDirectory, Path.GetFileName(_mediaFile.FileName));

							var moveFile = true;

							// html files may contain nulls...eliminate them
							if (Path.GetExtension(_mediaFile.FileName).ToLower() == ".htm")
							{
								try
								{
									string html = File.ReadAllText(_mediaFile.FileName);
									if (!string.IsNullOrEmpty(html)
										&& html.IndexOf("\0") > -1)
									{
										html = html.Replace("\0", string.Empty);
										File.WriteAllText(filePath, html);
										moveFile = false;
									}
								}
								catch (Exception)
								{
									// continue if this fails
								}
							}

							if (moveFile)
							{
								// File.Move throws IOException when the destination exists; the
								// catch then leaves FileName pointing at the source.
								File.Move(_mediaFile.FileName, filePath);
							}

							_mediaFile.FileName = filePath;
						}
						catch (IOException)
						{
							// Cannot save copy
						}
					}
				}
				else if (_blob != null)
				{
					FileInfo fi = new FileInfo(provider.DatabaseFilename);
					// The blob is written beside the database file, named after the xref, and
					// replaces any existing file of that name.
					_fileReference = fi.DirectoryName + "\\" + xref;
					if (File.Exists(_fileReference))
					{
						File.Delete(_fileReference);
					}

					FileStream fs = File.Create(_fileReference);
					BinaryWriter bw = new BinaryWriter(fs);

					bw.Write(_blob);
					bw.Close();
					fs.Close();

					_mediaFile.FileName = _fileReference;
				}

				if (string.IsNullOrEmpty(_mediaFile.FileName))
				{
					// A placeholder name is used when no file name was resolved.
					_mediaFile.FileName = "C:\\File Not Found.jpg";
				}

				provider.FtmDatabase.DbMediaFileManager.SaveObject(_mediaFile);
			}
		}

		/// <summary>
		/// Determine whether a media file lies inside the folder of the file being imported
		/// </summary>
		private static bool IsInImportFolder(string path, GedcomImportProvider provider)
		{
			try
			{
				var baseDir = Path.GetFullPath(new FileInfo(provider.FileToImport).DirectoryName);
				// The trailing separator keeps "C:\a\b" from matching "C:\a\bc\x.jpg".
				if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
					baseDir += Path.DirectorySeparatorChar;
				}

				var fullPath = Path.GetFullPath(path);
				return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception)
			{
				// Any path error counts as outside the folder, so the file is not moved.
				return false;
			}
		}

		/// <summary>
		/// Process an media file line
		/// </summary>
		/// <param name="line">Gedcom line to process</param>
		/// <param name="provider">Data provider</param>
		internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider)
		{
			switch (line.Tag)
			{
				case IMPORT_GEDCOM.TITLE:
				case IMPORT_GEDCOM.TITL:
					_title = line.Text;
					return true;
				case IMPORT_GEDCOM.FORM:
					_mediaFormat = line.Text;
					return true;
				case IMPORT_GEDCOM.FILE:
					// A FILE with child lines replaces title, date, text and type with the parsed
					// values; without children only the reference is taken.
					if (line.NumLines > 0)
					{
						GedcomObjectFile ofile = new GedcomObjectFile(line, provider);
						_mediaFormat = ofile.MediaFormat;
						_fileReference = ofile.FileReference;
						_mediaType = ofile.MediaType;
						_title = ofile.Title;
						_date = ofile.Date;
						_text = ofile.Text;
					}
					else
					{
						_fileReference = line.Text;
					}
					return true;
				case IMPORT_GEDCOM.DATE:
				case IMPORT_GEDCOM._DATE:
					if (_mediaFile != null)
					{
						_mediaFile.FileDate = line.Text;
					}
					return true;
				case IMPORT_GEDCOM.PLACE:
				case IMPORT_GEDCOM.PLAC:
					_photoLocation = line.Text;
					return true;
				case IMPORT_GEDCOM.TEXT:
				case IMPORT_GEDCOM._TEXT:
					_text = line.Text;
					return true;
				case IMPORT_GEDCOM.NOTE:
					if (_mediaFile != null)
					{
						provider.ImportNote(line, _mediaFile, null);
					}
					return true;
				case IMPORT_GEDCOM._PRIVATE:
				case IMPORT_GEDCOM._PRIV:
					if (_mediaFile != null)
					{
						_mediaFile.IsPrivate = true;
					}
					return true;
				case IMPORT_GEDCOM.BLOB:
				case IMPORT_GEDCOM.REFERENCE:
				case IMPORT_GEDCOM.REFN:
				case IMPORT_GEDCOM.REC_ID_NUMBER:
				case IMPORT_GEDCOM.RIN:
				case IMPORT_GEDCOM.CHANGE:
				case IMPORT_GEDCOM.CHAN:
					return true;
				default:
					return false;
			}
		}

		#region Public Properties

		public string xref;
		public IDbMediaFile _mediaFile = null;

		#endregion

		#region Private Properties

		private string _mediaFormat;
		private string _mediaType;
		private string _fileReference;
		private string _title;
		private string _date;
		private string _text;
		private byte[] _blob;

		private string _photoLocation;

		#endregion
	}
}
