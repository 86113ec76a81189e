using FTM.Data;
using FTM.Shared;
using MyFamily.Shared.Interfaces;
using System;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;
using FTM.Sync.Data;
using FTM.Sync.Manager;

namespace FTM.Export
{
    /// <summary>
    /// Provides VeldaniaSync Project generating functionality in addition to export media functionality.
    /// </summary>
    public class VeldaniaSyncExportGenerator : VeldaniaSyncExportProvider
    {
        #region Properties

        /// <summary>
        /// Gets or sets project data file
        /// </summary>
        public string ProjectDataFile { get; set; }

        #endregion

        #region Members

        //XML serializer
        private static XmlSerializer _xmlSerializer;

        /// <summary>
        /// Constructor
        /// </summary>
        public VeldaniaSyncExportGenerator()
        {
            IncludeGUID = true;

            //Read maximum file size of non-image media to copy
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["MaxNonimageFilesize"]))
            {
                _maxNonimageFilesize = Convert.ToInt64(System.Configuration.ConfigurationManager.AppSettings["MaxNonimageFilesize"]);
            }
        }

        /// <summary>
        /// Use this method to turn off incremental sync
        /// <remarks>Only used when
        /// need export full publish data for automatic bulk export testing</remarks>
        /// </summary>
        public void ConfigForBulkExportTest()
        {
            _isIncrementalSync = false;
        }

        /// <summary>
        /// Generate project file
        /// </summary>
        /// <param name="dataService">Data service</param>
        /// <param name="syncManager">Sync manager</param>
        /// <returns>Project artifacts and people artifacts</returns>
        public Project GenerateProject(IDataService dataService, SyncManager syncManager)
        {
            GenerateProjectOnly = true;
            SyncManager = syncManager;

            //Temp publish folder
            var publishFolderName = Utils.FindNextAvailableFileName(Path.GetDirectoryName(dataService.FileName), Utils.FileNameWithoutExtension(dataService.FileName), ".zip", "-", null, false, null);
            var publishFolder = Path.Combine(FileUtils.SharedTempDirectory, Path.GetFileName(publishFolderName));

            InitExport((DataManager)dataService, publishFolder, false);

            //Generate project file
            RunExport();

            return Project;
        }

        public string GenerateDataFile(IDataService dataService, SyncManager syncManager)
        {
            SyncManager = syncManager;

            //Temp publish folder
            var publishFolderName = Utils.FindNextAvailableFileName(Path.GetDirectoryName(dataService.FileName), Utils.FileNameWithoutExtension(dataService.FileName), ".zip", "-", null, false, null);
            var publishFolder = Path.Combine(FileUtils.SharedTempDirectory, Path.GetFileName(publishFolderName));

            InitExport((DataManager)dataService, publishFolder, false);
            RunExport();

            // the project made, written to the data file beside the publish folder
            _objectsFile = Path.ChangeExtension(publishFolder, ExportFileExtension);
            _xmlSerializer = _xmlSerializer ?? new XmlSerializer(typeof(Project));
            using (var writer = File.Create(_objectsFile))
                _xmlSerializer.Serialize(writer, Project);
            ProjectDataFile = _objectsFile;
            return _objectsFile;
        }
        #endregion
    }
}
