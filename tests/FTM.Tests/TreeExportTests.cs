/*
 * Checks the export command end to end. Each test builds a tree in a temporary folder through
 * TreeFile, from the sample data or from GEDCOM lines, and runs export to a .ftm, .ged or .ftmb
 * file with options. It then reopens the result and compares rows or zip entry names. FamilyTree
 * and File build the input. Open turns an exported .ftm into a fresh TreeFile so queries read the
 * copy. Records drops header lines that differ between two exports, so two GEDCOM files can be
 * compared line by line.
 */
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace FTM.Tests
{
    public class TreeExportTests
    {
        /// <summary>
        /// Every GEDCOM file built here starts with these lines. File appends the records and a
        /// closing TRLR, so a call with two records gives 4 + 2 + 1 = 7 lines.
        /// </summary>
        private static readonly string[] Header = { "0 HEAD", "1 GEDC", "2 VERS 5.5.1", "1 CHAR UTF-8" };

        private static string[] File(params string[] records) => Header.Concat(records).Concat(new[] { "0 TRLR" }).ToArray();

        /// <summary>
        /// photo.jpg is copied next to the GEDCOM before the import, so the copy tests can check a
        /// media file named photo.jpg. Import must return 0, so a broken import fails here and not
        /// in a later query.
        /// </summary>
        private static TreeFile FamilyTree()
        {
            var tree = new TreeFile();
            System.IO.File.Copy(Path.Combine("Data", "family.ged"), Path.Combine(tree.Folder, "family.ged"));
            System.IO.File.Copy(Path.Combine("Data", "photo.jpg"), Path.Combine(tree.Folder, "photo.jpg"));
            Assert.Equal(0, tree.Import(Path.Combine(tree.Folder, "family.ged")));
            return tree;
        }

        /// <summary>The GEDCOM records of the file, without the lines that name the file and the day.</summary>
        private static string[] Records(string gedcom) =>
            System.IO.File.ReadAllLines(gedcom, Encoding.UTF8).Where(l => !l.StartsWith("1 DATE ") && !l.StartsWith("1 FILE ")).ToArray();

        /// <summary>
        /// The exported file becomes tree.ftm in a new folder, so Rows and Export on the result
        /// read the copy. Disposing it deletes only that folder, not the source tree's.
        /// </summary>
        private static TreeFile Open(string treeFile)
        {
            var tree = new TreeFile();
            System.IO.File.Copy(treeFile, tree.Tree);
            return tree;
        }

        /// <summary>
        /// The copy goes through .ftm and then back to GEDCOM. That must give the same records as
        /// exporting the tree to GEDCOM directly, once Records removes the date and file lines.
        /// </summary>
        [Fact]
        public void CopyOfTheTreeExportsTheSameGedcom()
        {
            using (var tree = FamilyTree())
            {
                string copyFile = Path.Combine(tree.Folder, "copy.ftm");
                Assert.Equal(0, tree.Export(copyFile));
                Assert.Equal(0, tree.Export(Path.Combine(tree.Folder, "out.ged")));

                using (var copy = Open(copyFile))
                {
                    Assert.Equal(0, copy.Export(Path.Combine(copy.Folder, "again.ged")));
                    Assert.Equal(Records(Path.Combine(tree.Folder, "out.ged")), Records(Path.Combine(copy.Folder, "again.ged")));
                    // The copy keeps the media name in the relative ~\ form and not as a path into
                    // the source folder.
                    Assert.Equal(new[] { @"~\photo.jpg" }, copy.Rows("SELECT FileName FROM MediaFile"));
                }
            }
        }

        /// <summary>
        /// One logged edit gives ChangeCommand a row. The copy must have none, and the sync,
        /// Journal and Versions tables and the journal index must be absent from sqlite_master.
        /// Fact rows must still match the source exactly.
        /// </summary>
        [Fact]
        public void WholeTreeCopyLeavesOutTheChangeLogSyncTablesAndJournal()
        {
            using (var tree = FamilyTree())
            {
                tree.Execute("INSERT INTO ChangeCommand (Text) VALUES ('edit')");
                string copyFile = Path.Combine(tree.Folder, "copy.ftm");

                Assert.Equal(0, tree.Export(copyFile));

                using (var copy = Open(copyFile))
                {
                    Assert.Equal(new[] { "0" }, copy.Rows("SELECT COUNT(*) FROM ChangeCommand"));
                    Assert.Equal(new[] { "0" }, copy.Rows("SELECT COUNT(*) FROM sqlite_master WHERE name IN ('sync_person', 'Journal', 'Versions', 'IX_Journal_VERSION_TBLNAME_ID')"));
                    Assert.Equal(tree.Rows("SELECT * FROM Fact"), copy.Rows("SELECT * FROM Fact"));
                }
            }
        }

        /// <summary>
        /// Al (born 1990) and Cy (no dates) are a couple, and Bo was born 1850 and died 1920. With
        /// --no-living, only Bo keeps a given name and the others become "Living /surname/". The
        /// private Smith occupation goes, so Farmer is left and marked preferred. The private note
        /// goes, but the citation note "seen" stays.
        /// </summary>
        [Fact]
        public void FilteredCopyHoldsNoPrivateFactNorLivingGivenName()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, tree.Import(tree.Gedcom("a.ged", File(
                    "0 @I1@ INDI", "1 NAME Al /Ek/", "1 BIRT", "2 DATE 1990", "1 FAMS @F1@",
                    "0 @I2@ INDI", "1 NAME Bo /Ek/", "1 BIRT", "2 DATE 1850", "2 SOUR @S1@", "3 NOTE seen", "1 OCCU Smith", "2 RESN privacy",
                    "1 OCCU Farmer", "1 DEAT", "2 DATE 1920", "1 NOTE secret", "2 RESN privacy",
                    "0 @I3@ INDI", "1 NAME Cy /Lo/", "1 FAMS @F1@", "0 @F1@ FAM", "1 HUSB @I1@", "1 WIFE @I3@", "1 MARR", "2 DATE 2015",
                    "0 @S1@ SOUR", "1 TITL Book"))));
                string copyFile = Path.Combine(tree.Folder, "copy.ftm");

                Assert.Equal(0, tree.Export(copyFile, "--no-living", "--no-private-facts", "--no-private-notes"));

                using (var copy = Open(copyFile))
                {
                    Assert.Equal(new[] { "Living /Ek/", "Bo /Ek/", "Living /Lo/" }, copy.Rows("SELECT Text FROM Fact WHERE FactTypeID = 1 ORDER BY LinkID"));
                    Assert.Equal(new[] { "Farmer|1" }, copy.Rows("SELECT Text, Preferred FROM Fact WHERE FactTypeID = 61"));
                    // The copy has no private fact left. People other than Bo keep only facts of
                    // types 1 and 48. No fact linked through table 2, where the couple's marriage
                    // is held, remains.
                    Assert.Equal(new[] { "0" }, copy.Rows("SELECT COUNT(*) FROM Fact WHERE Private = 1 OR (LinkTableID = 1 AND LinkID <> 2 AND FactTypeID NOT IN (1, 48)) OR LinkTableID = 2"));
                    Assert.Equal(new[] { "seen" }, copy.Rows("SELECT Text FROM Note"));
                }
            }
        }

        /// <summary>
        /// The couple has a public 1920 marriage and a private 1925 one. Once the private one is
        /// left out, both people's MarriageFactID must point at the 1920 fact, so the join gives
        /// two rows.
        /// </summary>
        [Fact]
        public void PrivateCoupleEventLeftOutKeepsTheCouplesPublicPreferredOne()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, tree.Import(tree.Gedcom("a.ged", File("0 @I1@ INDI", "1 NAME Al /Ek/", "0 @I2@ INDI", "1 NAME Bea /Ek/",
                    "0 @F1@ FAM", "1 HUSB @I1@", "1 WIFE @I2@", "1 MARR", "2 DATE 1920", "1 MARR", "2 DATE 1925", "2 RESN privacy"))));
                string copyFile = Path.Combine(tree.Folder, "copy.ftm");

                Assert.Equal(0, tree.Export(copyFile, "--no-private-facts"));

                using (var copy = Open(copyFile))
                    Assert.Equal(new[] { "1920", "1920" }, copy.Rows("SELECT f.Date FROM Person p JOIN Fact f ON f.ID = p.MarriageFactID"));
            }
        }

        /// <summary>
        /// Only persons 1 and 3 stay. Relationship 1 stays with Person2ID 0 for the partner who is
        /// left out, person 3 stays its child, and no person fact belongs to anyone else.
        /// </summary>
        [Fact]
        public void SelectedPeopleCopyKeepsTheirFamiliesOnly()
        {
            using (var tree = FamilyTree())
            {
                string copyFile = Path.Combine(tree.Folder, "copy.ftm");

                Assert.Equal(0, tree.Export(copyFile, "--people", "1,3"));

                using (var copy = Open(copyFile))
                {
                    Assert.Equal(new[] { "1", "3" }, copy.Rows("SELECT ID FROM Person"));
                    Assert.Equal(new[] { "1|1|0" }, copy.Rows("SELECT ID, Person1ID, Person2ID FROM Relationship"));
                    Assert.Equal(new[] { "3|1" }, copy.Rows("SELECT PersonID, RelationshipID FROM ChildRelationship"));
                    Assert.Equal(new[] { "0" }, copy.Rows("SELECT COUNT(*) FROM Fact WHERE LinkTableID = 1 AND LinkID NOT IN (1, 3)"));
                }
            }
        }

        [Fact]
        public void CopyWithoutMediaKeepsThePeoplesFlagsButNotTheirMediaCounts()
        {
            using (var tree = FamilyTree())
            {
                // This sets bit 0x10000 (65536) on person 1's MediaCount. With --no-media, the
                // copy must keep that bit but clear the count beneath it: for example, 0x10001
                // becomes 65536. PreferredMediaFileID must be empty, which shows as nothing
                // between the bars.
                tree.Execute("UPDATE Person SET MediaCount = MediaCount | 0x10000 WHERE ID = 1");
                string copyFile = Path.Combine(tree.Folder, "copy.ftm");

                Assert.Equal(0, tree.Export(copyFile, "--no-media", "--no-living"));

                using (var copy = Open(copyFile))
                {
                    Assert.Equal(new[] { "1||65536" }, copy.Rows("SELECT ID, PreferredMediaFileID, MediaCount FROM Person WHERE ID = 1"));
                    Assert.Equal(new[] { "0" }, copy.Rows("SELECT COUNT(*) FROM MediaFile"));
                }
            }
        }

        /// <summary>
        /// Each row gives a target FileVersion and whether a sticky note, a media tag link and a
        /// media original survive. 20190708 keeps all three, 20190614 loses the sticky note,
        /// 20170913 also loses the tag, and 20170101 keeps none.
        /// </summary>
        [Theory]
        [InlineData(20190708, 1, 1, 1)]
        [InlineData(20190614, 0, 1, 1)]
        [InlineData(20170913, 0, 0, 1)]
        [InlineData(20170101, 0, 0, 0)]
        public void DowngradedCopyCarriesItsVersionAndLeavesOutWhatItCannotHold(int version, int stickyNotes, int mediaTags, int originals)
        {
            using (var tree = FamilyTree())
            {
                // One row goes into each of the three tables, so each expected count is 0 or 1.
                // The TagLink points at media file 1 through LinkTableID 5.
                tree.Execute("INSERT INTO StickyNote (PersonID, Text) VALUES (1, 'hi'); INSERT INTO Tag (ParentID, Name, Type, LinkTableID) VALUES (0, 'Portraits', 1, 5);" +
                             "INSERT INTO TagLink (TagID, LinkID, LinkTableID) VALUES (1, 1, 5); INSERT INTO MediaFileOriginal (MediaFileID, FileName) VALUES (1, 'photo.1.jpg')");
                string copyFile = Path.Combine(tree.Folder, "copy.ftm");

                Assert.Equal(0, tree.Export(copyFile, "--version", version.ToString()));

                using (var copy = Open(copyFile))
                {
                    Assert.Equal(new[] { version.ToString() }, copy.Rows("SELECT Value FROM Setting WHERE Name = 'FileVersion'"));
                    Assert.Equal(new[] { stickyNotes + "|" + mediaTags + "|" + originals },
                        copy.Rows("SELECT (SELECT COUNT(*) FROM StickyNote), (SELECT COUNT(*) FROM TagLink), (SELECT COUNT(*) FROM MediaFileOriginal)"));
                }
            }
        }

        [Fact]
        public void ZippedCopyKeepsTheEntryOfAMissingFileFromAnotherFileOfItsName()
        {
            using (var tree = FamilyTree())
            {
                // The first media row is duplicated, and the original then points at a missing
                // path, so two rows name photo.jpg. The archive must hold the tree and one media
                // entry named photo-1.jpg.
                tree.Execute("INSERT INTO MediaFile (FileName, Caption) SELECT FileName, Caption FROM MediaFile WHERE ID = 1; " +
                             "UPDATE MediaFile SET FileName = '/nowhere/photo.jpg' WHERE ID = 1");
                string zipFile = Path.Combine(tree.Folder, "copy.ftmb");

                Assert.Equal(0, tree.Export(zipFile));

                using (var zip = new ZipFile(zipFile))
                    Assert.Equal(new[] { "copy Media/photo-1.jpg", "copy.ftm" }, zip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n).ToArray());
            }
        }

        [Fact]
        public void ZippedCopyHoldsTheTreeAndItsMediaAndCanBePackedWithAPassword()
        {
            using (var tree = FamilyTree())
            {
                string zipFile = Path.Combine(tree.Folder, "copy.ftmb");
                // The archive's entries are named after it: copy.ftm and a "copy Media" folder.
                Assert.Equal(0, tree.Export(zipFile, "--no-living"));
                using (var zip = new ZipFile(zipFile))
                    Assert.Equal(new[] { "copy Media/photo.jpg", "copy.ftm" }, zip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n).ToArray());

                string packed = Path.Combine(tree.Folder, "packed.ftmb");
                // With --password and --pack zip, the outer archive must hold a single encrypted
                // packed.zip, which is opened with the same password.
                Assert.Equal(0, tree.Export(packed, "--password", "s3cret", "--pack", "zip"));
                using (var zip = new ZipFile(packed) { Password = "s3cret" })
                {
                    ZipEntry inner = zip.Cast<ZipEntry>().Single();
                    Assert.Equal("packed.zip", inner.Name);
                    Assert.True(inner.IsCrypted);
                    // ZipFile reads from a seekable stream, so the decrypted entry is copied into
                    // a MemoryStream before it is opened as the inner archive.
                    var copy = new MemoryStream();
                    zip.GetInputStream(inner).CopyTo(copy);
                    using (var innerZip = new ZipFile(copy))
                        Assert.Equal(new[] { "packed Media/photo.jpg", "packed.ftm" }, innerZip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n).ToArray());
                }
            }
        }
    }
}
