using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FTM.Tests
{
    /// <summary>A folder for one test's files, and the queries a test reads a tree with.</summary>
    public sealed class TreeFile : IDisposable
    {
        public TreeFile()
        {
            // A new GUID folder for each instance, so tests never see each other's files.
            Folder = Path.Combine(Path.GetTempPath(), "ftm-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; }
        public string Tree => Path.Combine(Folder, "tree.ftm");
        /// <summary>
        /// The import writes its log next to the tree under this name.
        /// </summary>
        public string Log => Path.Combine(Folder, "tree.import.log");

        /// <summary>Writes a GEDCOM file (lines joined with CR LF) in the given encoding and returns its path.</summary>
        public string Gedcom(string name, Encoding encoding, params string[] lines)
        {
            string path = Path.Combine(Folder, name);
            // Lines are joined with CR LF, and the last line also ends with CR LF.
            File.WriteAllBytes(path, encoding.GetBytes(string.Join("\r\n", lines) + "\r\n"));
            return path;
        }

        /// <summary>
        /// UTF-8 with no byte order mark, so the file starts with "0 HEAD".
        /// </summary>
        public string Gedcom(string name, params string[] lines) => Gedcom(name, new UTF8Encoding(false), lines);

        /// <summary>Runs "ftm import tree.ftm file" and returns its exit code.</summary>
        public int Import(string file) => Program.Main(new[] { "import", Tree, file });

        /// <summary>Runs "ftm export tree.ftm file [options]" and returns its exit code.</summary>
        public int Export(string file, params string[] options) => Program.Main(new[] { "export", Tree, file }.Concat(options).ToArray());

        /// <summary>Runs the command with the console's output and errors caught; gives what it wrote.</summary>
        public static string Run(Func<int> command, out int exitCode)
        {
            var output = new StringWriter();
            // Console.Out and Console.Error are shared by the whole process. They are put back in
            // finally even when the command throws.
            TextWriter stdout = Console.Out, stderr = Console.Error;
            Console.SetOut(output);
            Console.SetError(output);
            try
            {
                exitCode = command();
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
            return output.ToString();
        }

        /// <summary>Runs a statement on the tree.</summary>
        public void Execute(string sql) => Rows(sql);

        /// <summary>The rows of a query on the tree, each as its columns joined with "|".</summary>
        public List<string> Rows(string sql)
        {
            var rows = new List<string>();
            // A new connection for each query, closed before returning, so no handle on the tree
            // stays open while the program runs.
            using (var connection = new SQLiteConnection("Data Source=" + Tree))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        // A null value joins as an empty string, so a null middle column reads
                        // "1||65536".
                        rows.Add(string.Join("|", values));
                    }
                }
            }
            return rows;
        }

        public void Dispose()
        {
            // Pooled connections can still hold the tree file. They are released first so the
            // folder can be deleted.
            SQLiteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }
}
