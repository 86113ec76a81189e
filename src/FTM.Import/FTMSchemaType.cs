namespace FTM.Import
{
    /// <summary>
    /// Enumerations for FTM schema type.
    /// </summary>
    enum FTMSchemaType
    { 
        /// <summary>
        /// Individual
        /// </summary>
        INDI,

        /// <summary>
        /// Family
        /// </summary>
        FAM,
    }
}
