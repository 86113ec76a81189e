/*
 * Defines one options class per kind of report and turns an options object into XML.
 * PersistableReport keeps the object it is given, and GetXml serializes it with an XmlSerializer
 * built for its runtime class. That way a subclass's own settings, such as RichText,
 * NumberingSystem or Margins, are written beside the shared title and root person.
 */
using System.Drawing.Printing;
using System.IO;
using System.Xml.Serialization;
using FTM.Charting.Shared.Models;
using FTM.UI.PublishModule.Models.ReportOptions;

namespace FTM.UI.PublishModule.Models.ReportOptions
{
    /// <summary>
    /// XmlSerializer writes an enum value by its member name, so renaming Register or NGSQuarterly
    /// changes the stored text.
    /// </summary>
    public enum DescendantNumberingSystem
    {
        Register,
        NGSQuarterly,
    }

    /// <summary>The options of a report, kept as XML.</summary>
    public abstract class ReportOptionsBase
    {
        /// <summary>
        /// Public read-write properties become XML elements named after them; ReportTypeName is
        /// kept out by XmlIgnore.
        /// </summary>
        public string ReportTitle { get; set; }
        public int RootPersonId { get; set; }
        public string RootPersonName { get; set; }

        /// <summary>The name of the kind of report: the class name without "ReportOptions".</summary>
        [XmlIgnore]
        public string ReportTypeName => GetType().Name.Replace("ReportOptions", "");
    }

    public class TextItemReportOptions : ReportOptionsBase
    {
        public string RichText { get; set; }
    }

    public class TitlePageReportOptions : ReportOptionsBase
    {
        public string RichText { get; set; }
    }

    public class IndexReportOptions : ReportOptionsBase { }

    public class TableOfContentsReportOptions : ReportOptionsBase { }

    public class DescendantReportOptions : ReportOptionsBase
    {
        public DescendantNumberingSystem NumberingSystem { get; set; }
    }

    public class TimelineReportOptions : ReportOptionsBase { }

    public class PlaceholderReportOptions : ReportOptionsBase
    {
        public int NumberOfPages { get; set; }
    }

    public class FamilyGroupSheetReportOptions : ReportOptionsBase
    {
        public bool IncludeOtherSpouses { get; set; }
    }

    public class CalendarReportOptions : ReportOptionsBase
    {
        public Margins Margins { get; set; }
        public bool Landscape { get; set; }
    }

    public class CustomReportOptions : ReportOptionsBase { }

    public class KinshipReportOptions : ReportOptionsBase
    {
        public bool ShowCivilCanon { get; set; }
    }

    public class OutlineDescendantReportOptions : ReportOptionsBase { }

    public class GenealogyReportOptions : ReportOptionsBase
    {
        public ChartReportType ChartReportType { get; set; }
    }

    /// <summary>
    /// This class is abstract, so only its subclasses are serialized; for them ReportTypeName gives
    /// "LegacyRegister" or "LegacyAhnentafel".
    /// </summary>
    public abstract class LegacyGenealogyReportOptions : ReportOptionsBase
    {
        public ChartReportType ChartReportType { get; set; }
    }

    public class LegacyRegisterReportOptions : LegacyGenealogyReportOptions { }

    public class LegacyAhnentafelReportOptions : LegacyGenealogyReportOptions { }
}

namespace FTM.UI.PublishModule.Models.PersistableReports
{
    /// <summary>A report as it is kept: its options as XML.</summary>
    public class PersistableReport
    {
        private readonly ReportOptionsBase _options;

        public PersistableReport(ReportOptionsBase options)
        {
            _options = options;
        }

        public string GetXml()
        {
            // StringWriter reports UTF-16, so the XML declaration says encoding="utf-16".
            var xml = new StringWriter();
            // A serializer for ReportOptionsBase would throw on a derived object it was not told
            // about. One built for the runtime type also names the root element after it, for
            // example DescendantReportOptions. A null options object fails here at GetType.
            new XmlSerializer(_options.GetType()).Serialize(xml, _options);
            return xml.ToString();
        }
    }
}
