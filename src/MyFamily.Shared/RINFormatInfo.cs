namespace MyFamily.Shared
{
    /// <summary>How automatic reference numbers are made.</summary>
    public static class RINFormatInfo
    {
        /// <summary>The reference number of a person, from its ID ({0}).</summary>
        public const string AutoRINPersonFormat = "P{0}";
    }
}
