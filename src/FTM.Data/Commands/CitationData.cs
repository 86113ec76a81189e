using System;

namespace FTM.Data.Commands
{
    /// <summary>What a citation being made says: where in the source, its web address, its text.</summary>
    public class CitationData
    {
        public string Location { get; set; }
        public string Url { get; set; }
        public CitationInfo Info { get; set; }
        public string CitationText { get; set; }
    }

    [Flags]
    public enum CitationInfo
    {
        None = 0,
        HasUrl = 0x01,
        HasText = 0x02,
    }
}
