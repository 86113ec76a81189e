using System.Collections.Generic;
using FTM.Data.NextDB.Converters;

namespace FTM.Data.DB
{
    /// <summary>Table-level changes made to a tree file written by an export.</summary>
    public interface IDataExportProvider
    {
        /// <summary>
        /// Opens the file's connection; the other calls run their statements on it, so they need it
        /// open.
        /// </summary>
        bool Open();
        void Close();
        /// <summary>The number of rows of the table that match the filter (an SQL condition, or null for all).</summary>
        long GetRecordCount(string tableName, string filterExpression);
        /// <summary>Deletes the rows of the table that match the filter; a table the file does not have is skipped.</summary>
        void DeleteRecords(string tableName, string filterExpression);
        /// <summary>Sets the people's media counts to 0.</summary>
        void ResetMediaCounts();
        /// <summary>Deletes the publications marked hidden.</summary>
        void DeleteHiddenPublications();
        /// <summary>
        /// Makes the media paths relative to the media folder mediaDirectoryName ("~\name") and lists each media
        /// file under its name in that folder for the zip; without supportsTagging the media tags are removed.
        /// </summary>
        void MakeMediaRelative(string originalMediaDirectory, string mediaDirectoryName, FileConverterTarget target,
            ref Dictionary<string, (string mediaPath, long? watermarkId)> mediaFilesToZip, bool supportsTagging);
        void RemoveWatermarkIdsFromMedia();
        /// <summary>The tables the sync with the online tree keeps.</summary>
        IList<string> GetSyncTablesNames();
        /// <summary>
        /// The name goes into the statement as text, so it must be a plain SQL identifier; a
        /// missing object is skipped.
        /// </summary>
        void DropTableIfExists(string tableName);
        void DropTriggerIfExists(string triggerName);
        void DropIndexIfExists(string indexName);
        /// <summary>Marks the person filters that match the clause as needing to be built again.</summary>
        void InvalidateFilters(string clause);
    }

    /// <summary>Reports the progress of a check of a tree file.</summary>
    public interface IDbAnalyzer
    {
    }
}
