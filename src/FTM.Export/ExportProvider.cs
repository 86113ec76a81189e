/*
 * Drives an export from a DataManager database to an output file: InitExport picks temporary and
 * final paths and calls the subclass's DoInitExport, then RunExport runs a quick or full export
 * through the abstract hooks, optionally converts the data file, zips it with media, optionally
 * wraps it in a password-protected archive, checks free space and moves the result to the
 * destination, and always ends with Cleanup. Progress and counts reach listeners through the
 * events, raised by the Notify methods that subclasses call while they write records. The paths,
 * counters and cancel flag are instance fields read between these steps, so InitExport must run
 * before RunExport.
 */
using FTM.Data;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Import;
using FTM.Shared;
using FTM.Shared.Controls.ImageProcessing;
using ICSharpCode.SharpZipLib.Zip;

using TaldaTor.Shared.Interfaces;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace FTM.Export
{
    #region ExportProvider class

    //-----------------------------------------------
    #region FEvents notifications

    public abstract partial class ExportProvider
    {
        public event EventHandler<EventArgs<ImportPreviewInfo>> ExportInitialized;
        
        /// <summary>
        /// Nofitication event that pre-processing is complete.
        /// </summary>
        public event EventHandler<EventArgs<int>> PreProcessingCompleted;

        /// <summary>
        /// Notification event that saving to the file has begun.
        /// </summary>
        public event EventHandler<EventArgs<int>> SaveToFileStarted;

        /// <summary>
        /// Notification that downgrading the database has begun.
        /// </summary>
        public event EventHandler<System.EventArgs> FileDowngradeStarted;

        /// <summary>
        /// Notification that zipping the file has begun.
        /// </summary>
        public event EventHandler<EventArgs<int>> ZipStarted;

        /// <summary>
        /// Notification that record processing has begun.
        /// </summary>
        public event EventHandler<EventArgs<int>> RecordsToProcessUpdated;

        /// <summary>
        /// Notification that record processing ran.
        /// </summary>
        public event EventHandler<EventArgs<int>> RecordsProcessed;

        public event EventHandler IncrementRecordsProcessed;

        /// <summary>
        /// Notification that conversion error increment.
        /// </summary>
        public event EventHandler<EventArgs<int>> IncrementedErrors;

        /// <summary>
        /// Notification that conversion unknown element increment.
        /// </summary>
        public event EventHandler<EventArgs<int>> IncrementedOther;

        /// <summary>
        /// Notification that individuals increment.
        /// </summary>
        public event EventHandler<EventArgs<int>> IncrementedIndividuals;

        /// <summary>
        /// Notification that families increment.
        /// </summary>
        public event EventHandler<EventArgs<int>> IncrementedFamilies;

        /// <summary>
        /// Notification that sources increment.
        /// </summary>
        public event EventHandler<EventArgs<int>> IncrementedSources;

        /// <summary>
        /// Notification that media increment.
        /// </summary>
        public event EventHandler<EventArgs<int>> IncrementedMedia;

        /// <summary>
        /// Notification that all FileConverts are complete.
        /// </summary>
        public event EventHandler<EventArgs<ImportSummaryInfo>> ExportWorkFinished;

        public event EventHandler<System.EventArgs> PhaseCompleted;

        public event EventHandler<ProcessEventArgs> ProcessingTextChanged;
        #endregion

        #region Notification methods
        /// <summary>
        /// Notifies process using text changed event
        /// </summary>
        /// <param name="text"></param>
        protected void NotifyProcessingTextChanged(string text)
        {
            ProcessingTextChanged?.Invoke(this, new ProcessEventArgs(text));
        }

        /// <summary>
        /// Notify phase completed for progress bar
        /// </summary>
        protected void NotifyPhaseCompleted()
        {
            if (PhaseCompleted != null)
                PhaseCompleted(this, new System.EventArgs());
        }

        /// <summary>
        /// Wraps the preview info in EventArgs and raises ExportInitialized; nothing happens when
        /// no handler is attached.
        /// </summary>
        protected void NotifyExportInitialized(ImportPreviewInfo info)
        {
            if (ExportInitialized != null)
                ExportInitialized(this, new EventArgs<ImportPreviewInfo>(info));
        }

        /// <summary>
        /// Notify pre-proscessing complete event.
        /// </summary>
        /// <param name="rec"></param>
        public void NotifyPreProcessCompleted(int rec)
        {
            if (PreProcessingCompleted != null)
                PreProcessingCompleted(this, new EventArgs<int>(rec));
        }

        /// <summary>
        /// Notify file save started event.
        /// </summary>
        /// <param name="rec"></param>
        protected void NotifyProcessingCompleteSaveStarted(int rec)
        {
            if (SaveToFileStarted != null)
                SaveToFileStarted(this, new EventArgs<int>(rec));
        }

        /// <summary>
        /// Notify downgrading database file started event.
        /// </summary>
        protected void NotifyFileDowngradeStarted()
        {
            if (FileDowngradeStarted != null)
                FileDowngradeStarted(this, new System.EventArgs());
        }

        /// <summary>
        /// Notify zip file starting event.
        /// </summary>
        /// <param name="rec"></param>
        protected void NotifyZipStarted(int rec)
        {
            if (ZipStarted != null)
                ZipStarted(this, new EventArgs<int>(rec));
        }

        /// <summary>
        /// Notify record processing started event.
        /// </summary>
        /// <param name="rec"></param>
        protected void NotifyRecordsToProcessUpdated(int rec)
        {
            if (RecordsToProcessUpdated != null)
                RecordsToProcessUpdated(this, new EventArgs<int>(rec));
        }

        /// <summary>
        /// Notify record processing event.
        /// </summary>
        protected bool NotifyRecordsProcessed(int pos)
        {
            // Returns false only when a handler is attached and cancellation has been requested,
            // so a caller's loop can stop; with no subscribers it returns true even while
            // cancelling.
            if (RecordsProcessed != null)
            {
                RecordsProcessed(this, new EventArgs<int>(pos));
                if (_isCancelling)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Pre-increments _numItems and reports the new total, e.g. from 4 it raises
        /// RecordsProcessed with 5; the return value has the same cancel meaning as
        /// NotifyRecordsProcessed.
        /// </summary>
        protected bool NotifyIncrementRecordsProcessed()
        {
            return NotifyRecordsProcessed(++_numItems);
        }

        /// <summary>
        /// Notify other added counter event.
        /// </summary>
        protected void NotifyIncrementedOther()
        {
            // Every record-type counter except errors also bumps _numRecords, which becomes the
            // record total in the finished summary.
            _numOther++;
            _numRecords++;

            // notify only if its increments
            if (IncrementedOther != null)
                IncrementedOther(this, new EventArgs<int>(_numOther));
        }

        /// <summary>
        /// Notify individual added counter event.
        /// </summary>
        protected void NotifyIncrementedIndividuals()
        {
            _numInds++;
            _numRecords++;
            
            // notify only if its increments
            if (IncrementedIndividuals != null)
                IncrementedIndividuals(this, new EventArgs<int>(_numInds));
        }

        /// <summary>
        /// Notify family added counter event.
        /// </summary>
        protected void NotifyIncrementedFamilies()
        {
            _numFamilies++;
            _numRecords++;

            // notify only if its increments
            if (IncrementedFamilies != null)
                IncrementedFamilies(this, new EventArgs<int>(_numFamilies));
        }

        /// <summary>
        /// Notify sources added counter event.
        /// </summary>
        protected void NotifyIncrementedSources()
        {
            _numSources++;
            _numRecords++;

            // notify only if its increments
            if (IncrementedSources != null)
                IncrementedSources(this, new EventArgs<int>(_numSources));
        }

        /// <summary>
        /// Notify media added counter event.
        /// </summary>
        protected void NotifyIncrementedMedia()
        {
            _numMedia++;
            _numRecords++;

            // notify only if its increments
            if (IncrementedMedia != null)
                IncrementedMedia(this, new EventArgs<int>(_numMedia));
        }

        /// <summary>
        /// Notify repositories added counter event.
        /// </summary>
        protected void NotifyIncrementedRepositories()
        {
            // Repositories, notes, submissions and submitters keep their own counters but reach
            // listeners only through the Other count, so each of them also increments _numOther
            // and _numRecords.
            _numRepositories++;
            NotifyIncrementedOther();
        }

        /// <summary>
        /// Notify notes added counter event.
        /// </summary>
        protected void NotifyIncrementedNotes()
        {
            _numNotes++;
            NotifyIncrementedOther();
        }

        /// <summary>
        /// Notify submissions added counter event.
        /// </summary>
        protected void NotifyIncrementedSubmissions()
        {
            _numSubmissions++;
            NotifyIncrementedOther();
        }

        /// <summary>
        /// Notify submitters added counter event.
        /// </summary>
        protected void NotifyIncrementedSubmitters()
        {
            _numSubmitters++;
            NotifyIncrementedOther();
        }

        /// <summary>
        /// Notify error added counter event.
        /// </summary>
        protected void NotifyIncrementedErrors()
        {
            // Errors are not added to _numRecords, so they do not inflate the record total.
            _numErrs++;
            
            // notify only if its increments
            if (IncrementedErrors != null)
                IncrementedErrors(this, new EventArgs<int>(_numErrs));
        }

        /// <summary>
        /// Notify that all FileConverters are finished
        /// </summary>
        /// 
        protected void NotifyExportWorkFinished()
        {
            if (ExportWorkFinished != null)
            {
                // The summary is built only when someone listens; it carries individuals,
                // families, media, sources, total records and errors, with the remaining slots
                // null, zero or an empty TimeSpan, so repositories, notes, submissions and
                // submitters appear only inside the record total.
                ImportSummaryInfo info = new ImportSummaryInfo
                (
                    null, null, null,
                    _numInds, _numFamilies, _numMedia, _numSources, _numRecords, _numErrs,
                    0,
                    new TimeSpan()
                );
                this.ExportWorkFinished(this, new EventArgs<ImportSummaryInfo>(info));
            }
        }
        #endregion
    }
    #endregion

    #region Contructor/Destructor
    //-----------------------------------------------
    public abstract partial class ExportProvider
    {
        /// <summary>
        /// Public static thresholds shared by every provider instance; changing one affects all
        /// exports in the process.
        /// </summary>
        public static int NotificationThresholdSmall = 50;
        public static int NotificationThresholdBig = 100;
        public static int PeopleAmountMedian = 10000;
        public static int CitationMediaMedian = 10000;
        public static int ShowProgressThreshold = 50;

        #region Public functions

        #region Public options functions

        /// <summary>
        /// Prepare the output paths and initialize the export.
        /// </summary>
        public bool InitExport(DataManager dbManager, string outputFile, bool createZip)
        {
            // Each call reserves a fresh temporary directory; all intermediate files live there
            // and Cleanup removes it after RunExport.
            _tempDirectory = FileUtils.GetNextTempDir(true);

            _createZipFile = createZip;
            // In zip mode the data file is written under the output's base name plus
            // ExportFileExtension and the archive is built separately; e.g. output D:\b\tree.zip
            // with extension .ged gives <temp>\tree.ged and a temp archive <temp>\tree.zip, whose
            // extension becomes FileExt when PackToZip.
            if (_createZipFile)
            {
                _outputDataFile = Path.Combine(_tempDirectory, Path.GetFileNameWithoutExtension(outputFile) + ExportFileExtension);
                var zipFilename = PackToZip ? Path.ChangeExtension(Path.GetFileName(outputFile), FileExt) : Path.GetFileName(outputFile);
                _outputTempFile = Path.Combine(_tempDirectory, zipFilename);
                _outputFile = outputFile;
            }
            else
            {
                // Without zip the data file itself is the temp file that will be moved; PackToZip
                // only swaps its extension to FileExt, and ToZip wraps it later.
                _outputDataFile = Path.Combine(_tempDirectory, Path.GetFileName(outputFile));
                if (PackToZip)
                    _outputDataFile = Path.ChangeExtension(_outputDataFile, FileExt);
                _outputTempFile = _outputDataFile;
                _outputFile = outputFile;
            }

            _dataManager = dbManager;
            // The media directory and sync version are read here, so dbManager must already have
            // an open NextDB.
            _origMediaDirectory = _dataManager.MediaDirectory;

            NextSyncVersion = _dataManager.NextDB.SyncVersionManager.Version;

            // The subclass's result decides whether RunExport does any work; while _inited is
            // false DoRunExport returns false without touching files.
            _inited = DoInitExport();

            return _inited;
        }
        #endregion

        /// <summary>
        /// On failure the error type becomes Unknown only if no specific error was recorded, and
        /// the exception is rethrown to the caller.
        /// </summary>
        public bool CheckMediaForExport(ref List<FileProblem> mediaProblems)
        {
            bool bRet = false;
            try 
            {
                bRet = DoCheckMedia(ref mediaProblems);
            }
            catch
            {
                if (_errorType == ExportErrorType.NoError) _errorType = ExportErrorType.Unknown;
                bRet = false;
                throw;
            }
            return bRet;
        }

        /// <summary>
        /// Cleanup runs in every case, receiving false when DoRunExport threw, so the temp
        /// directory is removed on success and on failure; an already recorded specific _errorType
        /// is kept rather than replaced by Unknown.
        /// </summary>
        public bool RunExport()
        {
            bool bRet = false;
            try
            {
                bRet = DoRunExport();
            }
            catch
            {
                if (_errorType == ExportErrorType.NoError)
                    _errorType = ExportErrorType.Unknown;
                bRet = false;
                throw;
            }
            finally
            {
                Cleanup(bRet);
            }
            return bRet;
        }

        private bool DoRunExport()
        {
            bool fileCreated = false;
            // Reset per run so the finally block closes only a connection opened by this run.
            _dbFromMustBeClosed = false;

            // Steps run in order: quick or full export, optional format conversion, zipping, then
            // the move to the destination; each later step runs only while fileCreated is true,
            // and cancellation is checked between them.
            if (_inited)
            {
                // see if we can do a quick export

                fileCreated = DoQuickExport();

                try
                {
                    if (!fileCreated)
                    {
                        // A subclass that opts into STAModeUsingDBFrom reads from its own
                        // read-only connection; if none can be opened it falls back to the shared
                        // NextDB, which is not closed here.
                        if (STAModeUsingDBFrom)
                        {
                            _dbFrom = _dataManager.GetSingleThreadReadonlyFastNextDB();
                            if (_dbFrom != null)
                                _dbFromMustBeClosed = true;
                        }

                        if (_dbFrom == null)
                            _dbFrom = _dataManager.NextDB;

                        fileCreated = DoExport();
                    }

                    if (IsCancelling)
                        return false;

                    // Conversion works on ExportedFilePath, the data file in the temp directory,
                    // before it is zipped or moved.
                    if (fileCreated && FileConverter != null)
                    {
                        NotifyFileDowngradeStarted();
                        FileConverter.Convert(ExportedFilePath);
                    }

                    if (IsCancelling)
                        return false;

                    if (fileCreated && _createZipFile)
                    {
                        fileCreated = ZipFiles();

                        // Polls every 100 ms while _zippingFiles stays set and stops once it
                        // clears or the 70 polls are used up.
                        int pause = 70;    // wait until zip done writing files (7 seconds)

                        while (_zippingFiles)
                        {
                            if (pause-- <= 0)
                                break;
                            Thread.Sleep(100);
                        }
                    }

                    // GenerateProjectOnly leaves the result at its temporary paths; otherwise the
                    // existing destination file is deleted first, ahead of the free-space check
                    // below.
                    if (fileCreated && !GenerateProjectOnly)
                    {
                        // delete existing backup
                        if (File.Exists(_outputFile))
                            File.Delete(_outputFile);

                        // ensure we have enough free space on the destination drive
                        if (_outputTempFile[0].ToString().ToUpper() != _outputFile[0].ToString().ToUpper() &&
                            _outputFile.Substring(0, 2) != @"\\")
                        {
                            // The space check runs only when the first characters of the temp and
                            // destination paths differ, ignoring case, and the destination does
                            // not start with two backslashes; e.g. temp C:\... and destination
                            // D:\... are checked, while two paths on C: are not.
                            FileInfo fi = new FileInfo(_outputTempFile);
                            // A shortfall records NotEnoughDiskSpace and leaves the file in the
                            // temp directory, where Cleanup deletes it.
                            if (Utils.AvailableDiskSpace(_outputFile) < Convert.ToUInt64(fi.Length))
                            {
                                fileCreated = false;
                                _errorType = ExportErrorType.NotEnoughDiskSpace;
                            }
                        }

                        if (fileCreated)
                        {
                            // With PackToZip the finished file is wrapped once more by ToZip; any
                            // exception there turns into a false result without setting
                            // _errorType.
                            if (PackToZip)
                            {
                                // go ahead and proceed if this works other quit 
                                try { ToZip(); }
                                catch { fileCreated = false; }

                                if (fileCreated && File.Exists(_outputZipTempFile))
                                    File.Move(_outputZipTempFile, _outputFile);
                            }
                            else
                            {
                                // File.Move throws when the destination exists, which is why the
                                // existing destination was deleted beforehand.
                                if (File.Exists(_outputTempFile))
                                    File.Move(_outputTempFile, _outputFile);
                            }
                        }
                    }
                }
                finally 
                { 
                    // Am I responsible for closing this connection?
                    if (_dbFromMustBeClosed)
                    {
                        // Only a connection opened by this run is closed; the shared NextDB is
                        // left open.
                        _dbFrom.Close();
                        _dbFrom = null;
                    }
                }
            }

            return fileCreated;
        }

        /// <summary>
        /// Clean-up tmp directory.
        /// </summary>
        public void Cleanup(bool success)
        {
            // Deletion errors are swallowed so a locked file cannot stop DoCleanup from running.
            try
            {
                if (Directory.Exists(_tempDirectory))
                    Directory.Delete(_tempDirectory, true);
            }
            catch (Exception)
            {
                // don't interrupt on exit
            }

            DoCleanup(success);
        }
        #endregion

        #region Private functions
        private void CopyDatabaseProgress(int cur, int total)
        {
        }

        /// <summary>
        /// True on every threshold-th item and on the last one; e.g. threshold 50 with total 73
        /// fires at 50 and 73. threshold must not be zero, since the modulo would throw.
        /// </summary>
        protected bool CheckCurrentReachThreshold(int threshold, int current, int total)
        {
            return (current % threshold == 0) || (current == total);
        }

        /// <summary>
        /// Base implementation reports success and leaves mediaProblems untouched.
        /// </summary>
        protected virtual bool DoCheckMedia(ref List<FileProblem> mediaProblems)
        {
            return true;
        }

        /// <summary>
        /// Close log file.
        /// </summary>
        protected void CloseLog()
        {
        }

        /// <summary>
        /// Pack the output file into a password-protected zip file.
        /// </summary>
        private void ToZip()
        {
            // The outer archive goes in a zip subfolder of the temp directory so it can keep the
            // same file name as _outputTempFile without clashing; DoRunExport then moves it to the
            // destination.
            DirectoryInfo zipDirectory = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(_outputTempFile), "zip"));
            _outputZipTempFile = Path.Combine(zipDirectory.FullName, Path.GetFileName(_outputTempFile));

            ZipOutputStream zipFile = new ZipOutputStream(File.Create(_outputZipTempFile));
            zipFile.Password = ZipPassword;

            AddFile(zipFile, Path.GetFileName(_outputTempFile), _outputTempFile);

            zipFile.Close();
        }

        /// <summary>
        /// Zip data and media files.
        /// </summary>
        private bool ZipFiles()
        {
            // The media folder beside the data file is computed so it can be removed after
            // zipping, e.g. <temp>\tree.ged gives <temp>\tree Media\.
            string mediaDirectory = GetMediaDirectory(_outputDataFile);
            // The progress total is one entry for the data file plus one per media file.
            NotifyZipStarted(_mediaFilesToZip != null ? _mediaFilesToZip.Count + 1 : 1);

            bool fileCreated = false;

            _zippingFiles = true;
            ZipOutputStream zipFile = new ZipOutputStream(File.Create(_outputTempFile));
            // With PackToZip this inner archive gets no password because ToZip encrypts the outer
            // one; otherwise this archive carries ZipPassword.
            zipFile.Password = PackToZip ? null : ZipPassword;

            AddFile(zipFile, Path.GetFileName(_outputDataFile), _outputDataFile);

            if (!_isCancelling && _mediaFilesToZip != null && _mediaFilesToZip.Count > 0)
            {
                foreach (string objKey in _mediaFilesToZip.Keys)
                {
                    if (_isCancelling)
                        break;

                    string mediaPath = _mediaFilesToZip[objKey].mediaPath;
                    string newFilePath = mediaPath;
                    // Only the GEDCOM provider shrinks images; each media key serves as the entry
                    // name inside the archive.
                    if (this as GedcomExportProvider != null)
                    {
                        newFilePath = ResizeAndSaveCopyMediaFile(newFilePath);
                    }
                    // The watermark is applied to the resized copy when one was made, else to the
                    // original file.
                    if (UseWatermarkForMedia && _mediaFilesToZip[objKey].watermarkId != null)
                        newFilePath = ApplyWatermarkAndSaveCopyMediaFile(newFilePath, _mediaFilesToZip[objKey].watermarkId);
                    
                    AddFile(zipFile, objKey, newFilePath);
                    // A temp copy made by SaveBitmap is deleted right after it is added, so temp
                    // images do not pile up; original media paths differ from _tempImagePath and
                    // are kept.
                    if (_tempImagePath != null && newFilePath == _tempImagePath)
                    {
                        File.Delete(_tempImagePath);
                    }
                }
            }

            zipFile.Close();

            _zippingFiles = false;

            // On cancellation the partial data file is deleted and false is returned, even though
            // the archive stream was closed normally.
            if (!_isCancelling)
            {
                fileCreated = true;
            }
            else if (File.Exists(_outputDataFile))
            {
                File.Delete(_outputDataFile);
            }

            // delete old media directory is one was created for when writing an entire file
            try
            {
                if (Directory.Exists(mediaDirectory))
                    Directory.Delete(mediaDirectory, true);
            }
            catch (Exception)
            {
                // don't interrupt on exit
            }

            return fileCreated;
        }

        /// <summary>
        /// Adds one file as an entry named fileName; a missing file or a pending cancel writes
        /// nothing, but the zipped counter still advances so the progress count matches the total
        /// announced by NotifyZipStarted.
        /// </summary>
        private void AddFile(ZipOutputStream zipFile, string fileName, string filePath)
        {
            ZipEntry entry = new ZipEntry(ZipEntry.CleanName(fileName));
            FileInfo fi = new FileInfo(filePath);
            
            if (fi.Exists && !_isCancelling)
            {
                entry.DateTime = fi.LastWriteTime;
                // The entry size is declared up front, so the stream must receive exactly
                // fi.Length bytes for this entry.
                entry.Size = fi.Length;
                zipFile.PutNextEntry(entry);

                FileStream stream = File.OpenRead(filePath);
                byte[] buffer = new byte[40960];
                int sizeRead = 0;
                
                // do this to max more responsive on cancel
                long bytesleft = fi.Length;
                do
                {
                    sizeRead = stream.Read(buffer, 0, buffer.Length);
                    zipFile.Write(buffer, 0, sizeRead);
                    bytesleft -= sizeRead;

                    // On cancel the remaining declared length is padded with bogusData in blocks
                    // of up to 1000 bytes; e.g. a 100000-byte file cancelled after one 40960-byte
                    // chunk has 59040 bytes left, written as 59 blocks of 1000 and one of 40.
                    if (_isCancelling)
                    {
                        for (; bytesleft > 0; bytesleft -= 1000)
                        {
                            zipFile.Write(bogusData, 0, bytesleft < 1000 ? ((int)bytesleft) : 1000);     // finish out the entry
                        }
                        stream.Close();
                        return;
                    }
                } while (sizeRead > 0);

                stream.Close();
            }
            // The return value is ignored here; cancellation is seen through _isCancelling
            // instead.
            NotifyRecordsProcessed(++_numZipped);
        }

        /// <summary>
        /// Selects the larger size and resolution limits in ResizeAndSaveCopyMediaFile.
        /// </summary>
        public bool ExportHighResolutionImages { get; set; }

        /// <summary>
        /// Returns the path of a downscaled temp copy when the image exceeds the limits, else the
        /// original path; any failure to read or save also returns the original path.
        /// </summary>
        private string ResizeAndSaveCopyMediaFile(string filePath)
        {
            int targetMaxHeight = 1024;
            int targetMaxWidth = 1024;
            float targetResolution = 72;

            if (ExportHighResolutionImages)
            {
                targetMaxHeight = 2000;
                targetMaxWidth = 2000;
                targetResolution = 200;
            }
            
            try
            {
                using (var bmp = ImageUtils.GdiImageFromFile(filePath))
                {
                    if (bmp.Width > targetMaxWidth || bmp.Height > targetMaxHeight)
                    {
                        int newWidth = targetMaxWidth;
                        int newHeight = targetMaxHeight;

                        // The smaller ratio wins so the aspect ratio is kept; e.g. 3000x1500
                        // against 1024x1024 gives widthRatio 0.341 and heightRatio 0.683, so the
                        // result is 1024x512.
                        double widthRatio = Convert.ToDouble(targetMaxWidth) / Convert.ToDouble(bmp.Width);
                        double heightRatio = Convert.ToDouble(targetMaxHeight) / Convert.ToDouble(bmp.Height);
                        if (widthRatio < heightRatio)
                            newHeight = Convert.ToInt32(Convert.ToDouble(bmp.Height) * widthRatio);
                        else
                            newWidth = Convert.ToInt32(Convert.ToDouble(bmp.Width) * heightRatio);

                        // Resolution is capped per axis, and only for images that are also being
                        // resized.
                        if (bmp.HorizontalResolution > targetResolution || bmp.VerticalResolution > targetResolution)
                        {
                            bmp.SetResolution(bmp.HorizontalResolution > targetResolution ? targetResolution : bmp.HorizontalResolution,
                                              bmp.VerticalResolution > targetResolution ? targetResolution : bmp.VerticalResolution);
                        }

                        filePath = SaveResizedCopyBitmap(filePath, bmp, newWidth, newHeight);
                    }
                }
            }
            catch (Exception)
            {
            }

            return filePath;
        }

        private string SaveResizedCopyBitmap(string originalFilePath, Bitmap bmp, int newWidth, int newHeight)
        {
            // The resized image is what SaveBitmap writes; bmp is passed only as its fallback.
            using (var bmpRes = ImageUtils.Resize(bmp, new Size(newWidth, newHeight), Color.White))
            {
                originalFilePath = SaveBitmap(originalFilePath, bmp, bmpRes);
            }

            return originalFilePath;
        }

        /// <summary>
        /// Path of the last temp image written by SaveBitmap; ZipFiles compares against it to know
        /// which file to delete.
        /// </summary>
        string _tempImagePath;

        private string SaveBitmap(string originalFilePath, Bitmap bmp, Image jpegImage = null) 
        {
            long compressLevel = 75;
            // The copy takes the original file name inside the temp directory, so an earlier temp
            // copy with the same name is replaced.
            _tempImagePath = Path.Combine(_tempDirectory, Path.GetFileName(originalFilePath));
                        
            if (File.Exists(_tempImagePath))
                File.Delete(_tempImagePath);

            // The format follows the extension: JPEG goes through ImageUtils.Save with compression
            // level 75, other known types use Image.Save with a format, and unknown extensions use
            // the overload without one.
            switch (Path.GetExtension(_tempImagePath).ToLower())
            {
                case ".jpeg":
                case ".jpg":
                    ImageUtils.Save(jpegImage != null ? (Bitmap)jpegImage : bmp, ImageFormat.Jpeg, compressLevel, _tempImagePath);
                    break;
                case ".gif":
                    (jpegImage ?? bmp).Save(_tempImagePath, ImageFormat.Gif);
                    break;
                case ".tiff":
                case ".tif":
                    (jpegImage ?? bmp).Save(_tempImagePath, ImageFormat.Tiff);
                    break;
                case ".bmp":
                    (jpegImage ?? bmp).Save(_tempImagePath, ImageFormat.Bmp);
                    break;
                case ".ping":
                case ".png":
                    (jpegImage ?? bmp).Save(_tempImagePath, ImageFormat.Png);
                    break;
                default:
                    (jpegImage ?? bmp).Save(_tempImagePath);
                    break;
            }

            return _tempImagePath;
        }

        private string ApplyWatermarkAndSaveCopyMediaFile(string originalFilePath, long? watermarkId)
        {
            // Watermark options are looked up in the database by id; the result is converted to a
            // Bitmap and saved as a temp copy named after originalFilePath.
            var saved = ImageUtils.SetWatermark(this._dataManager.NextDB.DbWatermarkManager.GetWatermarkOptionsById(watermarkId),
                                                ImageUtils.ImageFromFile(originalFilePath));

            using (var bitmap = ImageUtils.BitmapSourceToBitmap(saved))
                return SaveBitmap(originalFilePath, bitmap);
        }
        #endregion
    }

    #endregion
}
