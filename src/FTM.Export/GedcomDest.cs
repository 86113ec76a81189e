namespace FTM.Export
{
    /// <summary>
    /// Contains gedcom dest enumerations.
    /// </summary>
    public enum GedcomDest
    {
        /// <summary>
        /// Other
        /// </summary>
        Other,

        /// <summary>
        /// Ftm 2008
        /// </summary>
        Ftm2008,

        /// <summary>
        /// Ftm 2009
        /// </summary>
        Ftm2009,

        /// <summary>
        /// Ftm 2010
        /// </summary>
        Ftm2010,

        /// <summary>
        /// Ftm 2011
        /// </summary>
        Ftm2011,

        /// <summary>
        /// Ftm 2012
        /// </summary>
        Ftm2012,

        /// <summary>
        /// Ftm 2014
        /// </summary>
        Ftm2014,

        /// <summary>
        /// Ancestral Quest
        /// </summary>
        Ancestral,

        /// <summary>
        /// Descendant programs that read note and media records
        /// </summary>
        Descendants,

        /// <summary>
        /// Direct transfer to a program that reads every extension
        /// </summary>
        Direct
    }
}
