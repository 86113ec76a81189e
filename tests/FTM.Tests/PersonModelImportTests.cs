/*
 * Import tests for JSON files holding persons, relationships, sources and media, which the
 * importer maps to tree rows, merging people already in the tree. Json writes the text, given with
 * single quotes, to people.json in the tree's folder after JObject.Parse and ToString turn it into
 * standard JSON. Counts reads eight table counts as one row, so a repeat import can be shown to
 * add nothing. One test calls PM3toFtmMerge directly on an in-memory database to show what a
 * CommandDescriptionBehaviorScope changes.
 */
using System;
using System.IO;
using FTM.Data.CommandDescription;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Merge;
using FTM.UI.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FTM.Tests
{
    public class PersonModelImportTests
    {
        /// <summary>Two families over two generations, a source cited from a birth, and a picture.</summary>
        private const string Families = @"{
            'persons': [
                { 'id': 'p1', 'names': ['John /Smith/'], 'gender': 'http://gedcomx.org/Male', 'media': ['m1'],
                  'facts': [ { 'type': 'http://gedcomx.org/Birth', 'date': '12 Jan 1900', 'place': 'Boston, Massachusetts',
                               'citations': [ { 'source': 's1', 'page': 'p. 12' } ] },
                             { 'type': 'Hobby', 'value': 'Fishing' } ] },
                { 'id': 'p2', 'names': ['Mary /Jones/'], 'gender': 'Female' },
                { 'id': 'p3', 'names': ['Robert /Smith/'], 'gender': 'Male', 'facts': [ { 'type': 'Birth', 'date': '1925' } ] },
                { 'id': 'p4', 'names': ['Ann /Lee/'], 'gender': 'Female' },
                { 'id': 'p5', 'names': ['Tom /Smith/'], 'gender': 'Male' } ],
            'relationships': [
                { 'type': 'Couple', 'person1': 'p2', 'person2': 'p1', 'facts': [ { 'type': 'Marriage', 'date': '10 Jun 1924' } ] },
                { 'type': 'ParentChild', 'person1': 'p1', 'person2': 'p3' }, { 'type': 'ParentChild', 'person1': 'p2', 'person2': 'p3' },
                { 'type': 'Couple', 'person1': 'p4', 'person2': 'p3' },
                { 'type': 'ParentChild', 'person1': 'p3', 'person2': 'p5' }, { 'type': 'ParentChild', 'person1': 'p4', 'person2': 'p5' } ],
            'sources': [ { 'id': 's1', 'title': 'Massachusetts Birth Records', 'author': 'State Archives' } ],
            'media': [ { 'id': 'm1', 'file': 'photo.jpg', 'caption': 'John in 1920' } ]
        }";

        private static string Json(TreeFile tree, string json)
        {
            string path = Path.Combine(tree.Folder, "people.json");
            // Newtonsoft accepts the single-quoted text and writes it back with double quotes, so
            // the importer reads standard JSON.
            File.WriteAllText(path, JObject.Parse(json).ToString());
            return path;
        }

        /// <summary>
        /// One row of counts, so the whole state compares as one string such as 5|14|2|2|1|1|1|1.
        /// </summary>
        private const string Counts = "SELECT (SELECT COUNT(*) FROM Person), (SELECT COUNT(*) FROM Fact), (SELECT COUNT(*) FROM Relationship), " +
                                      "(SELECT COUNT(*) FROM ChildRelationship), (SELECT COUNT(*) FROM MasterSource), (SELECT COUNT(*) FROM Source), " +
                                      "(SELECT COUNT(*) FROM SourceLink), (SELECT COUNT(*) FROM MediaLink)";

        [Fact]
        public void ImportMakesTreeWithTheFileRecordsAndAgainAddsNoDuplicates()
        {
            using (var tree = new TreeFile())
            {
                string file = Json(tree, Families);

                Assert.Equal(0, tree.Import(file));

                // Gender given as a URI or as a bare word maps the same way: 0 for Male, 1 for
                // Female.
                Assert.Equal(new[] { "1|John /Smith/|0", "2|Mary /Jones/|1", "3|Robert /Smith/|0", "4|Ann /Lee/|1", "5|Tom /Smith/|0" },
                    tree.Rows("SELECT p.ID, f.Text, p.Sex FROM Person p JOIN Fact f ON f.ID = p.NameFactID"));
                // Both couples have Nature 11; only the first, which has a marriage fact, gets
                // Status 1. The file names p2 and p4 as person1, yet Person1ID holds the lower
                // IDs, 1 and 3.
                Assert.Equal(new[] { "1|2|11|1", "3|4|11|0" }, tree.Rows("SELECT Person1ID, Person2ID, Nature, Status FROM Relationship"));
                // Each child links to its parents' couple, Robert (3) to the first and Tom (5) to
                // the second; the two ParentChild entries per child give one row.
                Assert.Equal(new[] { "3|1", "5|2" }, tree.Rows("SELECT PersonID, RelationshipID FROM ChildRelationship"));
                // Names (type 1) and type 48 are left out. LinkTableID tells person facts (1) from
                // couple facts (2), so the marriage sits on relationship 1. 'Hobby' has no
                // built-in type and becomes custom type 1001 with its value as text.
                Assert.Equal(new[] { "1|1|2|12 JAN 1900|Boston, Massachusetts|", "1|1|1001|||Fishing", "2|1|4|10 JUN 1924||" },
                    tree.Rows("SELECT f.LinkTableID, f.LinkID, f.FactTypeID, f.Date, p.Name, f.Text FROM Fact f LEFT JOIN Place p ON p.ID = f.PlaceID " +
                              "WHERE f.FactTypeID NOT IN (1, 48) AND f.LinkID = 1 ORDER BY f.LinkTableID"));
                Assert.Equal(new[] { "Massachusetts Birth Records|State Archives|p. 12|2" },
                    tree.Rows("SELECT m.Title, m.Author, s.PageNumber, f.FactTypeID FROM SourceLink l JOIN Source s ON s.ID = l.SourceID " +
                              "JOIN MasterSource m ON m.ID = s.MasterSourceID JOIN Fact f ON f.ID = l.LinkID"));
                Assert.Equal(new[] { "photo.jpg|John in 1920|1" }, tree.Rows("SELECT m.FileName, m.Caption, l.LinkID FROM MediaFile m JOIN MediaLink l ON l.MediaFileID = m.ID"));
                // The 14 facts include the name and type 48 rows that the query above skips.
                Assert.Equal(new[] { "5|14|2|2|1|1|1|1" }, tree.Rows(Counts));

                // Importing the same file again must find every record already there, so no count
                // changes.
                Assert.Equal(0, tree.Import(file));

                Assert.Equal(new[] { "5|14|2|2|1|1|1|1" }, tree.Rows(Counts));
            }
        }

        [Fact]
        public void MergeTakesOnlyThePersonOfTheSameNameSexAndBirthAndAddsWhatDiffers()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, tree.Import(Json(tree, Families)));

                Assert.Equal(0, tree.Import(Json(tree, @"{
                    'persons': [
                        { 'id': 'a', 'names': ['John /Smith/'], 'gender': 'Male',
                          'facts': [ { 'type': 'Birth', 'date': '12 Jan 1900', 'place': 'Boston, Massachusetts', 'citations': [ { 'source': 's', 'page': 'p. 13' } ] },
                                     { 'type': 'Death', 'date': '1970' } ] },
                        { 'id': 'b', 'names': ['Robert /Smith/'], 'gender': 'Male', 'facts': [ { 'type': 'Birth', 'date': '1926' } ] } ],
                    'sources': [ { 'id': 's', 'title': 'Massachusetts Birth Records', 'author': 'State Archives' } ] }")));

                // John's name, sex and birth match person 1, so his death is added there. Robert's
                // birth year differs (1926 against 1925), so he becomes new person 6 with his own
                // birth.
                Assert.Equal(new[] { "1|3|1970", "6|2|1926" }, tree.Rows("SELECT LinkID, FactTypeID, Date FROM Fact WHERE FactTypeID IN (2, 3) AND Date IN ('1970', '1926') ORDER BY LinkID"));
                // John's birth, fact 3, already cited with p. 12, now also has p. 13; both sit
                // under master source 1, so the source with the same title and author was found
                // rather than added.
                Assert.Equal(new[] { "p. 12|1", "p. 13|1" }, tree.Rows("SELECT s.PageNumber, s.MasterSourceID FROM SourceLink l JOIN Source s ON s.ID = l.SourceID WHERE l.LinkID = 3"));
            }
        }

        [Fact]
        public void WithoutTheMergeBehavioursTheContainerIsAdded()
        {
            var storage = DbProviderFactory.Default.CreateStorageProvider(":memory:");
            storage.Create();
            IFtmDatabaseNext database = DbProviderFactory.Default.CreateDataProvider(storage, true);
            var container = new Container();
            container.Persons.Add(new Ancestry.PersonModel.Person { Id = "p", Names = { "Al /Ek/" }, Facts = { new Ancestry.PersonModel.Fact { Type = "Birth", Date = "1900" } } });

            // The behaviour holds for the two calls inside the using; disposing the scope ends it,
            // so the third call runs without it.
            using (new CommandDescriptionBehaviorScope(CommandDescriptionBehavior.MergeSimilarPeople))
            {
                new PM3toFtmMerge().ImportContainer(database, container);
                new PM3toFtmMerge().ImportContainer(database, container);
            }
            new PM3toFtmMerge().ImportContainer(database, container);

            // Two people after three imports of one container: the two imports under the behaviour
            // end with one person, and the import without it adds another.
            Assert.Equal(2, database.DbPersonManager.ObjectsCount);
            Assert.Equal(3 * 3, database.DbFactManager.ObjectsCount);
            storage.Close();
        }

        [Fact]
        public void MalformedFileFailsAndLeavesNoTree()
        {
            using (var tree = new TreeFile())
            {
                string file = Path.Combine(tree.Folder, "people.json");
                // The JSON stops inside the names array, so parsing fails.
                File.WriteAllText(file, "{ \"persons\": [ { \"id\": \"p1\", \"names\": [");
                TreeFile.Run(() => tree.Import(file), out int exitCode);

                Assert.Equal(1, exitCode);

                // A failed import must not leave a tree file behind.
                Assert.False(File.Exists(tree.Tree));
            }
        }
    }
}
