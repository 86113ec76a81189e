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
        }

        public IFtmDatabaseNext NextDB { get; }
    }
}
