namespace FTM.Import
{
    /// <summary>
    /// Encoding
    /// </summary>
    public enum GedcomCharSet
    {
        /// <summary>
        /// 0
        /// </summary>
        Ansel,

        /// <summary>
        /// 1
        /// </summary>
        Ansi,

        /// <summary>
        /// ASCII
        /// </summary>
        Ascii,

        /// <summary>
        /// UTF-8
        /// </summary>
        Utf8
    }
}
