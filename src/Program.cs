using System;
using System.IO;
using FTM.Data;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Import;

namespace FTM
{
    /// <summary>The command line of the import and export: ftm import &lt;tree.ftm&gt; &lt;file&gt;.</summary>
    public static class Program
    {
        private const string Usage = "usage: ftm import <tree.ftm> <file.ged>";

        public static int Main(string[] args)
        {
            try
            {
                if (args.Length == 3 && args[0] == "import")
                    return Import(args[1], args[2]);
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

            ImportSummaryInfo summary = provider.GetImportSummaryInfo();
            Console.WriteLine("People: " + summary.NumIndividuals);
            Console.WriteLine("Families: " + summary.NumFamilies);
            Console.WriteLine("Sources: " + summary.NumSources);
            Console.WriteLine("Media: " + summary.NumMedia);
            Console.WriteLine("Errors: " + summary.NumErrors);
            Console.WriteLine("Log: " + summary.LogFilename);
            return 0;
        }
    }
}
