/*
 * Checks two things: that source-image turns a citation's record id into the address of that
 * record's image file, and that sync-download fetches a cited record's image only when a setting
 * allows it. The constructor copies one photo into a folder as the images of records 1001 and 1002
 * of database 7884. It then points the process-wide RecordImagesAddress setting at that folder.
 * Dispose restores that setting and turns the download permission back off, so a test never sees
 * another test's settings. The tests run Program.Main with command-line arguments and read the
 * printed output or the tree's database.
 */
using System;
using System.IO;
using FTM.Shared;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FTM.Tests
{
    /// <summary>The images of the online records that synced citations cite, from the record images of the stand-in services.</summary>
    public sealed class SourceImageTests : IDisposable
    {
        private readonly TreeFile _images = new TreeFile();
        /// <summary>
        /// Saved so that Dispose can put back the process-wide value that the constructor
        /// overwrites.
        /// </summary>
        private readonly Uri _address = Settings.Default.RecordImagesAddress;

        public SourceImageTests()
        {
            // the images of records 1001 and 1002 of database 7884
            Directory.CreateDirectory(Path.Combine(_images.Folder, "7884"));
            foreach (string record in new[] { "1001", "1002" })
                File.Copy(Path.Combine("Data", "photo.jpg"), Path.Combine(_images.Folder, "7884", record + ".jpg"));
            // The trailing separator marks the address as a folder rather than a file.
            Settings.Default.RecordImagesAddress = new Uri(_images.Folder + Path.DirectorySeparatorChar);
        }

        public void Dispose()
        {
            Settings.Default.RecordImagesAddress = _address;
            // Reset here even though only one test turns it on, because the setting outlives each
            // test instance.
            Settings.Default.SyncCanDownloadVeldaniaCitationMedia = false;
            _images.Dispose();
        }

        /// <summary>The download of Data/download.json whose birth citation cites record 1001 of database 7884, new online.</summary>
        private static string DownloadCitingARecord(TreeFile tree)
        {
            string path = SyncDownloadTests.Download(tree);
            JObject download = JObject.Parse(File.ReadAllText(path));
            // The first citation of the first person. These fields make it cite record 1001 of
            // database 7884 as a newly added citation.
            JObject citation = (JObject)download["tree"]["people"][0]["citations"][0];
            citation["databaseId"] = "7884";
            citation["recordId"] = "1001";
            citation["operation"] = "Add";
            File.WriteAllText(path, download.ToString());
            return path;
        }

        [Fact]
        public void SourceImageGivesTheAddressOfEachRecordImageThatIsThere()
        {
            using (var tree = new TreeFile())
            {
                Assert.Equal(0, Program.Main(new[] { "sync-download", tree.Tree, SyncDownloadTests.Download(tree) }));

                string one = TreeFile.Run(() => Program.Main(new[] { "source-image", tree.Tree, "1,7884::1001" }), out int exitCode);
                string three = TreeFile.Run(() => Program.Main(new[] { "source-image", tree.Tree, "1,7884::1001", "1,7884::1002", "1,7884::1003" }), out exitCode);

                // The expected address is the record image's absolute file URI, built the same way
                // for both records.
                string image = new Uri(Path.Combine(_images.Folder, "7884", "1001.jpg")).AbsoluteUri;
                Assert.Equal($"1,7884::1001: {image}", one.Trim());
                // Record 1003 has no file in the folder, so its line ends with an empty address
                // after the colon, and the output still has one line per id asked for.
                Assert.Equal(new[] { $"1,7884::1001: {image}", $"1,7884::1002: {image.Replace("1001", "1002")}", "1,7884::1003: " },
                    three.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        [Fact]
        public void DownloadFetchesTheImagesOfCitedRecordsOnlyWhereTheAccountMay()
        {
            using (var tree = new TreeFile())
            using (var allowed = new TreeFile())
            {
                Assert.Equal(0, Program.Main(new[] { "sync-download", tree.Tree, DownloadCitingARecord(tree) }));
                // Without the permission, the only stored media file is the download's own
                // picture.
                Assert.Equal(new[] { "1" }, tree.Rows("SELECT COUNT(*) FROM MediaFile"));

                Settings.Default.SyncCanDownloadVeldaniaCitationMedia = true;
                // The second tree differs from the first only by this setting.
                Assert.Equal(0, Program.Main(new[] { "sync-download", allowed.Tree, DownloadCitingARecord(allowed) }));

                // The record image is stored under the master source's title and linked through
                // MediaLink to the cited source, the one with page "p. 12".
                Assert.Equal(new[] { @"~\Massachusetts Birth Records.jpg|1,7884::1001|p. 12" },
                    allowed.Rows("SELECT m.FileName, m.PID, s.PageNumber FROM MediaFile m JOIN MediaLink l ON l.MediaFileID = m.ID " +
                                 "JOIN Source s ON s.ID = l.LinkID AND l.LinkTableID = 7"));
                Assert.True(File.Exists(Path.Combine(allowed.Folder, "tree Media", "Massachusetts Birth Records.jpg")));
            }
        }
    }
}
