using FTM.Data.DB;

namespace FTM.Data.NextDB.Managers.Extended
{
    public interface IExtendedDbChildRelationshipManager
    {
        /// <summary>Makes the child relationship the child's preferred one when the child has none.</summary>
        void SetPreferredChildRelationshipIfAbsent(IDbPerson child, IDbChildRelationship childRelationship);
    }
}
