using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Data.NextDB;
using FTM.Shared.Controls;
using MyFamily.Shared;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared;
using TaldaTor.Shared.Interfaces;

namespace FTM.Import
{
    /// <summary>
    /// An import provider whose Import does nothing. InitializeImport only raises the initialized
    /// event with the preview info.
    /// </summary>
    public class VeldaniaSyncBulkImportProvider : ImportProvider
    {
        internal DateTime _timeStarted = DateTime.UtcNow;

        public static string RTF_FONT_SIZE_SEARCH = @"\viewkind4\uc1\pard\f0 ";
        /// <summary>
        /// This is the search prefix with \fs17 inserted after \f0.
        /// </summary>
        public static string RTF_FONT_SIZE_REPLACE = @"\viewkind4\uc1\pard\f0\fs17 ";
        private string _treeName;

        private FTM.Sync.Data.Project _project;
        private FTM.Sync.Manager.SyncManager _syncManager;
        private string _ftmFile;

        public FTM.Sync.Manager.SyncManager SyncManager { get { return _syncManager; } }

        private NameAuthority _nameAuth;
        private DateAuthority _dateAuth;
        private DateParseError _dateError;

        // lookup for merge to get indids
        internal Dictionary<string, long> _mrgLookup;
        private string _lastXmlRelationshipHash;
        private long _lastDbRelationshipId = -1;

        private List<string> _PersonRelationshipForRole = new List<string>();

        protected override void Close() {}

        public override void Cleanup(bool importComplete) {}

        /// <summary>
        /// Called by someone who has found a critical error from within another method.
        /// </summary>
        public void CriticalError()
        {
            // Always throws, so no code after a call to this runs in the caller.
            throw (new Exception());
        }
        /// <summary>
        /// A bit more robust way of dealing with calling LogError.  If the logging isn't done yet, opens the file and writes a heading.
        /// </summary>
        /// <param name="lineNum"></param>
        /// <param name="errCode"></param>
        /// <param name="args"></param>
        public void LogError(int lineNum, GedcomErrCode errCode, params object[] args)
        {
            // The message is the line prefix (lineNum and the numeric value of errCode) followed
            // by the text for errCode and args.
            string s = String.Format(ImportStrings.GedcomErrorLinePrefix, lineNum, ((int)errCode).ToString())
                     + GedcomStrings.FormatErrorString(errCode, args);
            WriteLogError(s);
        }

        /// <summary>
        /// A bit more robust way of dealing with calling LogError.  If the logging isn't done yet, opens the file and writes a heading.
        /// </summary>
        /// <param name="errStr"></param>
        private void WriteLogError(string errStr)
        {
            if (IsLogOpen)
            {
                // The heading is written while NumErrors is 0. It appears once per log as long as
                // NumErrors grows with each logged error.
                if (NumErrors == 0)
                {
                    // write an opening heading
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

        protected override bool InitializeImport()
        {
            // NOTE: raises event
            this.NotifyImportInitialized(GetImportPreviewInfo());
            // Always reports success; preview info goes out with the initialized event.
            return true;
        }

        // Only used to display the Import form.  Shows summary when done.
        public override ImportPreviewInfo GetImportPreviewInfo()
        {
            ImportPreviewInfo info = new ImportPreviewInfo();
            // Merge mode gets its own title; every other mode uses the import title.
            info.Title = ImportMode == ImportMode.Merge ? ImportStrings.MergeTitle : ImportStrings.ImportTitle;
            List<string> labels = new List<string>(5);
            labels.Add("inds||" + ImportStrings.LabelIndividuals + "|0");
            labels.Add("fams||" + ImportStrings.LabelFamilies + "|0");
            info.Labels = labels.ToArray();

            return info;
        }

        public override ImportSummaryInfo GetImportSummaryInfo()
        {
            // All values come from the base provider's counters at the time of the call.
            return new ImportSummaryInfo(FileToImport, DatabaseFilename, LogFilename, NumInds, NumFamilies, NumMedia,
                                         NumSources, NumRecords, NumErrors, ImportTime, this.ImportTimeSpan);
        }

        protected override bool Import() {
            return true;
        }

        private bool IsFirstRelationshipForRole(long personId, string role)
        {

            // The key is "personId|role". For example, 42 and Spouse give "42|Spouse", so this
            // returns true only for the first call per pair. The list lookup is linear in the
            // number of keys seen.
            string key = string.Format("{0}|{1}", personId, role);
            if (_PersonRelationshipForRole.Contains(key))
            {
                return false;
            }
            _PersonRelationshipForRole.Add(key);
            return true;
        }

        private bool IsUnionFactType(FTM.Data.DB.IDbFactType factType)
        {
            // True only when every bit of Merge is set in FactClass.
            return (factType.FactClass & (int)FactTypeInfo.Merge) == (int)FactTypeInfo.Merge;
        }

        private int ConverStringToInt(string s, int defaultValue)
        {
            // Null or empty input returns defaultValue. Whitespace-only input trims to "", and
            // Convert.ToInt32 then throws a FormatException, as it does for any non-numeric text.
            int i = defaultValue;
            if (!string.IsNullOrEmpty(s))
            {
                s = s.Trim();
                i = Convert.ToInt32(s);
            }

            return i;
        }
        private string ConverStringToString(string s, string defaultValue)
        {
            // Whitespace-only strings are returned as they are, not replaced by the default.
            if (!string.IsNullOrEmpty(s))
            {
                return s;
            }

            return defaultValue;
        }

        private void dateAuth_ParseFailure(object sender, DateParseEventArgs e)
        {
            // Only the most recent parse failure is kept; each new one overwrites it.
            _dateError = e.Error;
        }

        private void nameAuth_ParseFailure(object sender, NameParseEventArgs e)
        {
        }

        #region Import Helper Methods

        /// <summary>
        /// Generates a union xref to be used as a key in the unionDictionary.
        /// </summary>
        /// <param name="source">INDI record id</param>
        /// <param name="target">INDI record id</param>
        /// <returns>A string that will be used as a key in a dictionary.</returns>
        internal string GenerateUnionXref(long source, long target)
        {
            // The key does not depend on argument order: (7, 3) and (3, 7) both give "3|7". Equal
            // ids give "5|5".
            if (target > source)
            {
                return String.Format("{0}|{1}", source, target);
            }

            return String.Format("{0}|{1}", target, source);
        }


        /// <summary>
        /// Return the new database id for a relationship based on the hash of the xml relationship.
        /// </summary>
        /// <param name="hash"></param>
        /// <param name="dbid"></param>
        /// <returns></returns>
        internal bool GetDbRelationshipId(string hash, out long dbid)
        {
            // if the hash did not change, just return the last id
            dbid = -1;
            // This is a one-entry cache of the last hit. It is used only when the cached id is
            // above 0.
            if (hash == _lastXmlRelationshipHash && _lastDbRelationshipId > 0)
            {
                dbid = _lastDbRelationshipId;
                return true;
            }

            // get the id for this db hash
            if (_mrgLookup.TryGetValue(hash, out dbid))
            {
                _lastXmlRelationshipHash = hash;
                _lastDbRelationshipId = dbid;
                return true;
            }

            _lastXmlRelationshipHash = null;
            _lastDbRelationshipId = -1;
            return false;
        }


        #endregion

        private string GetCitationHash(FTM.Sync.Data.Citation pCite)
        {
            // Any change to these fields or their order changes the hash, so stored hashes would
            // stop matching. A null Note is formatted as an empty field.
            string s = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}", pCite.SourceId, pCite.DatabaseId, pCite.RecordId,
                                     pCite.Page, pCite.Link, pCite.Text, pCite.Note != null ? pCite.Note.Value : null);
            return SharedFTMSecure.HashUtil.GetHash(s, SharedFTMSecure.HashUtil.HashType.MD5, SharedFTMSecure.HashStandard.Unicode);
        }



    }
}
