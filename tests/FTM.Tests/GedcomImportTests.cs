using System.IO;
using System.Linq;
using FTM.Import;
using FTM.UI.Common.Properties;
using TaldaTor.Shared;
using Xunit;

namespace FTM.Tests
{
    public class GedcomImportTests
    {
        private static readonly string[] Header = { "0 HEAD", "1 GEDC", "2 VERS 5.5.1", "1 CHAR UTF-8" };

        private static string[] File(params string[] records) => Header.Concat(records).Concat(new[] { "0 TRLR" }).ToArray();

        [Fact]
        public void ImportMakesTreeWithPeopleFamiliesFactsNotesSourcesAndMedia()
        {
            using (var tree = new TreeFile())
            {
                System.IO.File.Copy(Path.Combine("Data", "family.ged"), Path.Combine(tree.Folder, "family.ged"));
                System.IO.File.Copy(Path.Combine("Data", "photo.jpg"), Path.Combine(tree.Folder, "photo.jpg"));

                Assert.Equal(0, tree.Import(Path.Combine(tree.Folder, "family.ged")));

                // Name facts are type 1, ordered by person; a suffix after the surname stays in
                // the name text.
                Assert.Equal(new[] { "John /Smith/ Jr.", "Mary /Jones/", "Robert /Smith/", "William /Smith/", "Sarah /Brown/" },
                    tree.Rows("SELECT Text FROM Fact WHERE FactTypeID = 1 ORDER BY LinkID"));
                Assert.Equal(new[] { "1|0", "2|1", "3|0", "4|0", "5|1" }, tree.Rows("SELECT ID, Sex FROM Person"));
                Assert.Equal(new[] { "1|2|1", "4|5|1" }, tree.Rows("SELECT Person1ID, Person2ID, 1 FROM Relationship"));
                Assert.Equal(new[] { "3|1|1", "1|2|2" }, tree.Rows("SELECT PersonID, RelationshipID, Nature1 FROM ChildRelationship"));
                Assert.Equal(new[] { "12 JAN 1900|Boston, Suffolk, Massachusetts, USA" },
                    tree.Rows("SELECT f.Date, p.Name FROM Fact f JOIN Place p ON p.ID = f.PlaceID WHERE f.FactTypeID = 2 AND f.LinkID = 1"));
                // Fact types with ID 1000 or more are custom ones created for tags with no
                // built-in type, such as _MILT here.
                Assert.Equal(new[] { "_MILT|BET 1917 AND 1919|Served in the navy" },
                    tree.Rows("SELECT t.Name, f.Date, f.Text FROM Fact f JOIN FactType t ON t.ID = f.FactTypeID WHERE t.ID >= 1000"));
                // One note record referenced by two people becomes one Note row per person, and
                // its CONT break is stored as a single carriage return.
                string noteText = "This note is shared by John and Mary, who were married in Boston.\rSecond line of the note.";
                Assert.Equal(new[] { "1|" + noteText, "2|" + noteText }, tree.Rows("SELECT LinkID, Text FROM Note"));
                // The citation hangs on the birth fact (type 2) and reaches its repository through
                // MasterSource.
                Assert.Equal(new[] { "Massachusetts Birth Records|Massachusetts Archives|MA-123|p. 12|2" },
                    tree.Rows("SELECT m.Title, r.Name, m.CallNumber, s.PageNumber, f.FactTypeID FROM SourceLink l " +
                              "JOIN Source s ON s.ID = l.SourceID JOIN MasterSource m ON m.ID = s.MasterSourceID " +
                              "JOIN Repository r ON r.ID = m.RepositoryID JOIN Fact f ON f.ID = l.LinkID"));
                // The media path is resolved against the GEDCOM file's folder, which is why
                // photo.jpg was copied there.
                Assert.Equal(new[] { Path.Combine(tree.Folder, "photo.jpg") + "|John in 1920|1" },
                    tree.Rows("SELECT m.FileName, m.Caption, l.LinkID FROM MediaFile m JOIN MediaLink l ON l.MediaFileID = m.ID"));
                Assert.Equal(new[] { "1" }, tree.Rows("SELECT Value FROM Setting WHERE Name = 'HomePerson'"));
                // The import log is written even when nothing went wrong.
                Assert.True(System.IO.File.Exists(tree.Log));
            }
        }

        [Fact]
        public void ImportIntoExistingTreeMergesAndFindsCustomFactTypesAgain()
        {
            using (var tree = new TreeFile())
            {
                // One file with two custom tags and an EVEN whose TYPE names its kind; it is
                // imported twice into the same tree.
                string file = tree.Gedcom("a.ged", File("0 @I1@ INDI", "1 NAME Ann /Lee/", "1 _DNA R1b", "1 _HOBBY Fishing", "1 EVEN Paris", "2 TYPE Trip"));
                Assert.Equal(0, tree.Import(file));
                Assert.Equal(0, tree.Import(file));

                // The second import adds a second person instead of matching the first.
                Assert.Equal(new[] { "2" }, tree.Rows("SELECT COUNT(*) FROM Person"));
                // Custom fact types are looked up by name on the second import, so no 1004 to 1006
                // appear; the EVEN's TYPE value 'Trip' becomes the type name.
                Assert.Equal(new[] { "1001|_DNA", "1002|_HOBBY", "1003|Trip" }, tree.Rows("SELECT ID, Name FROM FactType WHERE ID >= 1000"));
                // Both EVEN facts, one per import, share type 1003 and keep 'Paris' as their text.
                Assert.Equal(new[] { "1003|Paris", "1003|Paris" }, tree.Rows("SELECT FactTypeID, Text FROM Fact WHERE FactTypeID = 1003"));
            }
        }

        [Fact]
        public void AliasAndSourceNotesAddToWhatIsThereRatherThanReplaceIt()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, tree.Import(tree.Gedcom("a.ged", File("0 @I1@ INDI", "1 NAME John /Smith/", "1 ALIA Jon /Smith/",
                    "0 @S1@ SOUR", "1 TITL Parish book", "1 TEXT First text", "1 NOTE A note", "1 NOTE Second note"))));

                // ALIA adds a second name fact, not preferred, beside the NAME, which stays
                // preferred.
                Assert.Equal(new[] { "John /Smith/|1", "Jon /Smith/|0" }, tree.Rows("SELECT Text, Preferred FROM Fact WHERE FactTypeID = 1 ORDER BY ID"));
                // The source's TEXT and each NOTE are appended to Comments in file order, joined
                // with CR LF, rather than the last one replacing the rest.
                Assert.Equal(new[] { "First text\r\nA note\r\nSecond note" }, tree.Rows("SELECT Comments FROM MasterSource"));
            }
        }

        [Fact]
        public void AnselAndUtf8FilesGiveTheSameNames()
        {
            using (var tree = new TreeFile())
            {
                string utf8 = tree.Gedcom("u.ged", File("0 @I1@ INDI", "1 NAME José /García/", "1 NOTE Łódź, Ærø"));
                var ansel = new GedcomParser_AnselBytes();
                string anselFile = Path.Combine(tree.Folder, "a.ged");
                // The same records are written in ANSEL bytes, with the CHAR line changed to match
                // and CR LF line ends.
                System.IO.File.WriteAllBytes(anselFile, ansel.Encode(string.Join("\r\n",
                    File("0 @I1@ INDI", "1 NAME José /García/", "1 NOTE Łódź, Ærø")).Replace("CHAR UTF-8", "CHAR ANSEL") + "\r\n"));

                Assert.Equal(0, tree.Import(utf8));
                Assert.Equal(0, tree.Import(anselFile));

                // Both imports must give the same names and notes, for accented letters and
                // special letters alike.
                Assert.Equal(new[] { "José /García/", "José /García/" }, tree.Rows("SELECT Text FROM Fact WHERE FactTypeID = 1"));
                Assert.Equal(new[] { "Łódź, Ærø", "Łódź, Ærø" }, tree.Rows("SELECT Text FROM Note"));
            }
        }

        private class GedcomParser_AnselBytes
        {
            /// <summary>
            /// Turns the file text into ANSEL bytes with the parser's own encoding.
            /// </summary>
            public byte[] Encode(string text) => new FTM.Import.Protocols.GedcomParser.AnselEncoding().GetBytes(text);
        }

        [Fact]
        public void ConcContAndForwardReferencesAreJoined()
        {
            using (var tree = new TreeFile())
            {
                // The family comes before the people it points to, so its HUSB, WIFE and CHIL
                // references must be resolved once the INDI records are read.
                string file = tree.Gedcom("f.ged", File(
                    "0 @F1@ FAM", "1 HUSB @I1@", "1 WIFE @I2@", "1 CHIL @I3@", "2 PEDI foster", "1 MARR", "1 DIV",
                    "0 @I1@ INDI", "1 NAME Al /Ek/", "1 NOTE First", "2 CONC  part", "2 CONT Second",
                    "0 @I2@ INDI", "1 NAME Bea /Ek/", "0 @I3@ INDI", "1 NAME Cy /Ek/"));

                Assert.Equal(0, tree.Import(file));

                Assert.Equal(new[] { "Al /Ek/", "Bea /Ek/", "Cy /Ek/" }, tree.Rows("SELECT Text FROM Fact WHERE FactTypeID = 1 ORDER BY LinkID"));
                // MARR followed by DIV gives Status 3.
                Assert.Equal(new[] { "1|2|3" }, tree.Rows("SELECT Person1ID, Person2ID, Status FROM Relationship"));
                // PEDI foster sets both natures of the child's link to 4.
                Assert.Equal(new[] { "3|4|4" }, tree.Rows("SELECT PersonID, Nature1, Nature2 FROM ChildRelationship"));
                // CONC appends with no separator, and '2 CONC  part' carries the value ' part'
                // with its leading space, giving 'First part'. CONT starts a new line, stored as a
                // carriage return.
                Assert.Equal(new[] { "1|First part\rSecond" }, tree.Rows("SELECT LinkID, Text FROM Note"));
            }
        }

        [Fact]
        public void MediaDateHalfAMapAndAMisplacedConcAreReadAsTheFileHasThem()
        {
            using (var tree = new TreeFile())
            {
                // Three odd spots: a DATE directly under the OBJE record, a MAP with a latitude
                // and no longitude, and a CONC at level 1 under INDI.
                string file = tree.Gedcom("o.ged", File("0 @I1@ INDI", "1 NAME Ann /Lee/", "1 CONC Lee", "1 DEAT", "2 PLAC Bergen",
                    "3 MAP", "4 LATI N60.4", "0 @O1@ OBJE", "1 FILE photo.jpg", "1 DATE 1920"));

                Assert.Equal(0, tree.Import(file));

                // The media date is kept as written.
                Assert.Equal(new[] { "1920" }, tree.Rows("SELECT FileDate FROM MediaFile"));
                // With half a coordinate pair the place is stored by name only, without the '|'
                // coordinate parts.
                Assert.Equal(new[] { "Bergen" }, tree.Rows("SELECT Name FROM Place"));
                Assert.StartsWith("Line 7: ", System.IO.File.ReadAllLines(tree.Log).Single(l => l.StartsWith("Line ")));
            }
        }

        [Fact]
        public void MarriageAloneLeavesTheRelationshipOngoing()
        {
            using (var tree = new TreeFile())
            {
                string file = tree.Gedcom("m.ged", File("0 @I1@ INDI", "1 NAME Al /Ek/", "0 @I2@ INDI", "1 NAME Bea /Ek/",
                    "0 @F1@ FAM", "1 HUSB @I1@", "1 WIFE @I2@", "1 MARR", "2 DATE 1920", "2 _PRIM Y"));

                Assert.Equal(0, tree.Import(file));

                // Without a DIV the status is 1, against 3 when DIV follows the marriage.
                Assert.Equal(new[] { "1" }, tree.Rows("SELECT Status FROM Relationship"));
                Assert.Equal(new[] { "1920" }, tree.Rows("SELECT Date FROM Fact WHERE FactTypeID = 4"));
            }
        }

        [Fact]
        public void IdentityNumberWithItsTypeBecomesAFact()
        {
            using (var tree = new TreeFile())
            {
                string file = tree.Gedcom("i.ged", File("0 @I1@ INDI", "1 NAME Al /Ek/", "1 IDNO 12345", "2 TYPE Passport"));

                Assert.Equal(0, tree.Import(file));

                // The IDNO's TYPE value becomes the custom fact type name and the number becomes
                // its text.
                Assert.Equal(new[] { "Passport|12345" }, tree.Rows("SELECT t.Name, f.Text FROM Fact f JOIN FactType t ON t.ID = f.FactTypeID WHERE t.ID >= 1000"));
            }
        }

        [Fact]
        public void BadLineAndBadDateAreLoggedOnceWithTheirLineNumbersAndTheRestIsImported()
        {
            using (var tree = new TreeFile())
            {
                // X1 is not a level number, and FOO is not a month.
                string file = tree.Gedcom("b.ged", File("0 @I1@ INDI", "1 NAME Ann /Lee/", "X1 BAD LINE", "1 BIRT", "2 DATE 45 FOO 1900",
                    "0 @I2@ INDI", "1 NAME Bob /Lee/"));

                Assert.Equal(0, tree.Import(file));

                // Records after the bad line still import, Bob included.
                Assert.Equal(new[] { "Ann /Lee/", "Bob /Lee/" }, tree.Rows("SELECT Text FROM Fact WHERE FactTypeID = 1"));
                // The unreadable date is kept as its text.
                Assert.Equal(new[] { "45 FOO 1900" }, tree.Rows("SELECT Date FROM Fact WHERE FactTypeID = 2"));
                string[] errors = System.IO.File.ReadAllLines(tree.Log).Where(l => l.StartsWith("Line ")).ToArray();
                // There are exactly two log lines, one for the bad line at 7 and one for the date
                // at 9, each logged once.
                Assert.Equal(2, errors.Length);
                Assert.StartsWith("Line 7: ", errors[0]);
                Assert.StartsWith("Line 9: ", errors[1]);
            }
        }

        [Fact]
        public void DayWithAPeriodIsReadAndADateOfCommasIsLoggedAsUnreadable()
        {
            using (var tree = new TreeFile())
            {
                string file = tree.Gedcom("p.ged", File("0 @I1@ INDI", "1 NAME Ann /Lee/", "1 BIRT", "2 DATE 12. JAN 1900", "1 DEAT", "2 DATE ,,"));

                Assert.Equal(0, tree.Import(file));

                // The period after the day is dropped, while ',,' is kept as written.
                Assert.Equal(new[] { "2|12 JAN 1900", "3|,," }, tree.Rows("SELECT FactTypeID, Date FROM Fact WHERE FactTypeID IN (2, 3)"));
                // Only the comma date is logged.
                Assert.StartsWith("Line 10: ", System.IO.File.ReadAllLines(tree.Log).Single(l => l.StartsWith("Line ")));
            }
        }

        [Fact]
        public void DayBeforeMonthIsTakenWhenTheFileDatesNeedIt()
        {
            // DayBeforeMonth is static, so its value is saved and put back in finally, whatever
            // the import sets it to.
            bool dayBeforeMonth = DateAuthority.DayBeforeMonth;
            try
            {
                using (var tree = new TreeFile())
                {
                    // 13/01/1900 reads only day first, as there is no month 13; the test leaves
                    // the setting as it was, so the import must pick the order itself.
                    string file = tree.Gedcom("d.ged", File("0 @I1@ INDI", "1 NAME Ann /Lee/", "1 BIRT", "2 DATE 13/01/1900", "2 PLAC Oslo"));

                    Assert.Equal(0, tree.Import(file));

                    Assert.Equal(new[] { "13 JAN 1900" }, tree.Rows("SELECT Date FROM Fact WHERE FactTypeID = 2"));
                }
            }
            finally
            {
                DateAuthority.DayBeforeMonth = dayBeforeMonth;
            }
        }

        [Fact]
        public void FileOfAnotherGedcomVersionFailsAndLeavesNoTree()
        {
            using (var tree = new TreeFile())
            {
                // Both a newer version and a bare major number are rejected. One TreeFile serves
                // both rounds because a failed import leaves no tree behind.
                foreach (string version in new[] { "7.0", "5" })
                {
                    // Lines are passed directly rather than through File, so this file has no CHAR
                    // line.
                    string file = tree.Gedcom(version + ".ged", "0 HEAD", "1 GEDC", "2 VERS " + version, "0 @I1@ INDI", "1 NAME Ann /Lee/", "0 TRLR");
                    string error = TreeFile.Run(() => tree.Import(file), out int exitCode);

                    Assert.Equal(1, exitCode);
                    Assert.Contains(ImportStrings.GedcomErrorWrongVersion, error);
                    // No tree database may be left after the failure.
                    Assert.False(System.IO.File.Exists(tree.Tree));
                }
            }
        }
    }
}
