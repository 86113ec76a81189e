/*
 * Converts one compound-file family tree database into the open target database as sources,
 * repositories, people, relationships, media, notes and books. OpenFTWFile opens the storage once
 * and parses its GENERAL.DB stream into db. Import then locates the IND.DB, AUX.DB and (for newer
 * files) SOURCE.NDX streams and runs in a fixed order: master sources, then fact-type maps, then
 * individuals, then marriages, then books. The individual pass fills the lookup dictionaries that
 * the marriage and book passes read, so that order must be kept. Close releases the streams and
 * restores the global day-before-month date setting that Import changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using FTM.Data.CommandDescription;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Objects;
using FTM.Import.FTW;
using FTM.Import.FTW.CompoundFile.Storage;
using FTM.Shared;
using FTM.Shared.Controls.ImageProcessing;
using TaldaTor.Shared.Interfaces;
using MyFamily.Shared;
using MyFamily.Shared.Interfaces;
using FactClass = TaldaTor.Shared.Interfaces.FactTypeInfo;
using SharedFTMSecure;


namespace FTM.Import
{
	/// <summary>
	/// Import provider for one file. The lookup fields below are filled during Import and live only
	/// for that run.
	/// </summary>
	public class FTWImportProvider : ImportProvider
	{
		/// <summary>
		/// Parsed GENERAL.DB data. It stays null when the stream is absent or cut short, and Close
		/// sets it back to null.
		/// </summary>
		private Db db;
		/// <summary>
		/// FTW marriage indexes gathered during the individual pass, each listed once, in the order
		/// first seen. The family pass creates one relationship per entry.
		/// </summary>
		private List<uint> mrglist;
		private IBaseStorageWrapper iStorageWrapper;
		/// <summary>
		/// Used by the height and weight converters to choose metric or imperial text.
		/// </summary>
		internal RegionInfo regionInfo;
		/// <summary>
		/// Maps an individual field code to the target fact type. CreateDbFactTypeMapping builds
		/// it, and Import adds custom types to it when a code has no mapping.
		/// </summary>
		internal Dictionary<FIELDCODE, IDbFactType> indFactTypeDictionary;
		internal Dictionary<FIELDCODE, IDbFactType> mrgFactTypeDictionary;
		/// <summary>
		/// FTW individual index (starting at 1) mapped to the new person ID. Skipped records have
		/// no entry, so marriages and books that point to them find nobody.
		/// </summary>
		internal Dictionary<uint, PersonID> FTWtoFTMindDictionary;
		/// <summary>
		/// Person ID mapped to the FTW marriage index of that person's first preferred marriage.
		/// </summary>
		internal Dictionary<int, uint> preferredMrgLookup;
		/// <summary>
		/// Keyed by GetChildParentHash, for example "12|5". Only the first parentage record for a
		/// child and marriage pair is kept.
		/// </summary>
		internal Dictionary<string, IndParentage> childToParentStatus;
		/// <summary>
		/// Lower-cased source location mapped to its repository, so locations that differ only in
		/// case share one repository.
		/// </summary>
		internal Dictionary<string, RepositoryID> repoLookup;
		internal Dictionary<uint, int> masterSourceLookup;
		/// <summary>
		/// DuplicateSourceHash mapped to the first citation created with that hash.
		/// citationLookupWithImages extends the same key with the sorted attachment file IDs.
		/// </summary>
		internal Dictionary<string, int> citationLookup;
		internal Dictionary<string, int> citationLookupWithImages;
		/// <summary>
		/// Lower-cased scrapbook category mapped to its tag ID, so categories that differ only in
		/// case share one tag.
		/// </summary>
		internal Dictionary<string, int> mediaTagLookup;
		/// <summary>
		/// Set by dateAuth_ParseFailure while ParseDate runs. Every caller clears it just before
		/// parsing and reads it just after.
		/// </summary>
		private bool _dateParseFailed;
		/// <summary>
		/// Set before the open is tried, so a failed open is not retried and Close does not make
		/// the file openable again.
		/// </summary>
		private bool _alreadyOpened;
		private TaldaTor.Shared.DateAuthority _dateAuth;
		/// <summary>
		/// Time stamped onto each new media file. CreateBitmap and CreateJ2K update it after each
		/// file they write.
		/// </summary>
		private DateTime _lastMediaModifiedTime = DateTime.UtcNow;
		/// <summary>
		/// The global setting as it was when the provider was built. Import forces the global to
		/// false, and Close writes this value back.
		/// </summary>
		private bool _dayBeforeMonth = TaldaTor.Shared.DateAuthority.DayBeforeMonth;

		/// <summary>
		/// Labels are compared upper-cased in CreateDbFactTypeMapping and added with
		/// Dictionary.Add, so they must stay distinct regardless of case.
		/// </summary>
		internal FactTypeMapEntry[] factTypeMap = new FactTypeMapEntry[]
		{
			new FactTypeMapEntry("Adoption", FactTypeID.Adoption),
			new FactTypeMapEntry("Baptism", FactTypeID.Baptism),
			new FactTypeMapEntry("Baptism (LDS)", FactTypeID.BaptismLDS),
			new FactTypeMapEntry("Bar Mitzvah", FactTypeID.BarMitzvah),
			new FactTypeMapEntry("Bat Mitzvah", FactTypeID.BatMitzvah),
			new FactTypeMapEntry("Blessing", FactTypeID.Blessing),
			new FactTypeMapEntry("Born", FactTypeID.Born),
			new FactTypeMapEntry("Burial", FactTypeID.Burial),
			new FactTypeMapEntry("Caste", FactTypeID.Caste),
			new FactTypeMapEntry("Census", FactTypeID.Census),
			new FactTypeMapEntry("Christening", FactTypeID.Christening),
			new FactTypeMapEntry("Confirmation", FactTypeID.Confirmation),
			new FactTypeMapEntry("Confirmation (LDS)", FactTypeID.ConfirmationLDS),
			new FactTypeMapEntry("Cremation", FactTypeID.Cremation),
			new FactTypeMapEntry("Degree", FactTypeID.Degree),
			new FactTypeMapEntry("Died", FactTypeID.Died),
			new FactTypeMapEntry("Education", FactTypeID.Education),
			new FactTypeMapEntry("Elected", FactTypeID.Elected),
			new FactTypeMapEntry("Emigration", FactTypeID.Emigration),
			new FactTypeMapEntry("Endowment (LDS)", FactTypeID.EndowmentLDS),
			new FactTypeMapEntry("Excommunicated", FactTypeID.Excommunicated),
			new FactTypeMapEntry("First Communion", FactTypeID.FirstCommunion),
			new FactTypeMapEntry("Graduation", FactTypeID.Graduation),
			new FactTypeMapEntry("Immigration", FactTypeID.Immigration),
			new FactTypeMapEntry("Military service", FactTypeID.MilitaryService),
			new FactTypeMapEntry("Mission (LDS)", FactTypeID.MissionLDS),
			new FactTypeMapEntry("Name", FactTypeID.Name),
			new FactTypeMapEntry("Namesake", FactTypeID.Namesake),
			new FactTypeMapEntry("Nationality", FactTypeID.Nationality),
			new FactTypeMapEntry("Naturalization", FactTypeID.Naturalization),
			new FactTypeMapEntry("Occupation", FactTypeID.Occupation),
			new FactTypeMapEntry("Ordination", FactTypeID.Ordination),
			new FactTypeMapEntry("Probate", FactTypeID.Probate),
			new FactTypeMapEntry("Property", FactTypeID.Property),
			new FactTypeMapEntry("Religion", FactTypeID.Religion),
			new FactTypeMapEntry("Residence", FactTypeID.Residence),
			new FactTypeMapEntry("Retirement", FactTypeID.Retirement),
			new FactTypeMapEntry("Sealed to parents (LDS)", FactTypeID.SealedToParentsLDS),
			new FactTypeMapEntry("Social Security Number", FactTypeID.SocialSecurityNumber),
			new FactTypeMapEntry("Will", FactTypeID.Will),
			new FactTypeMapEntry("Annulment", FactTypeID.Annulment),
			new FactTypeMapEntry("Divorce", FactTypeID.Divorce),
			new FactTypeMapEntry("Divorce Filed", FactTypeID.DivorceFiled),
			new FactTypeMapEntry("Engagement", FactTypeID.Engagement),
			new FactTypeMapEntry("Marriage", FactTypeID.Marriage),
			new FactTypeMapEntry("Marriage bann", FactTypeID.MarriageBann),
			new FactTypeMapEntry("Marriage contract", FactTypeID.MarriageContract),
			new FactTypeMapEntry("Marriage license", FactTypeID.MarriageLicense),
			new FactTypeMapEntry("Marriage settlement", FactTypeID.MarriageSettlement),
			new FactTypeMapEntry("Sealed to spouse (LDS)", FactTypeID.SealedToSpouseLDS),
			new FactTypeMapEntry("Separation", FactTypeID.Separation),
			new FactTypeMapEntry("FamilySearchID", FactTypeID.FamilySearchID)
		};

		/// <summary>
		/// Citation attachment file path mapped to the media file already made from it, so one
		/// attached file gives one media record shared by many citations.
		/// </summary>
		private Dictionary<string, IDbMediaFile> _sourceBitmaps = new Dictionary<string, IDbMediaFile>(1000);
		/// <summary>
		/// GetScrapbookImageHash key mapped to the media file ID, so identical scrapbook items
		/// become one media file linked to many owners.
		/// </summary>
		private Dictionary<string, int> mediaFileLookup = new Dictionary<string, int>();

		/// <summary>
		/// Initializes a new instance of the FTWImportProvider class
		/// </summary>
		/// <param name="filename">The file to import from</param>
		public FTWImportProvider(string filename)
		{
			// Import reports the preprocessing total through NotifyPreProcessCompleted before it
			// starts counting records.
			PerformsPreProcessing = true;
			FileToImport = filename;
			regionInfo = RegionInfo.CurrentRegion; // the region of the current culture; also under the invariant culture, which has no region name
		}

		/// <summary>
		/// Opens the file on first use. Returns true when the compound storage opened, even if no
		/// GENERAL.DB stream was found.
		/// </summary>
		public bool IsFileOpened()
		{
			OpenFTWFile();
			return (iStorageWrapper != null && iStorageWrapper.Storage != null);
		}

		/// <summary>
		/// Returns false whenever GENERAL.DB could not be read into db, so a non-compound or
		/// truncated file is reported as unsupported.
		/// </summary>
		public bool IsSupportedVersion()
		{
			OpenFTWFile();
			if (db == null)
				return (false);
			return (db.IsFTWVersion16() || db.IsFTWVersion2006());
		}

		/// <summary>
		/// Reads the whole GENERAL.DB stream into memory and builds db from it. An
		/// EndOfStreamException leaves db null, and other exceptions propagate to the caller.
		/// </summary>
		private void OpenFTWFile()
		{
			if (_alreadyOpened)
				return;

			// open FTW file first
			_alreadyOpened = true;
			iStorageWrapper = new IStorageWrapper(FileToImport);
			if (iStorageWrapper.Storage != null)
			{
				// find the GENERAL.DB stream
				FileObject filestream = new FileObject();
				if (iStorageWrapper.FindFileObject("GENERAL.DB", filestream))
				{
					// read general.db file into memory
					try
					{
						byte[] data = new byte[filestream.Length];
						filestream.Read(data, 0, (int)filestream.Length);
						filestream.Close();

						// instantiate the database file
						db = new Db(data, iStorageWrapper);
					}
					catch (EndOfStreamException)
					{
						filestream.Close();
					}
				}
			}
		}

		/// <summary>
		/// The date setting is restored first so that it comes back even if closing a stream
		/// throws. Errors during closing are ignored, and the finally block drops both references.
		/// </summary>
		protected override void Close()
		{
			try
			{
				TaldaTor.Shared.DateAuthority.DayBeforeMonth = _dayBeforeMonth;
				if (db != null)
				{
					db.SRCfileobj.Close();
					db.AUXfileobj.Close();
					db.INDfileobj.Close();
				}
				iStorageWrapper?.Close();
			}
			catch (Exception)
			{
			}
			finally
			{
				db = null;
				iStorageWrapper = null;
			}
		}
		/// <summary>
		/// Relationships are only fixed up when the import finished.
		/// </summary>
		public override void Cleanup(bool importComplete)
		{
			Close();
			if (importComplete)
				FtmDatabase.DbRelationshipManager.FixRelationShips();
		}

		public void LogError(int lineNum, GedcomErrCode errCode, params object[] args)
		{
			// The error text is the line-number prefix with the numeric error code, followed by
			// the message formatted from args.
			String errstr = string.Format(ImportStrings.GedcomErrorLinePrefix, lineNum, ((int)errCode).ToString()) + GedcomStrings.FormatErrorString(errCode, args);
			WriteLogError(errstr);
		}

		private void WriteLogError(String errStr)
		{
			// The summary header is written once, before the first error, while NumErrors is still
			// zero.
			if (IsLogOpen)
			{
				// If this is our first error, write out the summary text header
				if (NumErrors == 0)
				{
					WriteLog();
					WriteLog(ImportStrings.ImportContainsErrors);
					WriteLog();
				}
				base.WriteLogError(errStr);
			}
			else
				// Let the base class handle errors when we have no log file
				base.WriteLogError(null);
		}

		public void LogError(int lineNum, GedcomErrCode errCode)
		{
			// The null passes a null args array, not an empty one, to the formatting overload.
			LogError(lineNum, errCode, null);
		}

		protected override bool InitializeImport()
		{
			NotifyImportInitialized(GetImportPreviewInfo());
			return (true);
		}

		public override ImportPreviewInfo GetImportPreviewInfo()
		{
			ImportPreviewInfo info = new ImportPreviewInfo();
			// Each label is "key||text|0": a key, an empty field, the display text and a starting
			// count of zero.
			info.Title = (ImportMode == ImportMode.Merge) ? ImportStrings.MergeTitle : ImportStrings.FtwImportTitle;

			List<String> labels = new List<String>(5);
			labels.Add("inds||" + ImportStrings.LabelIndividuals + "|0");
			labels.Add("fams||" + ImportStrings.LabelFamilies + "|0");
			labels.Add("media||" + ImportStrings.LabelMedia + "|0");
			info.Labels = labels.ToArray();

			return (info);
		}

		public override ImportSummaryInfo GetImportSummaryInfo()
		{
			return new ImportSummaryInfo(
				FileToImport,
				DatabaseFilename,
				LogFilename,
				NumInds,
				NumFamilies,
				NumMedia,
				NumSources,
				NumRecords,
				NumErrors,
				ImportTime,
				ImportTimeSpan
			);
		}

		protected override bool Import()
		{
			int recCount = 0;

			// The using declaration keeps these opt-outs in force until Import returns, including
			// early returns and cancellation.
			using var scope = new CommandDescriptionBehaviorScope(CommandDescriptionBehavior.OptOutChangeTracking |
		                                                      CommandDescriptionBehavior.OptOutSaveChangesApi |
		                                                      CommandDescriptionBehavior.OptOutUpdateDatabaseApi |
		                                                      CommandDescriptionBehavior.OptOutObjManagerIncludes |
		                                                      CommandDescriptionBehavior.OptOutIncludesTransactions);

			if (IsLogOpen)
			{
				WriteLog(ImportStrings.FtwImportTitle);
				WriteLog();
				WriteLog(string.Format(ImportStrings.ImportSummaryFile, FileToImport));
			}

			OpenFTWFile();
			// Storage is null when the file could not be opened as compound storage.
			if (iStorageWrapper.Storage == null)
			{
				CriticalError = ImportStrings.ImportFileHasNoDataError;
				return (false);
			}
			if (db == null)
			{
				// Not an FTW file
				WriteLog(GlobalStrings.WrongFtwFormat);
				return (false);
			}

			// Very old files stop the import with an exception, unlike the format errors below,
			// which log and return false.
			if (db.IsFTMWVersionPre34())
				throw new ImportException(ImportExceptionType.FTW4OrOlder);

			// SOURCE.NDX is required only when IsFTWVersionPre40 is false. Older files are
			// imported without it.
			if (!db.IsFTWVersionPre40())
			{
				if (!iStorageWrapper.FindFileObject("SOURCE.NDX", db.SRCfileobj))
				{
					// Not an FTW file
					WriteLog(GlobalStrings.WrongFtwFormat);
					return (false);
				}
			}

			// FindFileObject attaches each stream to the matching db file object, which later
			// reads go through; 128-byte individual records, for example, are read from
			// INDfileobj.
			if (!iStorageWrapper.FindFileObject("IND.DB", db.INDfileobj))
			{
				// Not an FTW file
				WriteLog(GlobalStrings.WrongFtwFormat);
				return (false);
			}

			if (!iStorageWrapper.FindFileObject("AUX.DB", db.AUXfileobj))
			{
				// Not an FTW file
				WriteLog(GlobalStrings.WrongFtwFormat);
				return (false);
			}

			// Books are read now but turned into publications only after all people exist, because
			// their items refer to person IDs.
			BookReader bookReader = new BookReader(db);
			var nsources = db.DBSourceGetNumberSources();

			// Prepare the managed source index.
			var numSources = (int)nsources;
			// Dictionary capacities are only size hints taken from the source count;
			// citationLookup is given twice that count.
			repoLookup = new Dictionary<string, RepositoryID>(numSources);
			masterSourceLookup = new Dictionary<uint, int>(numSources);
			citationLookup = new Dictionary<string, int>(numSources * 2);
			citationLookupWithImages = new Dictionary<string, int>(numSources);
			mediaTagLookup = new Dictionary<string, int>(25);

			// Pre-cache all sources (without media references),
			// so that citations may be efficiently created.
			for (uint sindex = 0; sindex < nsources; sindex++)
			{
				Source ftwSource;
				try
				{
					// Get the source in the order specified by the program.
					ftwSource = db.DBSourceGetSource(db.DBSourceGetOrder(sindex));
				}
				catch (Exception)
				{
					continue;
				}

				// A SourceIndex already seen is skipped, so each source becomes exactly one master
				// source.
				if (!masterSourceLookup.TryGetValue(ftwSource.SourceIndex, out int masterSourceId))
				{
					IDbMasterSource master = FtmDatabase.DbMasterSourceManager.CreateMasterSource();
					masterSourceLookup.Add(ftwSource.SourceIndex, master.ID);
					master.Title = ftwSource.Title;
					master.Author = ftwSource.Author;
					master.CallNumber = ftwSource.CallNumber;
					master.PublisherName = ftwSource.PubFacts;

					// To lower is only used for looking for a repo presence.
					// Not actually intended for insert template name
					if (!string.IsNullOrEmpty(ftwSource.Location))
					{
						// Lookup uses the lower-cased location, while the repository is named with
						// the original text of the first location seen.
						if (!repoLookup.TryGetValue(ftwSource.Location.ToLower(), out RepositoryID repoId))
						{
							var repository = FtmDatabase.DbRepositoryManager.CreateRepository();
							repoId = (RepositoryID)repository.ID;
							repository.Name = ftwSource.Location;
							FtmDatabase.DbRepositoryManager.SaveObject(repository);
							repoLookup.Add(ftwSource.Location.ToLower(), repoId);
						}
						master.RepositoryID = (int)repoId;
					}

					// Comments are built as a medium line, a quality line, a blank line and then
					// the free text. The blank line appears only when one of the first two lines
					// exists.
					StringBuilder sb = new StringBuilder();
					if (!string.IsNullOrEmpty(ftwSource.Medium))
						sb.AppendLine(string.Format(GlobalStrings.SourceMedium, ftwSource.Medium));
					if (!string.IsNullOrEmpty(ftwSource.Quality))
						sb.AppendLine(string.Format(GlobalStrings.SourceQuality, ftwSource.Quality));
					if (!string.IsNullOrEmpty(ftwSource.Comments))
					{
						if (sb.Length > 0)
							sb.AppendLine();
						sb.AppendLine(ftwSource.Comments);
					}

					master.Comments = sb.ToString();
					// Each attachment becomes a JPEG (or raw .j2k) file named after the master
					// source title. An attachment that cannot be decoded or saved gets no media
					// record.
					ushort numAttach = db.DBSrcAttch_GetNumAttchs(ftwSource.m_srcchain);
					for (ushort att = 0; att < numAttach; att++)
					{
						uint fileindex = db.DBSrcAttch_GetAttchsNth(ftwSource.m_srcchain, att);

						string filename = db.DBGetFileID(fileindex).FileIdName();
						byte[] imagedata = db.DBGetBitmapData(filename, false);

						string imagepath = null;
						if (imagedata != null)
							imagepath = CreateImage(imagedata, true, false, "", master.Title);
						imagedata = null;

						if (!string.IsNullOrEmpty(imagepath))
						{
							IDbMediaFile mediafile = master.CreateMediaFile();
							mediafile.FileName = imagepath;
							mediafile.Save();
						}
					}
					FtmDatabase.DbMasterSourceManager.SaveObject(master);
				}
			}

			// Maps IND and MRG FT labels to a FTW FactType
			Dictionary<FIELDCODE, String> indMap = new Dictionary<FIELDCODE, String>();
			Dictionary<FIELDCODE, String> mrgMap = new Dictionary<FIELDCODE, String>();

            // Maps IND and MRG FT FactTypes to a db FactType
            CFACT.m_CreateFactLabelDic(FACT_CLASS.IND, db, indMap);
			CFACT.m_CreateFactLabelDic(FACT_CLASS.MRG, db, mrgMap);
			// And update the database to match
			CreateDbFactTypeMapping(indMap, FactTypeInfo.CREATE_IND, out indFactTypeDictionary);
			CreateDbFactTypeMapping(mrgMap, FactTypeInfo.CREATE_RELATIONSHIP, out mrgFactTypeDictionary);

			// The minimum of 2 keeps the progress totals and capacities positive for tiny or empty
			// files.
			int numInds = (int)db.indInUse;
			if (numInds < 2)
				numInds = 2;

			// Preprocessing coefficient is 1/2
			NotifyPreProcessCompleted(numInds + numInds / 2);

			// Build lookup dictionaries
			FTWtoFTMindDictionary = new Dictionary<uint, PersonID>(numInds);
			preferredMrgLookup = new Dictionary<int, uint>(numInds);
			childToParentStatus = new Dictionary<string, IndParentage>(numInds);
			mrglist = new List<uint>(numInds / 2);

			// Create an authority to parse and create names in a manner consistent with GEDCOM import
			NameAuthority nameAuth = new NameAuthority();
			// Name parse failures are ignored; ParseName's result is used only when it has text.
			nameAuth.ParseFailure += nameAuth_ParseFailure;

			// For the import we assume that dates are parsed in "month before day" order
			TaldaTor.Shared.DateAuthority.DayBeforeMonth = false;

			// Create a local date authority to parse and create dates in a manner consistent with GEDCOM import
			_dateAuth = new TaldaTor.Shared.DateAuthority();
			_dateAuth.ParseFailure += dateAuth_ParseFailure;

			// Read in the INDNUM prefix and suffix
			db.IndNumPrefix = db.DBGetAutoRefIndPrefix();
			db.IndNumSuffix = db.DBGetAutoRefIndSuffix();
			db.MrgNumPrefix = db.DBGetAutoRefMrgPrefix();
			db.MrgNumSuffix = db.DBGetAutoRefMrgSuffix();

			/* INDIVIDUALS/PERSONS */
			// Import all of the individual persons
			// Note the index of FTW individuals is offset by 1 (no one is at 0)
			for (int ind = 1; ind < db.indTotalCount; ind++)
			{
				byte[] bufInd = new byte[128];
				// FTW individuals are stored 1 to count, so an index of 0 is nothing
				db.INDfileobj.Seek(ind * 128L, SeekOrigin.Begin);
				db.INDfileobj.Read(bufInd, 0, 128);

				FTWInd ftwInd = new FTWInd(db, ind, bufInd);

				if (ftwInd.IsDeleted())
				{
					// Never import these, since they are likely invalid
					continue;
				}

				// The counter goes up before the empty-record check below, so records skipped for
				// having no name and no facts are still counted.
				NotifyIncrementedIndividuals();
				// Load the Event and Attribute facts for the individual
				ftwInd.ReadIndFacts();

				//No duplications of person events allowed
				List<FactTypeID> factsList = new List<FactTypeID>(100);

				// Record the name
				string dname = string.IsNullOrEmpty(ftwInd.name.strName) ? null : ftwInd.name.strName;

				if (!string.IsNullOrEmpty(dname))
				{
					IPersonName iname = nameAuth.ParseName(ftwInd.name.strName);
					if (iname != null && !string.IsNullOrEmpty(iname.Text))
						dname = iname.Text;
				}
				else if (ftwInd.indFactArray == null || ftwInd.indFactArray.Count == 0)
				{
					// no name and no facts
					factsList = null;
					continue;
				}

				ftwInd.ReadUID();
				IDbPerson dbpers;
				// A UID that is not a valid GUID makes the Guid constructor throw, and the person
				// is then created with Guid.Empty.
				if (string.IsNullOrEmpty(ftwInd.UID))
					dbpers = FtmDatabase.DbPersonManager.CreatePerson(0, Guid.Empty);
				else
				{
					try
					{
						dbpers = FtmDatabase.DbPersonManager.CreatePerson(0, new Guid(ftwInd.UID));
					}
					catch (Exception)
					{
						dbpers = FtmDatabase.DbPersonManager.CreatePerson(0, Guid.Empty);
					}
				}

				// The name fact is created and made preferred even when dname is null, because a
				// record with facts still needs a name slot. factsList records each type created
				// so far, so later facts of the same type become alternates.
				IDbFact namefact = DbWrapper.CreateFact(dbpers, FactTypeID.Name, dname);
				dbpers.SetFactPreferred(namefact);
				factsList.Add(FactTypeID.Name);

				// Add sex
				string sx = "2"; // unknown by default
				if (!string.IsNullOrEmpty(ftwInd.sex))
				{
					if (ftwInd.sex[0] == 'M' || ftwInd.sex[0] == 'm')
						sx = ((int)Sex.Male).ToString("D");
					else if (ftwInd.sex[0] == 'F' || ftwInd.sex[0] == 'f')
						sx = ((int)Sex.Female).ToString("D");
				}

				IDbFact sexfact = DbWrapper.CreatePreferredFact(dbpers, FactTypeID.Sex, sx);
				dbpers.SetFactPreferred(sexfact);
				factsList.Add(FactTypeID.Sex);

				// Add Ref Id
				ftwInd.ReadExtra();
				if (!string.IsNullOrEmpty(ftwInd.refId))
				{
					DbWrapper.CreatePreferredFact(dbpers, FactTypeID.ReferenceId, ftwInd.refId);
					factsList.Add(FactTypeID.ReferenceId);
				}

				// Add notes
				ftwInd.ReadNote();
				if (!string.IsNullOrEmpty(ftwInd.indNote))
				{
					IDbNote note = FtmDatabase.DbNoteManager.CreateNote(dbpers);
					note.Text = ftwInd.indNote;
					note.Category = "0";
					note.Save();
				}

				// Add facts to the person
				foreach (Fact f in ftwInd.indFactArray)
				{
					// The fact type is resolved in three steps: the mapping dictionary, then the
					// ancestral-file pattern, then a new custom type named by the file's label.
					// The custom type is stored back so later facts with the same code reuse it.
					IDbFactType ftype = null;
					if (indFactTypeDictionary == null || !indFactTypeDictionary.TryGetValue(f.fc, out ftype))
					{
						// The pattern requires four upper-case letters or digits, a hyphen and at
						// least two more; for example "AB12-CD3" matches. It only needs to match
						// somewhere in the text.
						if (!string.IsNullOrEmpty(f.FactComment) && Regex.IsMatch(f.FactComment, @"[A-Z0-9][A-Z0-9][A-Z0-9][A-Z0-9]\-[A-Z0-9][A-Z0-9]+"))
						{
							//Custom format with value that looks like an ancestral file number
							ftype = FtmDatabase.DbFactTypeManager.Get(85);
						}
						if (ftype == null)
						{
							string custom_label;
							if (indMap.TryGetValue(f.fc, out custom_label))
							{
								ImportFactType newIFactType = new ImportFactType(custom_label, custom_label, true, false);
								ftype = ImportFactType.CreateDbFactType(FtmDatabase, newIFactType);
								if (ftype is not null)
									indFactTypeDictionary.Add(f.fc, ftype);
							}
						}
					}

					// Facts whose type cannot be resolved, and name facts equal to the record's
					// own name, add only their citations to the primary name fact.
					if (ftype == null || (ftype.ID == (int)FactTypeID.Name && ftwInd.name.strName == f.FactComment)) // Handle name redundancy
					{
						ProcessCitation(f, namefact);
						continue;
					}
					else if (ftype.ID == (int)FactTypeID.OtherName ||
						ftype.ID == (int)FactTypeID.LockedFields ||
						ftype.ID == (int)FactTypeID.ReferenceId)
					{
						if (string.IsNullOrEmpty(f.FactComment))
							continue;
					}

					// Only the first fact of each type is added with the flag set; repeats are
					// created with it cleared.
					var addTypeToList = !factsList.Contains((FactTypeID)ftype.ID);

					IDbFact dbFact = DbWrapper.CreateFact(dbpers, (FactTypeID)ftype.ID, String.Empty, addTypeToList);
					if (!string.IsNullOrEmpty(f.FactComment))
					{
						// A name fact whose text does not parse keeps the empty text it was
						// created with.
						if (ftype.ID == (int)FactTypeID.Name)
						{
							// Parse names
							IPersonName iname = nameAuth.ParseName(f.FactComment);
							if (iname != null && !string.IsNullOrEmpty(iname.Text))
								dbFact.Text = ftype.ID == (int)FactTypeID.OtherName ? iname.ToString() : iname.Text;
						}
						else if (ftype.ID == (int)FactTypeID.SocialSecurityNumber || ftype.ID == (int)FactTypeID.AncestralFile ||
								ftype.ID == (int)FactTypeID.Namesake || ftype.ID == (int)FactTypeID.LockedFields ||
								ftype.ID == (int)FactTypeID.Nationality || ftype.ID == (int)FactTypeID.Caste ||
								ftype.ID == (int)FactTypeID.Degree || ftype.ID == (int)FactTypeID.Elected ||
								ftype.ID == (int)FactTypeID.MilitaryService || ftype.ID == (int)FactTypeID.Religion ||
								ftype.ID == (int)FactTypeID.Occupation || ftype.ID == (int)FactTypeID.Education ||
								ftype.ID == (int)FactTypeID.OtherName || ftype.Name.Equals("Ancestral File Number"))
						{
							// For these text-like types, text containing a "/" is stored as a
							// place and other text as plain text, with NUL characters removed in
							// both cases.
							if (f.FactComment.LastIndexOf("/") > -1)
								DbWrapper.CreateOrGetPlace(dbFact, f.FactComment.Replace("\0", ""));
							else
								dbFact.Text = f.FactComment.Replace("\0", "");
						}
						else if ((ftype.FactClass & (int)FactClass.Place) == (int)FactClass.Place)
							DbWrapper.CreateOrGetPlace(dbFact, f.FactComment.Replace("\0", ""));
						else
							dbFact.Text = f.FactComment.Replace("\0", "");
					}

					// Record the date
					if (!string.IsNullOrEmpty(f.FactDate))
					{
						uint? low, high;
						// On success the date is stored as an encoded low/high range. When
						// ParseFailure reports an Error-severity problem, the raw text is kept;
						// warnings still count as success.
						_dateParseFailed = false;
						_dateAuth.ParseDate(f.FactDate, out low, out high);
						if (!_dateParseFailed)
							dbFact.Date = TaldaTor.Shared.Date.CreateInstance(low, high).EncodeDate();
						else
							dbFact.Date = f.FactDate;
					}

					// Record the citations
					ProcessCitation(f, dbFact);

					DbWrapper.Save(dbFact);


					// Born and Died are made preferred as soon as the first one is seen, so any
					// later Born or Died fact stays an alternate.
					if (addTypeToList)
					{
						factsList.Add((FactTypeID)ftype.ID);
						//If it is a birth or death fact, set preferred right away
						//Any that come after will not override the preferred fact (e.g. they will be alternates)
						if (dbFact.FactTypeId == (int)FactTypeID.Born || dbFact.FactTypeId == (int)FactTypeID.Died)
						{
							dbpers.SetFactPreferred(dbFact);
						}
					}
				}

				// Record the address
				ftwInd.ReadAddress();
				if (ftwInd.address != null)
				{
					// An address fact is created only when at least one part is filled in.
					if (!(string.IsNullOrEmpty(ftwInd.address.m_street_1) && string.IsNullOrEmpty(ftwInd.address.m_street_2) &&
						string.IsNullOrEmpty(ftwInd.address.m_city) && string.IsNullOrEmpty(ftwInd.address.m_state) &&
						string.IsNullOrEmpty(ftwInd.address.m_zip) && string.IsNullOrEmpty(ftwInd.address.m_country)))
					{
						// The format is "street1 / street2 / city, state zip / country", for
						// example "1 Main St / Springfield, IL 62701 / USA". Empty parts other
						// than street 2 leave their separators in place.
						StringBuilder sb = new StringBuilder();
						sb.Append(ftwInd.address.m_street_1);
						if (!string.IsNullOrEmpty(ftwInd.address.m_street_2))
							sb.AppendFormat(" / {0}", ftwInd.address.m_street_2);
						sb.AppendFormat(" / {0}, {1} {2}", ftwInd.address.m_city, ftwInd.address.m_state, ftwInd.address.m_zip);
						sb.AppendFormat(" / {0}", ftwInd.address.m_country);

						DbWrapper.CreatePreferredFact(dbpers, FactTypeID.Address, sb.ToString());
					}

					// Phone and email are stored even when every address line is empty.
					if (!string.IsNullOrEmpty(ftwInd.address.m_phone))
						DbWrapper.CreatePreferredFact(dbpers, FactTypeID.Telephone, ftwInd.address.m_phone);
					if (!string.IsNullOrEmpty(ftwInd.address.m_email))
						DbWrapper.CreatePreferredFact(dbpers, FactTypeID.Email, ftwInd.address.m_email);
				}

				//record Medical
				ftwInd.ReadMedical();
				if (ftwInd.medical is not null)
				{
					// Height and weight are stored only when positive, converted into text by
					// region.
					if (ftwInd.medical.m_height > 0f)
						DbWrapper.CreatePreferredFact(dbpers, FactTypeID.Height, ConvertMetersToFeet(ftwInd.medical.m_height));
					if (ftwInd.medical.m_weight > 0f)
						DbWrapper.CreatePreferredFact(dbpers, FactTypeID.Weight, ConvertKilosToPounds(ftwInd.medical.m_weight));
					if (!string.IsNullOrEmpty(ftwInd.medical.m_info))
					{
						IDbFact m_info_fact = DbWrapper.CreatePreferredFact(dbpers, FactTypeID.Medical, ftwInd.medical.m_info);
						// The medical text and the cause of death each carry their own citation
						// lists.
						ProcessCitation(ftwInd.medical.m_info_citList, m_info_fact);
					}
					if (!string.IsNullOrEmpty(ftwInd.medical.m_cause_of_death))
					{
						IDbFact m_cause_fact = DbWrapper.CreatePreferredFact(dbpers, FactTypeID.CauseOfDeath, ftwInd.medical.m_cause_of_death);
						ProcessCitation(ftwInd.medical.m_cause_citList, m_cause_fact);
					}
				}

				// Save out the extra objects
				//Read Scrapbooks
				ftwInd.uNumScrapbookItem = ftwInd.DBIndGetNumScrapbookItem();
				//Process scrapbooks

				if (ftwInd.uNumScrapbookItem > 0)
				{
					// Each scrapbook item is handled as an image or as an OLE object; items of any
					// other kind are skipped.
					for (ushort i = 0; i < ftwInd.uNumScrapbookItem; i++)
					{
						if (ftwInd.IsDBIndScrapbookItemImage(i))
						{
							ScrapbookImage sbImage = ftwInd.DBIndGetScrapbookImage(i);
							string origFileName = "";
							bool hasOriginalFileName = false;
							// The stored name has NUL characters trimmed and is replaced by a long
							// path when GetLongPathName fills the buffer. Then '~' becomes '_' and
							// the directory and extension are dropped. An ArgumentException from
							// invalid path characters leaves an empty name and marks it as not
							// original.
							if (!string.IsNullOrEmpty(sbImage.fileName))
							{
								try
								{
									origFileName = sbImage.fileName.Trim('\0');
									var path = new StringBuilder(255);
									Utils.GetLongPathName(origFileName, path, path.Capacity);
									if (path.Length > 0)
										origFileName = path.ToString();
									origFileName = origFileName.Replace('~', '_');
									origFileName = Path.GetFileNameWithoutExtension(origFileName);
									hasOriginalFileName = true;
								}
								catch (ArgumentException)
								{
									origFileName = "";
								}
							}
							string filePath;
							// Without an original name, the file is named after the person's
							// display name.
							if (sbImage.imageData != null)
								filePath = CreateImage(sbImage.imageData, true, false, origFileName, ftwInd.DisplayName);
							else
								filePath = null;
							if (!string.IsNullOrEmpty(filePath))
							{
								// The first image becomes preferred, and any later image flagged
								// bPrefHP takes over from it.
								var mediafile = CreateMediaFile(dbpers, sbImage, filePath, hasOriginalFileName, i);
								//Try to set as preferred
								if (dbpers.PreferredMediaFileId == 0 || sbImage.bPrefHP)
									dbpers.PreferredMediaFileId = mediafile.ID;
							}
						} // image
						else if (ftwInd.IsDBIndScrapbookItemOleObject(i))
						{
							// The OLE item is unpacked relative to the database file. Only items
							// that produce a file name get a media record, and each one is counted
							// in OleCount.
							ScrapbookImage sbOleImage = ftwInd.DBIndGetScrapbookItemOle(i, DatabaseFilename);
							if (!string.IsNullOrEmpty(sbOleImage.fileName))
							{
								CreateMediaFile(dbpers, sbOleImage, sbOleImage.fileName, false, i);
								OleCount++;
							}
						}
					}
				} // scrapbooks

				// record the id of the imported individual with key the FTW index
				FTWtoFTMindDictionary.Add((uint)ind, (PersonID)dbpers.ID);

				// Record the marriage data
				// There can be many marriages; the first preferred one is recorded
				// in the preferredMrgLookup table.
				ftwInd.ReadIndMrgs();
				bool prefMrgFound = false;
				// Only the first preferred marriage is kept. mrglist collects every marriage the
				// person takes part in, each only once.
				foreach (IndMrg mrg in ftwInd.indMrgArray)
				{
					if (mrg.IsPreferred && !prefMrgFound)
					{
						preferredMrgLookup.Add(dbpers.ID, mrg.mrg.m_mrg);
						prefMrgFound = true;
					}
					if (!mrglist.Contains(mrg.mrg.m_mrg))
						mrglist.Add(mrg.mrg.m_mrg);
				}

				// Record the parentage facts for the individual
				// First record the parent/child association
				ftwInd.ReadIndParentage();
				if (ftwInd.indParentArray.Count > 0)
				{
					foreach (var indParent in ftwInd.indParentArray)
					{
						// The parent family is added to mrglist too, so a family that has children
						// but no spouse marriage entry is still imported.
						var pstatus = GetChildParentHash(ftwInd.m_indnum, indParent.m_mrgParent.m_mrg);
						if (!childToParentStatus.ContainsKey(pstatus))
							childToParentStatus.Add(pstatus, indParent);

						// We may have child/parent relationships without any marriage facts
						if (!mrglist.Contains(indParent.m_mrgParent.m_mrg))
							mrglist.Add(indParent.m_mrgParent.m_mrg);
					}
				}
				FtmDatabase.DbPersonManager.SaveObject(dbpers);

				// recCount runs across both passes. Cancelling returns false at once, before books
				// are imported and before Close here.
				NotifyRecordsProcessed(++recCount);
				if (IsCancelling)
					return (false);
			}

			int numMarriages = mrglist.Count;
			// The progress total becomes people plus families, replacing the preprocessing total
			// reported earlier.
			NotifyRecordsToProcessUpdated(numInds + numMarriages);
			// Import family records
			HashSet<int> relationChild = new();
			int relationNumber = 0;
			for (int i = 0; i < numMarriages; i++)
			{
				IDbPerson dbfather = null;
				IDbPerson dbmother = null;

				// Read in the marriage data
				FTWMrg ftwMrg = new FTWMrg(db, mrglist[i], true);

				// A husband or wife index with no imported person leaves that side of the
				// relationship empty. A relationship is still created when both sides are empty.
				uint hfid = ftwMrg.GetHusband();
				uint wfid = ftwMrg.GetWife();

				// Find the father, mother, and children of the family
				if (FTWtoFTMindDictionary.TryGetValue(hfid, out PersonID fatherId))
					dbfather = FtmDatabase.DbPersonManager.Get((int)fatherId);
				if (FTWtoFTMindDictionary.TryGetValue(wfid, out PersonID motherId))
					dbmother = FtmDatabase.DbPersonManager.Get((int)motherId);

				IDbRelationship relationship;
				if ((dbfather is not null) && (dbmother is not null))
					relationship = FtmDatabase.DbRelationshipManager.CreateRelationship(dbfather, dbmother);
				else if ((dbmother is not null))
					relationship = FtmDatabase.DbRelationshipManager.CreateRelationship(null, dbmother);
				else if ((dbfather is not null))
					relationship = FtmDatabase.DbRelationshipManager.CreateRelationship(dbfather, null);
				else
					relationship = FtmDatabase.DbRelationshipManager.CreateRelationship(null, null);

				relationship.Nature = (int)ConvertMrgKindToRelationshipNature(ftwMrg.DBMrgGetMrgKind());
				relationship.Status = (int)ConvertMrgStatusToRelationshipStatus(ftwMrg.DBMrgGetMrgStatus());

				if (!string.IsNullOrEmpty(ftwMrg.m_MrgNote))
				{
					IDbNote note = FtmDatabase.DbNoteManager.CreateNote(relationship);
					note.Text = ftwMrg.m_MrgNote;
					note.Category = "0";
					note.Save();
				}

				// Is this relationship the preferred relationship for the individual(s)
				if (dbfather is not null)
				{
					// A marriage that matches the person's stored preferred marriage is set as
					// preferred. Otherwise the first relationship processed becomes preferred if
					// none is set yet, and a later match still overrides it.
					if (preferredMrgLookup.TryGetValue(dbfather.ID, out var prefmrg) && prefmrg == ftwMrg.m_mrg)
						dbfather.SetPreferredRelationship(relationship);
					if (dbfather.PreferredRelationshipId < 1)
						dbfather.SetPreferredRelationship(relationship);
				}
				if (dbmother is not null)
				{
					if (preferredMrgLookup.TryGetValue(dbmother.ID, out var prefmrg) && prefmrg == ftwMrg.m_mrg)
						dbmother.SetPreferredRelationship(relationship);
					if (dbmother.PreferredRelationshipId < 1)
						dbmother.SetPreferredRelationship(relationship);
				}

				// Record all of the child relationships
				List<uint> children = ftwMrg.GetChildren();
				// Order increases only for children actually linked. For example, children [5, 5,
				// 7] get orders 0 and 1.
				int order = 0;
				relationChild.Clear();
				foreach (uint child in children)
				{
					if (FTWtoFTMindDictionary.TryGetValue(child, out PersonID childId))
					{
						var dbchild = FtmDatabase.DbPersonManager.Get((int)childId);
						if ((dbchild is not null) && !relationChild.Contains(dbchild.ID))
						{
							var childrelation = relationship.CreateChildRelationship(dbchild);
							childrelation.Order = order++;

							// The nature of each parent side is set only when the parentage record
							// names this family's husband or wife; otherwise that side keeps its
							// default.
							var childstatus = GetChildParentHash(child, ftwMrg.m_mrg);
							if (childToParentStatus.TryGetValue(childstatus, out IndParentage indParent))
							{
								if (hfid == indParent.Father)
									childrelation.Nature1 = (int)ConvertIndStatusToRelationshipNature(indParent.FatherStatus);
								if (wfid == indParent.Mother)
									childrelation.Nature2 = (int)ConvertIndStatusToRelationshipNature(indParent.MotherStatus);
	
								// If this is the preferred parent family for the child
								if (indParent.IsPreferred)
									dbchild.PreferredChildRelationshipId = childrelation.ID;
							}

							// Just in case some were not the preferred
							if (dbchild.PreferredChildRelationshipId == 0)
								dbchild.PreferredChildRelationshipId = childrelation.ID;
							relationChild.Add(dbchild.ID);
						}
					}
				}

				IDbFactType mrgFttype = null;
				var addedFactTypes = new List<FactTypeID>(100);
				// Relationship facts follow the individual-fact rules. The first fact of each type
				// becomes preferred on the relationship, and the first Marriage fact also becomes
				// preferred for each spouse whose preferred relationship is this one.
				foreach (Fact f in ftwMrg.mrgFactArray)
				{
					// A field code missing from the map becomes a new custom relationship fact
					// type named by the file's label and is stored for reuse.
					if ((mrgFactTypeDictionary == null || !mrgFactTypeDictionary.TryGetValue(f.fc, out mrgFttype)) && mrgMap.TryGetValue(f.fc, out var custom_label))
					{
						ImportFactType newIFactType = new ImportFactType(custom_label, custom_label, false, true);
						mrgFttype = ImportFactType.CreateDbFactType(FtmDatabase, newIFactType);
						if (mrgFttype is not null)
							mrgFactTypeDictionary.Add(f.fc, mrgFttype);						
					}

					if (mrgFttype is not null)
					{
						var addTypeToList = !addedFactTypes.Contains((FactTypeID)mrgFttype.ID);
						IDbFact dbFact = DbWrapper.CreateFact(relationship, (FactTypeID)mrgFttype.ID, String.Empty, addTypeToList);
						if (f.FactComment.Length != 0 && (mrgFttype.FactClass & (int)FactClass.Place) == (int)FactClass.Place)
							DbWrapper.CreateOrGetPlace(dbFact, f.FactComment, null, true);
						else if (!string.IsNullOrEmpty(f.FactComment))
							dbFact.Text = f.FactComment;

						if (!string.IsNullOrEmpty(f.FactDate))
						{
							uint? low, high;
							_dateParseFailed = false;
							_dateAuth.ParseDate(f.FactDate, out low, out high);
							if (!_dateParseFailed)
								dbFact.Date = TaldaTor.Shared.Date.CreateInstance(low, high).EncodeDate();
							else
								dbFact.Date = f.FactDate;
						}

						// Record the citations
						ProcessCitation(f, dbFact);

						DbWrapper.Save(dbFact);


						if (addTypeToList)
						{
							// Make marriages preferred
							if (dbFact.FactTypeId == (int)FactTypeID.Marriage)
							{
								if (dbfather is not null && dbfather.PreferredRelationshipId == relationship.ID)
									dbfather.SetFactPreferred(dbFact);
								if (dbmother is not null && dbmother.PreferredRelationshipId == relationship.ID)
									dbmother.SetFactPreferred(dbFact);
							}
							relationship.SetFactPreferred(dbFact);

							addedFactTypes.Add((FactTypeID)mrgFttype.ID);
						}
					}
				}

				// Record RefId (Another form of custom fact)
				var mrgRefId = ftwMrg.DBMrgGetRefID();
				if (!string.IsNullOrEmpty(mrgRefId))
				{
					var refIdFact = DbWrapper.CreateFact(relationship, FactTypeID.FamilyReferenceId, mrgRefId);
				}

				// Save out the extra objects
				//Read Scrapbooks
				var numsb = ftwMrg.DBMrgGetNumScrapbookItem();
				if (numsb > 0)
				{
					for (ushort sbIndex = 0; sbIndex < numsb; sbIndex++)
					{
						if (ftwMrg.IsDBMrgScrapbookItemImage(sbIndex))
						{
							ScrapbookImage sbImage = ftwMrg.DBMrgGetScrapbookImage(sbIndex);
							string origFileName = "";
							bool hasOriginalFileName = false;
							if (!string.IsNullOrEmpty(sbImage.fileName))
							{
								try
								{
									origFileName = sbImage.fileName.Trim('\0');
									var path = new StringBuilder(255);
									Utils.GetLongPathName(origFileName, path, path.Capacity);
									if (path.Length > 0)
										origFileName = path.ToString();
									origFileName = origFileName.Replace('~', '_');
									origFileName = Path.GetFileNameWithoutExtension(origFileName);
									hasOriginalFileName = true;
								}
								catch (ArgumentException)
								{
									origFileName = "";
								}
							}
							string filePath;
							if (sbImage.imageData != null)
							{
								// Without an original file name, the image is named after both
								// spouses ("father_mother") or whichever spouse exists. With no
								// spouse name, CreateBitmap falls back to "Media".
								string relName = null;
								if (string.IsNullOrEmpty(origFileName))
								{
									// We don't have a file name, so let's come up with a distinguishing name
									if ((dbfather is not null) && (dbfather.Name is not null) && (dbmother is not null) && (dbmother.Name is not null))
										relName = dbfather.Name.ToString() + "_" + dbmother.Name.ToString();
									else if ((dbfather is not null) && (dbfather.Name is not null))
										relName = dbfather.Name.ToString();
									else if ((dbmother is not null) && (dbmother.Name is not null))
										relName = dbmother.Name.ToString();
								}
								filePath = CreateImage(sbImage.imageData, true, false, origFileName, relName);
							}
							else
								filePath = null;
							if (!string.IsNullOrEmpty(filePath))
							{
								CreateMediaFile(relationship, sbImage, filePath, hasOriginalFileName, sbIndex);
							}
						} // image
						else if (ftwMrg.IsDBMrgScrapbookItemOleObject(sbIndex))
						{
							ScrapbookImage sbOleImage = ftwMrg.DBMrgGetScrapbookItemOle(sbIndex, DatabaseFilename);
							if (!string.IsNullOrEmpty(sbOleImage.fileName))
							{
								CreateMediaFile(relationship, sbOleImage, sbOleImage.fileName, false, sbIndex);
								OleCount++;
							}
						}
					}
				} // scrapbooks

				// Save the family
				FtmDatabase.DbRelationshipManager.SaveObject(relationship);
				NotifyIncrementedFamilies();

				NotifyRecordsProcessed(++recCount);
				if (IsCancelling)
					return (false);
			}

			// Each book becomes a container publication, a marker item that records the import,
			// and one publication for each converted item. The charting book's SavedItems is keyed
			// by publication ID and serialized into the container's Xml only after all items are
			// added.
			if ((bookReader.books != null) && (bookReader.books.Count > 0))
			{
				FTWBooksHelper booksHelper = new FTWBooksHelper(FtmDatabase, false);
				//FTW books
				foreach (var book in bookReader.books.Values)
				{
					//create the main container book
					var dbBook = booksHelper.CreateDbBook(book);
					var bookProperties = new FTM.Charting.Shared.Models.BookProperties()
					{
						Author = book.author,
						BookTitle = book.name
					};
					var charBook = new FTM.Charting.Shared.Models.PersistableBook(bookProperties)
					{
						Title = book.name
					};
					//create the import item
					var dbBookItem = booksHelper.CreateBookWasImportedBookItem(FtmDatabase.DbPersonManager.Get(1), book, bookProperties);
					var chartBookItem = new FTM.Charting.Shared.Models.BookItemProperties()
					{
						ItemName = string.Format(GlobalStrings.FTWBookImport_ImportMessage, book.name)
					};
					charBook.SavedItems.Add(dbBookItem.ID, chartBookItem);
					FtmDatabase.DbPublicationManager.SaveObject(dbBookItem);

					//convert the real items in the book
					if ((book.items != null) && (book.items.Count > 0))
					{
						foreach (var item in book.items.Values)
						{
							dbBookItem = null;
							chartBookItem = new FTM.Charting.Shared.Models.BookItemProperties()
							{
								ItemName = item.title
							}; //Charting book properties. These are what book actually consumes
							PersonID personId;
							IDbPerson dbPerson;
							if (FTWtoFTMindDictionary.TryGetValue(item.indPrimary, out personId))
							{
									dbPerson = FtmDatabase.DbPersonManager.Get((int)personId);
							}
							else
							{
								// couldn't find the person, use first (self)
								dbPerson = FtmDatabase.DbPersonManager.Get(1);
							}

							// An item that CreateDbPublication cannot convert returns null, and it
							// is left out of the book.
							dbBookItem = booksHelper.CreateDbPublication(bookReader, item, chartBookItem, dbPerson);
							if (dbBookItem is not null)
							{
								charBook.SavedItems.Add(dbBookItem.ID, chartBookItem);
								FtmDatabase.DbPublicationManager.SaveObject(dbBookItem);
							}
						}
					}

					dbBook.Xml = charBook.GetXml();
					//save the book wrapper
					FtmDatabase.DbPublicationManager.SaveObject(dbBook);
				}
			} // books

			// Once finished, close the databases
			Close();
			NotifyImportCompleted(GetImportSummaryInfo());
			return (true);
		}

		/// <summary>
		/// Facts without citations add nothing.
		/// </summary>
		private void ProcessCitation(Fact fact, IDbFact dbFact)
		{
			if (fact == null || dbFact == null) return;

			if (fact.FactCitationList != null && fact.FactCitationList.Count > 0)
				ProcessCitation(fact.FactCitationList, dbFact);
		}
		/// <summary>
		/// Each non-empty citation is matched to an existing one or created, then linked to the
		/// fact. A match needs the same DuplicateSourceHash. When images are attached, it also
		/// needs the same media count and a citationLookupWithImages key built from the hash plus
		/// the sorted file IDs, for example "H|a.jpg|b.jpg".
		/// </summary>
		private void ProcessCitation(List<Citation> cites, IDbFact dbFact)
		{
			if (cites == null || dbFact == null || cites.Count == 0) return;

			IDbSource dbSource = null;
			ImageDataObject[] imageMemory = null;

			foreach (Citation cite in cites)
			{
				if (IsCitationEmpty(cite)) continue;

				imageMemory = null;
				bool createSource = true;
				ushort numImages = cite.GetNumAttachments();
				string hash = DuplicateSourceHash(cite, numImages);
				if (citationLookup.TryGetValue(hash, out int id))
				{
					createSource = false;
					dbSource = FtmDatabase.DbCitationManager.Get(id);
					if (numImages > 0)
					{
						// Check the media
						IList<IDbMediaFile> mediaList = dbSource.MediaFiles;
						if (mediaList == null || mediaList.Count != numImages)
						{
							createSource = true;
							dbSource = null;
						}
						else
						{
							// Check the image identity
							List<string> ids = new List<string>(numImages);
							// The images read for this check are kept in imageMemory, so a new
							// citation created just below does not read them again.
							imageMemory = new ImageDataObject[numImages];

							for (ushort i = 0; i < numImages; i++)
							{
								var imgdata = cite.GetAttachedImageData(i, false, out var filepath);
								imageMemory[i] = new ImageDataObject(filepath, imgdata);
								ids.Add(filepath);
							}

							if (ids.Count > 0)
							{
								string imageHash = hash;
								// Sort the media files, because the order in which they are attached is unknown
								ids.Sort();
								foreach (var fileId in ids)
								{
									imageHash += "|" + fileId;
								}

								if (!citationLookupWithImages.TryGetValue(imageHash, out id))
								{
									// Not a duplicate
									createSource = true;
									dbSource = null;
								}
								else
								{
									createSource = false;
									dbSource = FtmDatabase.DbCitationManager.Get(id);
									// The lookup only returns an ID for a citation that matched,
									// so the cached images are dropped because nothing new will be
									// created.
									imageMemory = null;
								}
							}
						}
					}
				}

				if (createSource)
				{
					dbSource = FtmDatabase.DbCitationManager.CreateSource();
					dbSource.Comment = cite.Text;
					dbSource.PageNumber = cite.Page;
					dbSource.Footnote = cite.Annotation;

					if (!string.IsNullOrEmpty(cite.Pid))
					{
						// The text is split at its first colon; for example "123:456" becomes
						// "1,123::456". Text with no colon, or with a colon at position 0, leaves
						// PID unset.
						int index = cite.Pid.IndexOf(':');
						if (index > 0)
							dbSource.PID = string.Format("1,{0}::{1}", cite.Pid.Substring(0, index), cite.Pid.Substring(index + 1));
					}

					dbSource.IncludeComment = cite.bIncText;
					// Citations link to a master source only when their index is above zero and
					// was cached in the source pass.
					if (cite.SourceIndex > 0 && masterSourceLookup.ContainsKey(cite.SourceIndex))
						dbSource.MasterSourceID = masterSourceLookup[cite.SourceIndex];

					dbSource.Save();

					List<string> ids = new List<string>(numImages);

					for (ushort i = 0; i < numImages; i++)
					{
						byte[] imagedata;
						string filepath;

						if (imageMemory != null && imageMemory.Length == numImages)
						{
							ImageDataObject img = imageMemory[i];
							filepath = img.fileName;
							imagedata = img.imageData;
						}
						else imagedata = cite.GetAttachedImageData(i, false, out filepath);
						ids.Add(filepath);

						// Reuse media already stored for the same file
						var mediaFile = GetSourceMediaFile(filepath);
						if (mediaFile == null)
						{
							string imagepath;
							if (imagedata != null)
								imagepath = CreateImage(imagedata, true, false, "", cite.SourceTitle);
							else
								imagepath = null;
							imagedata = null;
							if (!string.IsNullOrEmpty(imagepath))
							{
								mediaFile = dbSource.CreateMediaFile();
								mediaFile.FileName = imagepath;
								mediaFile.Save();
								_sourceBitmaps.Add(filepath, mediaFile);
							}
							if (mediaFile != null)
								NotifyIncrementedMedia();
						}
						else dbSource.AddMediaFile(mediaFile);
					}

					if (ids.Count > 0)
					{
						var hash1 = hash;
						// Sort the media files, because the order in which they are attached is unknown
						ids.Sort();
						foreach (var fileId in ids)
						{
							hash1 += "|" + fileId;
						}

						// Both keys are registered only if absent, so the first citation created
						// for a key stays the one later citations match.
						if (!citationLookupWithImages.TryGetValue(hash1, out id))
							citationLookupWithImages.Add(hash1, dbSource.ID);
					}

					if (!citationLookup.ContainsKey(hash))
						citationLookup.Add(hash, dbSource.ID);

					NotifyIncrementedSources();
				}

				// Only add a source to a fact at most once
				var sid = dbSource.ID;
				if (!dbFact.Sources.Any(c => c.ID == sid))
					FtmDatabase.DbCitationLinkManager.AddSource(dbFact, dbSource);
			}
		}

		private IDbMediaFile GetSourceMediaFile(string fileName)
		{
			if (_sourceBitmaps.TryGetValue(fileName, out IDbMediaFile mediaFile))
				return (mediaFile);
			return (null);
		}

		/// <summary>
		/// The hash identifies a scrapbook item by its lower-cased extension, caption, category,
		/// date text, description, file name and image bytes read as ASCII. Images of 2,000,000
		/// bytes or more get a fresh GUID instead of their bytes, so they never match another item
		/// and always get their own media file.
		/// </summary>
		private string GetScrapbookImageHash(ScrapbookImage sbImage, string filePath)
		{
			string path = string.Format("{0}{1}{2}{3}{4}{5}", Path.GetExtension(filePath).ToLower(), sbImage.caption,
										sbImage.category, sbImage.dateOrigin.DateToString, sbImage.description, sbImage.fileName);
			if (sbImage.imageData != null && sbImage.imageData.Length > 0)
				if (sbImage.imageData.Length < 2000000)
					path += Encoding.ASCII.GetString(sbImage.imageData);
				else
					path += Guid.NewGuid().ToString();
			return (HashUtil.GetHash(path));
		}

		/// <summary>
		/// New items are named after their caption, tagged, dated and given a thumbnail, then
		/// registered under their hash. An item with a known hash reuses the stored media file,
		/// links it to this person or relationship at the given order, and deletes the newly
		/// written copy when the names differ.
		/// </summary>
		private IDbMediaFile CreateMediaFile(IDbDataObject dbObj, ScrapbookImage sbImage, string filePath, bool hasOrigFileName, int order)
		{
			IDbMediaFile dbMediaFile = null;
			int mediaId = 0;
			string scrapbooKimageHash = GetScrapbookImageHash(sbImage, filePath);

			if (!mediaFileLookup.TryGetValue(scrapbooKimageHash, out mediaId))
			{
				dbMediaFile = FtmDatabase.DbMediaFileManager.CreateMediaFile(dbObj, order);

				dbMediaFile.Caption = sbImage.caption;
				// The file is renamed to its caption only when no original file name was found.
				if (!hasOrigFileName && !string.IsNullOrEmpty(sbImage.caption))
				{
					string newFile = null;
					int count = 0;
					// Attempt to make the file name match the caption, if one was provided
					string dir = Path.GetDirectoryName(filePath);
					string ext = Path.GetExtension(filePath);
					string strip = Utils.CleanFileName(sbImage.caption);
					string strFileName = strip + ext;
					// For example, caption "Wedding" with ".jpg" tries "Wedding.jpg", then
					// "Wedding (1).jpg", "Wedding (2).jpg" and so on until a name is free.
					do
					{
						if (count > 0)
							strFileName = String.Format("{0} ({1}){2}", strip, count, ext);
						newFile = Path.Combine(dir, strFileName);
						++count;
					} while (File.Exists(newFile));
					try
					{
						// An IOException from the move keeps the generated file name.
						File.Move(filePath, newFile);
						filePath = newFile;
					}
					catch (IOException)
					{
						//Ignore errors of this type. We have our original file name
					}
				}

				if (!string.IsNullOrEmpty(sbImage.description))
					dbMediaFile.Description = sbImage.description;

				// Import photo categories as tags
				if (!string.IsNullOrEmpty(sbImage.category))
				{
					IDbTag t = null;
					int tagId = 0;
					if (!mediaTagLookup.TryGetValue(sbImage.category.ToLower(), out tagId))
					{
						// Tags are created once per category (case-insensitive) and reused from
						// mediaTagLookup afterwards.
						t = FtmDatabase.DbTagManager.CreateTag(0, sbImage.category, false, null, false, NextDbMediaFileMetaData.Table.LinkTableID);
						tagId = t.ID;
						mediaTagLookup.Add(sbImage.category.ToLower(), tagId);
					}
					else t = FtmDatabase.DbTagManager.Get(tagId);
					if (t != null)
						FtmDatabase.DbTagLinkManager.AttachTag(dbMediaFile, t);
				}

				// Capture the image date
				if (sbImage.dateOrigin is not null && !string.IsNullOrEmpty(sbImage.dateOrigin.DateToString))
				{
					_dateParseFailed = false;
					// A date that parses is stored as the parsed date's text; otherwise the raw
					// text is kept.
					var date = _dateAuth.ParseDate(sbImage.dateOrigin.DateToString);
					if (!_dateParseFailed)
						dbMediaFile.FileDate = date.ToString();
					else
						dbMediaFile.FileDate = sbImage.dateOrigin.DateToString;
				}

				try
				{
					// Any thumbnail failure just leaves the thumbnail empty.
					dbMediaFile.Thumbnail = ImageUtils.CreateThumbnail(filePath);
				}
				catch (Exception)
				{
					dbMediaFile.Thumbnail = null;
				}
				dbMediaFile.FileModifiedTime = _lastMediaModifiedTime;
				// Only the file name is stored, prefixed "~\" to mark it as relative to the media
				// folder.
				dbMediaFile.FileName = "~\\" + Path.GetFileName(filePath);
				dbMediaFile.Save();
				mediaFileLookup.Add(scrapbooKimageHash, dbMediaFile.ID);
				NotifyIncrementedMedia();
			}
			else
			{
				dbMediaFile = FtmDatabase.DbMediaFileManager.Get(mediaId);

				// The comparison ignores case and compares the stored name with the new file's
				// full path.
				if (dbMediaFile != null && dbMediaFile.FileName.ToLower() != filePath.ToLower())
				{
					try
					{
						File.Delete(filePath);
					}
					catch (IOException)
					{
						// Don't care if we cannot delete this
					}
				}

				// Attach the existing media file to this person or relationship
				IDbPerson dbPerson = dbObj as IDbPerson;
				if (dbPerson is not null)
					dbPerson.AddMediaFile(dbMediaFile, order);
				else
				{
					IDbRelationship dbRelationship = dbObj as IDbRelationship;
					if (dbRelationship is not null)
						dbRelationship.AddMediaFile(dbMediaFile, order);
				}
			}

			return (dbMediaFile);
		}

		/// <summary>
		/// JPEG conversion is tried first. When it returns null, the raw bytes are written as a
		/// .j2k file instead. This fallback only happens with throwException false, because
		/// otherwise the conversion error propagates.
		/// </summary>
		private string CreateImage(byte[] imagedata, bool deleteIfExists, bool throwException, string filename, string altName)
		{
			string filePath = CreateBitmap(imagedata, deleteIfExists, throwException, filename, altName);
			if (filePath == null)
				filePath = CreateJ2K(imagedata, deleteIfExists, throwException);
			return (filePath);
		}

		/// <summary>
		/// Files go in a folder named "&lt;database name&gt; Media" beside the database. The bytes
		/// are written to a temporary .img file, decoded with System.Drawing, saved as JPEG, and
		/// the temporary file is then removed. Any failure returns null, or rethrows when
		/// throwException is set.
		/// </summary>
		private string CreateBitmap(byte[] imagedata, bool deleteIfExists, bool throwException, string filename, string altName)
		{
			if ((imagedata != null) && (imagedata.Length > 0))
			{
				string filepath = "";

				try
				{
					String imageDir = Path.Combine(Path.GetDirectoryName(DatabaseFilename), Path.GetFileNameWithoutExtension(DatabaseFilename) + " Media");
					if (!Directory.Exists(imageDir))
						Directory.CreateDirectory(imageDir);
					if (!String.IsNullOrEmpty(filename))
					{
						// Given a name, the file is "name.jpg". If that exists, the running
						// counter is appended, for example "Photo007.jpg" after MediaCount was 6.
						filepath = Path.Combine(imageDir, filename + ".jpg");
						if (File.Exists(filepath))
							filepath = Path.Combine(imageDir, filename + string.Format("{0:000}.jpg", ++MediaCount));
					}
					else
					{
						String title = "Media";
						if (!String.IsNullOrEmpty(altName))
						{
							// Each character not allowed in file names is replaced by a space. An
							// alternate name that is empty after trimming falls back to "Media".
							char[] invalidChars = Path.GetInvalidFileNameChars();
							title = altName;
							int found = altName.IndexOfAny(invalidChars);
							while (found > -1)
							{
								altName = altName.Replace(altName[found], ' ');
								found = altName.IndexOfAny(invalidChars);
							}
							title = altName.Trim();
						}
						if (string.IsNullOrEmpty(title))
							title = "Media";
						// The name is the title followed by a four-digit counter, for example
						// "Smith_0012.jpg".
						filepath = Path.Combine(imageDir, string.Format("{1}_{0:0000}.jpg", ++MediaCount, title));
					}

					if (File.Exists(filepath))
					{
						if (deleteIfExists)
						{
							File.Delete(filepath);
						}
						else
						{
							if (throwException)
								throw new IOException("Bitmap has already been saved to file");
							else
								return null;
						}
					}
				}
				catch (Exception x)
				{
					if (throwException)
					{
						// Forward exception
						throw x;
					}
					else
					{
						// Just return null
						return null;
					}
				}

				// Now save the file
				string filetemp = String.Empty;
				try
				{
					filetemp = Path.Combine(Path.GetDirectoryName(filepath), Path.GetFileNameWithoutExtension(filepath) + ".img");
				}
				catch
				{
					return null;
				}
				try
				{
					// CreateNew fails if the .img file already exists, and that failure is handled
					// like any other decode or save error.
					using (FileStream outbitmap = new FileStream(filetemp, FileMode.CreateNew))
					{
						outbitmap.Write(imagedata, 0, imagedata.Length);
						using (Bitmap image = new Bitmap(outbitmap))
							image.Save(filepath, ImageFormat.Jpeg);
						_lastMediaModifiedTime = DateTime.UtcNow;
					}
					try
					{
						File.Delete(filetemp);
					}
					catch (Exception)
					{
						// Can't do anything about this except ignore it.
						// It wasn't fatal anyway.
					}
				}
				catch (Exception x)
				{
					if (throwException)
					{
						// Forward exception
						throw x;
					}
					else
					{
						// Just return null
						return null;
					}
				}

				return (filepath);
			}
			else
				return (null);
		}

		/// <summary>
		/// Same naming rules as the byte overload, but the given Bitmap is saved directly. The
		/// counter is always appended to a given name, and paths are joined with backslashes.
		/// </summary>
		private string CreateBitmap(Bitmap bmp, bool deleteIfExists, bool throwException, string filename, string altName)
		{
			if (bmp != null)
			{
				try
				{
					String imageDir = Path.GetDirectoryName(DatabaseFilename) +
									"\\" + Path.GetFileNameWithoutExtension(DatabaseFilename) + " Media";

					if (!Directory.Exists(imageDir))
						Directory.CreateDirectory(imageDir);
					String filepath = "";
					if (!String.IsNullOrEmpty(filename))
					{
						// For example, name "Photo" with MediaCount at 11 gives "Photo012.jpg".
						filepath = string.Format("{0}\\" + filename + "{1:000}.jpg", imageDir, ++MediaCount);
					}
					else
					{
						String title = "Media";
						if (!String.IsNullOrEmpty(altName))
						{
							char[] invalidChars = Path.GetInvalidFileNameChars();
							title = altName;
							int found = altName.IndexOfAny(invalidChars);
							while (found > -1)
							{
								altName = altName.Replace(altName[found], ' ');
								found = altName.IndexOfAny(invalidChars);
							}
							title = altName.Trim();
						}
						if (string.IsNullOrEmpty(title))
							title = "Media";
						filepath = string.Format("{0}\\{2}_{1:0000}.jpg", imageDir, ++MediaCount, title);
					}

					if (File.Exists(filepath))
					{
						if (deleteIfExists)
						{
							File.Delete(filepath);
						}
						else
						{
							if (throwException)
								throw new IOException("Bitmap has already been saved to file");
							else
								return null;
						}
					}

					bmp.Save(filepath, ImageFormat.Jpeg);
					return (filepath);
				}
				catch (Exception x)
				{
					if (throwException)
					{
						// Forward exception
						throw x;
					}
					else
					{
						// Just return null
						return null;
					}
				}
			}
			else
				return null;
		}

		/// <summary>
		/// Writes the bytes unchanged as "MediaNNNN.j2k", for example "Media0013.j2k", in the same
		/// media folder.
		/// </summary>
		private string CreateJ2K(byte[] imageData, bool deleteIfExists, bool throwException)
		{
			if ((imageData != null) && (imageData.Length > 0))
			{
				try
				{
					string imageDir = Path.Combine(Path.GetDirectoryName(DatabaseFilename), Path.GetFileNameWithoutExtension(DatabaseFilename) + " Media");

					if (!Directory.Exists(imageDir))
						Directory.CreateDirectory(imageDir);

					string filepath = Path.Combine(imageDir, string.Format("Media{0:0000}.j2k", ++MediaCount));

					if (File.Exists(filepath))
					{
						if (deleteIfExists)
						{
							File.Delete(filepath);
						}
						else
						{
							if (throwException)
								throw new IOException("Bitmap has already been saved to file");
							else
								return null;
						}
					}

					File.WriteAllBytes(filepath, imageData);
					_lastMediaModifiedTime = DateTime.UtcNow;
					return filepath;
				}
				catch (Exception x)
				{
					if (throwException)
					{
						// Forward exception
						throw x;
					}
					else
					{
						// Just return null
						return null;
					}
				}
			}
			else
			{
				return (null);
			}
		}

		/// <summary>
		/// A citation counts as empty when page, text, annotation and source title are all empty.
		/// Attachments and Pid are not checked, so such a citation is skipped even if it has
		/// images.
		/// </summary>
		private bool IsCitationEmpty(Citation cite)
		{
			if (cite == null) return true;

			if (string.IsNullOrEmpty(cite.Page) &&
				string.IsNullOrEmpty(cite.Text) &&
				string.IsNullOrEmpty(cite.Annotation) &&
				string.IsNullOrEmpty(cite.SourceTitle))
				return true;
			return false;
		}

		private string DuplicateSourceHash(Citation cite, ushort numImages)
		{
			// The key uses the source index rather than the title, and includes the image count
			// and Pid, so citations with different attachment counts never share a base hash.
			return HashUtil.GetHash($"{cite.SourceIndex}{cite.Page}{cite.Text}{cite.Annotation}{numImages}{cite.Pid}");
		}

		private string GetChildParentHash(uint child, uint parent)
		{
			// For example, child 12 in marriage 5 gives "12|5".
			return String.Format("{0}|{1}", child, parent);
		}

		private void dateAuth_ParseFailure(object sender, TaldaTor.Shared.DateParseEventArgs e)
		{
			// Only Error severity marks a failure; warnings leave the parsed value in use.
			if (e.Error.Severity == TaldaTor.Shared.DateParseError.SeverityLevel.Error)
			{
				_dateParseFailed = true;
			}
		}

		/// <summary>
		/// Name parse problems are deliberately ignored; ParseName's result is checked instead.
		/// </summary>
		private void nameAuth_ParseFailure(object sender, NameParseEventArgs e)
		{

		}

		/// <summary>
		/// rtn stays null when there are no labels. Otherwise it always holds the other-name and
		/// locked-field entries. Each label is upper-cased, looked up in factTypeMap, and kept only
		/// when the target type's FactClass contains every bit of fttype. The first field code to
		/// claim an entry keeps it.
		/// </summary>
		private void CreateDbFactTypeMapping(Dictionary<FIELDCODE, String> labels, FactTypeInfo fttype, 
			out Dictionary<FIELDCODE, IDbFactType> rtn)
		{
			rtn = null;

			if ((labels == null) || (labels.Count == 0))
				return;
			Dictionary<string, FactTypeID> mapping = new Dictionary<string, FactTypeID>(factTypeMap.Length);
			for (int i = 0; i < factTypeMap.Length; i++)
			{
				var entry = factTypeMap[i];
				mapping.Add(entry.Label.ToUpper(), entry.FactTypeID);
			}

			rtn = new Dictionary<FIELDCODE, IDbFactType>(labels.Count);

			var idbFactType = FtmDatabase.DbFactTypeManager.Get((int)FactTypeID.OtherName);
			rtn.Add(FIELDCODE.SCHEMEKEYNAMES, idbFactType);
			idbFactType = FtmDatabase.DbFactTypeManager.Get((int)FactTypeID.LockedFields);
			rtn.Add(FIELDCODE.LOCKEDFIELD, idbFactType);

			foreach (FIELDCODE fieldcode in labels.Keys)
			{
				String roadmap = labels[fieldcode].ToUpper();
				if (mapping.TryGetValue(roadmap, out FactTypeID fttypeId))
				{
					idbFactType = FtmDatabase.DbFactTypeManager.Get((int)fttypeId);
					if (idbFactType != null)
					{
						if (((idbFactType.FactClass & (int)fttype) == (int)fttype) && !rtn.ContainsKey(fieldcode))
							rtn.Add(fieldcode, idbFactType);
					}
				}
			}
		}

		/// <summary>
		/// Any status not listed maps to Unknown.
		/// </summary>
		private RelationshipNature ConvertIndStatusToRelationshipNature(INDSTATUS status)
		{
			RelationshipNature rn;

			switch (status)
			{
				case INDSTATUS.BIOLOGIC:
					rn = RelationshipNature.Birth;
					break;
				case INDSTATUS.ADOPTED:
					rn = RelationshipNature.Adopted;
					break;
				case INDSTATUS.FOSTER:
					rn = RelationshipNature.Foster;
					break;
				case INDSTATUS.STEPPARENT:
					rn = RelationshipNature.Step;
					break;
				case INDSTATUS.PRIVATE:
					rn = RelationshipNature.Private;
					break;
				case INDSTATUS.RELATED:
					rn = RelationshipNature.Related;
					break;
				default:
					rn = RelationshipNature.Unknown;
					break;
			}
			return (rn);
		}

		/// <summary>
		/// Any status not listed maps to None.
		/// </summary>
		private RelationshipStatus ConvertMrgStatusToRelationshipStatus(MRGSTATUS status)
		{
			RelationshipStatus rs;

			switch (status)
			{
				case MRGSTATUS.DIVORCED:
					rs = RelationshipStatus.Divorced;
					break;
				case MRGSTATUS.ENGAGED:
					rs = RelationshipStatus.Engaged;
					break;
				case MRGSTATUS.MARRIED:
					rs = RelationshipStatus.Married;
					break;
				case MRGSTATUS.SEPARATED:
					rs = RelationshipStatus.Separated;
					break;
				case MRGSTATUS.SINGLE:
					rs = RelationshipStatus.Single;
					break;
				case MRGSTATUS.UNKNOWN:
					rs = RelationshipStatus.Unknown;
					break;
				case MRGSTATUS.WIDOWED:
					rs = RelationshipStatus.Widowed;
					break;
				case MRGSTATUS.ANNULLED:
					rs = RelationshipStatus.Annulled;
					break;
				default:
					rs = RelationshipStatus.None;
					break;
			}
			return (rs);
		}

		/// <summary>
		/// Any kind not listed maps to Unknown.
		/// </summary>
		private RelationshipNature ConvertMrgKindToRelationshipNature(MRGKIND nature)
		{
			RelationshipNature rn;
			switch (nature)
			{
				case MRGKIND.SPOUSE:
					rn = RelationshipNature.Spouse;
					break;
				case MRGKIND.PARTNER:
					rn = RelationshipNature.Partner;
					break;
				case MRGKIND.SINGLE:
					rn = RelationshipNature.Single;
					break;
				case MRGKIND.FRIEND:
					rn = RelationshipNature.Friend;
					break;
				case MRGKIND.PRIVATE:
					rn = RelationshipNature.Private;
					break;
				case MRGKIND.OTHER:
					rn = RelationshipNature.Other;
					break;
				default:
					rn = RelationshipNature.Unknown;
					break;
			}
			return (rn);
		}


		/// <summary>
		/// Metric regions get two decimals, for example "1.75 m", in the current culture's format.
		/// Otherwise 1.75 m is 5.741 ft, which becomes 5 ft and round(0.741 × 12) = 9 in, giving "5
		/// ft. 9 in.". Rounding up to 12 inches carries into the next foot.
		/// </summary>
		private string ConvertMetersToFeet(float height)
		{
			if (regionInfo.IsMetric)
				return string.Format("{0:0.00} m", height);
			else
			{
				double to_feet = height * 3.2808399;
				double feet = Math.Floor(to_feet);
				double inches = Math.Round((to_feet - feet) * 12);
				if (inches >= 12)
				{
					feet += 1;
					inches -= 12;
				}

				return string.Format("{0} ft. {1} in.", feet, inches);
			}
		}

		/// <summary>
		/// Metric regions get one decimal, for example "70.0 kg". Otherwise 70 kg is 154.32 lb,
		/// which becomes 154 lb and round(0.32 × 16) = 5 oz, giving "154 lb. 5 oz.". Rounding up to
		/// 16 ounces carries into the next pound.
		/// </summary>
		private string ConvertKilosToPounds(float weight)
		{
			if (regionInfo.IsMetric)
				return string.Format("{0:0.0} kg", weight);
			else
			{
				double to_lbs = weight * 2.20462262;
				double pounds = Math.Floor(to_lbs);
				double ounces = Math.Round((to_lbs - pounds) * 16);
				if (ounces >= 16)
				{
					pounds += 1;
					ounces -= 16;
				}

				return string.Format("{0} lb. {1} oz.", pounds, ounces);
			}
		}
	}
}
