namespace FTM.Shared
{
    /// <summary>The IDs of the built-in fact types that the program names apart.</summary>
    public static class KnownFactType
    {
        public const int FamilySearchId = (int)TaldaTor.Shared.Interfaces.FactTypeID.FamilySearchID;
    }
}
