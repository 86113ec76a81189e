using System;
using System.IO;
using System.Linq;
using FTM.Data;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Export;
using FTM.Import;
using FTM.Shared;
using ICSharpCode.SharpZipLib.Zip;

namespace FTM
{
    /// <summary>The command line of the import and export.</summary>
    public static class Program
    {
        private const string Usage =
            "usage: ftm import <tree.ftm> <file.ged|file.gedz>\n" +
            "       ftm export <tree.ftm> <out.ged|out.gedz> [--charset ANSEL|ASCII|UTF-8|ANSI] [--version 5.5.1|5.5.5]";

        public static int Main(string[] args)
        {
            try
            {
                if (args.Length == 3 && args[0] == "import")
                    return Import(args[1], args[2]);
                if (args.Length >= 3 && args[0] == "export")
                    return Export(args[1], args[2], args.Skip(3).ToArray());
                Console.Error.WriteLine(Usage);
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>Imports the file into the tree: a new tree is made, an existing one is merged into.</summary>
        public static int Import(string treeFile, string importFile)
        {
            if (!File.Exists(importFile))
                throw new FileNotFoundException("The file to import does not exist: " + importFile);
            if (Path.GetExtension(importFile).ToLowerInvariant() == ".gedz")
                return ImportGedz(treeFile, importFile);

            ImportProvider provider;
            bool success = false;
            if (!File.Exists(treeFile))
            {
                var handler = new ImportHandler();
                handler.InitImport(importFile, treeFile);
                provider = handler.ImportProvider;
                try
                {
                    success = handler.DoImport(true, null);
                }
                finally
                {
                    provider.CloseLog();
                    handler.FinishImport(null);
                    if (!success)
                        File.Delete(treeFile);
                }
            }
            else
            {
                IFtmFileDatabase storage = DbProviderFactory.Default.CreateStorageProvider(treeFile);
                storage.Open();
                try
                {
                    IFtmDatabaseNext database = DbProviderFactory.Default.CreateDataProvider(storage, true);
                    provider = new GedcomImportProvider(importFile) { DatabaseFilename = treeFile };
                    success = provider.InitImport(ImportMode.Merge, database, new DataManager(database), true) && provider.DoImport();
                }
                finally
                {
                    storage.Close();
                }
                provider.CloseLog();
            }

            if (!success)
            {
                Console.Error.WriteLine(provider.CriticalError ?? "The import failed.");
                return 1;
            }

            PrintSummary(provider.GetImportSummaryInfo());
            Console.WriteLine("Log: " + provider.LogFilename);
            return 0;
        }

        /// <summary>Imports a GEDCOM file zipped with its media: the media go into the tree's media folder.</summary>
        private static int ImportGedz(string treeFile, string gedzFile)
        {
            // GedcomImportProvider knows an unpacked .gedz by its folder's name.
            string folder = Path.Combine(Path.GetTempPath(), "FTM_gedz_" + Guid.NewGuid().ToString("N"));
            try
            {
                new FastZip().ExtractZip(gedzFile, folder, null);
                string gedcom = Directory.GetFiles(folder, "*.ged").FirstOrDefault()
                                ?? throw new InvalidDataException("The .gedz file holds no GEDCOM file: " + gedzFile);
                return Import(treeFile, gedcom);
            }
            finally
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        /// <summary>Writes the tree as GEDCOM (.ged), or as GEDCOM zipped with its media (.gedz).</summary>
        public static int Export(string treeFile, string outputFile, string[] options)
        {
            if (!File.Exists(treeFile))
                throw new FileNotFoundException("The tree does not exist: " + treeFile);

            var provider = new GedcomExportProvider { IsGedzExport = Path.GetExtension(outputFile).ToLowerInvariant() == ".gedz" };
            for (int i = 0; i + 1 < options.Length; i += 2)
            {
                if (options[i] == "--charset")
                    provider.GedcomCharSet = (GedcomCharSet)Enum.Parse(typeof(GedcomCharSet), options[i + 1].Replace("-", ""), true);
                else if (options[i] == "--version" && options[i + 1] == "5.5.1")
                    provider.GedcomVersion = GedcomVer.v551;
                else if (options[i] != "--version" || options[i + 1] != "5.5.5")
                    throw new ArgumentException(Usage);
            }

            IFtmFileDatabase storage = DbProviderFactory.Default.CreateStorageProvider(treeFile);
            storage.Open();
            try
            {
                IFtmDatabaseNext database = DbProviderFactory.Default.CreateDataProvider(storage, true);
                provider.SubmitterInfo = database.DbSettingsManager.Submitter;
                ImportSummaryInfo summary = null;
                provider.ExportWorkFinished += (sender, e) => summary = e.Value;
                bool success;
                try
                {
                    success = provider.InitExport(new DataManager(database), Path.GetFullPath(outputFile), provider.IsGedzExport) && provider.RunExport();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(provider.ExportError + ": " + e.Message);
                    return 1;
                }
                if (!success)
                {
                    Console.Error.WriteLine(provider.ExportError);
                    return 1;
                }
                PrintSummary(summary);
                return 0;
            }
            finally
            {
                storage.Close();
            }
        }

        private static void PrintSummary(ImportSummaryInfo summary)
        {
            Console.WriteLine("People: " + summary.NumIndividuals);
            Console.WriteLine("Families: " + summary.NumFamilies);
            Console.WriteLine("Sources: " + summary.NumSources);
            Console.WriteLine("Media: " + summary.NumMedia);
            Console.WriteLine("Records: " + summary.NumRecords);
            Console.WriteLine("Errors: " + summary.NumErrors);
        }
    }
}
