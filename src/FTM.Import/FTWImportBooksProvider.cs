/*
 * Imports the books stored in an FTW compound file into the open FTM database as publications. The
 * file is opened lazily and only once: the GENERAL.DB stream is read whole into a Db, which the
 * version checks and Import share. Import then binds the SOURCE.NDX, IND.DB and AUX.DB streams to
 * the Db's file objects and lets a BookReader load books and items. For each book it saves a book
 * publication, plus one publication per item tied to an FTM person matched by name. Close releases
 * the streams and storage and clears both references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Xml;
using FTM.Charting.Shared.Models;
using FTM.Data;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Import.FTW;
using FTM.Import.FTW.CompoundFile;
using FTM.Import.FTW.CompoundFile.Storage;
using FTM.Shared;
using MyFamily.Shared;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared.Interfaces;
using FTM.Data.CommandDescription;

namespace FTM.Import
{
    public class FTWImportBooksProvider : ImportProvider
    {
        private DataManager _dataManager;
        private Db db;
        /// <summary>
        /// Compound-file storage opened from FileToImport; it is null before OpenFTWFile runs and
        /// again after Close.
        /// </summary>
        private IBaseStorageWrapper iStorageWrapper;
        /// <summary>
        /// Book and item counters filled during Import; they feed the log summary and
        /// GetImportSummaryInfo.
        /// </summary>
        private int _bookCount;
        private int _bookItemCount;
        /// <summary>
        /// Set on the first OpenFTWFile call and never cleared, so the file is opened at most once
        /// per instance, even after a failed open or a Close.
        /// </summary>
        private bool _alreadyOpened;
        /// <summary>
        /// Maps an FTW individual number to an FTM person so each IND.DB record is read and
        /// name-matched only once per import; unmatched numbers map to the home person.
        /// </summary>
        internal Dictionary<uint, PersonID> FTWtoFTMindDictionary;
        /// <summary>
        /// Nothing is opened here; the file is first opened by IsFileOpened, IsSupportedVersion or
        /// Import.
        /// </summary>
        public FTWImportBooksProvider(string filename, DataManager dm) {
            this._dataManager = dm;
            this.PerformsPreProcessing = true;
            this.FileToImport = filename;
        }
        /// <summary>
        /// Triggers the lazy open and reports only whether the storage could be read; it does not
        /// check that GENERAL.DB was found.
        /// </summary>
        public bool IsFileOpened()
        {
            this.OpenFTWFile();
            return (this.iStorageWrapper != null) && (this.iStorageWrapper.Storage != null);
        }

        /// <summary>
        /// Returns false when GENERAL.DB was missing or ended early, since db then stays null;
        /// otherwise only the two versions tested by Db are accepted.
        /// </summary>
        public bool IsSupportedVersion() {
            this.OpenFTWFile();
            if (this.db == null) {
                return false;
            }
            return this.db.IsFTWVersion16() || this.db.IsFTWVersion2006();
        }
        private void OpenFTWFile()
        {
            if (!this._alreadyOpened) {
                this._alreadyOpened = true;
                this.iStorageWrapper = (IBaseStorageWrapper) new IStorageWrapper (this.FileToImport, false);
                if (this.iStorageWrapper.Storage != null) {
                    FileObject obj2 = new FileObject();
                    if (this.iStorageWrapper.FindFileObject("GENERAL.DB", obj2)) {
                        try {
                            // The whole GENERAL.DB stream is read into memory and passed to Db
                            // with the storage wrapper; a truncated stream leaves db null, which
                            // Import logs as a wrong format.
                            byte[] buffer = new  byte[obj2.Length];
                            obj2.Read(buffer, 0, (int) obj2.Length);
                            obj2.Close();
                            this.db = new Db(buffer, this.iStorageWrapper);
                        }
                        catch (EndOfStreamException) {
                        }
                    }
                }
            }
        }
        protected override void Close()
        {
            // Streams are closed before the storage that holds them; any exception is swallowed
            // and both references are still cleared, so a second Close does nothing.
            try {
                if (this.db != null) {
                    this.db.SRCfileobj.Close();
                    this.db.AUXfileobj.Close();
                    this.db.INDfileobj.Close();
                }
                if (this.iStorageWrapper != null) {
                    this.iStorageWrapper.Close();
                }
            }
            catch (Exception) {
            }
            finally {
                this.db = null;
                this.iStorageWrapper = null;
            }
        }
        /// <summary>
        /// Closes first; relationships are fixed only after a completed import, and only if the
        /// database and its relationship manager are set.
        /// </summary>
        public override void Cleanup(bool importComplete) {
            this.Close();
            if (importComplete) {
                this.FtmDatabase?.DbRelationshipManager?.FixRelationShips();
            }
        }
        
        /// <summary>
        /// Prefixes the message with the line number and the numeric value of the error code, then
        /// sends it through WriteLogError.
        /// </summary>
        public void LogError(int lineNum, GedcomErrCode errCode, params object[] args)
        {
            string errStr = String.Format (ImportStrings.GedcomErrorLinePrefix, lineNum, ((int) errCode).ToString ()) + GedcomStrings.FormatErrorString(errCode, args);
            this.WriteLogError(errStr);
        }

        /// <summary>
        /// The heading is written only while NumErrors is still zero, so it appears once, framed by
        /// blank lines, before the first error in an open log; with no log open, null is passed to
        /// the base instead of the text.
        /// </summary>
        private void WriteLogError(string errStr)
        {
            if (IsLogOpen)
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
                base.WriteLogError(null);
        }

        /// <summary>
        /// The null literal is passed as the params array itself, not as an array holding one null.
        /// </summary>
        public void LogError(int lineNum, GedcomErrCode errCode)
        {
            this.LogError(lineNum, errCode, null);
        }
        /// <summary>
        /// Sends the preview at once and always reports success; the file is not opened here.
        /// </summary>
        protected override bool InitializeImport()
        {
            this.NotifyImportInitialized(this.GetImportPreviewInfo());
            return true;
        }
        public override ImportPreviewInfo GetImportPreviewInfo() {
            ImportPreviewInfo importPreviewInfo = new ImportPreviewInfo {
                Title = ImportStrings.ImportBooksCaption
            };
            // Two preview counters, keyed books and items, each starting at zero.
            List<string> labels = new List<string>(5) {
                "books||" + ImportStrings.LabelBooks + "|0",
                "items||" + ImportStrings.LabelBookItems + "|0"
            };
            importPreviewInfo.Labels = labels.ToArray();
            return importPreviewInfo;
        }

        public override ImportSummaryInfo GetImportSummaryInfo() {
            return new ImportSummaryInfo(FileToImport, DatabaseFilename, LogFilename, _bookItemCount, _bookCount, 0, 0, 0, NumErrors, ImportTime, ImportTimeSpan);
        }
        /// <summary>
        /// Created in Import before any item is resolved; FindPerson depends on it.
        /// </summary>
        NameAuthority nameAuth;
        private void nameAuth_ParseFailure(object sender, NameParseEventArgs e)
        {
        }
        protected override bool Import()
        {
            if (IsLogOpen)
            {
                WriteLog(ImportStrings.FtwImportTitle);
                WriteLog();
                WriteLog(String.Format(ImportStrings.ImportSummaryFile, FileToImport));
            }
            // Every database write of the import runs inside this scope, which suppresses history,
            // notification, logging, propagation, auto-save and audit until the using block ends.
            using (new CommandDescriptionBehaviorScope(CommandDescriptionBehavior.NoHistory | CommandDescriptionBehavior.NoNotify | CommandDescriptionBehavior.NoLogging | CommandDescriptionBehavior.NoCommandPropagation | CommandDescriptionBehavior.NoMyFamilyAutoSave | CommandDescriptionBehavior.NoAudit))
            {
                OpenFTWFile();
                // A missing storage is reported through CriticalError, while the format problems
                // below are only logged before returning false.
                if (iStorageWrapper.Storage == null)
                {
                    CriticalError = ImportStrings.ImportFileHasNoDataError;
                    return false;
                }

                if (db == null)
                {
                    WriteLog(GlobalStrings.WrongFtwFormat);
                    return false;
                }

                // Versions that IsFTWVersionPre50 flags raise an exception instead of returning
                // false.
                if (db.IsFTWVersionPre50())
                {
                    throw new ImportException(ImportExceptionType.FTW4OrOlder);
                }

                // Each FindFileObject binds a named stream to one of the Db's file objects; all
                // three must exist before BookReader reads from db, and Close later closes these
                // bindings.
                if (!iStorageWrapper.FindFileObject("SOURCE.NDX", db.SRCfileobj))
                {
                    WriteLog(GlobalStrings.WrongFtwFormat);
                    return false;
                }

                if (!iStorageWrapper.FindFileObject("IND.DB", db.INDfileobj))
                {
                    WriteLog(GlobalStrings.WrongFtwFormat);
                    return false;
                }
                if (!iStorageWrapper.FindFileObject("AUX.DB", db.AUXfileobj))
                {
                    WriteLog(GlobalStrings.WrongFtwFormat);
                    return false;
                }
                BookReader bookReader = new BookReader(db);
                if (bookReader != null)
                {
                    // The progress total is the reader's book count plus its item total; below,
                    // each book and each item advances progress once.
                    NotifyPreProcessCompleted(bookReader.m_BookCount + bookReader.totalBookItems);
                }
                else
                {
                    NotifyPreProcessCompleted(0);
                }
                if (bookReader.books != null && bookReader.books.Count > 0)
                {
                    nameAuth = new NameAuthority();
                    nameAuth.ParseFailure += new EventHandler<NameParseEventArgs>(nameAuth_ParseFailure);

                    // The individual number prefix and suffix are set on db before FindPerson
                    // builds any FTWInd from it.
                    db.IndNumPrefix = db.DBGetAutoRefIndPrefix();
                    db.IndNumSuffix = db.DBGetAutoRefIndSuffix();

                    FTWtoFTMindDictionary = new Dictionary<uint, PersonID>(1000);

                    FTWBooksHelper ftwFactory = new FTWBooksHelper(this.FtmDatabase, true);
                    // Owner of the import message item and fallback person for items whose primary
                    // person can't be matched.
                    PersonID homePerson = (PersonID)this._dataManager.HomePerson;

                    foreach (FtwBook book in bookReader.books.Values)
                    {
                        NotifyIncrementedFamilies();
                        _bookCount++;
                        // The book publication is created first but saved last, once its Xml holds
                        // the IDs of all item publications.
                        IDbPublication dbPublication = ftwFactory.CreateDbBook(book);
                        BookProperties savedProperties = new BookProperties();
                        savedProperties.Author = book.author;
                        savedProperties.BookTitle = book.name;
                        
                        PersistableBook persistBook = new PersistableBook(savedProperties);
                        persistBook.Title = book.name;

                        // An extra item attached to the home person records the import; it enters
                        // the saved items first, under the formatted message name.
                        IDbPublication bookImportedMessageItem = ftwFactory.CreateBookWasImportedBookItem(this.FtmDatabase
                                                                                                                  .DbPersonManager
                                                                                                                  .Get((int)homePerson), book,savedProperties);
                        BookItemProperties savedItemProperties = new BookItemProperties();
                        savedItemProperties.ItemName = String.Format(FTM.Shared.GlobalStrings.FTWBookImport_ImportMessage,book.name);
                        
                        persistBook.SavedItems.Add(bookImportedMessageItem.ID,savedItemProperties);

                        this.FtmDatabase.DbPublicationManager.SaveObject(bookImportedMessageItem);

                        if (book.items != null && book.items.Count > 0)//add each booke's items
                        {
                            foreach (FtwBookItem item in book.items.Values)
                            {
                                NotifyIncrementedIndividuals();
                                _bookItemCount++;
                                IDbPublication dbPublication2 = null;
                                savedItemProperties = new BookItemProperties();
                                savedItemProperties.ItemName = item.title;
                                IDbPerson ftmPrimaryPerson;
                                PersonID primaryPersonId;
                                // On a cache miss the record is read and name-matched; results
                                // below 1 become the home person before caching, so individual 42,
                                // if deleted, maps to the home person and is never read again.
                                if(this.FTWtoFTMindDictionary.TryGetValue(item.indPrimary, out primaryPersonId))
                                {
                                    ftmPrimaryPerson = this.FtmDatabase.DbPersonManager.Get((int)primaryPersonId);
                                }
                                else
                                {
                                    primaryPersonId = FindPerson((int)item.indPrimary);
                                    if ((int)primaryPersonId < 1)
                                        primaryPersonId = homePerson;
                                    ftmPrimaryPerson = this.FtmDatabase.DbPersonManager.Get((int)primaryPersonId);
                                    this.FTWtoFTMindDictionary.Add(item.indPrimary,primaryPersonId);
                                }
                                    
                                    
                                // Items the factory returns as null are counted but neither saved
                                // nor listed in the book's Xml.
                                dbPublication2 = ftwFactory.CreateDbPublication(bookReader, item, savedItemProperties,ftmPrimaryPerson);
                                if (dbPublication2 != null)
                                {
                                    persistBook.SavedItems.Add(dbPublication2.ID,savedItemProperties);
                                    this.FtmDatabase.DbPublicationManager.SaveObject(dbPublication2);
                                }
                            }
                        }
                        dbPublication.Xml = persistBook.GetXml();
                        this.FtmDatabase.DbPublicationManager.SaveObject(dbPublication);
                    }
                }
                
                if (IsLogOpen)
                {
                    WriteLog();
                    WriteLog(ImportStrings.ImportSummaryTitle);
                    WriteLog();
                    WriteLog(String.Format(ImportStrings.ImportSummaryFamilies, _bookCount));
                    WriteLog(String.Format(ImportStrings.ImportSummaryIndividuals, _bookItemCount));
                    WriteLog(String.Format(ImportStrings.ImportSummaryErrors, NumErrors));
                }

                // Only the successful path closes here; the early returns and the exception leave
                // the storage open until Cleanup calls Close.
                CloseLog();
                Close();
                NotifyImportCompleted(GetImportSummaryInfo());
            }
            return true;
        }
        /// <summary>
        /// IND.DB holds 128-byte records indexed by individual number, so record 3 starts at byte
        /// 384; the long multiply keeps large numbers from overflowing int. Returns -1 for deleted
        /// records, empty names or names NameAuthority can't parse, and otherwise whatever the
        /// person manager's FindPerson returns.
        /// </summary>
        private PersonID FindPerson(int iInd)
        {
            byte[] vbdata = new byte[128];
            db.INDfileobj.Seek(iInd * 128L, SeekOrigin.Begin);
            db.INDfileobj.Read(vbdata, 0, 128);
            FTWInd ind = new FTWInd (db, iInd, vbdata);
            if (ind.IsDeleted())
                return (PersonID)(-1);
            // Empty names become null so both null and empty take the -1 path below.
            string personName = String.IsNullOrEmpty(ind.name.strName) ? null : ind.name.strName;
            if (!string.IsNullOrEmpty(personName))
            {
                IPersonName name = this.nameAuth.ParseName(personName);
                return (PersonID)(name != null ? this.FtmDatabase.DbPersonManager.FindPerson(name) : -1);
            }
            return (PersonID)(-1);
        }

    }
}
