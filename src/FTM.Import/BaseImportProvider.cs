namespace FTM.Import
{
    /// <summary>The path characters the import providers build file names with.</summary>
    public static class BaseImportProvider
    {
        public const char DriveColonChar = ':';
        public const string BackslashString = "\\";
    }
}
