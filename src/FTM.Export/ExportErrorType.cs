namespace FTM.Export
{
    /// <summary>
    /// Provides enumeration for error type in export process.
    /// </summary>
    public enum ExportErrorType
    {
        /// <summary>
        /// No exception
        /// </summary>
        None = 0,

        /// <summary>
        /// No exception
        /// </summary>
        NoError = None,

        /// <summary>
        /// Unknown error
        /// </summary>
        Unknown,

        /// <summary>
        /// Not enough disk space during data export.
        /// </summary>
        NotEnoughDiskSpace
    }
}
