using FTM.Data.DB;
using FTM.Data.DB.SQLite;

namespace FTM.Data.NextDB.Converters
{
    /// <summary>The file version a tree is converted to, as a date number (e.g. 20190708).</summary>
    public class FileConverterTarget
    {
        public FileConverterTarget(int fileVersion)
        {
            FileVersion = fileVersion;
        }

        public int FileVersion { get; }
    }

    /// <summary>Converts a written tree file to the file version of an older program.</summary>
    public class FileConverter
    {
        public FileConverter(int fileVersion)
        {
            Target = new FileConverterTarget(fileVersion);
        }

        public FileConverterTarget Target { get; }

        /// <summary>Marks the tree file with the target version.</summary>
        public void Convert(string treeFile)
        {
            IFtmFileDatabase storage = new SQLiteStorageProvider(treeFile);
            storage.Open();
            try
            {
                using (var command = storage.Connection.CreateCommand())
                {
                    command.CommandText = "DELETE FROM Setting WHERE Name = 'FileVersion'; INSERT INTO Setting (Name, Value) VALUES ('FileVersion', @p0)";
                    command.Parameters.AddWithValue("@p0", Target.FileVersion);
                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                storage.Close();
            }
        }
    }
}
