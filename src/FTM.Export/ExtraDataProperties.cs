namespace FTM.Export
{
    /// <summary>
    /// Provides enumerations for FTM database extended data format.
    /// </summary>
    public enum ExtraDataFileFormat
    { 
        /// <summary>
        /// Only XML format extraData, used for FTM2012, ~
        /// </summary>
        XML,

        /// <summary>
        /// Both format extraData(XML and Binary), used for FTM2009, FTM2010
        /// </summary>
        Both
    }

    /// <summary>
    /// Provides enumeration of operation system - ExtraData.
    /// </summary>
    public enum ExtraDataOS
    { 
        /// <summary>
        /// Windows os
        /// </summary>
        Windows,

        /// <summary>
        /// MAC os
        /// </summary>
        Mac
    }

    /// <summary>
    /// Contains the extended properties
    /// </summary>
    public class ExtraDataProperties
    {
        /// <summary>
        /// Extended file format
        /// </summary>
        public ExtraDataFileFormat Format { get; set; }

        /// <summary>
        /// Extended file release FTM version
        /// </summary>
        public string FTMVersion { get; set; }

        /// <summary>
        /// Extended file product OS
        /// </summary>
        public ExtraDataOS FTMOs { get; set; }
    }
}
