/*
 * Checks imports of files with extensions such as .paf, .leg, .tmg and .uds, which hold GEDCOM
 * text here. The tests write or copy that text under the name, run the import through TreeFile,
 * and query the tree it makes. File builds a minimal UTF-8 file around the records. TreeFile.Run
 * catches console output for the failing import. One test passes the sample through
 * GedcomCopy.Program and compares the result with a direct import of the sample.
 */
using System;
using System.IO;
using System.Linq;
using FTM.Import;
using Xunit;

namespace FTM.Tests
{
    /// <summary>The import of other programs' files, through the ImportHelper stand-in, which reads them as GEDCOM text.</summary>
    public class XmlImportTests
    {
        /// <summary>
        /// The header is shorter than the export tests use: it has no GEDC version. The records go
        /// between it and TRLR.
        /// </summary>
        private static string[] File(params string[] records) => new[] { "0 HEAD", "1 CHAR UTF-8" }.Concat(records).Concat(new[] { "0 TRLR" }).ToArray();

        /// <summary>
        /// The sample import is checked table by table: names in person order, two relationships,
        /// child links with their natures, dated events and places, and a note shared by two
        /// people. It also checks a citation chain from SourceLink to Repository and the photo
        /// copied into "tree Media" beside tree.ftm. Importing again adds the people and families a
        /// second time: 10 people and 4 relationships, double the first import's 5 and 2.
        /// </summary>
        [Fact]
        public void ImportMakesTreeWithTheFileRecordsAndMergesIntoAnExistingTree()
        {
            using (var tree = new TreeFile())
            {
                string paf = Path.Combine(tree.Folder, "family.paf");
                System.IO.File.Copy(Path.Combine("Data", "family.ged"), paf);
                System.IO.File.Copy(Path.Combine("Data", "photo.jpg"), Path.Combine(tree.Folder, "photo.jpg"));

                Assert.Equal(0, tree.Import(paf));

                Assert.Equal(new[] { "John /Smith/ Jr.", "Mary /Jones/", "Robert /Smith/", "William /Smith/", "Sarah /Brown/" },
                    tree.Rows("SELECT Text FROM Fact WHERE FactTypeID = 1 ORDER BY LinkID"));
                Assert.Equal(new[] { "1|2|11|3", "4|5|11|1" }, tree.Rows("SELECT Person1ID, Person2ID, Nature, Status FROM Relationship"));
                Assert.Equal(new[] { "3|1|1|1", "1|2|2|2" }, tree.Rows("SELECT PersonID, RelationshipID, Nature1, Nature2 FROM ChildRelationship"));
                Assert.Equal(new[] { "2|12 JAN 1900|Boston, Suffolk, Massachusetts, USA|", "34|BET 1917 AND 1919||Served in the navy" },
                    tree.Rows("SELECT f.FactTypeID, f.Date, p.Name, f.Text FROM Fact f LEFT JOIN Place p ON p.ID = f.PlaceID WHERE f.LinkID = 1 AND f.FactTypeID IN (2, 34)"));
                Assert.Equal(new[] { "1|4|10 JUN 1924", "1|22|1950" }, tree.Rows("SELECT LinkID, FactTypeID, Date FROM Fact WHERE LinkTableID = 2 AND LinkID = 1"));
                Assert.Equal(new[] { "1", "2" }, tree.Rows("SELECT LinkID FROM Note WHERE Text LIKE 'This note is shared by John and Mary, who were married in Boston.%Second line of the note.%'"));
                Assert.Equal(new[] { "Massachusetts Birth Records|State Archives|Massachusetts Archives|220 Morrissey Blvd, Boston|MA-123|p. 12|2" },
                    tree.Rows("SELECT m.Title, m.Author, r.Name, r.Address, m.CallNumber, s.PageNumber, f.FactTypeID FROM SourceLink l " +
                              "JOIN Source s ON s.ID = l.SourceID JOIN MasterSource m ON m.ID = s.MasterSourceID " +
                              "JOIN Repository r ON r.ID = m.RepositoryID JOIN Fact f ON f.ID = l.LinkID"));
                Assert.Equal(new[] { @"~\photo.jpg|John in 1920|1" }, tree.Rows("SELECT m.FileName, m.Caption, p.PreferredMediaFileID FROM MediaFile m JOIN Person p ON p.ID = 1"));
                Assert.True(System.IO.File.Exists(Path.Combine(tree.Folder, "tree Media", "photo.jpg")));

                Assert.Equal(0, tree.Import(paf));

                Assert.Equal(new[] { "10|4" }, tree.Rows("SELECT (SELECT COUNT(*) FROM Person), (SELECT COUNT(*) FROM Relationship)"));
            }
        }

        /// <summary>
        /// Each program's date marks are removed only for its own extension. .tmg drops the "(old)"
        /// suffix but keeps the "Literal:" prefix, and .leg does the reverse.
        /// </summary>
        [Theory]
        [InlineData(".leg", "5 MAY 1901|1970 (old)")]
        [InlineData(".tmg", "Literal:5 MAY 1901|1970")]
        public void LegacyAndTmgDatesLoseTheirProgramsMarks(string extension, string dates)
        {
            using (var tree = new TreeFile())
            {
                string file = tree.Gedcom("family" + extension, File("0 @I1@ INDI", "1 NAME Al /Ek/", "1 BIRT", "2 DATE Literal:5 MAY 1901", "1 DEAT", "2 DATE 1970 (old)"));

                Assert.Equal(0, tree.Import(file));

                Assert.Equal(dates, string.Join("|", tree.Rows("SELECT Date FROM Fact WHERE FactTypeID IN (2, 3) ORDER BY FactTypeID")));
            }
        }

        /// <summary>
        /// EVEN with TYPE Occupation becomes a fact of the built-in Occupation type, with the event
        /// value as its text, and BUR becomes Burial. No fact type with an ID above 1000 may be
        /// added.
        /// </summary>
        [Fact]
        public void EventNamedAsABuiltInTypeTakesThatType()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, tree.Import(tree.Gedcom("a.paf", File("0 @I1@ INDI", "1 NAME Al /Ek/", "1 EVEN Carpenter", "2 TYPE Occupation", "1 BUR", "2 DATE 1950"))));

                Assert.Equal(new[] { "Occupation|Carpenter", "Burial|" }, tree.Rows("SELECT t.Name, f.Text FROM Fact f JOIN FactType t ON t.ID = f.FactTypeID WHERE f.FactTypeID NOT IN (1, 48)"));
                Assert.Empty(tree.Rows("SELECT ID FROM FactType WHERE ID > 1000"));
            }
        }

        /// <summary>
        /// The first import takes person 1, so the second file's I1 to I4 become 2 to 5. F1's event
        /// typed "partners" gives relationship 1 of nature 12 with a Partners fact. F2 has only a
        /// wife, so it gives relationship 2 with Person1ID 0. Cy gets Nature2 1, and Di, marked
        /// Foster, gets 4. The unreadable burial date is kept as text, and a task names it.
        /// </summary>
        [Fact]
        public void CoupleEventsAndOneParentFamiliesMakeRelationshipsOfTheTreePeople()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, tree.Import(tree.Gedcom("first.paf", File("0 @I1@ INDI", "1 NAME Zed /Ek/"))));
                string file = tree.Gedcom("second.paf", File(
                    "0 @I1@ INDI", "1 NAME Al /Ek/", "1 SEX M", "1 BURI", "2 DATE sometime soon",
                    "0 @I2@ INDI", "1 NAME Bo /Ek/", "1 SEX F", "0 @I3@ INDI", "1 NAME Cy /Ek/", "0 @I4@ INDI", "1 NAME Di /Ek/",
                    "0 @F1@ FAM", "1 HUSB @I1@", "1 WIFE @I2@", "1 EVEN", "2 TYPE partners", "2 DATE 1920",
                    "0 @F2@ FAM", "1 WIFE @I2@", "1 CHIL @I3@", "1 CHIL @I4@", "2 _MREL Foster"));

                Assert.Equal(0, tree.Import(file));

                Assert.Equal(new[] { "2|3|12|1", "0|3|11|0" }, tree.Rows("SELECT Person1ID, Person2ID, Nature, Status FROM Relationship"));
                Assert.Equal(new[] { "Partners|1920" }, tree.Rows("SELECT t.Name, f.Date FROM Fact f JOIN FactType t ON t.ID = f.FactTypeID WHERE f.LinkTableID = 2"));
                Assert.Equal(new[] { "4|2|1", "5|2|4" }, tree.Rows("SELECT PersonID, RelationshipID, Nature2 FROM ChildRelationship"));
                Assert.Equal(new[] { "sometime soon" }, tree.Rows("SELECT Date FROM Fact WHERE FactTypeID = 13"));
                Assert.Equal(new[] { "The Burial date \"sometime soon\" cannot be read; it was kept as text." }, tree.Rows("SELECT Text FROM Task"));
            }
        }

        /// <summary>
        /// GedcomCopy writes family.paf out as copy.ged. The copy and the original go into separate
        /// trees, and the copy's log must not contain "error". Facts, couples and child links must
        /// then match row for row.
        /// </summary>
        [Fact]
        public void GedcomCopiedThroughTheLibraryExportImportsAsTheOriginal()
        {
            using (var tree = new TreeFile())
            using (var original = new TreeFile())
            {
                string paf = Path.Combine(original.Folder, "family.paf"), copy = Path.Combine(tree.Folder, "copy.ged");
                System.IO.File.Copy(Path.Combine("Data", "family.ged"), paf);
                System.IO.File.Copy(Path.Combine("Data", "photo.jpg"), Path.Combine(tree.Folder, "photo.jpg"));
                Assert.Equal(0, GedcomCopy.Program.Main(new[] { paf, copy }));

                Assert.Equal(0, tree.Import(copy));
                Assert.Equal(0, original.Import(paf));

                Assert.DoesNotContain("error", System.IO.File.ReadAllText(tree.Log));
                foreach (string sql in new[] { "SELECT LinkID, LinkTableID, FactTypeID, Text, Date FROM Fact ORDER BY LinkTableID, LinkID, FactTypeID",
                    "SELECT Person1ID, Person2ID FROM Relationship", "SELECT PersonID, RelationshipID, Nature1, Nature2 FROM ChildRelationship" })
                    Assert.Equal(original.Rows(sql), tree.Rows(sql));
            }
        }

        /// <summary>
        /// Plain text under .uds cannot be read as a family file. Import must exit with 1, print
        /// the ImportStrings restart message, and leave no tree.ftm.
        /// </summary>
        [Fact]
        public void FileTheHelperCannotReadFailsTheImportAndLeavesNoTree()
        {
            using (var tree = new TreeFile())
            {
                string file = Path.Combine(tree.Folder, "family.uds");
                System.IO.File.WriteAllText(file, "not a family file");
                string output = TreeFile.Run(() => tree.Import(file), out int exitCode);

                Assert.Equal(1, exitCode);
                Assert.Contains(ImportStrings.ImportUnknownErrorRestart, output);
                Assert.False(System.IO.File.Exists(tree.Tree));
            }
        }
    }
}
