/*
 * Builds a Project object from the database so it can be synced with a server, along with the
 * bookkeeping needed to send only changed objects. Construction swaps the process-wide date
 * formatter for an EN-US one, and DoCleanup restores the saved defaults. The base export flow
 * drives the hooks in turn: DoInitExport creates the Project from the database's project id and
 * file name, DoCheckMedia records environment and sync-version info and checks each media file,
 * and DoExport runs ExportProject with a temporary string pool. Incremental mode is decided by the
 * SyncManager setter, and IsFullIncrementalSync can force it on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime;
using FTM.Data;
using FTM.Data.DB;
using FTM.Shared;
using MyFamily.Shared;
using FTM.Sync.Composite;
using FTM.Sync.Data;
using FTM.Sync.Manager;
using FTM.Sync.Shared;
using Newtonsoft.Json.Serialization;

namespace FTM.Export
{
    /// <summary>
    /// Provides export to Veldania specific XML format to support incremental update
    /// and other features:
    /// - media upload
    /// - object mapping between FTM and Veldania databases for easier debugging
    /// </summary>
    public partial class VeldaniaSyncExportProvider : ExportProvider
    {
        #region Private fields

        /// <summary>
        /// Created by DoInitExport; stays null when InitializeProject fails, in which case
        /// DoInitExport returns false.
        /// </summary>
        private Project _syncProject;                   /// <value>reference object to be exported</value>
        private Project _projectFromAmt;
        private ExtraData _extraData;
        private SyncManager _syncManager;
        
        /// <summary>
        /// Internal so the derived generator can switch incremental sync off; otherwise set only
        /// through the SyncManager and IsFullIncrementalSync setters.
        /// </summary>
        internal bool _isIncrementalSync;
        internal bool _isFullIncrementalSync;
        private bool _includeGUID;

        private Dictionary<VeldaniaSyncExportProvider.MediaFileCacheKey, List<VeldaniaSyncExportProvider.MediaFileCacheItem>> _mediaFilesCache = new Dictionary<VeldaniaSyncExportProvider.MediaFileCacheKey, List<VeldaniaSyncExportProvider.MediaFileCacheItem>>();

        private Dictionary<long, string> _syncableMedia;     /// <value>list of changeable media file ids with GUID as value (GUID can be empty)</value>
        private List<long> _deletedMedia;                    /// <value>list of ids of media files that were deleted in  Veldania</value>

        private List<int> _listPersons;
        private List<int> _listMedia;
        private List<int> _listMasterSources;
        private List<int> _listRepositories;

        private Dictionary<int, MediaUploadInfo> _mediaToUpload;

        /// <summary>
        /// 15728640 bytes is 15 × 1024 × 1024. Non-image media larger than this fails the media
        /// check. The derived generator's constructor may replace it with the MaxNonimageFilesize
        /// app setting.
        /// </summary>
        protected long _maxNonimageFilesize = 15728640;   // 15Mb max size file

        private DateFormatInfo _dateFormat;

        private ConcurrentBag<int> _peopleReferenced = new ConcurrentBag<int>();
        private ConcurrentBag<long> _masterSourcesReferenced;
        private ConcurrentBag<long> _reposReferenced;
        private ConcurrentBag<string> _mediaReferenced;

        private List<string> _deletedAmtList;

        private Dictionary<long, DataOperation> _changedPeopleIds;
        private Dictionary<long, DataOperation> _changedRepoIds;
        private Dictionary<long, DataOperation> _changedMasterSourceIds;
        private Dictionary<long, DataOperation> _changedMediaIds;

        /// <summary>
        /// Defaults captured by InitCode before the global formatter is replaced, so DoCleanup can
        /// put them back.
        /// </summary>
        private int _origADCutoffYear;
        private string _origFuzzinessText;
        private CultureInfo _origCulture;

        /// <summary>
        /// Non-null only while DoExport runs; it is created at the start and released in its
        /// finally block.
        /// </summary>
        private IObjectPool<string> _stringPool = null;
        private string GetStringFromPool(string s)
        {
            // Outside an export there is no pool, so the same string instance is returned without
            // pooling.
            if (_stringPool == null) return s;
            return _stringPool.GetObject(s);
        }

        internal string _objectsFile;
        private NameAuthority _nameAuth;

        private ConcurrentBag<int> _processedPeople;
        #endregion

        public Project Project  { get { return _syncProject; } }
        public ExtraData ExtraData { get { return _extraData; } }
        public Dictionary<int, MediaUploadInfo> MediaToUpload { get { return _mediaToUpload; } }
        /// <summary>
        /// Every assignment first turns incremental mode off, then turns it back on only when the
        /// manager is non-null and reports a current state. Assigning this after
        /// IsFullIncrementalSync = true can therefore switch incremental mode off again, so set the
        /// manager first.
        /// </summary>
        public SyncManager SyncManager
        {
            get { return _syncManager; }
            set {
                _isIncrementalSync = false;
                _syncManager = value;
                if (_syncManager != null && _syncManager.GetCurrentState() != null)
                    _isIncrementalSync = true;
            }
        }
        /// <summary>
        /// Both are derived from NextSyncVersion: with NextSyncVersion 50, LastSyncVersion is 49
        /// and CurrentSyncVersionStart is 51, the window passed to GetChanges.
        /// </summary>
        private long LastSyncVersion { get { return NextSyncVersion - 1; } }
        private long CurrentSyncVersionStart { get { return NextSyncVersion + 1; } }

        public Project ProjectFromAmt { get => _projectFromAmt; set => _projectFromAmt = value; }
        public List<string> DeletedAmtList { get => _deletedAmtList; set => _deletedAmtList = value; }
        public bool IsIncrementalSync
        {
            get { return _isIncrementalSync; }
        }
        /// <value>if true the export will be compared against the file downloaded from server
        /// and will not use local sync state to detect if object is in-sync with server
        /// only objects that are in-sync will not be sent</value>
        public bool IsFullIncrementalSync
        {
            get => _isFullIncrementalSync;
            // Turning full mode on forces incremental mode on; turning it off leaves incremental
            // mode unchanged.
            set  {
                _isFullIncrementalSync = value;
                if (value)
                    _isIncrementalSync = true;
            }
        }
        /// <value>if true the GUIDs for each object will be included</value>
        public bool IncludeGUID
        {
            get => _includeGUID;
            set => _includeGUID = value;
        }

        /// <summary>
        /// The generator's GenerateDataFile uses this extension to name the serialized project file
        /// beside the publish folder.
        /// </summary>
        protected override string ExportFileExtension {
            get {return ".xml"; }
        }

        public IDbPerson NewHomePerson {
            get;
            set;
        }

        #region Construction

        public VeldaniaSyncExportProvider()
        {
            InitCode();
        }

        ~VeldaniaSyncExportProvider()
        {

        }
        #endregion

        #region IExportProvider Members
        /// <summary>
        /// The original defaults must be read before Date.DefaultFormatter is replaced, otherwise
        /// DoCleanup would restore the EN-US settings.
        /// </summary>
        private void InitCode()
        {
            _performsPreProcess = true;
            _origCulture = DateFormatInfo.Default.Culture;
            _origADCutoffYear = DateFormatInfo.Default.ADCutoffYear;
            _origFuzzinessText = DateFormatInfo.Default.FuzzinessText;

            // LCID 1033 gives EN-US. The default format and fuzziness text are copied from the
            // current defaults, while ADCutoffYear is set to 0.
            _dateFormat = new DateFormatInfo(new CultureInfo(1033)); // EN-US

            _dateFormat.DefaultFormat = DateFormatInfo.Default.DefaultFormat;
            _dateFormat.ADCutoffYear = 0;
            _dateFormat.FuzzinessText = _origFuzzinessText;
            // This is process-wide, so all date formatting uses this formatter until DoCleanup
            // runs.
            TaldaTor.Shared.Date.DefaultFormatter = _dateFormat;
        }

        protected override bool DoInitExport()
        {
            _syncProject = InitializeProject(_dataManager);
            _extraData = new ExtraData();

            return (_syncProject != null);
        }

        /// <summary>
        /// Any exception, for example while reading NextDB settings, yields null instead of
        /// propagating.
        /// </summary>
        public static Project InitializeProject(DataManager dm)
        {
            try
            {
                Project project = new Project();
                project.Id = dm.NextDB.DbSettingsManager.ProjectId;
                project.Name = Path.GetFileNameWithoutExtension(dm.NextDB.FileName);

                return project;
            } catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Quick export is not offered; this always reports false.
        /// </summary>
        protected override bool DoQuickExport()
        {
            return false;
        }

        protected override bool DoCheckMedia(ref List<FileProblem> mediaProblems)
        {
            try
            {
                return CheckMediaForExportProject(ref mediaProblems);
            }
            catch (Exception ex)
            {
                SyncLog.AddLogEntry(ex, "Error in VeldaniaSyncExportProvider (CheckMedia)");
                throw ex;
            }
        }

        protected override bool DoExport()
        {
            // A fresh pool per export lets repeated strings share one instance through
            // GetStringFromPool during ExportProject.
            _stringPool = new ObjectPool<string>();

            try
            {
                ExportProject();
                return true;
            }
            catch (Exception ex)
            {
                SyncLog.AddLogEntry(ex, "Error in VeldaniaSyncExportProvider");
                throw ex;
            }
            finally
            {
                _stringPool.Release();
                _stringPool = null;

                // After the export, the large object heap is marked to be compacted once, and then
                // a forced collection of every generation is requested with blocking set to false.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, false);
            }
        }

        protected override void DoCleanup(bool success)
        {
            // _dateFormat is nulled after restoring, so repeated cleanup calls do nothing.
            if (_dateFormat != null)
            {
                DateFormatInfo.Default.ADCutoffYear = _origADCutoffYear;
                DateFormatInfo.Default.FuzzinessText = _origFuzzinessText;
                DateFormatInfo.Default.Culture = _origCulture;
                TaldaTor.Shared.Date.DefaultFormatter = DateFormatInfo.Default;
                _dateFormat = null;
            }

        }

        /// <summary>
        /// Ids already recorded or not present in the person manager are ignored. _changedPeopleIds
        /// and _listPersons are only added to together, so both hold the same ids.
        /// </summary>
        private void AddPersonToChangeList(int personId, DataOperation dataOperation = DataOperation.New)
        {
            if (_changedPeopleIds.ContainsKey(personId)) return;
            if (_dataManager.NextDB.DbPersonManager.ContainsObject(personId))
            {
                _changedPeopleIds.Add(personId, dataOperation);
                _listPersons.Add(personId);
            }
        }

        #endregion
        #region Internal methods

        /// <summary>
        /// The WMI and process queries sit in a try block that swallows every failure, so OS and
        /// process fields may be left partly filled. The four sync fields after it are always
        /// written, and they hold version numbers as text, with the Utc and Local variants given
        /// the same value.
        /// </summary>
        private void GatherInfo(long lastSyncVersion, long currentSyncVersion)
        {
            try
            {
                _syncProject.Info.FtmVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                _syncProject.Info.OS = Environment.OSVersion.ToString();
                object osCaption = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem")
                    .Get()
                    .OfType<ManagementObject>()
                    .Select(x => x.GetPropertyValue("Caption"))
                    .First();
                _syncProject.Info.OS += "; " + (osCaption != null ? osCaption.ToString() : "Unknown");

                Process process = Process.GetCurrentProcess();
                _syncProject.Info.CurrentFtmProcessStartTime = process.StartTime.ToUniversalTime().ToString();
                // Elapsed time since process start, formatted as days.hours:minutes:seconds; 1 day
                // 2 hours gives "01.02:00:00".
                _syncProject.Info.CurrentFtmProcessTotalTime = (DateTime.UtcNow - process.StartTime.ToUniversalTime()).ToString(@"dd\.hh\:mm\:ss");
            } catch
            {
                //ignored
            }
            _syncProject.Info.LastSyncEndUtc = lastSyncVersion.ToString();
            _syncProject.Info.LastSyncEndLocal = lastSyncVersion.ToString();
            _syncProject.Info.CurrentSyncStartUtc = currentSyncVersion.ToString();
            _syncProject.Info.CurrentSyncStartLocal = currentSyncVersion.ToString();
        }

        protected bool CheckMediaForExportProject(ref List<FileProblem> mediaProblems)
        {
            bool result = true;
            // The caller's list is reused and emptied; a null list is allowed and simply receives
            // no problems.
            if (mediaProblems != null) mediaProblems.Clear();

            // gather general info
            if (IsIncrementalSync)
            {
                // Incremental sync reports the window one below and one above NextSyncVersion.
                GatherInfo(LastSyncVersion, CurrentSyncVersionStart);
            }
            else
            {
                // A full export has no previous sync, so NextSyncVersion is reported as both ends.
                GatherInfo(NextSyncVersion, NextSyncVersion);
            }

            // detect changed and deleted items in FTM2
            if (IsIncrementalSync && !IsFullIncrementalSync)
            {
                // Only the plain incremental mode reads the change log; full incremental mode and
                // non-incremental mode treat all media as New in the else branch.
                var versionRows = _dataManager.NextDB.GetChanges(
                    LastSyncVersion,
                    CurrentSyncVersionStart);

                // _listMedia and _changedMediaIds are going to be modified in this method
                _listMedia = _dataManager.NextDB.DbMediaFileManager.GetAllIDs().ToList();
                // Every existing media id starts as Modify, and change-log entries then override
                // it with their own operation. Ids that appear only in the log are appended to the
                // list too. Example: database ids 1 and 2 with log entries (2, New) and (3,
                // Delete) give 1 Modify, 2 New, 3 Delete, and the list becomes [1, 2, 3].
                _changedMediaIds = new Dictionary<long, DataOperation>();
                if (_listMedia.Count > 0)
                {
                    foreach (var mediaId in _listMedia)
                    {
                        _changedMediaIds.Add(mediaId, DataOperation.Modify);
                    }
                }

                List<DataChangeEntry> mediaChanges = versionRows.Where(c => typeof(IDbMediaFile).IsAssignableFrom(c.ItemType)).ToList();
                if (mediaChanges.Count > 0)
                {
                    foreach (var change in mediaChanges)
                    {
                        if (_changedMediaIds.ContainsKey(change.ItemID))
                            _changedMediaIds[change.ItemID] = change.Operation;
                        else
                        {
                            _changedMediaIds.Add(change.ItemID, change.Operation);
                            _listMedia.Add(change.ItemID);
                        }
                    }
                }
            }
            else
            {
                _listMedia = _dataManager.NextDB.DbMediaFileManager.GetAllIDs().ToList();
                _changedMediaIds = new Dictionary<long, DataOperation>();
                // Without incremental sync, every media file is exported as New.
                foreach (var mediaId in _listMedia) _changedMediaIds.Add(mediaId, DataOperation.New);
            }

            foreach (var id in _listMedia)
            {
                if (_isCancelling)
                    break;

                IDbMediaFile mediaFile = _dataManager.NextDB.DbMediaFileManager.Get(id);
                // Private media, media with a non-empty PID and media with an empty Guid are
                // skipped without any check or problem entry.
                if (mediaFile.IsPrivate || !String.IsNullOrEmpty(mediaFile.PID) || mediaFile.Guid == Guid.Empty)
                    continue;

                string localFilePath = mediaFile.FileName;
                // A path starting with "~\" is relative to the original media directory:
                // "~\photos\a.jpg" becomes that directory combined with "photos\a.jpg".
                if (localFilePath.IndexOf("~\\").Equals(0)) localFilePath = Path.Combine(_origMediaDirectory, localFilePath.Substring(2));
                try
                {
                    // Each check below throws, so the catch block records a FileProblem and the
                    // loop moves on to the next file. A blank path counts as a missing file.
                    if (!string.IsNullOrWhiteSpace(localFilePath))
                    {
                        if (!File.Exists(localFilePath))
                            throw new FileNotFoundException(string.Format("Not found", localFilePath));

                        // Cancelling between the existence check and the size checks makes the
                        // result false. A cancel seen at the top of the loop breaks out without
                        // changing the result.
                        if (_isCancelling)
                        {
                            result = false;
                            break;
                        }

                        FileInfo fileInfo = new FileInfo(localFilePath);
                        // Only non-image files are limited by size. Video files are rejected
                        // whatever their size.
                        if (!ImageUtils.IsImage(fileInfo) && fileInfo.Length > _maxNonimageFilesize)
                            throw new IOException(string.Format("File is too big for loading", localFilePath));
                        if (ImageUtils.IsVideo(fileInfo))
                            throw new FileLoadException(string.Format("Video files are not supported by Ancestry", localFilePath));

                        // Opening the file for reading confirms it can be accessed; a locked or
                        // unreadable file throws and is recorded below.
                        using (FileStream stream = File.Open(localFilePath, FileMode.Open, FileAccess.Read))
                        {
                            if (!stream.CanRead)
                                throw new FileLoadException(string.Format("Access problem for", localFilePath));
                            stream.Close();
                            stream.Dispose();
                        }

                    }
                    else
                        throw new FileNotFoundException("Artifact ID LocalPath not found");
                }
                catch (Exception ex)
                {
                    // A failure marks the whole check as failed, but the loop continues so every
                    // problem is collected in one pass.
                    result = false;
                    SyncLog.AddLogEntry(ex, string.Format("Bulk Uploading problem - {0}", localFilePath));
                    mediaProblems?.Add(new FileProblem(mediaFile, ex, localFilePath));
                }
            }

            return result;
        }
        #endregion
    }
}
