/*
 * Tests the sync-export command, which writes the tree as an XML Project for upload and prints
 * media problems and the files to upload. SyncExport runs the command, fails the test with the
 * printed text on a non-zero exit, and deserializes the written project. Gedcom wraps the given
 * records in a fixed header and trailer. Change alters the tree through the data layer the way the
 * program would, and SyncTests uses it too. Together the tests cover a never-synced tree sent
 * whole, a downloaded tree sent as changes only, FamilySearch links, the media check and privacy
 * marking.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Sync.Data;
using Xunit;

namespace FTM.Tests
{
    public class SyncExportTests
    {
        /// <summary>
        /// Every imported test file starts with this minimal GEDCOM 5.5.1 header declaring UTF-8.
        /// </summary>
        private static readonly string[] Header = { "0 HEAD", "1 GEDC", "2 VERS 5.5.1", "1 CHAR UTF-8" };

        private static string Gedcom(TreeFile tree, params string[] records) =>
            tree.Gedcom("a.ged", Header.Concat(records).Concat(new[] { "0 TRLR" }).ToArray());

        /// <summary>Runs "ftm sync-export" on the tree; gives what it printed and the project it wrote.</summary>
        private static Project SyncExport(TreeFile tree, out string output)
        {
            string file = Path.Combine(tree.Folder, "project.xml");
            output = TreeFile.Run(() => Program.Main(new[] { "sync-export", tree.Tree, file }), out int exitCode);
            // The printed output is the assertion message, so a failed export shows what the
            // program said.
            Assert.True(exitCode == 0, output);
            using (var reader = File.OpenRead(file))
                return (Project)new XmlSerializer(typeof(Project)).Deserialize(reader);
        }

        /// <summary>Makes a change in the tree through the data layer, as the program would.</summary>
        internal static void Change(TreeFile tree, System.Action<IFtmDatabaseNext> change)
        {
            IFtmFileDatabase storage = DbProviderFactory.Default.CreateStorageProvider(tree.Tree);
            // Opened before the change and closed in the finally block, so the tree is closed even
            // when the change throws and the next command can open it.
            storage.Open();
            try
            {
                change(DbProviderFactory.Default.CreateDataProvider(storage, false));
            }
            finally
            {
                storage.Close();
            }
        }

        [Fact]
        public void TreeNeverSyncedBecomesAWholeUploadProjectAfterTheMediaCheck()
        {
            using (var tree = new TreeFile())
            {
                File.Copy(Path.Combine("Data", "family.ged"), Path.Combine(tree.Folder, "family.ged"));
                File.Copy(Path.Combine("Data", "photo.jpg"), Path.Combine(tree.Folder, "photo.jpg"));
                // Adds a media link to a file that does not exist right after the first FAMC line,
                // so the export has one missing file to report beside the real photo.
                File.WriteAllText(Path.Combine(tree.Folder, "family.ged"), File.ReadAllText(Path.Combine(tree.Folder, "family.ged"))
                    .Replace("1 FAMC @F1@", "1 FAMC @F1@\n1 OBJE\n2 FILE " + Path.Combine(tree.Folder, "missing.jpg")));
                Assert.Equal(0, tree.Import(Path.Combine(tree.Folder, "family.ged")));

                Project project = SyncExport(tree, out string output);

                Assert.Contains("Media problem: " + Path.Combine(tree.Folder, "missing.jpg") + ": Not found", output);
                Assert.Contains("Media to upload: " + Path.Combine(tree.Folder, "photo.jpg"), output);
                // A never-synced tree goes up whole: all five persons are present, compared as
                // sorted ids.
                Assert.Equal(new[] { "1", "2", "3", "4", "5" }, project.People.Select(p => p.Id).OrderBy(id => id));
                Person john = project.People.Single(p => p.Id == "1");
                // Facts are compared by their numeric token in the order the export writes them.
                Assert.Equal(new[] { 1, 48, 2, 3, 1000, 4, 22 }, john.Facts.Select(f => (int)f.Token));
                // John's relationships are listed by role and target: husband of person 2, and the
                // parent and secondary-parent links toward persons 4 and 5.
                Assert.Equal(new[] { (Role.Husband, "2"), (Role.Parent, "4"), (Role.ParentSecondary, "5") }, john.Relationships.Select(r => (r.Role, r.Target)));
                Assert.Equal("p. 12", john.Citations.Single().Page);
                Assert.Equal("3_0_1", john.Citations.Single().References.Single().FactId);
                Assert.StartsWith("This note is shared", john.Note.Value);
                Assert.Equal("1", john.Artifacts.Single().PersonReferences.Single().Id);
                Assert.Equal(new[] { "Massachusetts Birth Records 1" }, project.Sources.Select(s => s.Title + " " + s.RepositoryId));
                Assert.Equal(new[] { "Massachusetts Archives" }, project.Repositories.Select(r => r.Name));
                Assert.Equal(new[] { "John in 1920 image jpg" }, project.Artifacts.Select(a => $"{a.Name} {a.Type} {a.SubType}"));
            }
        }

        [Fact]
        public void DownloadedTreeSendsOnlyWhatChangedSinceTheDownload()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, Program.Main(new[] { "sync-download", tree.Tree, SyncDownloadTests.Download(tree) }));
                // Straight after a download nothing has changed, so every person is marked
                // UpdateNoObjectstate.
                Assert.DoesNotContain(SyncExport(tree, out _).People, p => p.Operation != OperationType.UpdateNoObjectstate);

                Assert.Equal(0, tree.Import(Gedcom(tree, "0 @I1@ INDI", "1 NAME Alice /Walker/", "1 SEX F", "1 BIRT", "2 DATE 1950")));
                // Deleting William (person 4) also changes his wife's and son's relationships, so
                // persons 1 and 5 go up as updates.
                Change(tree, db => db.DbPersonManager.DeletePerson(db.DbPersonManager.Get(4)));
                Project project = SyncExport(tree, out _);

                // William's deletion changed his wife's and his son's relationships; the new person goes with no online id
                Assert.Equal(new[] { ("1", OperationType.Update), ("4", OperationType.Delete), ("5", OperationType.Update), ("6", OperationType.Create) },
                    project.People.Where(p => p.Operation != OperationType.UpdateNoObjectstate).Select(p => (p.Id, p.Operation)).OrderBy(p => p.Id));
                // The deleted person keeps its online id p4 so the deletion can be matched online.
                Assert.Equal("p4", project.People.Single(p => p.Id == "4").AmtId);
                // Each fact reads as its token plus its date value; Trim drops the trailing space
                // of facts with no date, such as Name and Sex.
                Assert.Equal(new[] { "Name", "Sex", "Birth 1950" },
                    project.People.Single(p => p.Id == "6").Facts.Select(f => (f.Token + " " + f.Date?.Value).Trim()));
            }
        }

        [Fact]
        public void WholeUploadSendsAPersonsFamilySearchLink()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, tree.Import(Gedcom(tree, "0 @I1@ INDI", "1 NAME Al /Ek/", "1 _FSFTID LZ9-1")));

                FamilySearch link = SyncExport(tree, out _).People.Single().FamilySearch;

                // A _FSFTID tag on import becomes a FamilySearch link sent as Create with the same
                // id.
                Assert.Equal((OperationType.Create, "LZ9-1"), (link.Operation, link.FamilySearchId));
            }
        }

        [Fact]
        public void MediaCheckNamesFilesMissingAndVideosAndPassesOverPrivateOnes()
        {
            using (var tree = new TreeFile())
            {
                File.WriteAllText(Path.Combine(tree.Folder, "film.mp4"), "film");
                Assert.Equal(0, tree.Import(Gedcom(tree, "0 @I1@ INDI", "1 NAME Al /Ek/",
                    "1 OBJE", "2 FILE " + Path.Combine(tree.Folder, "film.mp4"),
                    "1 OBJE", "2 FILE " + Path.Combine(tree.Folder, "gone.jpg"),
                    "1 OBJE", "2 FILE " + Path.Combine(tree.Folder, "hidden.jpg"))));
                // Marked private after the import, so the media check has to pass it over.
                tree.Execute("UPDATE MediaFile SET Private = 1 WHERE FileName LIKE '%hidden.jpg'");

                SyncExport(tree, out string output);

                // Substring(15) cuts off the 15-character prefix "Media problem: ". GetFileName
                // keeps the file name and its message, and Trim removes a leftover carriage return
                // left by splitting on '\n'.
                Assert.Equal(new[] { "film.mp4: Video files are not supported by Ancestry", "gone.jpg: Not found" },
                    output.Split('\n').Where(l => l.StartsWith("Media problem: ")).Select(l => Path.GetFileName(l.Substring(15)).Trim()));
            }
        }

        [Fact]
        public void CitationsOfPrivateFactsAndTheirSourcesAndRepositoriesAreMarkedPrivate()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, tree.Import(Gedcom(tree, "0 @I1@ INDI", "1 NAME Al /Ek/", "1 BIRT", "2 DATE 1900", "2 SOUR @S1@",
                    "0 @I2@ INDI", "1 NAME Bo /Ek/", "1 BIRT", "2 DATE 1902", "2 SOUR @S2@",
                    "0 @S1@ SOUR", "1 TITL Hidden", "1 REPO @R1@", "0 @S2@ SOUR", "1 TITL Open", "0 @R1@ REPO", "1 NAME Vault")));
                // Only a fact of person 1 is made private. The assertions expect its citation, its
                // source S1 and S1's repository to be marked private, while person 2's citation
                // and source S2 stay public.
                tree.Execute("UPDATE Fact SET Private = 1 WHERE FactTypeID = 2 AND LinkID = 1");

                Project project = SyncExport(tree, out _);

                Assert.Equal(new[] { "1 True", "2 False" }, project.People.OrderBy(p => p.Id).Select(p => p.Id + " " + p.Citations.Single().IsPrivate));
                Assert.Equal(new[] { "Hidden True", "Open False" }, project.Sources.OrderBy(s => s.Title).Select(s => s.Title + " " + s.IsPrivate));
                Assert.True(project.Repositories.Single().IsPrivate);
            }
        }
    }
}
