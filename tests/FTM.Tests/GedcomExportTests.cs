/*
 * Round-trip and output checks for GEDCOM export. Each test builds a tree by importing a GEDCOM
 * file, either copied from the Data folder or assembled by File from the shared header and a
 * trailer. It then exports the tree and inspects the written lines, or imports the result into a
 * second TreeFile. Rows returns each result row as its columns joined by '|', so whole tables
 * compare as string arrays. Counts and the SQL queries compare two trees table by table. Tests
 * that change the thread culture or open storage themselves undo that in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FTM.Data;
using FTM.Data.NextDB;
using FTM.Export;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace FTM.Tests
{
    public class GedcomExportTests
    {
        /// <summary>
        /// Minimal GEDCOM 5.5.1 head for the input files built here; its CHAR line declares UTF-8.
        /// </summary>
        private static readonly string[] Header = { "0 HEAD", "1 GEDC", "2 VERS 5.5.1", "1 CHAR UTF-8" };

        private static string[] File(params string[] records) => Header.Concat(records).Concat(new[] { "0 TRLR" }).ToArray();

        private static string[] Lines(string file, Encoding encoding) => System.IO.File.ReadAllLines(file, encoding);

        /// <summary>
        /// Takes one COUNT(*) per listed table, indexing [0] for the single row each count returns,
        /// and joins them with commas. Two trees then compare in a single assert, and a mismatch
        /// shows which table differs by its position.
        /// </summary>
        private static string Counts(TreeFile tree) => string.Join(",", new[] { "Person", "Relationship", "ChildRelationship", "Fact", "Note", "MasterSource", "Source", "SourceLink", "Repository", "Place", "MediaFile" }
            .Select(table => tree.Rows("SELECT COUNT(*) FROM " + table)[0]));

        [Fact]
        public void ExportedTreeImportsBackToTheSameRecords()
        {
            using (var tree = new TreeFile())
            using (var copy = new TreeFile())
            {
                // The photo is copied beside family.ged so the media reference in it is found when
                // importing from the tree's folder.
                System.IO.File.Copy(Path.Combine("Data", "family.ged"), Path.Combine(tree.Folder, "family.ged"));
                System.IO.File.Copy(Path.Combine("Data", "photo.jpg"), Path.Combine(tree.Folder, "photo.jpg"));
                Assert.Equal(0, tree.Import(Path.Combine(tree.Folder, "family.ged")));
                string output = Path.Combine(tree.Folder, "out.ged");

                Assert.Equal(0, tree.Export(output));
                // The copy is imported through Run so its output text can be checked for the error
                // summary as well as the exit code.
                Assert.Contains("Errors: 0", TreeFile.Run(() => copy.Import(output), out int exitCode));
                Assert.Equal(0, exitCode);

                // Equal counts only show the same number of rows; the queries below compare
                // contents, keyed by names and text rather than by row IDs.
                Assert.Equal(Counts(tree), Counts(copy));
                // Child natures are matched to the child's name text, so the rows line up even if
                // the copy numbers people differently.
                string natures = "SELECT f.Text, c.Nature1, c.Nature2 FROM ChildRelationship c JOIN Person p ON p.ID = c.PersonID JOIN Fact f ON f.ID = p.NameFactID ORDER BY 1";
                Assert.Equal(tree.Rows(natures), copy.Rows(natures));
                // LEFT JOIN keeps facts that have no place, whose place column comes out empty.
                string facts = "SELECT t.Name, f.Text, f.Date, p.Name FROM Fact f JOIN FactType t ON t.ID = f.FactTypeID LEFT JOIN Place p ON p.ID = f.PlaceID ORDER BY 1, 2, 3";
                Assert.Equal(tree.Rows(facts), copy.Rows(facts));
                string notes = "SELECT Text FROM Note ORDER BY LinkID";
                Assert.Equal(tree.Rows(notes), copy.Rows(notes));
                string sources = "SELECT m.Title, m.Author, m.CallNumber, r.Name, r.Address, s.PageNumber FROM Source s JOIN MasterSource m ON m.ID = s.MasterSourceID JOIN Repository r ON r.ID = m.RepositoryID";
                Assert.Equal(tree.Rows(sources), copy.Rows(sources));
                // These settings reach the copy only through the exported file; LIKE
                // 'Submitter%Name' picks just the first and last name rows.
                Assert.Equal(new[] { "SubmitterFirstName|Anna", "SubmitterLastName|Berg" }, copy.Rows("SELECT Name, Value FROM Setting WHERE Name LIKE 'Submitter%Name'"));
            }
        }

        [Fact]
        public void CoordinatesAreReadAndWrittenWithADecimalPointInAnyCulture()
        {
            // The thread culture is switched to German, where the decimal separator is a comma,
            // and restored in finally so later tests on this thread keep their culture.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                using (var tree = new TreeFile())
                {
                    // MAP with LATI N52.5 and LONG E13.4 under the birth place gives the place
                    // coordinates to read.
                    Assert.Equal(0, tree.Import(tree.Gedcom("a.ged", File("0 @I1@ INDI", "1 NAME Al /Ek/", "1 BIRT", "2 PLAC Berlin", "3 MAP", "4 LATI N52.5", "4 LONG E13.4"))));
                    string output = Path.Combine(tree.Folder, "out.ged");

                    Assert.Equal(0, tree.Export(output));

                    // Place.Name holds the name and both coordinates joined by '|'. The values are
                    // the degrees in radians (52.5 × π / 180 ≈ 0.9163, 13.4 × π / 180 ≈ 0.2339),
                    // and a comma in either would show culture-bound formatting.
                    Assert.Equal(new[] { "Berlin|0.9162979|0.2338741" }, tree.Rows("SELECT Name FROM Place"));
                    // Writing turns radians back into degrees with a point, giving the same line
                    // that was read.
                    Assert.Contains("4 LATI N52.5", Lines(output, Encoding.UTF8));
                }
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void GedzHoldsTheGedcomAndTheMediaAndImportsBack()
        {
            using (var tree = new TreeFile())
            using (var copy = new TreeFile())
            {
                System.IO.File.Copy(Path.Combine("Data", "family.ged"), Path.Combine(tree.Folder, "family.ged"));
                System.IO.File.Copy(Path.Combine("Data", "photo.jpg"), Path.Combine(tree.Folder, "photo.jpg"));
                Assert.Equal(0, tree.Import(Path.Combine(tree.Folder, "family.ged")));
                // The .gedz extension makes Export write a zip archive rather than a plain GEDCOM
                // file.
                string output = Path.Combine(tree.Folder, "out.gedz");

                Assert.Equal(0, tree.Export(output));

                // The GEDCOM entry takes its name from the output file, out.gedz giving out.ged,
                // and the media file keeps its own name. The names are sorted so entry order in
                // the archive does not matter.
                using (var zip = new ZipFile(output))
                    Assert.Equal(new[] { "out.ged", "photo.jpg" }, zip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n).ToArray());
                // The archive is imported directly, without unpacking it first.
                Assert.Equal(0, copy.Import(output));
                Assert.Equal(Counts(tree), Counts(copy));
                // On import the media land in a 'tree Media' folder inside the copy's folder, and
                // MediaFile.FileName holds that full path.
                string media = Path.Combine(copy.Folder, "tree Media", "photo.jpg");
                Assert.Equal(new[] { media }, copy.Rows("SELECT FileName FROM MediaFile"));
                Assert.True(System.IO.File.Exists(media));
            }
        }

        /// <summary>
        /// ANSEL has no Windows code page, so 0 selects the parser's AnselEncoding for reading
        /// back; the other rows give the code page to decode with.
        /// </summary>
        [Theory]
        [InlineData("UTF-8", 65001)]
        [InlineData("ANSEL", 0)]
        [InlineData("ANSI", 1252)]
        public void CharacterSetsWriteWhatTheyName(string charset, int codePage)
        {
            using (var tree = new TreeFile())
            {
                // Å and Ö are outside ASCII, so they read back unchanged only if the file is
                // really written in the set its CHAR line names.
                Assert.Equal(0, tree.Import(tree.Gedcom("a.ged", File("0 @I1@ INDI", "1 NAME Åsa /Öberg/"))));
                string output = Path.Combine(tree.Folder, "out.ged");

                Assert.Equal(0, tree.Export(output, "--charset", charset));

                Encoding encoding = codePage == 0 ? new FTM.Import.Protocols.GedcomParser.AnselEncoding() : Encoding.GetEncoding(codePage);
                string[] lines = Lines(output, encoding);
                Assert.Contains("1 CHAR " + charset, lines);
                Assert.Contains("1 NAME Åsa /Öberg/", lines);
            }
        }

        [Fact]
        public void HomePersonComesFirstAndRecordsFollowInGedcomOrder()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, tree.Import(tree.Gedcom("a.ged", File(
                    "0 @I1@ INDI", "1 NAME Al /Ek/", "1 NOTE Hi", "1 BIRT", "2 SOUR @S1@", "0 @I2@ INDI", "1 NAME Bo /Ek/",
                    "0 @F1@ FAM", "1 HUSB @I1@", "1 CHIL @I2@", "0 @S1@ SOUR", "1 TITL Book", "1 REPO @R1@", "0 @R1@ REPO", "1 NAME Library"))));
                // Makes person 2 the home person, which the export writes before every other
                // record but the head.
                tree.Execute("UPDATE Setting SET Value = 2 WHERE Name = 'HomePerson'");
                string output = Path.Combine(tree.Folder, "out.ged");

                Assert.Equal(0, tree.Export(output));

                string[] records = Lines(output, Encoding.UTF8).Where(l => l.StartsWith("0 ")).ToArray();
                // Order is head, home person, remaining people, families, notes, sources,
                // repositories, trailer. The inline NOTE on I1 comes out as a separate @N1@ NOTE
                // record.
                Assert.Equal(new[] { "0 HEAD", "0 @I2@ INDI", "0 @I1@ INDI", "0 @F1@ FAM", "0 @N1@ NOTE", "0 @S1@ SOUR", "0 @R1@ REPO", "0 TRLR" }, records);
            }
        }

        [Fact]
        public void RtfNotesAreWrittenAsTheirText()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, tree.Import(tree.Gedcom("a.ged", File("0 @I1@ INDI", "1 NAME Al /Ek/", "1 NOTE x"))));
                // Replaces the imported note with RTF. The font table and control words carry no
                // text, \par ends a line, and \b … \b0 only toggles bold.
                tree.Execute(@"UPDATE Note SET Text = '{\rtf1\ansi{\fonttbl\f0\fswiss Helvetica;}\f0\pard First \b bold\b0  line\par Second line\par}'");
                string output = Path.Combine(tree.Folder, "out.ged");

                Assert.Equal(0, tree.Export(output));

                string[] lines = Lines(output, Encoding.UTF8);
                int note = Array.IndexOf(lines, "0 @N1@ NOTE");
                // The text starts on a CONC line right after the record, and each RTF line break
                // becomes CONT. 'First \b bold\b0  line' yields 'First bold line' because the
                // space after a control word belongs to the word, leaving one space on each side
                // of 'bold'.
                Assert.Equal(new[] { "1 CONC First bold line", "1 CONT Second line" }, lines.Skip(note + 1).Take(2).ToArray());
            }
        }

        [Fact]
        public void DatesAreWrittenAsGedcomDatesAndReadBack()
        {
            using (var tree = new TreeFile())
            using (var copy = new TreeFile())
            {
                // Four date forms: a range within one month, a lowercase approximate date, a
                // FROM/TO period, and free text no date parser reads.
                Assert.Equal(0, tree.Import(tree.Gedcom("a.ged", File("0 @I1@ INDI", "1 NAME Al /Ek/",
                    "1 BIRT", "2 DATE BET 3 JAN 1900 AND 5 JAN 1900", "1 BAPM", "2 DATE abt 2 feb 1900",
                    "1 RESI", "2 DATE FROM 1901 TO 1910", "1 DEAT", "2 DATE some winter"))));
                string output = Path.Combine(tree.Folder, "out.ged");

                Assert.Equal(0, tree.Export(output));
                Assert.Equal(0, copy.Import(output));

                string[] dates = Lines(output, Encoding.UTF8).Where(l => l.StartsWith("2 DATE")).ToArray();
                // The range shares month and year, so they are written once after the days. ABT
                // and the month are upper-cased, FROM..TO is written as BET..AND, and the free
                // text is left as it is.
                Assert.Equal(new[] { "2 DATE BET 3 AND 5 JAN 1900", "2 DATE ABT 2 FEB 1900", "2 DATE BET 1901 AND 1910", "2 DATE some winter" }, dates);
                // Read back, the range is stored with both ends spelled out. ORDER BY FactTypeID
                // IN (3), ID sorts on a 0/1 flag first, putting the death fact (type 3) after the
                // others, then by ID.
                Assert.Equal(new[] { "BET 3 JAN 1900 AND 5 JAN 1900", "ABT 2 FEB 1900", "BET 1901 AND 1910", "some winter" },
                    copy.Rows("SELECT Date FROM Fact WHERE Date IS NOT NULL ORDER BY FactTypeID IN (3), ID"));
            }
        }

        [Fact]
        public void LivingPeopleAndPrivateFactsCanBeLeftOut()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, tree.Import(tree.Gedcom("a.ged", File(
                    "0 @I1@ INDI", "1 NAME Al /Ek/", "1 BIRT", "2 DATE 1990", "1 OCCU Baker",
                    "0 @I2@ INDI", "1 NAME Bo /Ek/", "1 BIRT", "2 DATE 1850", "1 OCCU Smith", "2 RESN privacy", "1 DEAT", "2 DATE 1920"))));
                string output = Path.Combine(tree.Folder, "out.ged");
                // The provider is driven directly because the living-people and private-fact
                // options are set on it; the storage is opened on the tree file and closed in
                // finally.
                IFtmDatabaseNext database = null;
                var storage = DbProviderFactory.Default.CreateStorageProvider(tree.Tree);
                storage.Open();
                try
                {
                    database = DbProviderFactory.Default.CreateDataProvider(storage, true);
                    var provider = new GedcomExportProvider { IncludeLivingPeople = false, IncludePrivateFacts = false };
                    // && runs RunExport only when InitExport returns true, so a failed init also
                    // fails the assert.
                    Assert.True(provider.InitExport(new DataManager(database), output, false) && provider.RunExport());
                }
                finally
                {
                    storage.Close();
                }

                string text = System.IO.File.ReadAllText(output);
                // Al, born 1990 with no death, is treated as living: the name is written as Living
                // with the surname kept, and the occupation is left out.
                Assert.Contains("1 NAME Living /Ek/", text);
                Assert.DoesNotContain("Al /Ek/", text);
                Assert.DoesNotContain("Baker", text);
                // Bo, who has a death in 1920, is written in full, but the OCCU carrying RESN
                // privacy is dropped.
                Assert.Contains("1 NAME Bo /Ek/", text);
                Assert.DoesNotContain("Smith", text);
            }
        }

        [Fact]
        public void OutputFolderThatCannotBeWrittenFailsWithTheExportError()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, tree.Import(tree.Gedcom("a.ged", File("0 @I1@ INDI", "1 NAME Al /Ek/"))));
                // The folder 'missing' does not exist, so writing fails; Run gives back the error
                // text and the exit code.
                string error = TreeFile.Run(() => tree.Export(Path.Combine(tree.Folder, "missing", "out.ged")), out int exitCode);

                Assert.Equal(1, exitCode);
                // The error text begins with the enum member's name.
                Assert.StartsWith(ExportErrorType.Unknown.ToString(), error);
            }
        }
    }
}
