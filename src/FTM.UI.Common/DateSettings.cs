namespace FTM.UI.Common.Properties
{
    /// <summary>How dates are entered.</summary>
    public class DateSettings
    {
        public static DateSettings Default { get; } = new DateSettings();

        /// <summary>Whether the user chose the day/month order; if not, an import guesses it from the file's dates.</summary>
        public bool DateInputFormatDefaultSet { get; set; }
    }
}
