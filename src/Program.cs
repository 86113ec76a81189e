/*
 * Parses a command line and drives the tree library's import, export and online-sync providers
 * against a tree file, returning a process exit code. Main matches the first argument and the
 * argument count to one command method. Each command opens the tree's storage, wraps it in a data
 * provider, runs its provider's init step and then its run step, and closes the storage in a
 * finally block. Imports through a non-GEDCOM provider and synced downloads build a new tree in an
 * in-memory store and copy it to disk after success; a failed import of a new tree deletes the
 * tree file. The sync commands share one SyncManager over the open database and read or write sync
 * projects as XML, printing counts to standard output and errors to standard error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using FTM.Data;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Export;
using FTM.Import;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Manager;
using FTM.Sync.Shared.API3;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;

namespace FTM
{
    /// <summary>The command line of the import and export.</summary>
    public static class Program
    {
        /// <summary>
        /// Printed to standard error when no command matches. It is also the message of the
        /// ArgumentException thrown for a bad export option, which Main then prints.
        /// </summary>
        private const string Usage =
            "usage: ftm import <tree.ftm> <file.ged|file.gedz|file.ftw|file.paf|file.leg|file.fdb|file.tmg|file.pjc|file.uds|file.fbk|file.json>\n" +
            "       ftm import-books <tree.ftm> <file.ftw>\n" +
            "       ftm ftw-info <file.ftw>\n" +
            "       ftm export <tree.ftm> <out.ged|out.gedz> [--charset ANSEL|ASCII|UTF-8|ANSI] [--version 5.5.1|5.5.5]\n" +
            "       ftm export <tree.ftm> <copy.ftm|copy.ftmb> [--people ID,ID...] [--no-living] [--no-private-facts]\n" +
            "                  [--no-private-notes] [--no-media] [--no-private-media] [--no-tasks] [--no-publications]\n" +
            "                  [--no-sticky-notes] [--version FILEVERSION] [--password PASSWORD] [--pack EXTENSION]\n" +
            "       ftm sync-download <tree.ftm> <download.json>\n" +
            "       ftm sync-export <tree.ftm> <project.xml>\n" +
            "       ftm sync <tree.ftm> <changes.xml> <upload.xml>\n" +
            "       ftm source-image <tree.ftm> <pid> [<pid>...]\n" +
            "       ftm fs-import <tree.ftm> <project.xml>";

        /// <summary>The files of other programs, and of FTW before version 16, read through ImportHelper.</summary>
        private static readonly string[] OtherProgramsFiles = { ".fbk", ".leg", ".fdb", ".tmg", ".pjc", ".paf", ".uds" };

        /// <summary>
        /// Returns 0 on success, 1 when a command fails or throws, and 2 when the arguments match
        /// no command. Most tests check both the command word and an exact argument count, so
        /// "import a b c" with one extra argument falls through to the usage text. export and
        /// source-image only need a minimum count and pass the rest on.
        /// </summary>
        public static int Main(string[] args)
        {
            // as on Windows, a program started by name (ImportHelper.exe) is looked for beside ftm.exe first
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // Every exception a command lets out becomes a one-line message and exit code 1 rather
            // than a stack trace.
            try
            {
                if (args.Length == 3 && args[0] == "import")
                    return Import(args[1], args[2]);
                if (args.Length == 3 && args[0] == "import-books")
                    return ImportBooks(args[1], args[2]);
                if (args.Length == 2 && args[0] == "ftw-info")
                    return FtwInfo(args[1]);
                // Everything after the output file, e.g. "--charset UTF-8", goes to Export as its
                // option list.
                if (args.Length >= 3 && args[0] == "export")
                    return Export(args[1], args[2], args.Skip(3).ToArray());
                if (args.Length == 3 && args[0] == "sync-download")
                    return SyncDownload(args[1], args[2]);
                if (args.Length == 3 && args[0] == "sync-export")
                    return SyncExport(args[1], args[2]);
                if (args.Length == 4 && args[0] == "sync")
                    return Sync(args[1], args[2], args[3]);
                if (args.Length == 3 && args[0] == "fs-import")
                    return FsImport(args[1], args[2]);
                // Each argument after the tree is one PID, so "source-image t.ftm a b" looks up
                // two records.
                if (args.Length >= 3 && args[0] == "source-image")
                    return SourceImage(args[1], args.Skip(2).ToList());
                Console.Error.WriteLine(Usage);
                return 2;
            }
            catch (ImportException e)
            {
                // ImportException is caught ahead of the general handler so its Type, not its
                // message, is printed.
                Console.Error.WriteLine("The file cannot be imported: " + e.Type);
                return 1;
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
            // Checked before the extension dispatch, so each import route below, including the
            // .gedz unpacking and the provider overload, starts from an existing file.
            if (!File.Exists(importFile))
                throw new FileNotFoundException("The file to import does not exist: " + importFile);
            // Lowercased so ".GED", ".Ftw" and ".ged" are matched alike.
            string extension = Path.GetExtension(importFile).ToLowerInvariant();
            if (extension == ".gedz")
                return ImportGedz(treeFile, importFile);
            if (extension == ".ftw")
            {
                // An FTW file the FTW provider can open at a supported version is read by it
                // directly; any other falls back to the XML provider, the same one used for the
                // other programs' files.
                var ftw = new FTWImportProvider(importFile);
                return Import(treeFile, ftw.IsFileOpened() && ftw.IsSupportedVersion() ? ftw : new XMLImportProvider(importFile));
            }
            if (extension == ".json")
                return Import(treeFile, new FTM.Import.Import.PersonModelImportProvider(importFile));
            if (OtherProgramsFiles.Contains(extension))
                return Import(treeFile, new XMLImportProvider(importFile));

            // Any extension not handled above, GEDCOM among them, ends up here: a new tree is made
            // through ImportHandler, an existing tree is merged by GedcomImportProvider.
            ImportProvider provider;
            bool success = false;
            if (!File.Exists(treeFile))
            {
                var handler = new ImportHandler();
                handler.InitImport(importFile, treeFile);
                provider = handler.ImportProvider;
                try
                {
                    // success is still false if DoImport throws, so the finally block removes the
                    // half-made tree while the exception goes on to Main.
                    success = handler.DoImport(true, null);
                }
                finally
                {
                    // The log is closed and the handler finished before the tree file is deleted.
                    provider.CloseLog();
                    handler.FinishImport(null);
                    if (!success)
                        File.Delete(treeFile);
                }
            }
            else
            {
                // This branch runs only when the tree file exists, so OpenTree's missing-file
                // check does not fire here.
                IFtmFileDatabase storage = OpenTree(treeFile);
                try
                {
                    IFtmDatabaseNext database = DbProviderFactory.Default.CreateDataProvider(storage, true);
                    provider = new GedcomImportProvider(importFile) { DatabaseFilename = treeFile };
                    // The && short-circuits: DoImport runs only after InitImport succeeds, and a
                    // failed init leaves success false so Finish prints CriticalError.
                    success = provider.InitImport(ImportMode.Merge, database, new DataManager(database), true) && provider.DoImport();
                }
                finally
                {
                    // The storage is closed even when the import throws; CloseLog below runs only
                    // when nothing was thrown.
                    storage.Close();
                }
                provider.CloseLog();
            }

            return Finish(provider, success);
        }

        /// <summary>
        /// Imports through a provider other than the GEDCOM one: into an existing tree, or into a new tree built in
        /// memory and then written to the file.
        /// </summary>
        private static int Import(string treeFile, ImportProvider provider)
        {
            // Decided once and used three ways: which storage to make, which import mode to use,
            // and whether a failure deletes the file.
            bool isNew = !File.Exists(treeFile);
            // A new tree is built in the ":memory:" store and written to disk only after the
            // import succeeds, so no partial tree is left on disk.
            IFtmFileDatabase storage = DbProviderFactory.Default.CreateStorageProvider(isNew ? ":memory:" : treeFile);
            if (isNew)
                storage.Create(false, false, true, false, true);
            else
                storage.Open();
            bool success = false;
            try
            {
                IFtmDatabaseNext database = DbProviderFactory.Default.CreateDataProvider(storage, true);
                provider.DatabaseFilename = treeFile;
                // The log sits beside the tree, e.g. family.ftm gives family.import.log.
                string log = Path.ChangeExtension(treeFile, ".import.log");
                success = provider.InitImport(isNew ? ImportMode.New : ImportMode.Merge, database, new DataManager(database), log)
                          && provider.DoImport();
                // The copy to disk can fail on its own; it then counts as a failed import, and the
                // finally block deletes the tree file.
                if (success && isNew)
                    success = new MemoryToDisk().CopyDataFromMemoryToFile(storage, treeFile);
            }
            finally
            {
                // The log and storage are closed before the delete so the file is no longer held
                // open.
                provider.CloseLog();
                storage.Close();
                // Only a new tree is deleted on failure; an existing tree that a merge failed on
                // is kept.
                if (!success && isNew)
                    File.Delete(treeFile);
            }

            return Finish(provider, success);
        }

        /// <summary>Prints the import's error, or its summary and log; gives the exit code.</summary>
        private static int Finish(ImportProvider provider, bool success)
        {
            if (!success)
            {
                // CriticalError may be null, in which case a generic message is printed instead.
                Console.Error.WriteLine(provider.CriticalError ?? "The import failed.");
                return 1;
            }
            PrintSummary(provider.GetImportSummaryInfo());
            Console.WriteLine("Log: " + provider.LogFilename);
            return 0;
        }

        /// <summary>Imports the books of an FTW file into an existing tree.</summary>
        public static int ImportBooks(string treeFile, string ftwFile)
        {
            IFtmFileDatabase storage = OpenTree(treeFile);
            try
            {
                IFtmDatabaseNext database = DbProviderFactory.Default.CreateDataProvider(storage, true);
                var dataManager = new DataManager(database);
                var provider = new FTWImportBooksProvider(ftwFile, dataManager) { DatabaseFilename = treeFile };
                // The log path follows the same rule as in Import: the tree's name with
                // ".import.log".
                bool success = provider.InitImport(ImportMode.Merge, database, dataManager, Path.ChangeExtension(treeFile, ".import.log"))
                               && provider.DoImport();
                if (!success)
                {
                    Console.Error.WriteLine(provider.CriticalError ?? "The import failed.");
                    return 1;
                }
                // The summary's family and individual counts are reused here as the numbers of
                // books and book items.
                ImportSummaryInfo summary = provider.GetImportSummaryInfo();
                Console.WriteLine("Books: " + summary.NumFamilies);
                Console.WriteLine("Book items: " + summary.NumIndividuals);
                Console.WriteLine("Errors: " + summary.NumErrors);
                return 0;
            }
            finally
            {
                storage.Close();
            }
        }

        /// <summary>Prints how many people an FTW file holds, and its home person.</summary>
        public static int FtwInfo(string ftwFile)
        {
            // File.Exists is tested before Parse, so Parse never runs on a missing file; both a
            // missing and an unreadable file give the same message.
            var reader = new FTM.Import.Import.FTW.FTWStatReader(ftwFile);
            if (!File.Exists(ftwFile) || !reader.Parse())
            {
                Console.Error.WriteLine(GlobalStrings.WrongFtwFormat);
                return 1;
            }
            Console.WriteLine("People: " + reader.Peoples);
            Console.WriteLine("Home person: " + reader.HomePerson);
            Console.WriteLine("Sex: " + reader.HomePersonSex);
            return 0;
        }

        /// <summary>Imports a GEDCOM file zipped with its media: the media go into the tree's media folder.</summary>
        private static int ImportGedz(string treeFile, string gedzFile)
        {
            // GedcomImportProvider knows an unpacked .gedz by its folder's name.
            string folder = Path.Combine(Path.GetTempPath(), "FTM_gedz_" + Guid.NewGuid().ToString("N"));
            // The folder name carries a fresh GUID under the temp folder, so separate runs do not
            // unpack into the same place.
            try
            {
                // A null file filter extracts every entry, media included.
                new FastZip().ExtractZip(gedzFile, folder, null);
                // Only the folder's top level is searched, and when several .ged files are there
                // the first one found is imported.
                string gedcom = Directory.GetFiles(folder, "*.ged").FirstOrDefault()
                                ?? throw new InvalidDataException("The .gedz file holds no GEDCOM file: " + gedzFile);
                // The media stay in the unpacked folder while this import runs, since the folder
                // is removed only afterwards.
                return Import(treeFile, gedcom);
            }
            finally
            {
                // The unpacked folder is removed recursively after the import, whether it
                // succeeded, failed or threw.
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Writes the tree as GEDCOM (.ged), GEDCOM zipped with its media (.gedz), another tree (.ftm) or another tree
        /// zipped with its media (.ftmb).
        /// </summary>
        public static int Export(string treeFile, string outputFile, string[] options)
        {
            IFtmFileDatabase storage = OpenTree(treeFile);
            try
            {
                IFtmDatabaseNext database = DbProviderFactory.Default.CreateDataProvider(storage, true);
                string extension = Path.GetExtension(outputFile).ToLowerInvariant();
                // Both zipped forms are marked here: .gedz for GEDCOM and .ftmb for a tree.
                bool createZip = extension == ".gedz" || extension == ".ftmb";
                // .ftm and .ftmb make a tree export; any other extension, .ged included, makes a
                // GEDCOM export.
                ExportProvider provider = extension == ".ftm" || extension == ".ftmb"
                    ? TreeExport(database, options)
                    : GedcomExport(database, createZip, options);
                ImportSummaryInfo summary = null;
                // The summary printed at the end arrives through this event raised by the
                // provider, not as a return value.
                provider.ExportWorkFinished += (sender, e) => summary = e.Value;
                bool success;
                try
                {
                    // The full path is given so a relative output name resolves against the
                    // current directory.
                    success = provider.InitExport(new DataManager(database), Path.GetFullPath(outputFile), createZip) && provider.RunExport();
                }
                catch (Exception e)
                {
                    // An exception during init or run is reported here, prefixed with the
                    // provider's ExportError, and gives exit code 1 instead of reaching Main.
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

        /// <summary>
        /// Reads the options as name and value pairs, stepping two at a time. For "--charset utf-8
        /// --version 5.5.1", i=0 strips the dash to "utf8" and parses it case-insensitively; i=2
        /// sets v551. "--version 5.5.5" leaves the provider's version as it is. Any other pair
        /// throws with the usage text, and an unknown charset name makes Enum.Parse throw.
        /// </summary>
        private static GedcomExportProvider GedcomExport(IFtmDatabaseNext database, bool gedz, string[] options)
        {
            var provider = new GedcomExportProvider { IsGedzExport = gedz, SubmitterInfo = database.DbSettingsManager.Submitter };
            for (int i = 0; i + 1 < options.Length; i += 2)
            {
                if (options[i] == "--charset")
                    provider.GedcomCharSet = (GedcomCharSet)Enum.Parse(typeof(GedcomCharSet), options[i + 1].Replace("-", ""), true);
                else if (options[i] == "--version" && options[i + 1] == "5.5.1")
                    provider.GedcomVersion = GedcomVer.v551;
                else if (options[i] != "--version" || options[i + 1] != "5.5.5")
                    throw new ArgumentException(Usage);
            }
            return provider;
        }

        /// <summary>
        /// Single-word flags only turn content off, while options with a value read the next
        /// argument and then skip it with i++.
        /// </summary>
        private static FTMExportProvider TreeExport(IFtmDatabaseNext database, string[] options)
        {
            // The defaults, set before parsing, export the whole tree with both feature sets on.
            var provider = new FTMExportProvider { IncludeOnlySelectedItems = false, Include2017Features = true, Include2019Features = true };
            for (int i = 0; i < options.Length; i++)
            {
                // value is null when the option is the last argument.
                string value = i + 1 < options.Length ? options[i + 1] : null;
                switch (options[i])
                {
                    case "--people":
                        // The IDs are comma-separated integers, e.g. "--people 1,5" takes persons
                        // 1 and 5 from the person manager; a non-number makes int.Parse throw,
                        // which Main reports.
                        provider.SelectedPeople = value.Split(',').Select(id => (MyFamily.Shared.Interfaces.IPerson)database.DbPersonManager.Get(int.Parse(id))).ToList();
                        // Once a person list is given, only the selected people are exported.
                        provider.IncludeOnlySelectedItems = true;
                        // Skips the value so it is not read as the next option.
                        i++;
                        break;
                    case "--no-living": provider.IncludeLivingPeople = false; break;
                    case "--no-private-facts": provider.IncludePrivateFacts = false; break;
                    case "--no-private-notes": provider.IncludePrivateNotes = false; break;
                    case "--no-media": provider.IncludeMedia = false; break;
                    case "--no-private-media": provider.IncludePrivateMedia = false; break;
                    case "--no-tasks": provider.IncludeTasks = false; break;
                    case "--no-publications": provider.IncludePublications = false; break;
                    case "--no-sticky-notes": provider.IncludeStickyNotes = false; break;
                    case "--version":
                        // The version is a single integer that chooses the file converter. The
                        // 2017 flag is set for one exact value and for any value from a higher
                        // threshold up; the 2019 flag is set from its own threshold up.
                        int version = int.Parse(value);
                        provider.FileConverter = new FTM.Data.NextDB.Converters.FileConverter(version);
                        provider.Include2017Features = version == 20170505 || version >= 20170913;
                        provider.Include2019Features = version >= 20190614;
                        i++;
                        break;
                    case "--password":
                        provider.ZipPassword = value;
                        i++;
                        break;
                    case "--pack":
                        // Packing is turned on and the archive takes the extension given as the
                        // value.
                        provider.PackToZip = true;
                        provider.FileExt = value;
                        i++;
                        break;
                    default:
                        // Any unknown word throws, including a value written after a flag that
                        // takes none.
                        throw new ArgumentException(Usage);
                }
            }
            return provider;
        }

        /// <summary>
        /// Makes a new tree of an online tree's download: built in memory with its sync state (the mappings, the online
        /// tree's id), written to the file, the home person the online tree's; then the media it names are fetched.
        /// </summary>
        public static int SyncDownload(string treeFile, string downloadFile)
        {
            // ImportSyncedTree deletes the tree file when the import fails, so this check keeps a
            // failed download from removing an existing tree.
            if (File.Exists(treeFile))
                throw new IOException("The tree exists already: " + treeFile);
            // The whole download file is read into memory and deserialized in one step.
            var response = JsonConvert.DeserializeObject<global::Sync.ATM3.JSON.API3DownloadTreeResponse>(File.ReadAllText(downloadFile));
            // The provider is built inside ImportSyncedTree by this factory because it needs the
            // SyncManager made there. Each run gets a fresh Guid, and the cast gives access to
            // MediaToDownload and Hints.
            var provider = (VeldaniaSyncImportProvider)ImportSyncedTree(treeFile, syncManager =>
                new VeldaniaSyncImportProvider(syncManager, Guid.NewGuid(), response, treeFile, new TreesDataReader(), new FTM.Services.LocatorService()), out bool success);
            if (!success)
                return Finish(provider, false);
            // Media are fetched after the tree is on disk; a file that cannot be fetched is
            // reported and does not fail the command.
            int fetched = FetchMedia(provider.MediaToDownload?.Values, FileUtils.TreeMediaDirectory(treeFile));
            // Finish returns 0 here because success is true, so its result is not needed.
            Finish(provider, true);
            Console.WriteLine("Hints: " + (provider.Hints?.Count ?? 0));
            Console.WriteLine("Media fetched: " + fetched);
            return 0;
        }

        /// <summary>Makes a new tree of a FamilySearch sync project, as a download does.</summary>
        public static int FsImport(string treeFile, string projectFile)
        {
            if (File.Exists(treeFile))
                throw new IOException("The tree exists already: " + treeFile);
            Project project = ReadProject(projectFile, "The project");
            ImportProvider provider = ImportSyncedTree(treeFile, syncManager => new FSSyncImportProvider(syncManager, Guid.NewGuid(), project, treeFile), out bool success);
            return Finish(provider, success);
        }

        /// <summary>
        /// Runs the sync provider made for the new tree's sync state into a new tree built in memory, and writes the tree
        /// to the file with the provider's home person; a failed import leaves no tree.
        /// </summary>
        private static ImportProvider ImportSyncedTree(string treeFile, Func<SyncManager, ImportProvider> createProvider, out bool success)
        {
            // This store lives in memory and is written to the file only after a successful
            // import.
            IFtmFileDatabase storage = DbProviderFactory.Default.CreateStorageProvider(":memory:");
            storage.Create(false, true, true, false, true);
            success = false;
            ImportProvider provider = null;
            try
            {
                IFtmDatabaseNext database = DbProviderFactory.Default.CreateDataProvider(storage, true);
                // Set before the provider is made, so the provider works with the tree's own media
                // folder, the folder later fetches write into.
                database.MediaDirectory = FileUtils.TreeMediaDirectory(treeFile);
                var syncManager = new SyncManager(database);
                provider = createProvider(syncManager);
                provider.DatabaseFilename = treeFile;
                // The handler captures provider and database. It sets the home person only when
                // the import completed and the id is positive. The setting goes into the in-memory
                // database, which is later copied to the file.
                provider.ImportHasBeenCompleted += imported =>
                {
                    if (imported && provider.HomePersonId > 0)
                        database.DbSettingsManager.HomePerson = provider.HomePersonId;
                };
                success = provider.InitImport(ImportMode.New, database, new DataManager(database), Path.ChangeExtension(treeFile, ".import.log"))
                          && provider.DoImport();
                // The sync manager's error is printed in addition to the CriticalError that Finish
                // prints later.
                if (!success && syncManager.Error != null)
                    Console.Error.WriteLine(syncManager.Error.Message);
                if (success)
                    success = new MemoryToDisk().CopyDataFromMemoryToFile(storage, treeFile);
            }
            finally
            {
                // provider is still null if the factory threw, hence the null-conditional call.
                provider?.CloseLog();
                storage.Close();
                // Runs on any failure, a thrown exception included, so no partial tree is left;
                // File.Delete does not throw when the file was never written.
                if (!success)
                    File.Delete(treeFile);
            }
            // The provider is returned even after a failure so the caller can print its
            // CriticalError; the outcome comes back through success.
            return provider;
        }

        /// <summary>Reads a project file; one that cannot be read fails with what is wrong in it.</summary>
        private static Project ReadProject(string projectFile, string what)
        {
            // XmlSerializer reports bad XML as an InvalidOperationException with the detail in its
            // inner exception. Both messages are put into the InvalidDataException, labeled with
            // what, e.g. "The change set".
            try
            {
                using (FileStream reader = File.OpenRead(projectFile))
                    return (Project)new XmlSerializer(typeof(Project)).Deserialize(reader);
            }
            catch (InvalidOperationException e)
            {
                throw new InvalidDataException($"{what} cannot be read: {projectFile}: {e.Message} {e.InnerException?.Message}");
            }
        }

        /// <summary>
        /// Writes the upload project of a tree (all of it before its first sync, what changed since the last one after)
        /// after the media pre-check, and prints the pre-check's problems, what the project holds and the media to upload.
        /// </summary>
        public static int SyncExport(string treeFile, string projectFile)
        {
            IFtmFileDatabase storage = OpenTree(treeFile);
            try
            {
                IFtmDatabaseNext database = DbProviderFactory.Default.CreateDataProvider(storage, true);
                var dataManager = new DataManager(database);
                var syncManager = new SyncManager(database);
                // A null project id becomes an empty string; the value is stored in FileUtils'
                // static property rather than passed to the generator.
                FileUtils.FtmProjectId = database.DbSettingsManager.ProjectId ?? string.Empty;
                var generator = new VeldaniaSyncExportGenerator { SyncManager = syncManager };
                // The media check only prints its problems; it does not stop the project from
                // being written.
                CheckMedia(generator, dataManager, projectFile);
                // GenerateDataFile gives the path of a file it wrote, which is copied over the
                // project file, replacing any file already there.
                File.Copy(generator.GenerateDataFile(dataManager, syncManager), projectFile, true);
                PrintProject(generator.Project);
                // MediaToUpload may be null, in which case nothing is listed.
                foreach (FTM.Sync.Composite.MediaUploadInfo upload in generator.MediaToUpload?.Values ?? Enumerable.Empty<FTM.Sync.Composite.MediaUploadInfo>())
                    Console.WriteLine("Media to upload: " + upload.LocalFilePath);
                return 0;
            }
            finally
            {
                storage.Close();
            }
        }

        /// <summary>
        /// One sync of a synced tree: the online change set (the online tree, its changes marked) is merged into the tree,
        /// and what the tree must send back is written to the upload project file.
        /// </summary>
        public static int Sync(string treeFile, string changesFile, string uploadFile)
        {
            // The change set is read before the tree is opened, so an unreadable file fails
            // without touching the tree.
            Project changeSet = ReadProject(changesFile, "The change set");
            IFtmFileDatabase storage = OpenTree(treeFile);
            VeldaniaSyncImportProvider provider = null;
            try
            {
                IFtmDatabaseNext database = DbProviderFactory.Default.CreateDataProvider(storage, true);
                database.MediaDirectory = FileUtils.TreeMediaDirectory(treeFile);
                var dataManager = new DataManager(database);
                var syncManager = new SyncManager(database);
                // A tree without sync state cannot take a change set, so it fails here before
                // anything is changed.
                FtmSyncState state = syncManager.GetCurrentState()
                    ?? throw new InvalidOperationException("The tree is not synced with an online tree: " + treeFile);
                FileUtils.FtmProjectId = database.DbSettingsManager.ProjectId ?? string.Empty;

                // The order matters: deletes are found and the upload project is generated before
                // the merge, so the upload reflects the tree as it was before the change set is
                // applied.
                List<string> deletedOnline = new VeldaniaSyncDetectAMTDeletes(changeSet, syncManager, database).GetDeletesList();
                var generator = new VeldaniaSyncExportGenerator { SyncManager = syncManager, ProjectFromAmt = changeSet, DeletedAmtList = deletedOnline };
                CheckMedia(generator, dataManager, uploadFile);
                Project upload = generator.GenerateProject(dataManager, syncManager);

                // Deletes found by comparing the upload project with the mappings are handed to
                // the import as DeletedFtmList.
                List<string> deletedInTree = new VeldaniaSyncDetectAMTDeletes(upload, syncManager, database).GetDeletesList();
                provider = new VeldaniaSyncImportProvider(changeSet, upload, syncManager, true, new FTM.Services.LocatorService())
                    { DatabaseFilename = treeFile, DeletedFtmList = deletedInTree };
                // On failure the method returns before the mappings or the sync version are
                // touched; the finally block still closes the storage.
                if (!provider.InitImport(ImportMode.Merge, database, dataManager, Path.ChangeExtension(treeFile, ".import.log")) || !provider.DoImport())
                {
                    if (syncManager.Error != null)
                        Console.Error.WriteLine(syncManager.Error.Message);
                    return Finish(provider, false);
                }
                new VeldaniaSyncValidateIds(changeSet, syncManager, database).RunValidateIds();

                // the tree is now synced with the online tree as the change set gave it
                changeSet.AmtId = changeSet.AmtId ?? database.DbSettingsManager.ProjectId;
                changeSet.Name = changeSet.Name ?? state.TreeName;
                // The mappings are cleared and then reloaded in bulk from the change set, so
                // afterwards they hold exactly its entries.
                syncManager.ClearMappings();
                syncManager.ImportMappingsBulk(changeSet);
                syncManager.BulkClearIsTeplate();
                // The sync version goes up by one for each sync that gets this far.
                database.SyncVersionManager.Version++;

                // DataWriterCreator.Written is static; what was written during the import is added
                // to the upload and then cleared, so a later run in the same process does not add
                // it again.
                foreach (Project written in DataWriterCreator.Written)
                {
                    upload.Artifacts.AddRange(written.Artifacts);
                    upload.Repositories.AddRange(written.Repositories);
                    upload.Sources.AddRange(written.Sources);
                    upload.People.AddRange(written.People);
                }
                DataWriterCreator.Written.Clear();
                // File.Create replaces any existing upload file.
                using (FileStream writer = File.Create(uploadFile))
                    new XmlSerializer(typeof(Project)).Serialize(writer, upload);

                // The log is closed before Finish prints its path.
                provider.CloseLog();
                Finish(provider, true);
                // Media named by the change set are fetched into the tree's media folder.
                Console.WriteLine("Media fetched: " + FetchMedia(provider.MediaToDownload?.Values, database.MediaDirectory));
                foreach (string hash in deletedOnline ?? new List<string>())
                    Console.WriteLine("Deleted online: " + hash);
                foreach (string hash in deletedInTree ?? new List<string>())
                    Console.WriteLine("Deleted in the tree: " + hash);
                Console.WriteLine("To upload:");
                PrintProject(upload);
                return 0;
            }
            finally
            {
                provider?.CloseLog();
                storage.Close();
            }
        }

        /// <summary>Prints the addresses of the images of the online records that citations cite (by their PIDs); empty for one not there.</summary>
        public static int SourceImage(string treeFile, List<string> pids)
        {
            IFtmFileDatabase storage = OpenTree(treeFile);
            try
            {
                var syncManager = new SyncManager(DbProviderFactory.Default.CreateDataProvider(storage, true));
                if (syncManager.GetCurrentState() == null)
                    throw new InvalidOperationException("The tree is not synced with an online tree: " + treeFile);
                // Empty projects are given because only the URL lookups are used here.
                var provider = new VeldaniaSyncImportProvider(new Project(), new Project(), syncManager, true, new FTM.Services.LocatorService());
                // One PID takes the single lookup, and several take the batch lookup whose
                // locations are printed by index. If the batch gives null, an array of nulls the
                // size of the PID list is used, so "a" and "b" print as "a: " and "b: ".
                string[] addresses = pids.Count == 1
                    ? new[] { provider.GetSourceImageUrl(pids[0]) }
                    : provider.GetUrls(pids)?.Select(endpoint => endpoint.Location).ToArray() ?? new string[pids.Count];
                for (int i = 0; i < pids.Count; i++)
                    Console.WriteLine($"{pids[i]}: {addresses[i]}");
                return 0;
            }
            finally
            {
                storage.Close();
            }
        }

        /// <summary>Runs the export's media pre-check for the project file and prints each media file that cannot be uploaded.</summary>
        private static void CheckMedia(VeldaniaSyncExportGenerator generator, DataManager dataManager, string projectFile)
        {
            // The list stays empty when InitExport fails, so nothing is printed and the check is
            // skipped.
            var problems = new List<FileProblem>();
            // false: the project file is not zipped.
            if (generator.InitExport(dataManager, Path.GetFullPath(projectFile), false))
                generator.CheckMediaForExport(ref problems);
            foreach (FileProblem problem in problems)
                Console.WriteLine($"Media problem: {problem.Path}: {problem.Exception.Message}");
        }

        /// <summary>Prints how many objects of each kind a sync project holds.</summary>
        private static void PrintProject(Project project)
        {
            Console.WriteLine("People: " + project.People.Count);
            Console.WriteLine("Facts: " + project.People.Sum(p => p.Facts.Count));
            Console.WriteLine("Relationships: " + project.People.Sum(p => p.Relationships.Count));
            Console.WriteLine("Citations: " + project.People.Sum(p => p.Citations.Count));
            Console.WriteLine("Sources: " + project.Sources.Count);
            Console.WriteLine("Repositories: " + project.Repositories.Count);
            Console.WriteLine("Artifacts: " + project.Artifacts.Count);
        }

        /// <summary>Downloads each media file into its file of the media folder; gives how many came (a file that cannot be had is told).</summary>
        private static int FetchMedia(IEnumerable<FTM.Sync.Composite.MediaDownloadInfo> downloads, string mediaDirectory)
        {
            // Only successful downloads are counted, so the result can be smaller than the number
            // of files named.
            int fetched = 0;
            using (var client = new System.Net.WebClient())
            {
                // A null list yields no downloads, giving 0.
                foreach (FTM.Sync.Composite.MediaDownloadInfo download in downloads ?? Enumerable.Empty<FTM.Sync.Composite.MediaDownloadInfo>())
                {
                    try
                    {
                        // Created inside the loop, so the folder only appears when there is
                        // something to fetch; it does nothing if the folder exists.
                        Directory.CreateDirectory(mediaDirectory);
                        client.DownloadFile(new Uri(download.DownloadUrl), Path.Combine(mediaDirectory, download.LocalFilePath));
                        fetched++;
                    }
                    catch (Exception e) when (e is System.Net.WebException || e is UriFormatException)
                    {
                        // Only web errors and bad URLs are caught and reported per file; other
                        // exceptions, such as file errors, end the loop and go to Main.
                        Console.Error.WriteLine($"The media file {download.DownloadUrl} cannot be fetched: {e.Message}");
                    }
                }
            }
            return fetched;
        }

        /// <summary>The storage of a tree file that must exist, opened.</summary>
        private static IFtmFileDatabase OpenTree(string treeFile)
        {
            // Tree commands other than imports need an existing file; they fail here rather than
            // create an empty tree.
            if (!File.Exists(treeFile))
                throw new FileNotFoundException("The tree does not exist: " + treeFile);
            IFtmFileDatabase storage = DbProviderFactory.Default.CreateStorageProvider(treeFile);
            storage.Open();
            return storage;
        }

        /// <summary>
        /// Prints the six counts of an import or export summary, one per line.
        /// </summary>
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
