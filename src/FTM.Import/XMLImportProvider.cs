/*
 * Imports an external family-tree file by running an external helper process that writes three
 * intermediate text files: header, people and relationships. The provider reads those files line
 * by line and replays each tagged line as a callback on the XML wrapper. Lookup tables map source
 * IDs and relationship hashes to database IDs. Import creates the wrapper and fact-type map and
 * sets the import source from the file extension. It also owns the temporary directory, which is
 * deleted afterwards. Cleanup releases the wrapper and, after a complete import, repairs
 * relationships in the database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using MyFamily.Shared;
using MyFamily.Shared.Interfaces;
using FTM.Import.FTW.CompoundFile.Storage;
using FTM.Data.DB;
using FTM.Data.DF;
using FTM.Data.NextDB;
using FTM.Shared;
using TaldaTor.Shared.Interfaces;

namespace FTM.Import
{
	public class XMLImportProvider : ImportProvider
	{
		#region Data
		/// <summary>
		/// When true, Import skips the exclusive-open check on the source file.
		/// </summary>
		public bool _ftwOldVersionSecondTry = false;
		internal DateTime				_timeStarted = DateTime.Now;
		private ImExGEDOld.GedCom			_gbApi;				//<-- GedBase API object
		internal XMLWrapper				_gbWrapper;

		internal XMLFactType			_factTypes;				// mapping gedcom facts to db facts
		internal List<string>			_unionFactsProcessed;	// list of raw hash facts processed 
		internal List<string>			_unionFactUsed;			// list of facts pertaining to a relationship
		internal Dictionary<string,MyFamily.Shared.Interfaces.RelationshipNature>	_unionType;				// akin to couple type like marriage
		internal Dictionary<string,TaldaTor.Shared.Interfaces.RelationshipStatus>	_unionStatus;			// like married, divorce
		internal Dictionary<int,int>	_unionPreferred;		// preferred couple per person
		internal Dictionary<string,RelationshipID>	_mrgXRefs;	// map between union hash and db couple id
		internal Dictionary<int, IndID>	_indXRefs;				// map between gedcom person to db person ids
		internal Dictionary<string, RepositoryID>	_repoXRefs; // repository XRefs --> IDs
		internal Dictionary<int, MasterSourceID> _sourceXRefs;
		internal Dictionary<string, SourceID> _sourceCitationHash;		// map between hash representing a citation imported already
		internal Dictionary<string, int> _mediaObjectLookup;

        internal FactTypeID				_nicknameFID = (FactTypeID)(-1);
		/// <summary>
		/// One-entry cache for GetDbPersonId, paired with _lastXmlPersonId.
		/// </summary>
		private IndID					_lastDbPersonId = IndID.NULL;	// for lastXMlPersonId
		private int						_lastXmlPersonId = -1;			// keeps track of the last person readfrom xml
		/// <summary>
		/// One-entry cache for GetDbRelationshipId, paired with _lastDbRelationshipId.
		/// </summary>
		private string					_lastXmlRelationshipHash = null; // keeps track of the last relationship hash looked up
		private RelationshipID			_lastDbRelationshipId = RelationshipID.NULL;	// for lastXmlRelationshipHash
		#endregion

		//////////////////////////////////////////////////////////////////////////////////
		#region Constructor & Destructor
		//////////////////////////////////////////////////////////////////////////////////
		public XMLImportProvider(string filename) : base()
		{
			this.PerformsPreProcessing = true;
			this.FileToImport = filename;
		}
		~XMLImportProvider()
		{
			GC.Collect();
		}
		protected override void Close()
		{
		}
		/// <summary>
		/// The API object is released only together with the wrapper. Relationship fixing runs only
		/// when importComplete is true, so a cancelled or failed import leaves relationships
		/// untouched.
		/// </summary>
		public override void Cleanup(bool importComplete)
		{
			if (_gbWrapper != null)
			{
				_gbWrapper.Cleanup();
				_gbApi?.Cleanup();
				_gbApi = null;
				_gbWrapper = null;
			}
			if (importComplete)
			{
				this.FtmDatabase?.DbRelationshipManager?.FixRelationShips();
			}
		}
		#endregion
		//////////////////////////////////////////////////////////////////////////////////
		#region Critical error/Exceptions
		//////////////////////////////////////////////////////////////////////////////////
		public void OnCriticalError()
		{
			throw new Exception();
		}
		#endregion
		//////////////////////////////////////////////////////////////////////////////////
		#region GEDCOM logging
		//////////////////////////////////////////////////////////////////////////////////

		public void LogError(int lineNum, GedcomErrCode errCode, params object[] args)
		{
			// The message is the formatted line-number and numeric error-code prefix followed by
			// the code-specific text built from args.
			string errStr = String.Format(ImportStrings.GedcomErrorLinePrefix, lineNum, ((int)errCode).ToString()) + GedcomStrings.FormatErrorString(errCode, args);
			WriteLogError(errStr);
		}
		/// <summary>
		/// Hides the base method so that, while NumErrors is still 0, a blank-line-framed heading
		/// is written before the first error. When the log is closed, the base is still called,
		/// with null text.
		/// </summary>
		new private void WriteLogError(string errStr)
		{
			if (this.IsLogOpen)
			{
				if (NumErrors == 0)
				{
					WriteLog();
					WriteLog(ImportStrings.ImportContainsErrors);
					WriteLog();
				}
				base.WriteLogError(errStr);
			}
			else
			{
				base.WriteLogError(null);
			}
		}
		public void LogError(int lineNum, GedcomErrCode errCode)
		{
			LogError(lineNum, errCode, null);
		}
		#endregion
		//////////////////////////////////////////////////////////////////////////////////
		#region Import
		//////////////////////////////////////////////////////////////////////////////////
		protected override bool InitializeImport()
		{
			NotifyImportInitialized(GetImportPreviewInfo());
			return (true);
		}
		public override ImportPreviewInfo GetImportPreviewInfo()
		{
			var importPreviewInfo = new ImportPreviewInfo();

			// Each label has the form key||caption|count, starting at count 0, for example
			// "inds||Individuals|0".
			importPreviewInfo.Title = this.ImportMode == ImportMode.Merge? ImportStrings.MergeTitle : ImportStrings.ImportTitle;
			var labels = new List<string>(5);
			labels.Add("inds||" + ImportStrings.LabelIndividuals + "|0");
			labels.Add("fams||" + ImportStrings.LabelFamilies + "|0");
			importPreviewInfo.Labels = labels.ToArray();
			return (importPreviewInfo);
		}
		public override ImportSummaryInfo GetImportSummaryInfo()
		{
			string importFile = this.FileToImport;
			return new ImportSummaryInfo(importFile, this.DatabaseFilename, this.LogFilename, NumInds, NumFamilies, NumMedia, NumSources, NumRecords, NumErrors, ImportTime, ImportTimeSpan);
		}
		protected override bool Import()
		{
			bool importComplete = true;

			// Opening with FileShare.None fails with an IOException if another process holds the
			// file open. The message then becomes the critical error and the import stops before
			// anything is read.
			if (_ftwOldVersionSecondTry == false)
			{

				try
				{
					FileStream fs =  File.Open(this.FileToImport, FileMode.Open, FileAccess.Read, FileShare.None);
					fs.Close();
					fs.Dispose();
				}
                catch (IOException e)
				{
					this.CriticalError = e.Message;
					return false;
				}
			}
			if (IsLogOpen)
			{
				WriteLog(ImportStrings.ImportTitle);
				WriteLog();
				WriteLog(String.Format(ImportStrings.ImportSummaryFile, this.FileToImport));
			}

			_factTypes = new XMLFactType(FtmDatabase);
			try
			{
				_gbWrapper = new XMLWrapper();
				_gbWrapper.Initialize(this);

				var fi = new FileInfo(this.FileToImport);
				// Extensions not listed leave ImportSource at its existing value.
				switch (fi.Extension.ToUpper())
				{
					case ".FTW":
					case ".FBK":
						this.ImportSource = ImportSource.FtmOld;
						break;
					case ".LEG":
					case ".FDB":
						this.ImportSource = ImportSource.Legacy;
						break;
					case ".TMG":
					case ".PJC":
						this.ImportSource = ImportSource.TMG;
						break;
					case ".PAF":
						this.ImportSource = ImportSource.PAF;
						break;
					case ".UDS":
						this.ImportSource = ImportSource.Generations;
						break;
				}

				// The directory name combines the source file's stem, "_import_" and a
				// to-the-second timestamp, so each run gets its own directory.
				string guid = $"{Path.GetFileNameWithoutExtension(FileToImport)}_import_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}";
				string fullPath = Path.Combine(FileUtils.TempDirectory, guid);
				Directory.CreateDirectory(fullPath);
				try
				{
					string strHeaderFileName = Path.Combine(fullPath, "header.ftmx");
					string strFileName = Path.Combine(fullPath, "people.ftmx");
					string strLinkageFileName = Path.Combine(fullPath, "rels.ftmx");

					// create preprocessed file
					ProcessStartInfo startInfo = new ProcessStartInfo("ImportHelper.exe");
					// Each of the four paths is quoted so that paths containing spaces reach the
					// helper as single arguments.
					startInfo.Arguments = string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\"", FileToImport, strHeaderFileName, strFileName, strLinkageFileName);
					startInfo.UseShellExecute = false;
					startInfo.WindowStyle = ProcessWindowStyle.Hidden;
					startInfo.CreateNoWindow = true;
					Process proc = Process.Start(startInfo);
					// The intermediate files are read only after the helper exits, so the files
					// must be complete before parsing starts.
					proc.WaitForExit();

					//go for header
					this.ReadFromPreProcessedHeader(strHeaderFileName);
					//go for people
					this.ReadFromPreProcessedFile(strFileName);
					//go for Linkage
					this.ReadFromPreProcessedFile(strLinkageFileName);
					((ImExGEDOld.IImportGedCom)this._gbWrapper).OnCompletion();
				}
				catch (Exception e)
				{
					throw e; // all the other exceptions
				}
				finally
				{
					// Cleanup
					try
					{
						// The whole temporary directory is removed recursively even when reading
						// failed. A failure to delete is ignored so it cannot replace the import's
						// own outcome.
						Directory.Delete(fullPath, true);
					}
					catch
					{
						// we don't care
					}
				}
			}
			catch (AccessViolationException)
			{
				importComplete = false;
				if (!this.IsCancelling)
				{
					this.CriticalError = ImportStrings.ImportUnknownErrorRestart;
					return false;
				}
			}
			catch (Exception)
			{
				importComplete = false;
				if (!this.IsCancelling)
				{
					this.CriticalError = ImportStrings.ImportUnknownErrorRestart;
					return false;
				}
			}
			NotifyImportCompleted(GetImportSummaryInfo());
			return (importComplete);
		}

		#endregion

		// we are loading info from the pre-processed intermediate file
		// this is called separately for header, people file
		// and linkage file
		#region XML Preprocessor read info
		private bool ReadFromPreProcessedHeader(string fileToRead)
		{
			// A missing intermediate file returns false without raising an error.
			if (!File.Exists(fileToRead))
			{
				return false;
			}
			bool parsingComplete = false;

			int bufferSize = 4096; // Read the file with a 4kb chunk size. ReadLine without buffersize parameter reads one character at a time which was considered too slow.
			using (var sr = new StreamReader(fileToRead, Encoding.Default, true, bufferSize))
			{
				string line = null;
				while ((line = sr.ReadLine()) != null)
				{
					// Fields are separated by "::--::", and lines with fewer than two fields are
					// skipped.
					string[] words = line.Split(new string[] { "::--::" }, StringSplitOptions.None);
					if (words.Length >= 2)
					{
						string tag = words[0];
						// A line "onc::--::1" marks the file as completely written and is what
						// makes the method return true.
						if (tag == "onc" && words[1] == "1")
							parsingComplete = true;
						else if (tag == "onh")
						{
							this._gbWrapper.UpdateCounts(ConverStringToInt(words[1], 0), ConverStringToInt(words[2], 0), ConverStringToInt(words[3], 0), ConverStringToInt(words[4], 0));
						}
						else if (tag == "onex")
						{
							// The helper's error kind is turned back into an exception here.
							// "ave", "ioe" and "uae" map to specific types, any other kind becomes
							// a plain Exception, and the message comes from the third field.
							if (words[1] == "ave")
								throw new AccessViolationException(words[2]);
							else if (words[1] == "ioe")
								throw new IOException(words[2]);
							else if (words[1] == "uae")
								throw new UnauthorizedAccessException(words[2]);
							else
								throw new Exception(words[2]);
						}
					}
				}
			}
			return parsingComplete;
		}
		private bool ReadFromPreProcessedFile(string fileToRead)
		{
			if (!File.Exists(fileToRead))
			{
				return false;
			}
			bool parsingComplete = false;
			var wrapper = this._gbWrapper as ImExGEDOld.IImportGedCom;
			int bufferSize = 4096; // Read the file with a 4kb chunk size. ReadLine without buffersize parameter reads one character at a time which was considered too slow.
			using (var sr = new StreamReader(fileToRead, Encoding.Default, true, bufferSize))
			{
				string line = null;
				while ((line = sr.ReadLine()) != null)
				{
					// For example, "onp::--::12::--::3::--::A::--::" splits into five fields and
					// calls OnPersona(12, 3, "A", null), because an empty field becomes the
					// default.
					string[] words = line.Split(new string[] { "::--::" }, StringSplitOptions.None);
					if (words.Length >= 2)
					{
						string tag = words[0];
						// match the tags with refernce to onper in wrapper
						if (tag == "onc" )
						{
							if (words[1] == "1")
								parsingComplete = true;
						}
						else if (tag == "onp")
						{
							wrapper.OnPersona(ConverStringToInt(words[1], 0), ConverStringToInt(words[2], 0), ConverStringToString(words[3], null), ConverStringToString(words[4], null));
						}
						else if (tag == "onr")
						{
							wrapper.OnRelationship(ConverStringToInt(words[1], 0), ConverStringToString(words[2], null), ConverStringToInt(words[3], 0), ConverStringToInt(words[4], 0), ConverStringToString(words[5], null), ConverStringToString(words[6], null));
						}
						else if (tag == "ond")
						{
							wrapper.OnData(ConverStringToInt(words[1], 0), ConverStringToString(words[2], null), ConverStringToString(words[3], null), ConverStringToString(words[4], null));
						}

					}
				}
			}
			return parsingComplete;
		}
		/// <summary>
		/// An empty or null field gives defaultValue. Any other text is trimmed and parsed, so
		/// non-numeric text makes Convert.ToInt32 throw FormatException.
		/// </summary>
		int ConverStringToInt(string s, int defaultValue)
		{
			Int32 result = defaultValue;
			if (!string.IsNullOrEmpty(s))
			{
				s = s.Trim();
				result = Convert.ToInt32(s);
			}
			return result;
		}
		string ConverStringToString(string s, string defaultValue)
		{
			if (!string.IsNullOrEmpty(s))
			{
				return s;
			}
			return defaultValue;
		}
		#endregion

		/// <summary>
		/// Builds a key that does not depend on argument order by putting the smaller ID first: (7,
		/// 3) and (3, 7) both give "3|7".
		/// </summary>
		internal string GenerateUnionXref(int nPID, int nRID)
		{
			if (nPID > nRID)
			{
				return $"{nRID.ToString()}|{nPID.ToString()}";
			}
			return $"{nPID.ToString()}|{nRID.ToString()}";
		}

		/// <summary>
		/// Checks the one-entry cache first and uses it only when the cached database ID is
		/// positive, then falls back to _indXRefs, which must already be assigned. A hit refreshes
		/// the cache and a miss clears it, so consecutive lookups for the same person skip the
		/// dictionary.
		/// </summary>
		internal bool GetDbPersonId(int id, out IndID dbid)
		{
			dbid = IndID.NULL;

			if ((id == _lastXmlPersonId) && ((int)_lastDbPersonId > 0))
			{
				dbid = _lastDbPersonId;
				return true;
			}
			if (_indXRefs.TryGetValue(id, out dbid))
			{
				_lastXmlPersonId = id;
				_lastDbPersonId = dbid;
				return true;
			}
			
			_lastXmlPersonId = -1;
			_lastDbPersonId = IndID.NULL;
			return false; 
		}
		/// <summary>
		/// Works like GetDbPersonId but is keyed by a relationship hash through _mrgXRefs. A miss
		/// resets the cached hash to null.
		/// </summary>
		internal bool GetDbRelationshipId(string hash, out RelationshipID dbid)
		{
			dbid = RelationshipID.NULL;
			if ((hash == _lastXmlRelationshipHash) && ((int)_lastDbRelationshipId) > 0)
			{
				dbid = _lastDbRelationshipId;
				return true;
			}
			if (_mrgXRefs.TryGetValue(hash, out dbid))
			{
				_lastXmlRelationshipHash = hash;
				_lastDbRelationshipId = dbid;
				return true;
			}
			
			_lastXmlRelationshipHash = null;
			_lastDbRelationshipId = RelationshipID.NULL;
			return false;
		}
	}
}
