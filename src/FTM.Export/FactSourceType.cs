namespace FTM.Export
{
    /// <summary>
    /// Provides enumeration for the owner type of a fact.
    /// </summary>
    internal enum FactSourceType
    {
        /// <summary>
        /// Person
        /// </summary>
        Person,

        /// <summary>
        /// Relationship
        /// </summary>
        Relationship
    }
}
