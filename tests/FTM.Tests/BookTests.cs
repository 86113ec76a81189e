/*
 * Checks how the books of an FTW file become publications of a tree. Books builds a BOOKS stream,
 * and WithBooks stores it beside four people in an FTW file. The books come in either through the
 * import-books command into a tree that already holds people, or through a whole-file import, and
 * both paths must give the same Publications rows. A second import-books shows how clashing names
 * get numbered, and the theory calls FTWBooksHelper directly on an in-memory database to pin the
 * category and type that each item kind maps to.
 */
using System.IO;
using System.Linq;
using FTM.Data;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Import;
using FTM.Import.FTW;
using Xunit;

namespace FTM.Tests
{
    public class BookTests
    {
        /// <summary>The BOOKS stream of an FTW file: two books of one name, items about people 1, 3 and the deleted 4,
        /// a kinship chart that cannot be brought over, and an index.</summary>
        internal static byte[] Books()
        {
            // The stream is a ushort book count, then for each book its name, its author and a
            // ushort item count followed by that many items.
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // Each item is a type byte, a name, a title, the uint number of the person it is about
            // and RTF text; an empty RTF still writes a zero length prefix.
            void Item(BOOKITEMTYPE type, string name, string title, uint person, string rtf = "")
            {
                writer.Write((byte)type);
                FtwFileWriter.Str(writer, name);
                FtwFileWriter.Str(writer, title);
                writer.Write(person);
                FtwFileWriter.Str(writer, rtf);
            }
            writer.Write((ushort)2);
            FtwFileWriter.Str(writer, "Smith Family");
            FtwFileWriter.Str(writer, "Ann Author");
            writer.Write((ushort)4);
            Item(BOOKITEMTYPE.textPage, "Introduction", "Intro", 1, @"{\rtf1 Hello}");
            Item(BOOKITEMTYPE.hourglassChart, "Hourglass", "John's hourglass", 1);
            Item(BOOKITEMTYPE.familyGroupSheet, "Family sheet", "FGS", 3);
            Item(BOOKITEMTYPE.kinshipChart, "Kinship chart", "Kin", 4);
            // The second book reuses the first one's name, so the import has to rename it;
            // Publications expects the suffix 2.
            FtwFileWriter.Str(writer, "Smith Family");
            FtwFileWriter.Str(writer, "Ann Author");
            writer.Write((ushort)1);
            Item(BOOKITEMTYPE.index, "Index", "Index", 1);
            return stream.ToArray();
        }

        /// <summary>
        /// Rows are ID|Name|Category|Type. Each book takes category 1 and is followed by one
        /// TextItem of its own marked as imported, then by its items. The kinship chart comes over
        /// as a TextItem, and the second book's two names carry the suffix 2.
        /// </summary>
        private static readonly string[] Publications =
        {
            "1|Smith Family|1|Genealogy Book", "2|Smith Family (imported)|2|TextItem", "3|Introduction|2|TextItem",
            "4|Hourglass|3|HourGlass", "5|Family sheet|2|FamilyGroupSheet", "6|Kinship chart|2|TextItem",
            "7|Smith Family 2|1|Genealogy Book", "8|Smith Family (imported) 2|2|TextItem", "9|Index|2|Index",
        };

        /// <summary>
        /// Person numbers follow the order of the Person calls, so the item person numbers 1, 3 and
        /// 4 name the first person, the third person and the deleted fourth person.
        /// </summary>
        private static string WithBooks(TreeFile tree)
        {
            var file = new FtwFileWriter { Books = Books() };
            file.Person('M', "John /Smith/");
            file.Person('F', "Mary /Jones/");
            file.Person('M', "Robert /Smith/");
            file.Person('M', "Gone /Away/", deleted: true);
            string path = Path.Combine(tree.Folder, "books.ftw");
            file.Save(path);
            return path;
        }

        [Fact]
        public void ImportBooksAddsTheBooksAndTheirItemsAboutTheTreePeople()
        {
            using (var tree = new TreeFile())
            {
                // The people come from a book-less import first, so the books are matched against
                // people already in the tree.
                Assert.Equal(0, tree.Import(FtwImportTests.FamilyFtw(tree.Folder)));

                Assert.Equal(0, Program.Main(new[] { "import-books", tree.Tree, WithBooks(tree) }));

                Assert.Equal(Publications, tree.Rows("SELECT ID, Name, Category, Type FROM Publication"));
                string book = tree.Rows("SELECT Xml FROM Publication WHERE ID = 1")[0];
                // The book's Xml lists its items as publication ID and title. Item 2 is the book's
                // own imported item, and item 6 gets a changed title because its kind could not be
                // brought over.
                Assert.Equal(new[] { "2|Import of Smith Family", "3|Intro", "4|John's hourglass", "5|FGS", "6|Kin (missing)" },
                    System.Xml.Linq.XElement.Parse(book).Elements("Item").Select(i => i.Attribute("PublicationID").Value + "|" + i.Attribute("Name").Value));
                Assert.Contains("<RichText>{\\rtf1 Hello}</RichText>", tree.Rows("SELECT Xml FROM Publication WHERE ID = 3")[0]);
                Assert.Contains("<PersonID>1</PersonID>", tree.Rows("SELECT Xml FROM Publication WHERE ID = 4")[0]);
                Assert.Contains("<RootPersonName>Robert /Smith/</RootPersonName>", tree.Rows("SELECT Xml FROM Publication WHERE ID = 5")[0]);
                Assert.Contains("The kinshipChart item \"Kin\" about John Smith could not be imported.", tree.Rows("SELECT Xml FROM Publication WHERE ID = 6")[0]);
            }
        }

        [Fact]
        public void ImportOfAnFtwFileBringsItsBooks()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, tree.Import(FtwImportTests.FamilyFtw(tree.Folder, books: true)));

                Assert.Equal(Publications, tree.Rows("SELECT ID, Name, Category, Type FROM Publication"));
            }
        }

        [Fact]
        public void BooksImportedIntoATreeThatHasThemTakeNumberedNames()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, tree.Import(FtwImportTests.FamilyFtw(tree.Folder, books: true)));

                Assert.Equal(0, Program.Main(new[] { "import-books", tree.Tree, WithBooks(tree) }));

                // The tree already holds the first book's name and that name with the suffix 2,
                // yet the new book takes the suffix 1, and so do its imported item and its first
                // item. IDs 10 to 12 follow the nine rows already there.
                Assert.Equal(new[] { "Smith Family 1", "Smith Family (imported) 1", "Introduction 1" },
                    tree.Rows("SELECT Name FROM Publication WHERE ID BETWEEN 10 AND 12"));
            }
        }

        [Theory]
        [InlineData(BOOKITEMTYPE.descendantChart, 3, "Decendant")]
        [InlineData(BOOKITEMTYPE.genealogyPageRegisterStyle, 2, "Descendant")]
        [InlineData(BOOKITEMTYPE.placeHolder, 2, "Placeholder")]
        [InlineData(BOOKITEMTYPE.descendantOutlineChartNumber, 2, "TextItem")]
        public void EachItemKindBecomesItsReportOrAMissingItemWithoutAPerson(BOOKITEMTYPE kind, int category, string type)
        {
            var storage = DbProviderFactory.Default.CreateStorageProvider(":memory:");
            storage.Create();
            IFtmDatabaseNext database = DbProviderFactory.Default.CreateDataProvider(storage, true);
            var item = new FtwBookItem { bookItemType = kind, name = "Item", title = "Item" };

            // No person is passed, so only the mapping from item kind to Category and Type is
            // checked; the expected values match the helper's strings letter for letter.
            IDbPublication publication = new FTWBooksHelper(database, false).CreateDbPublication(null, item, new FTM.Charting.Shared.Models.BookItemProperties(), null);

            Assert.Equal(category + "|" + type, publication.Category + "|" + publication.Type);
            storage.Close();
        }
    }
}
