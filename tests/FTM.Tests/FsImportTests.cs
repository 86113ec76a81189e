/*
 * Checks the fs-import command, which turns a serialized FamilySearch Project into a new tree.
 * FamilyProject reads the sample project and the tests change people found through Get. FsImport
 * then writes the changed project into the tree's folder and runs the command on it, so every test
 * starts from the same base data. Results are read back as rows of the tree's tables. The last
 * test checks that an unreadable project, or a tree file that already exists, gives exit code 1
 * and leaves no new tree.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using FTM.Sync.Data;
using Xunit;

namespace FTM.Tests
{
    public class FsImportTests
    {
        /// <summary>
        /// One serializer both reads the sample and writes the changed copies, so a copy has the
        /// same layout the command reads.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(Project));

        /// <summary>Data/fs-project.xml: John and Mary, a couple, their son Robert, a civil union, a note, a cited birth.</summary>
        private static Project FamilyProject()
        {
            using (var reader = File.OpenRead(Path.Combine("Data", "fs-project.xml")))
                return (Project)Serializer.Deserialize(reader);
        }

        /// <summary>
        /// Returns the command's exit code, which is 0 on success.
        /// </summary>
        private static int FsImport(TreeFile tree, Project project)
        {
            string file = Path.Combine(tree.Folder, "project.xml");
            using (var writer = File.Create(file))
                Serializer.Serialize(writer, project);
            return Program.Main(new[] { "fs-import", tree.Tree, file });
        }

        /// <summary>
        /// Single throws unless exactly one person carries the FamilySearch ID, so a test fails
        /// early if the sample no longer matches.
        /// </summary>
        private static Person Get(Project project, string familySearchId) => project.People.Single(p => p.FamilySearchStored == familySearchId);

        [Fact]
        public void FamilySearchProjectBecomesATreeOfItsRecords()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, Program.Main(new[] { "fs-import", tree.Tree, Path.Combine("Data", "fs-project.xml") }));

                // Facts of type 83 carry each person's FamilySearch ID, and KWC-1 to KWC-3 take
                // person IDs 1 to 3.
                Assert.Equal(new[] { "1 KWC-1", "2 KWC-2", "3 KWC-3" }, tree.Rows("SELECT LinkID || ' ' || Text FROM Fact WHERE FactTypeID = 83 ORDER BY LinkID"));
                // Name facts (type 1) are joined to the same person's sex fact (type 48): 0 for
                // the two men and 1 for the woman.
                Assert.Equal(new[] { "John /Smith/ 0", "Mary /Jones/ 1", "Robert /Smith/ 0" },
                    tree.Rows("SELECT n.Text || ' ' || s.Text FROM Fact n JOIN Fact s ON s.LinkID = n.LinkID AND s.FactTypeID = 48 WHERE n.FactTypeID = 1 ORDER BY n.LinkID"));
                Assert.Equal("1 2", tree.Rows("SELECT Person1ID || ' ' || Person2ID FROM Relationship").Single());
                Assert.Equal("3 1", tree.Rows("SELECT PersonID || ' ' || RelationshipID FROM ChildRelationship").Single());
                // the marriage and the civil union are the couple's, the union's type named as FamilySearch's map says
                Assert.Equal(new[] { "Marriage 10 JUN 1924", "Civil Union 1923" },
                    tree.Rows("SELECT t.Name || ' ' || f.Date FROM Fact f JOIN FactType t ON t.ID = f.FactTypeID WHERE f.LinkTableID = 2 ORDER BY f.ID"));
                Assert.Equal("A carpenter all his life.", tree.Rows("SELECT Text FROM Note WHERE LinkID = 1 AND LinkTableID = 1").Single());
                Assert.Equal("Massachusetts Birth Records State Archives p. 12 12 JAN 1900", tree.Rows(
                    "SELECT m.Title || ' ' || r.Name || ' ' || s.PageNumber || ' ' || f.Date FROM SourceLink l JOIN Source s ON s.ID = l.SourceID " +
                    "JOIN MasterSource m ON m.ID = s.MasterSourceID JOIN Repository r ON r.ID = m.RepositoryID JOIN Fact f ON f.ID = l.LinkID").Single());
                Assert.Equal("3", tree.Rows("SELECT Value FROM Setting WHERE Name = 'HomePerson'").Single());
            }
        }

        [Fact]
        public void CustomEventTypesAreNamedFromTheirTypeAndKeptApartByClass()
        {
            using (var tree = new TreeFile())
            {
                Project project = FamilyProject();
                // All three custom facts go on KWC-2: a civil union type that the couple's facts
                // already use, a data URI type with percent-encoded text, and a standard type.
                Get(project, "KWC-2").Facts.AddRange(new[]
                {
                    new Fact { AmtId = "f20", Operation = OperationType.Create, Token = FactTokenName.Custom, Type = "http://gedcomx.org/CivilUnion", Value = "alone" },
                    new Fact { AmtId = "f21", Operation = OperationType.Create, Token = FactTokenName.Custom, Type = "data:,Military%20Draft", Date = new Date { Value = "1917" } },
                    new Fact { AmtId = "f22", Operation = OperationType.Create, Token = FactTokenName.Custom, Type = "http://gedcomx.org/Ethnicity", Value = "Irish" },
                });

                Assert.Equal(0, FsImport(tree, project));

                // Rows are ordered by type ID. The couple's Civil Union (link table 2) was created
                // first, so the same type on a person (link table 1) gets a separate type with the
                // suffix "(I)". The data URI is decoded to its text, and Ethnicity comes out as
                // Race.
                Assert.Equal(new[] { "Civil Union 2", "Civil Union (I) 1", "Military Draft 1", "Race 1" },
                    tree.Rows("SELECT t.Name || ' ' || f.LinkTableID FROM Fact f JOIN FactType t ON t.ID = f.FactTypeID WHERE t.ID > 1000 ORDER BY t.ID"));
            }
        }

        [Fact]
        public void CouplesComeFromEitherSideAndAChildOfOneParentGetsAFamilyOfThatParent()
        {
            using (var tree = new TreeFile())
            {
                Project project = FamilyProject();
                // Clearing KWC-2's relationships leaves the couple known only from KWC-1's side,
                // and removing KWC-3's mother link leaves that child with one parent.
                Get(project, "KWC-2").Relationships.Clear();
                Get(project, "KWC-3").Relationships.RemoveAll(r => r.Role == Role.Mother);
                // The rows show what a Mother role means: KWC-2, the Target, becomes the adoptive
                // mother of the new person 4, the Source.
                project.People.Add(new Person
                {
                    FamilySearchStored = "KWC-4", Operation = OperationType.Create,
                    Facts = { new Fact { AmtId = "f30", Operation = OperationType.Create, Token = FactTokenName.Name, Given = "Ann", Family = "Smith" } },
                    Relationships = { new Relationship { AmtId = "r30", Operation = OperationType.Create, Role = Role.Mother, Source = "KWC-4", Target = "KWC-2", Nature = "Adopted" } },
                });

                Assert.Equal(0, FsImport(tree, project));

                // Relationship 1 is the couple as before. Relationship 2 is a family of person 1
                // alone (Person2ID 0) for the one-parent child, and relationship 3 is a family of
                // person 2 alone for person 4.
                Assert.Equal(new[] { "1 1 2", "2 1 0", "3 0 2" }, tree.Rows("SELECT ID || ' ' || Person1ID || ' ' || Person2ID FROM Relationship ORDER BY ID"));
                // Nature2 is 1 for person 3 and 2 for person 4, whose link was Adopted.
                Assert.Equal(new[] { "3 2 1", "4 3 2" }, tree.Rows("SELECT PersonID || ' ' || RelationshipID || ' ' || Nature2 FROM ChildRelationship ORDER BY PersonID"));
            }
        }

        [Fact]
        public void CitationsOfASourceTheProjectLacksShareOneNewSource()
        {
            using (var tree = new TreeFile())
            {
                Project project = FamilyProject();
                foreach (string id in new[] { "KWC-2", "KWC-3" })
                    Get(project, id).Citations.Add(new Citation { AmtId = "c-" + id, Operation = OperationType.Create, SourceId = "s9", Page = "p. 1" });

                Assert.Equal(0, FsImport(tree, project));

                // Both Source rows point to the one MasterSource 2, and its title is the source ID
                // s9.
                Assert.Equal(new[] { "2 s9", "2 s9" }, tree.Rows("SELECT m.ID || ' ' || m.Title FROM Source s JOIN MasterSource m ON m.ID = s.MasterSourceID WHERE s.PageNumber = 'p. 1'"));
            }
        }

        [Fact]
        public void ProjectThatCannotBeReadOrATreeThatExistsMakesNoTree()
        {
            using (var tree = new TreeFile())
            {
                // The XML is cut off, so deserialization fails.
                File.WriteAllText(Path.Combine(tree.Folder, "bad.xml"), "<Project><People>");
                string output = TreeFile.Run(() => Program.Main(new[] { "fs-import", tree.Tree, Path.Combine(tree.Folder, "bad.xml") }), out int exitCode);
                Assert.Equal(1, exitCode);
                Assert.Contains("The project cannot be read", output);
                Assert.False(File.Exists(tree.Tree));

                // A file now sits at the tree path; the command must refuse and leave the file's
                // text as written.
                File.WriteAllText(tree.Tree, "mine");
                Assert.Equal(1, Program.Main(new[] { "fs-import", tree.Tree, Path.Combine("Data", "fs-project.xml") }));
                Assert.Equal("mine", File.ReadAllText(tree.Tree));
            }
        }
    }
}
