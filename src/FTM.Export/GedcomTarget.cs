namespace FTM.Export
{
    /// <summary>
    /// Provides enumeration for gedcom export target.
    /// </summary>
    public enum GedcomTarget
    {
        /// <summary>
        /// GEDCOM 5.5.5 Gedcom Reservation
        /// </summary>
        Standard,

        /// <summary>
        /// GEDCOM 5.5.5 Gedcom Reservation
        /// </summary>
        GedStandard = Standard,

        /// <summary>
        /// FTW -> FTM 2012 Gedcome Upgrade
        /// </summary>
        FTW
    }
}
