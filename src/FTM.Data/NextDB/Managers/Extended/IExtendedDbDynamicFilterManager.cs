/*
 * Reads and stores the person IDs a dynamic filter yields, with a result-ready flag.
 */
using System.Collections.Generic;

namespace FTM.Data.NextDB.Managers.Extended
{
    public interface IExtendedDbDynamicFilterManager
    {
        IList<int> GetFilterPersons(int filterId);
        void SetFilterPersons(int filterId, bool resultSetIsReady, IList<int> personIds);
    }
}
