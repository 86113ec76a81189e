/*
 * Tests the sync command, which merges an online change set into a tree that was downloaded
 * earlier and writes an upload project of the tree's own changes. SyncedTree downloads the fixture
 * tree and then imports Alice, so every tree starts with one local change. OnlineTree re-reads the
 * same download JSON as a baseline change set, which each test then edits to stand for online
 * changes. Sync writes that set as XML, runs the command and reads back the upload. The checks
 * cover merged database rows, the printed deletions, sync mappings and what goes up or stays back.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using FTM.Data.DB;
using FTM.Export;
using FTM.Sync.Data;
using Newtonsoft.Json;
using Xunit;

namespace FTM.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// One serializer writes change sets and reads uploads, since both are Project.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(Project));

        /// <summary>The online tree as the tree's download gave it: the change set before its changes.</summary>
        private static Project OnlineTree(TreeFile tree) =>
            JsonConvert.DeserializeObject<global::Sync.ATM3.JSON.API3DownloadTreeResponse>(File.ReadAllText(Path.Combine(tree.Folder, "download.json"))).Tree;

        /// <summary>A tree downloaded from the online tree, with Alice added in the tree.</summary>
        private static TreeFile SyncedTree()
        {
            var tree = new TreeFile();
            Assert.Equal(0, Program.Main(new[] { "sync-download", tree.Tree, SyncDownloadTests.Download(tree) }));
            // Alice gets tree id 6, after the five downloaded persons, and has no online id.
            Assert.Equal(0, tree.Import(tree.Gedcom("a.ged", "0 HEAD", "1 GEDC", "2 VERS 5.5.1", "1 CHAR UTF-8",
                "0 @I1@ INDI", "1 NAME Alice /Walker/", "1 SEX F", "0 TRLR")));
            return tree;
        }

        /// <summary>Runs "ftm sync" with the change set; gives what it printed and the upload project it wrote.</summary>
        private static Project Sync(TreeFile tree, Project changeSet, out string output)
        {
            string changes = Path.Combine(tree.Folder, "changes.xml"), upload = Path.Combine(tree.Folder, "upload.xml");
            using (var writer = File.Create(changes))
                Serializer.Serialize(writer, changeSet);
            output = TreeFile.Run(() => Program.Main(new[] { "sync", tree.Tree, changes, upload }), out int exitCode);
            // The printed output is the assertion message, so a failed sync shows what the program
            // said.
            Assert.True(exitCode == 0, output);
            using (var reader = File.OpenRead(upload))
                return (Project)Serializer.Deserialize(reader);
        }

        /// <summary>
        /// Single throws if the online id is missing or repeated, so a wrong change set fails at
        /// once.
        /// </summary>
        private static Person Get(Project project, string amtId) => project.People.Single(p => p.AmtId == amtId);

        [Fact]
        public void ChangeSetIsMergedAndOnlyTheTreesOwnChangesGoUp()
        {
            using (TreeFile tree = SyncedTree())
            {
                Project changeSet = OnlineTree(tree);
                Person john = Get(changeSet, "p1");
                john.Operation = OperationType.Update;
                Fact birth = john.Facts.Single(f => f.AmtId == "f3");
                birth.Operation = OperationType.Update;
                // The person and the fact are both marked Update. The new date is expected back in
                // the tree as "14 JAN 1900".
                birth.Date = new Date { Value = "14 Jan 1900" };
                // p4 is replaced by a bare entry holding only its id and Delete, as an online
                // deletion would arrive.
                changeSet.People.Remove(Get(changeSet, "p4"));
                changeSet.People.Add(new Person { AmtId = "p4", Operation = OperationType.Delete });
                john.Relationships.Single(r => r.AmtId == "p1_p4_3").Operation = OperationType.Delete;
                Get(changeSet, "p5").Relationships.Single().Operation = OperationType.Delete;
                Person mary = Get(changeSet, "p2");
                mary.Operation = OperationType.Update;
                mary.Citations.Add(new Citation { AmtId = "c2", Operation = OperationType.Add, SourceId = "s1", Page = "p. 40",
                    References = { new CitationReference { AmtId = "cr2", Operation = OperationType.Add, FactId = "f9" } } });
                // A person new online, with a name, a birth and two parent links toward John and
                // Mary.
                changeSet.People.Add(new Person
                {
                    AmtId = "p6", Operation = OperationType.Create,
                    Facts =
                    {
                        new Fact { AmtId = "f20", Operation = OperationType.Create, Token = FactTokenName.Name, Given = "Thomas", Family = "Smith", Preferred = true },
                        new Fact { AmtId = "f21", Operation = OperationType.Create, Token = FactTokenName.Birth, Date = new Date { Value = "1927" }, Preferred = true },
                    },
                    Relationships =
                    {
                        new Relationship { AmtId = "p6_p1_3", Operation = OperationType.Create, Role = Role.Father, Source = "p6", Target = "p1", Nature = "Biological" },
                        new Relationship { AmtId = "p6_p2_4", Operation = OperationType.Create, Role = Role.Mother, Source = "p6", Target = "p2", Nature = "Biological" },
                    },
                });

                Project upload = Sync(tree, changeSet, out string output);

                // Deletions are printed by hash; for person p4 it reads Pp4.
                Assert.Contains("Deleted online: Pp4", output);
                Assert.Equal("14 JAN 1900", tree.Rows("SELECT Date FROM Fact WHERE ID = 3").Single());
                Assert.Empty(tree.Rows("SELECT ID FROM Person WHERE ID = 4"));
                // Thomas is the child of John and Mary's family; Mary's birth cites page 40
                Assert.Equal("1", tree.Rows("SELECT cr.RelationshipID FROM ChildRelationship cr JOIN Fact f ON f.LinkID = cr.PersonID " +
                    "WHERE f.FactTypeID = 1 AND f.Text = 'Thomas /Smith/'").Single());
                Assert.Equal("p. 40", tree.Rows("SELECT s.PageNumber FROM SourceLink l JOIN Source s ON s.ID = l.SourceID WHERE l.LinkID = 8").Single());
                // Only Alice (6) goes up as Create. Thomas came down from online, so he is not
                // sent back.
                Assert.Equal(new[] { ("6", OperationType.Create) },
                    upload.People.Where(p => p.Operation != OperationType.UpdateNoObjectstate).Select(p => (p.Id, p.Operation)));
                // the next sync starts from here: the new child is known by its online id, the tree's changes so far are sent
                Assert.Equal("7", tree.Rows("SELECT FtmID FROM sync_map WHERE Kind = 'Person' AND AmtID = 'p6'").Single());
                Assert.Equal("1", tree.Rows("SELECT Value FROM Setting WHERE Name = 'SyncVersion'").Single());
            }
        }

        [Fact]
        public void ChildrenOfACoupleDeletedOnlineGoToTheOneParentFamiliesTheParentsHave()
        {
            using (TreeFile tree = SyncedTree())
            {
                // John and Mary each stand second in a family of one parent
                SyncExportTests.Change(tree, db =>
                {
                    // A null first person makes a one-parent family with the given person second,
                    // as the expected rows 3|0|1 and 4|0|2 show.
                    db.DbRelationshipManager.CreateRelationship(null, db.DbPersonManager.Get(1));
                    db.DbRelationshipManager.CreateRelationship(null, db.DbPersonManager.Get(2));
                });
                Project changeSet = OnlineTree(tree);
                Get(changeSet, "p1").Relationships.Single(r => r.AmtId == "p1_p2_1").Operation = OperationType.Delete;

                Sync(tree, changeSet, out _);

                // The online deletion removes couple 1. Child 3 is expected in both one-parent
                // families, 3 and 4, so he keeps a link to each parent.
                Assert.Equal(new[] { "2|4|5", "3|0|1", "4|0|2" }, tree.Rows("SELECT ID, Person1ID, Person2ID FROM Relationship ORDER BY ID"));
                Assert.Equal(new[] { "3|3", "3|4" }, tree.Rows("SELECT PersonID, RelationshipID FROM ChildRelationship WHERE PersonID = 3 ORDER BY RelationshipID"));
            }
        }

        [Fact]
        public void CoupleThatOnlineDeletesLeaveWithNobodyGoesWithItsFacts()
        {
            using (TreeFile tree = SyncedTree())
            {
                Project changeSet = OnlineTree(tree);
                // Deleting John, Mary and their child online leaves couple 1 with nobody. Its row
                // and the facts linked to it are expected to go, while couple 2 stays.
                foreach (string amtId in new[] { "p3", "p1", "p2" })
                {
                    changeSet.People.Remove(Get(changeSet, amtId));
                    changeSet.People.Add(new Person { AmtId = amtId, Operation = OperationType.Delete });
                }

                Sync(tree, changeSet, out _);

                Assert.Equal(new[] { "2" }, tree.Rows("SELECT ID FROM Relationship"));
                Assert.Empty(tree.Rows("SELECT ID FROM Fact WHERE LinkTableID = 2 AND LinkID = 1"));
            }
        }

        [Fact]
        public void ChangeSetThatCannotBeReadLeavesTheTreeAsItWas()
        {
            using (TreeFile tree = SyncedTree())
            {
                // Cut-off XML that cannot be parsed.
                File.WriteAllText(Path.Combine(tree.Folder, "changes.xml"), "<Project><People>");
                // A byte copy of the tree, so the check can show the failed sync left the file
                // exactly as it was.
                byte[] before = File.ReadAllBytes(tree.Tree);

                string output = TreeFile.Run(() => Program.Main(new[] { "sync", tree.Tree, Path.Combine(tree.Folder, "changes.xml"), Path.Combine(tree.Folder, "upload.xml") }), out int exitCode);

                Assert.Equal(1, exitCode);
                Assert.Contains("The change set cannot be read", output);
                Assert.Equal(before, File.ReadAllBytes(tree.Tree));
                Assert.False(File.Exists(Path.Combine(tree.Folder, "upload.xml")));
            }
        }

        [Fact]
        public void WhatOneSideDeletedIsNeitherSentNorWrittenBackByTheOther()
        {
            using (TreeFile tree = SyncedTree())
            {
                SyncExportTests.Change(tree, db =>
                {
                    // In the tree, facts 5 and 11 are edited, fact 4 is removed and person 5 is
                    // deleted. The change set below conflicts with two of these.
                    IDbFact occupation = db.DbFactManager.Get(5);
                    occupation.Text = "Joiner";
                    occupation.Save();
                    IDbFact robertsBirth = db.DbFactManager.Get(11);
                    robertsBirth.Date = "1926";
                    robertsBirth.Save();
                    db.DbFactManager.RemoveObject(db.DbFactManager.Get(4));
                    db.DbPersonManager.DeletePerson(db.DbPersonManager.Get(5));
                });
                Project changeSet = OnlineTree(tree);
                Person john = Get(changeSet, "p1");
                john.Operation = OperationType.Update;
                // Online deletes f5, which the tree edited, updates f4, which the tree removed,
                // and deletes p3.
                john.Facts.Single(f => f.AmtId == "f5").Operation = OperationType.Delete;
                john.Facts.Single(f => f.AmtId == "f4").Operation = OperationType.Update;
                Get(changeSet, "p3").Operation = OperationType.Delete;
                Person sarah = Get(changeSet, "p5");
                sarah.Operation = OperationType.Update;
                sarah.Facts.Add(new Fact { AmtId = "f30", Operation = OperationType.Create, Token = FactTokenName.Birth, Date = new Date { Value = "1880" } });

                Project upload = Sync(tree, changeSet, out string output);

                // In each conflict the deletion wins and is reported by which side made it.
                Assert.Contains("Deleted online: " + VeldaniaSyncExportProvider.GetDeletedFactHash("f5", 1), output);
                Assert.Contains("Deleted online: " + VeldaniaSyncExportProvider.GetDeletedPersonHash("p3"), output);
                Assert.Contains("Deleted in the tree: " + VeldaniaSyncExportProvider.GetDeletedFactHash("f4", 1), output);
                Assert.Contains("Deleted in the tree: " + VeldaniaSyncExportProvider.GetDeletedPersonHash("p5"), output);
                // Persons 3 and 5 are gone, and Alice (6) remains.
                Assert.Equal(new[] { "1", "2", "4", "6" }, tree.Rows("SELECT ID FROM Person ORDER BY ID"));
                Assert.Empty(tree.Rows("SELECT ID FROM Fact WHERE ID IN (4, 5) OR FactTypeID = 3"));
                // For John only f4's deletion goes up; his f5 edit is not sent because f5 was
                // deleted online.
                Assert.Equal(new[] { ("f4", OperationType.Delete) }, Get(upload, "p1").Facts.Where(f => f.Operation != OperationType.None).Select(f => (f.AmtId, f.Operation)));
                Assert.Equal(OperationType.Delete, Get(upload, "p5").Operation);
                // p3 may still appear, but only as UpdateNoObjectstate, not as a change.
                Assert.DoesNotContain(upload.People, p => p.AmtId == "p3" && p.Operation != OperationType.UpdateNoObjectstate);
            }
        }

        [Fact]
        public void WhatTheTreeHasAndTheOnlineTreeLostIsSentAsDeletedAndStampedToGoUpAgain()
        {
            using (TreeFile tree = SyncedTree())
            {
                Project changeSet = OnlineTree(tree);
                // These objects are simply missing from the change set rather than marked Delete.
                changeSet.People.Remove(Get(changeSet, "p5"));
                Get(changeSet, "p4").Relationships.Clear();
                Get(changeSet, "p1").Note = null;

                Project upload = Sync(tree, changeSet, out _);

                Assert.Equal(OperationType.Delete, Get(upload, "p5").Operation);
                // Last is used, so if p4 appears more than once the final entry is the one
                // checked.
                Person william = upload.People.Last(p => p.AmtId == "p4");
                Assert.Equal(new[] { ("p4_p5_1", OperationType.Delete) }, william.Relationships.Select(r => (r.AmtId, r.Operation)));
                Assert.Equal(("n1", OperationType.Delete), (Get(upload, "p1").Note.AmtId, Get(upload, "p1").Note.Operation));
                // Sarah's CreateDate must not be the 1970 epoch value, so she is stamped to go up
                // again on a later sync.
                Assert.NotEqual("1970-01-01T00:00:00.0000000Z", tree.Rows("SELECT CreateDate FROM Person WHERE ID = 5").Single());
                // Sarah's mapping to p5 is dropped.
                Assert.Empty(tree.Rows("SELECT ID FROM sync_map WHERE AmtID = 'p5'"));
            }
        }
    }
}
