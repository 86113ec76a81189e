/*
 * Exercises the sync-download command, which builds a new tree from an online-tree JSON file. It
 * also tests the id parsers, value mappings, mapping store and tree reader that the sync code
 * uses. Download is the shared fixture, and other test classes call it too. It copies the bundled
 * JSON and photo into the tree's folder and patches in the picture address and the version. The
 * command tests run Program.Main and check the resulting database through SQL rows joined with
 * "|". The later tests call SyncTransforms, SyncManager and TreesDataReader directly, without the
 * command.
 */
using System;
using System.IO;
using System.Linq;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Sync.Data;
using FTM.Sync.Manager;
using FTM.Sync.Shared;
using FTM.Sync.Shared.API3;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared.Interfaces;
using Xunit;

namespace FTM.Tests
{
    public class SyncDownloadTests
    {
        /// <summary>
        /// Writes Data/download.json (three generations, a marriage, a note, a source with its repository cited from a birth,
        /// a web link and a picture) with the version given and its picture's address pointing at photo.jpg beside the tree.
        /// </summary>
        internal static string Download(TreeFile tree, int version = ATM3Settings.CurrentVersion)
        {
            // The photo is copied beside the tree, so the JSON can give its absolute file URI as
            // the picture's download address.
            string photo = Path.Combine(tree.Folder, "photo.jpg");
            File.Copy(Path.Combine("Data", "photo.jpg"), photo);
            string path = Path.Combine(tree.Folder, "download.json");
            // Plain text replacement, so it relies on the template holding the literal PHOTO_URL
            // and the exact text "version": 3. With version 2, that text becomes "version": 2.
            File.WriteAllText(path, File.ReadAllText(Path.Combine("Data", "download.json"))
                .Replace("PHOTO_URL", new Uri(photo).AbsoluteUri).Replace("\"version\": 3", "\"version\": " + version));
            return path;
        }

        /// <summary>
        /// Gives the program's exit code; the tests treat 0 as success and 1 as failure.
        /// </summary>
        private static int SyncDownload(TreeFile tree, string download) => Program.Main(new[] { "sync-download", tree.Tree, download });

        [Fact]
        public void DownloadMakesTreeOfTheOnlineTreeWithItsSyncState()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, SyncDownload(tree, Download(tree)));

                // Names come back in "Given /Family/" form and are ordered by tree id. The online
                // persons p1 to p5 get ids 1 to 5 in that order, as the sync_map check below
                // confirms.
                Assert.Equal(new[] { "John /Smith/|0", "Mary /Jones/|1", "Robert /Smith/|0", "William /Smith/|0", "Sarah /Brown/|1" },
                    tree.Rows("SELECT f.Text, p.Sex FROM Person p JOIN Fact f ON f.ID = p.NameFactID ORDER BY p.ID"));
                // LinkID 1 matches both person 1 and relationship 1, which is why the marriage
                // appears here. LinkTableID tells the two apart, so the marriage row has a
                // different value from John's own facts. Empty columns come from the LEFT JOIN,
                // for example the occupation's missing place.
                Assert.Equal(new[] { "1|Birth|12 JAN 1900|Boston, Suffolk, Massachusetts, USA|", "1|Death|1970|Salem, Essex, Massachusetts, USA|",
                        "1|Occupation|||Carpenter", "2|Marriage|10 JUN 1924|Boston, Suffolk, Massachusetts, USA|" },
                    tree.Rows("SELECT f.LinkTableID, t.Name, f.Date, p.Name, f.Text FROM Fact f JOIN FactType t ON t.ID = f.FactTypeID " +
                              "LEFT JOIN Place p ON p.ID = f.PlaceID WHERE f.LinkID = 1 AND f.FactTypeID NOT IN (1, 48) ORDER BY f.ID"));
                Assert.Equal(new[] { "1|2|11", "4|5|11" }, tree.Rows("SELECT Person1ID, Person2ID, Nature FROM Relationship ORDER BY Person1ID"));
                // One row per child: the child's id, the two persons of the parents' couple, and
                // the child's nature toward each parent.
                Assert.Equal(new[] { "1|4|5|1|1", "3|1|2|1|2" },
                    tree.Rows("SELECT c.PersonID, r.Person1ID, r.Person2ID, c.Nature1, c.Nature2 FROM ChildRelationship c JOIN Relationship r ON r.ID = c.RelationshipID ORDER BY c.PersonID"));
                Assert.Equal(new[] { "1|0" }, tree.Rows("SELECT LinkID, Category FROM Note WHERE Text LIKE '%A carpenter all his life.%'"));
                Assert.Equal(new[] { "Massachusetts Birth Records|Commonwealth of Massachusetts|State Archives|p. 12|Birth|1" },
                    tree.Rows("SELECT m.Title, m.Author, r.Name, s.PageNumber, t.Name, f.LinkID FROM SourceLink l JOIN Source s ON s.ID = l.SourceID " +
                              "JOIN MasterSource m ON m.ID = s.MasterSourceID JOIN Repository r ON r.ID = m.RepositoryID " +
                              "JOIN Fact f ON f.ID = l.LinkID JOIN FactType t ON t.ID = f.FactTypeID"));
                Assert.Equal(new[] { "1|http://example.org/john" }, tree.Rows("SELECT LinkID, Url FROM WebLink"));
                Assert.Equal(new[] { @"~\John in 1920.jpg|1|1" }, tree.Rows("SELECT m.FileName, l.LinkID, p.PreferredMediaFileID FROM MediaFile m JOIN MediaLink l ON l.MediaFileID = m.ID JOIN Person p ON p.ID = l.LinkID"));
                Assert.True(File.Exists(Path.Combine(tree.Folder, "tree Media", "John in 1920.jpg")));
                // The home person and the online project id are stored as tree settings.
                Assert.Equal(new[] { "HomePerson|3", "ProjectId|9001" }, tree.Rows("SELECT Name, Value FROM Setting WHERE Name IN ('HomePerson', 'ProjectId') ORDER BY Name"));
                Assert.Equal(new[] { "tree|0" }, tree.Rows("SELECT TreeName, IsTemplate FROM sync_state"));
                Assert.Equal(new[] { "p1|1", "p2|2", "p3|3", "p4|4", "p5|5" }, tree.Rows("SELECT AmtID, FtmID FROM sync_map WHERE Kind = 'Person' ORDER BY AmtID"));
                // Facts map to composite client ids. The first part is the fact's tree id, as the
                // parser test below reads back from such ids.
                Assert.Equal(new[] { "f3|3_0_1", "f6|16_1_1" }, tree.Rows("SELECT AmtID, FtmID FROM sync_map WHERE AmtID IN ('f3', 'f6') ORDER BY AmtID"));
            }
        }

        [Fact]
        public void PictureWithNoExtensionGivenTakesItFromItsAddressesPathNotItsQuery()
        {
            using (var tree = new TreeFile())
            {
                string download = Download(tree);
                // The address gets a query containing a dot (v=1.2), and the extension field is
                // blanked. The stored name can then end in .jpg only if the extension comes from
                // the address path.
                File.WriteAllText(download, File.ReadAllText(download).Replace("photo.jpg\"", "photo.jpg?v=1.2\"").Replace("\"fExt\": \"jpg\"", "\"fExt\": \"\""));

                Assert.Equal(0, SyncDownload(tree, download));

                Assert.Equal(new[] { @"~\John in 1920.jpg" }, tree.Rows("SELECT FileName FROM MediaFile"));
            }
        }

        [Fact]
        public void DownloadIntoAnExistingTreeOrOfAnotherVersionFailsAndLeavesNoNewTree()
        {
            using (var tree = new TreeFile())
            using (var other = new TreeFile())
            {
                Assert.Equal(0, SyncDownload(tree, Download(tree)));
                // A second download into the same, now existing tree must fail with exit code 1
                // and leave its five persons untouched.
                string again = TreeFile.Run(() => SyncDownload(tree, Path.Combine(tree.Folder, "download.json")), out int exitCode);
                Assert.Equal(1, exitCode);
                Assert.Contains("exists already", again);
                Assert.Equal(new[] { "5" }, tree.Rows("SELECT COUNT(*) FROM Person"));

                // A version-2 file must be refused with the expected and received versions in the
                // message, and no tree file may be left behind.
                string oldVersion = TreeFile.Run(() => SyncDownload(other, Download(other, 2)), out exitCode);
                Assert.Equal(1, exitCode);
                Assert.Contains("Expected 3; Received 2", oldVersion);
                Assert.False(File.Exists(other.Tree));
            }
        }

        [Fact]
        public void CompositeIdsAreReadBackByTheirParsers()
        {
            var fact = new FactComposite();
            // ParseFact reads the first part of a composite id back as the fact id; a bare "12"
            // has no separators and is rejected.
            Assert.True(fact.ParseFact(SyncTransforms.Default.GetFactCompositeId(12, true, 3)));
            Assert.Equal("12", fact.Id);
            Assert.False(fact.ParseFact("12"));

            var citation = new CitationComposite();
            Assert.True(citation.ParseCitation(SyncTransforms.Default.GetCitationCompositeId(7, 3)));
            Assert.Equal("7", citation.Id);

            // a relationship's tree id names its kind of record: a couple's, or a child's link to a parent
            var relationship = new RelationshipComposite();
            // In the tree id, Mother becomes Parent, and Wife and Husband give the same id. So the
            // id keeps only the kind of record, not the exact role.
            Assert.True(relationship.ParseFtmRelationship(SyncTransforms.Default.GetCompositeIdFromSyncRelationship(
                new Relationship { Source = "3", Target = "2", Role = Role.Mother }, 9)));
            Assert.Equal(new[] { "3", "2", "9" }, new[] { relationship.Source, relationship.Target, relationship.Id });
            Assert.Equal(Role.Parent, relationship.Role);
            Assert.Equal(SyncTransforms.Default.GetCompositeIdFromSyncRelationship(new Relationship { Source = "2", Target = "1", Role = Role.Wife }, 4),
                SyncTransforms.Default.GetCompositeIdFromSyncRelationship(new Relationship { Source = "2", Target = "1", Role = Role.Husband }, 4));

            // Online ids keep the full role as a third underscore-joined part ("p1_p2_Husband");
            // an id with two parts is rejected.
            Assert.True(relationship.ParseAmtRelationship(SyncTransforms.Default.GetAmtRelationshipCompositeId("p3", "p1", Role.Father)));
            Assert.Equal(new[] { "p3", "p1" }, new[] { relationship.Source, relationship.Target });
            Assert.Equal(Role.Father, relationship.Role);
            Assert.True(relationship.ParseAmtRelationship("p1_p2_Husband"));
            Assert.False(relationship.ParseAmtRelationship("p1_p2"));
        }

        [Fact]
        public void ValuesAreMappedBetweenTheTreeAndTheOnlineTree()
        {
            var transforms = SyncTransforms.Default;
            // Unknown values fall back. "Godparent" maps to NotSpecified, UnionOther to Custom,
            // and the unlisted type 1001 to Other. Matching "adopted" in lower case is expected to
            // work too.
            Assert.Equal("Biological", transforms.GetSyncRelationshipNature(RelationshipNature.Birth));
            Assert.Equal(RelationshipNature.Adopted, transforms.GetFtmRelationshipNature("adopted"));
            Assert.Equal(RelationshipNature.NotSpecified, transforms.GetFtmRelationshipNature("Godparent"));
            Assert.Equal(FactTypeID.Occupation, transforms.GetFactTypeID(FactTokenName.Occupation));
            Assert.Equal(FactTypeID.Custom, transforms.GetFactTypeID(FactTokenName.UnionOther));
            Assert.Equal(FactTokenName.Sex, transforms.GetFactTokenName(FactTypeID.PersonGenderDeclared));
            Assert.Equal(FactTokenName.Other, transforms.GetFactTokenName((FactTypeID)1001));
        }

        [Fact]
        public void MappingsCountOnceTheDownloadIsDoneAndGiveTheTreeIdsBack()
        {
            // An in-memory database, so the test leaves no file; the finally block closes it even
            // if an assertion fails.
            IFtmFileDatabase storage = DbProviderFactory.Default.CreateStorageProvider(":memory:");
            storage.Create(false, true, true, false, true);
            try
            {
                var manager = new SyncManager(DbProviderFactory.Default.CreateDataProvider(storage, true));
                var person = new Person { Id = "4", AmtId = "p4", Facts = { new Fact { Id = "9", ClientId = "9_0_4", AmtId = "f9" } } };
                person.Citations.Add(new Citation { ClientId = "2_4", AmtId = "c2", References = { new CitationReference { ClientId = "2_4_9", AmtId = "cr2" } } });
                var project = new Project { AmtId = "9001", Name = "Online", People = { person } };

                manager.ImportMappingsBulk(project);
                // After a bulk import there is no current state yet; it becomes readable, named
                // after the project, only once BulkClearIsTeplate has run.
                Assert.Null(manager.GetCurrentState());
                manager.BulkClearIsTeplate();
                Assert.Equal("Online", manager.GetCurrentState().TreeName);

                Assert.Equal("p4", manager.GetPersonAmtId(4));
                Assert.Equal(4, manager.GetPersonFtmId("p4"));
                Assert.Equal("f9", manager.GetFactAmtId("9_0_4"));
                // The citation with client id 2_4 is found by its number 2 and is owned by person
                // 4. Its reference 2_4_9 gives fact 9.
                Assert.Equal(new long[] { 4 }, manager.GetCitations(2).Select(c => c.OwnerID));
                Assert.Equal(9, manager.GetCitationReferences(2).Single().FactId);
                Assert.Equal(new[] { "f9" }, manager.GetFactsDeleted(4));

                var changes = new Project { People = { new Person { AmtId = "p4", Facts = { new Fact { AmtId = "f9" } } } } };
                // ReverseMappings fills tree ids into a change set that carries only online ids.
                // p4 becomes 4, and f9 becomes client id 9_0_4 with fact id 9.
                manager.ReverseMappings(changes);
                Assert.Equal(new[] { "4", "9_0_4", "9" }, new[] { changes.People[0].Id, changes.People[0].Facts[0].ClientId, changes.People[0].Facts[0].Id });

                manager.ClearMappings();
                // After ClearMappings, every lookup is expected to give null, as this one does.
                Assert.Null(manager.GetPersonAmtId(4));
            }
            finally
            {
                storage.Close();
            }
        }

        [Fact]
        public void TheObjectsOfAWholeTreeAreToBeWrittenUnlessTheySayOtherwise()
        {
            var response = new global::Sync.ATM3.JSON.API3DownloadTreeResponse
            {
                Version = 3,
                Tree = new Project { People = { new Person { Facts = { new Fact(), new Fact { Operation = OperationType.Delete } } } } },
            };

            // With the whole-tree flag set, objects that state no operation are read as Update,
            // while an explicit Delete is kept.
            Project project = new TreesDataReader().ReadProject(ProvideDataCreator.Create(response), true);

            Assert.Equal(3, project.Version);
            Assert.Equal(OperationType.Update, project.People[0].Operation);
            Assert.Equal(new[] { OperationType.Update, OperationType.Delete }, project.People[0].Facts.Select(f => f.Operation).ToArray());
        }
    }
}
