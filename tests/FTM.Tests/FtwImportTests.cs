/*
 * Checks the FTW import and the ftw-info command on files made by FtwFileWriter. FamilyFtw builds
 * one sample with two generations, a source, notes, medical facts, scrapbook items, a custom label
 * and a deleted person, and adds the BookTests books on request. One test imports the sample,
 * reads the tree's tables back and exports the tree to GEDCOM. Others change the version byte,
 * leave out AUX.DB or give a file that is not a compound file, and expect exit code 1 with no
 * tree. Version 33 goes through FTWImportProvider directly so the exception type can be checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FTM.Data;
using FTM.Data.NextDB;
using FTM.Import;
using FTM.Import.FTW;
using Xunit;

namespace FTM.Tests
{
    public class FtwImportTests
    {
        /// <summary>An FTW file with two families over two generations, a source with a citation, a note, an address,
        /// medical facts, a scrapbook picture and OLE object, a custom fact, a deleted record and, on request, books.</summary>
        internal static string FamilyFtw(string folder, byte version = 160, bool books = false)
        {
            var file = new FtwFileWriter { Version = version };
            // Codes 1 and 3 and the class 1 code 4 come out as built-in facts, while the Hobby
            // label becomes the only custom fact type.
            file.Label(1, 0, "Born");
            file.Label(3, 0, "Occupation");
            file.Label(5, 0, "Hobby");
            file.Label(4, 1, "Marriage");
            // The files get numbers 0, 1 and 2 in the order added, and the source and scrapbook
            // calls refer to them by these numbers.
            uint scan = file.File("PIC0001", FtwFileWriter.Picture(40, 30));
            uint face = file.File("PIC0002", FtwFileWriter.Picture(60, 80));
            uint ole = file.File("OLE0001", Encoding.ASCII.GetBytes("letter text"));
            // The birth citation's Source = 7 points to this source, and its location becomes the
            // repository name.
            file.Source(7, "Parish register", "St. Mary's Church", "Town Archive", scan);
            file.Person('M', "John /Smith/").Uid("5a5d4f2e-2b1c-4c55-9b0a-0a0c9d7e1f21")
                .Fact(1, "12 Jan 1900", "Boston, Suffolk, Massachusetts", new FtwFileWriter.Cite { Source = 7, Page = "p. 3", Text = "baptized" })
                .Fact(3, "1925", "Carpenter").Fact(5, "", "Fishing").Note("A good man.")
                .Address("12 Main St", "", "Boston", "MA", "02101", "USA", "555-0100", "john@example.org")
                .Medical(1.8f, 80f, "Asthma", "Old age")
                .Scrapbook(1, @"C:\photos\john.jpg", "John in 1920", "Portraits", "1920", true, face)
                .Scrapbook(2, "letter.txt", "A letter", "", "", false, ole)
                .Marriage(1, true);
            file.Person('F', "Mary /Jones/").Fact(1, "3 Mar 1902", "Lynn, Essex, Massachusetts").Marriage(1, true);
            // Parents takes marriage 1, father 1, mother 2 and statuses 1 and 2; the statuses come
            // back as Nature1 1 and Nature2 2, and the export writes the mother's status as _MREL
            // Adopted.
            file.Person('M', "Robert /Smith/").Fact(1, "1925", "").Parents(1, 1, 2, 1, 2);
            file.Person('M', "Gone /Away/", deleted: true);
            // Marriage 1 joins persons 1 and 2 with child 3 and holds a fact of label code 4; kind
            // 1 and status 1 come back as Nature 11 and Status 1.
            file.Marriage().Husband(1).Wife(2).Kind(1).Status(1).Fact(4, "10 Jun 1924", "Boston, Suffolk, Massachusetts").Child(3).Note("Married in Boston.");
            if (books)
                file.Books = BookTests.Books();
            string path = Path.Combine(folder, "family.ftw");
            file.Save(path);
            return path;
        }

        [Fact]
        public void ImportMakesTreeWithTheFileRecordsAndExportWritesThem()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, tree.Import(FamilyFtw(tree.Folder)));

                // Sex is stored as 0 and 1, and the deleted person gets no row.
                Assert.Equal(new[] { "John /Smith/|0", "Mary /Jones/|1", "Robert /Smith/|0" }, tree.Rows("SELECT f.Text, p.Sex FROM Person p JOIN Fact f ON f.ID = p.NameFactID"));
                Assert.Equal(new[] { "5a5d4f2e-2b1c-4c55-9b0a-0a0c9d7e1f21" }, tree.Rows("SELECT Guid FROM Person WHERE ID = 1"));
                // LinkTableID 3 selects citations of facts, and the date comes back with its month
                // in upper case.
                Assert.Equal(new[] { "12 JAN 1900|Boston, Suffolk, Massachusetts|p. 3|Parish register|Town Archive" },
                    tree.Rows("SELECT f.Date, p.Name, s.PageNumber, m.Title, r.Name FROM Fact f JOIN Place p ON p.ID = f.PlaceID " +
                              "JOIN SourceLink l ON l.LinkID = f.ID AND l.LinkTableID = 3 JOIN Source s ON s.ID = l.SourceID " +
                              "JOIN MasterSource m ON m.ID = s.MasterSourceID JOIN Repository r ON r.ID = m.RepositoryID"));
                // The address parts are joined into one text and the empty second part is dropped.
                // The other values become separate facts, listed here in fact type ID order.
                Assert.Equal(new[] { "12 Main St / Boston, MA 02101 / USA", "john@example.org", "555-0100", "Old age", "Asthma", "Carpenter" },
                    tree.Rows("SELECT Text FROM Fact WHERE LinkID = 1 AND FactTypeID IN (61, 49, 50, 52, 57, 58) ORDER BY FactTypeID"));
                string height = tree.Rows("SELECT Text FROM Fact WHERE FactTypeID = 55")[0];
                // Either unit format passes.
                Assert.Contains(height, new[] { "1.80 m", "5 ft. 11 in." });
                Assert.Equal(new[] { "Hobby" }, tree.Rows("SELECT Name FROM FactType WHERE ID > 1000"));
                Assert.Equal(new[] { "1|A good man.", "2|Married in Boston." }, tree.Rows("SELECT LinkTableID, Text FROM Note"));
                Assert.Equal(new[] { "1|2|11|1" }, tree.Rows("SELECT Person1ID, Person2ID, Nature, Status FROM Relationship"));
                Assert.Equal(new[] { "3|1|2" }, tree.Rows("SELECT PersonID, Nature1, Nature2 FROM ChildRelationship"));
                // Media file names are relative to the tree's media folder. The OLE item is named
                // from its caption plus the extension of its file name.
                Assert.Equal(new[] { @"~\john.jpg|John in 1920|Portraits", @"~\A letter.txt|A letter|" },
                    tree.Rows("SELECT m.FileName, m.Caption, t.Name FROM MediaFile m JOIN MediaLink l ON l.MediaFileID = m.ID AND l.LinkTableID = 1 " +
                              "LEFT JOIN TagLink k ON k.LinkID = m.ID AND k.LinkTableID = 5 LEFT JOIN Tag t ON t.ID = k.TagID ORDER BY l.SortOrder"));
                Assert.True(File.Exists(Path.Combine(tree.Folder, "tree Media", "john.jpg")));
                Assert.Equal(new[] { "2" }, tree.Rows("SELECT PreferredMediaFileID FROM Person WHERE ID = 1"));

                string gedcom = Path.Combine(tree.Folder, "out.ged");
                // The export must keep the custom type, the mother's adoption status, the cause of
                // death, the citation text and the repository.
                Assert.Equal(0, tree.Export(gedcom));
                string[] lines = File.ReadAllLines(gedcom);
                foreach (string line in new[] { "1 NAME John /Smith/", "2 TYPE Hobby", "2 _MREL Adopted", "1 CAUS Old age", "4 TEXT baptized", "1 NAME Town Archive" })
                    Assert.Contains(line, lines);
            }
        }

        [Fact]
        public void FtwInfoPrintsThePeopleAndTheHomePerson()
        {
            using (var tree = new TreeFile())
            {
                string output = TreeFile.Run(() => Program.Main(new[] { "ftw-info", FamilyFtw(tree.Folder) }), out int exitCode);

                Assert.Equal(0, exitCode);
                // People counts 3 because the deleted person is not counted; the home person and
                // that person's sex follow.
                Assert.Equal(new[] { "People: 3", "Home person: John /Smith/", "Sex: Male" }, output.Trim().Split(new[] { Environment.NewLine }, StringSplitOptions.None));
            }
        }

        [Theory]
        [InlineData(160, true)]
        [InlineData(161, true)]
        [InlineData(150, false)]
        public void OnlyFtw16And2006FilesAreReadByBothCommands(byte version, bool supported)
        {
            using (var tree = new TreeFile())
            {
                string file = FamilyFtw(tree.Folder, version);

                // Both commands get the same file, so a version that one command accepts and the
                // other refuses fails the test.
                TreeFile.Run(() => Program.Main(new[] { "ftw-info", file }), out int infoExit);
                TreeFile.Run(() => tree.Import(file), out int importExit);

                Assert.Equal(supported ? 0 : 1, infoExit);
                Assert.Equal(supported ? 0 : 1, importExit);
                Assert.Equal(supported, File.Exists(tree.Tree));
            }
        }

        [Fact]
        public void FilesOlderThan34AreRefusedByTheImport()
        {
            using (var tree = new TreeFile())
            {
                var storage = DbProviderFactory.Default.CreateStorageProvider(":memory:");
                storage.Create();
                IFtmDatabaseNext database = DbProviderFactory.Default.CreateDataProvider(storage, true);
                // Version 33 gets through InitImport; the version check that fails is the one in
                // DoImport.
                var provider = new FTWImportProvider(FamilyFtw(tree.Folder, 33)) { DatabaseFilename = tree.Tree };
                Assert.True(provider.InitImport(ImportMode.New, database, new DataManager(database), null));

                var error = Assert.Throws<ImportException>(() => provider.DoImport());

                Assert.Equal(ImportExceptionType.FTW4OrOlder, error.Type);
                storage.Close();
            }
        }

        [Fact]
        public void FileWithoutAuxStreamOrOfAnotherProgramIsNoFtwFile()
        {
            using (var tree = new TreeFile())
            {
                var file = new FtwFileWriter { WithoutAux = true };
                file.Person('M', "Al /Ek/");
                string noAux = Path.Combine(tree.Folder, "noaux.ftw");
                file.Save(noAux);
                string text = Path.Combine(tree.Folder, "text.ftw");
                File.WriteAllText(text, "not a compound file");

                string output = TreeFile.Run(() => tree.Import(noAux), out int exitCode);
                Assert.Equal(1, exitCode);
                Assert.False(File.Exists(tree.Tree));
                // The reason is read from the tree's log file.
                Assert.Contains(FTM.Shared.GlobalStrings.WrongFtwFormat, File.ReadAllText(tree.Log));

                TreeFile.Run(() => Program.Main(new[] { "ftw-info", text }), out exitCode);
                Assert.Equal(1, exitCode);
                // The plain text file is not a compound file, so the provider cannot open it.
                Assert.False(new FTWImportProvider(text).IsFileOpened());
            }
        }
    }
}
