namespace FTM.Export
{
    /// <summary>
    /// Provides enumerations for gedcom export version.
    /// </summary>
    public enum GedcomVer
    {
        /// <summary>
        /// Gedcom version 5.5.5
        /// </summary>
        v555,

        /// <summary>
        /// Gedcom version 5.5.1
        /// </summary>
        v551,
    }
}
