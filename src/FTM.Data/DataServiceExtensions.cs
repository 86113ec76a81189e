/*
 * Extension methods on IDataService that assume a DataManager underneath, casting through it to
 * the NextDB person manager.
 */
using FTM.Data.DB;
using MyFamily.Shared.Interfaces;

namespace FTM.Data
{
    public static class DataServiceExtensions
    {
        /// <summary>Removes the person from the tree (DbPersonManager.DeletePerson).</summary>
        public static void DeletePerson(this IDataService dataService, IPerson person) =>
            ((DataManager)dataService).NextDB.DbPersonManager.DeletePerson((IDbPerson)person);
    }
}
