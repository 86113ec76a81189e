/*
 * Imports one media object element and links it to a database object such as a person or fact.
 * Process reads the file, name and description children. GetFile resolves the file path and reuses
 * a media record already made for the same full path through the provider's shared lookup.
 * Otherwise it creates a record and copies the file into a folder named after the database plus "
 * Media" beside it. The caption and description are then saved, and a person without a preferred
 * media file gets this one.
 */
using System;
using System.Diagnostics;
using System.Data.OleDb;
using System.IO;
using System.Xml;

using FTM.Data;
using FTM.Data.DB;
using FTM.Shared;
using TaldaTor.Shared.Interfaces;

namespace FTM.Import
{
	internal class XMLParseObject
	{
		private XMLImportProvider _importProvider = null;
		private XmlNode _node = null;
		private IDbDataObject _dbo = null;
		private IDbMediaFile _mediaFile = null;
		private string _objectType = null;

		public XMLParseObject(XMLImportProvider importProvider, IDbDataObject dbObject, XmlNode node) 
		{
			_importProvider = importProvider;
			_node = node;
			_dbo = dbObject;

			XmlAttribute objTypeAttr = node.Attributes["type"];
			if(objTypeAttr != null)
			{
				_objectType = objTypeAttr.Value;
			}

			Process();
		}

		private void Process()
		{
			XmlNode node = _node.FirstChild;
			string name = null;
			string descr = null;

			while(node != null)
			{
				switch(node.Name)
				{
					case "file":
						GetFile(node);
						break;
					case "name":
						name = node.InnerText;
						break;
					case "description":
						descr = node.InnerText;
						break;
				}

				node = node.NextSibling;
			}

			// _mediaFile stays null when there is no file child, when its text is empty, or for a
			// Reunion fact, so nothing is saved then.
			if(_mediaFile != null)
			{
				_mediaFile.Caption = name;
				_mediaFile.Description = descr;
				_importProvider.FtmDatabase.DbMediaFileManager.SaveObject(_mediaFile);


				IDbPerson person = _dbo as IDbPerson;
				// A PreferredMediaFileId below 1 means none is set, so the first media object met
				// for a person becomes its preferred one.
				if(person != null && person.PreferredMediaFileId < 1)
				{
					person.PreferredMediaFileId = _mediaFile.ID;
					_importProvider.FtmDatabase.DbPersonManager.SaveObject(person);
				}
			}
		}

		private void GetFile(XmlNode fileNode)
		{
			if(fileNode == null || fileNode.Name != "file" || string.IsNullOrEmpty(fileNode.InnerText)) return;

			string filename = fileNode.InnerText;

			bool fileExists = File.Exists(filename);

			// A leading '!' is stripped and the path retried; taking this branch skips the
			// relative-path attempt below.
			if(!fileExists && filename[0] == '!') 
			{
				filename = filename.Substring(1);
				fileExists = File.Exists(filename);
			}
			else
			{
				// Paths without the drive colon character are retried relative to the folder of
				// the XML file being imported, e.g. img/a.jpg read from folder x becomes
				// x/img/a.jpg.
				if(!fileExists && filename.IndexOf(BaseImportProvider.DriveColonChar) == -1) 
				{
					// could be a relative path, use the xml file as the origin
					filename = Path.Combine(Path.GetDirectoryName(_importProvider.FileToImport), filename);
					fileExists = File.Exists(filename);
				}
			}

			// Reunion and TMG imports remove their source files after copying, but DeleteTempFile
			// only removes temp-folder files created after the import started.
			bool deleteTmpFilesOnImport = _importProvider.ImportSource == ImportSource.Reunion || _importProvider.ImportSource == ImportSource.TMG;

			if(fileExists)
			{
				filename = Path.GetFullPath(filename);

				if(_importProvider.ImportSource == ImportSource.Reunion && _dbo is IDbFact)
				{
					// special delete for Reunion processing!
					DeleteTempFile(filename);
					return;
				}

				int mid;
				// The key is the lowercased full path, so one file referenced with different case
				// or relative form maps to one media record, which is then only linked to this
				// object.
				if(_importProvider._mediaObjectLookup.TryGetValue(filename.ToLower(), out mid))
				{
					this._mediaFile = _importProvider.FtmDatabase.DbMediaFileManager.Get(mid);
					_importProvider.FtmDatabase.DbMediaLinkManager.AddMediaFile(_dbo, _mediaFile, -1);
				}
				else
				{
					this._mediaFile = _importProvider.FtmDatabase.DbMediaFileManager.CreateMediaFile(_dbo, -1);
					_importProvider._mediaObjectLookup.Add(filename.ToLower(), this._mediaFile.ID);

					// copy the object to the media folder...
					string destFolder = Path.Combine(Path.GetDirectoryName(_importProvider.DatabaseFilename),
						Path.GetFileNameWithoutExtension(_importProvider.DatabaseFilename) + " Media");
					if(!Directory.Exists(destFolder))
					{
						Directory.CreateDirectory(destFolder);
					}

					string filenameOnly = Path.GetFileNameWithoutExtension(filename);
					string extension = Path.GetExtension(filename);

					// ensure the destination filename is unique...
					string destFilename = Path.Combine(destFolder, filenameOnly + extension);
					bool exists = File.Exists(destFilename);
					int idx = 0;
					while(exists)
					{
						// Name clashes get a four-digit counter: with a.jpg and a_0001.jpg
						// present, the copy becomes a_0002.jpg.
						destFilename = Path.Combine(destFolder, String.Format("{0}_{1:0000}{2}", filenameOnly, ++idx, extension));
						exists = File.Exists(destFilename);
					}

					try
					{
						File.Copy(filename, destFilename, true);

						if(deleteTmpFilesOnImport)
						{
							DeleteTempFile(filename);
						}

						_importProvider.NotifyIncrementedMedia();
					}
					catch(System.IO.IOException) { destFilename = null; }

					// After an IOException during the copy, the record keeps the source path;
					// otherwise it holds "~", a backslash and the copied file's name.
					this._mediaFile.FileName = destFilename == null ? filename : "~" + BaseImportProvider.BackslashString + Path.GetFileName(destFilename);
				}
			}
			else
			{
				// A missing file still gets a media record holding the raw text from the XML,
				// except for Reunion facts.
				if(!(_importProvider.ImportSource == ImportSource.Reunion && _dbo is IDbFact))
				{
					this._mediaFile = _importProvider.FtmDatabase.DbMediaFileManager.CreateMediaFile(_dbo, -1);
					this._mediaFile.FileName = fileNode.InnerText;
				}
			}
		}

		void DeleteTempFile(string file)
		{
			// Both checks must hold: the file was created after _timeStarted, and its path starts
			// with the system temp path, ignoring case.
			if(File.GetCreationTime(file).CompareTo(_importProvider._timeStarted) > 0 
				&& file.IndexOf(Path.GetTempPath(), 0, StringComparison.InvariantCultureIgnoreCase) == 0)
			{
				try
				{
					File.Delete(file);
				}
				catch(System.IO.IOException) {}
			}
		}
	}
}
