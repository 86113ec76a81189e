using System.IO;
using FTM.Data.DB;
using FTM.Data.DB.SQLite;
using FTM.Data.NextDB;
using MyFamily.Shared.Interfaces;

namespace FTM.Data
{
    /// <summary>The data service of one open tree.</summary>
    public class DataManager : IDataService
    {
        public DataManager(IFtmDatabaseNext nextDb)
        {
            NextDB = nextDb;
            PersonProfilesUtil.MediaDirectory = nextDb.MediaDirectory;
        }

        public IFtmDatabaseNext NextDB { get; }

        public IPeople People => NextDB.DbPersonManager;

        public IFacts Facts => NextDB.DbFactManager;

        public IFactTypes FactTypes => NextDB.DbFactTypeManager;

        public int HomePerson => NextDB.DbSettingsManager.HomePerson;

        public string FileName => NextDB.FileName;

        public string MediaDirectory => NextDB.MediaDirectory;

        /// <summary>
        /// The tree opened again, read-only on a connection of its own, for a reader on one thread;
        /// null for a tree that is not in a file.
        /// </summary>
        public IFtmDatabaseNext GetSingleThreadReadonlyFastNextDB()
        {
            if (!File.Exists(NextDB.FileName))
                return null;
            IFtmFileDatabase storage = new SQLiteStorageProvider(NextDB.FileName, true);
            storage.Open();
            return DbProviderFactory.Default.CreateDataProvider(storage, false);
        }
    }
}
