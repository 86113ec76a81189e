using System.Collections.Generic;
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

        /// <summary>
        /// Marks the tree file with the target version and removes what that version cannot hold: sticky notes
        /// before 20190708; media tags and cropped pictures before 20190614; the originals of edited media
        /// before 2017 (20170505, or from 20170913 on).
        /// </summary>
        public void Convert(string treeFile)
        {
            int version = Target.FileVersion;
            var statements = new List<string> { "DELETE FROM Setting WHERE Name = 'FileVersion'", "INSERT INTO Setting (Name, Value) VALUES ('FileVersion', " + version + ")" };
            if (version < 20190708)
                statements.Add("DELETE FROM StickyNote");
            if (version < 20190614)
            {
                statements.Add("DELETE FROM TagLink WHERE LinkTableID = " + Schema.MediaFile.LinkTableID);
                statements.Add("DELETE FROM Tag WHERE LinkTableID = " + Schema.MediaFile.LinkTableID);
                statements.Add("UPDATE Person SET CropX = NULL, CropY = NULL, CropWidth = NULL, CropHeight = NULL, CropImageWidth = NULL, CropImageHeight = NULL, CropHash = NULL, CropName = NULL");
            }
            if (version != 20170505 && version < 20170913)
                statements.Add("DELETE FROM MediaFileOriginal");

            IFtmFileDatabase storage = new SQLiteStorageProvider(treeFile);
            storage.Open();
            try
            {
                foreach (string statement in statements)
                {
                    using (var command = storage.Connection.CreateCommand())
                    {
                        command.CommandText = statement;
                        command.ExecuteNonQuery();
                    }
                }
            }
            finally
            {
                storage.Close();
            }
        }
    }
}
