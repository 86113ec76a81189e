/*
 * Loads a JSON container file and merges its people, relationships, sources and media into the
 * open database. The constructor reads and deserializes the whole file at once and subscribes to
 * the merger's progress events. Import then hands the container to the merger inside a scope whose
 * flags make similar people, relationships, facts and referenced items merge instead of
 * duplicating. Afterwards it copies the home and current person from the database settings, and
 * Cleanup repairs relationships once the import has completed.
 */
using MyFamily.Shared.Interfaces;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Shared;
using FTM.UI.Models;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ancestry.PersonModel;
using FTM.Services.FamilySearch;
using FTM.Data.CommandDescription;
using FTM.Data.NextDB.Merge;
using System.Linq;

namespace FTM.Import.Import
{
    public class PersonModelImportProvider : ImportProvider
    {
        private FTM.UI.Models.Container _container;
        readonly PM3toFtmMerge _merger = new PM3toFtmMerge();

        public PersonModelImportProvider(string fileToImport)
		{
			PerformsPreProcessing = true;
			FileToImport = fileToImport;
			// The file is parsed here in the constructor, so a missing file or bad JSON throws
			// while the provider is being built, before InitializeImport runs.
			_container = GetContainerFromFile(fileToImport);

            // Each merger event advances the matching progress counter. The handlers are attached
            // once for each provider instance.
            _merger.PersonProcessed += (sender, args2) => NotifyIncrementedIndividuals();
            _merger.RelationshipProcessed += (sender, args2) => NotifyIncrementedFamilies();
            _merger.SourceProcessed += (sender, args2) => NotifyIncrementedSources();
            _merger.MediaProcessed += (sender, args2) => NotifyIncrementedMedia();
        }

        protected override bool InitializeImport()
		{
			NotifyImportInitialized(GetImportPreviewInfo());
			return true;
		}

		public override ImportPreviewInfo GetImportPreviewInfo()
		{
			var importPreviewInfo = new ImportPreviewInfo();

			importPreviewInfo.Title = ImportMode == ImportMode.Merge ? ImportStrings.MergeTitle : ImportStrings.ImportTitle;
			// All three labels start with a count of 0, because the preview is built before
			// anything has been imported.
			var labels = new List<string>(5);
			labels.Add("inds||" + ImportStrings.LabelIndividuals + "|0");
			labels.Add("fams||" + ImportStrings.LabelFamilies + "|0");
			labels.Add("srcs||" + ImportStrings.LabelSources + "|0");
			importPreviewInfo.Labels = labels.ToArray();
			return (importPreviewInfo);
		}
		protected override bool Import()
		{
		    // The merge flags last only for this using block, so the merge runs inside it.
		    using (new CommandDescriptionBehaviorScope(CommandDescriptionBehavior.MergeSimilarPeople | CommandDescriptionBehavior.MergeSimilarRelsAndFacts | CommandDescriptionBehavior.MergeSimilarReferencedItems | CommandDescriptionBehavior.SuppressFactReferences))
		    {
                _merger.ImportContainer(FtmDatabase, _container);

                // These ids are read after the merge, so they reflect the settings as the merge
                // left them.
                HomePersonId = FtmDatabase.DbSettingsManager.HomePerson;
                CurrentPersonId = FtmDatabase.DbSettingsManager.CurrentPerson; }

		    return true;
		}
		protected override void Close()
		{
		}

		static FTM.UI.Models.Container GetContainerFromFile(string filename)
		{
			var settings = new JsonSerializerSettings();
			settings.Converters = new List<JsonConverter>
			{
				new JsonFsPersonConverter()
			};
			JsonSerializer _serializer = JsonSerializer.Create(settings);

		    FTM.UI.Models.Container container;

            using (StreamReader reader1 = new StreamReader(filename, Encoding.UTF8))
		    {
                // The whole UTF-8 file is read into one string before parsing, so memory use grows
                // with the file size.
                using (JsonTextReader reader = new JsonTextReader(new StringReader(reader1.ReadToEnd())))
		        {
		            container = _serializer.Deserialize<FTM.UI.Models.Container>(reader);
		        }
		    }

            return container;
        }

        public override ImportSummaryInfo GetImportSummaryInfo()
        {
            string importFile = this.FileToImport;
            return new ImportSummaryInfo(importFile, this.DatabaseFilename, this.LogFilename, NumInds, NumFamilies, NumMedia, NumSources, NumRecords, NumErrors, ImportTime, ImportTimeSpan);
        }
	    public override void Cleanup(bool importComplete)
	    {
            if (importComplete)
            {
                // The null-conditional calls skip the repair without error when the database or
                // its relationship manager is null.
                this.FtmDatabase?.DbRelationshipManager?.FixRelationShips();
            }
	    }
	}
}
