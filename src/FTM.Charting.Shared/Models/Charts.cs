using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using MyFamily.Shared.Interfaces;

namespace FTM.Charting.Shared.Models
{
    public enum ChartReportType
    {
        HourGlass,
        FourGeneration,
        AvoSiraDescendant,
        Origin,
        Decendant,
        AhnentafelList,
        Genealogy,
    }

    public enum ChartLayoutTypes
    {
        Standard,
        Classic,
    }

    /// <summary>What a chart shows, and from whom.</summary>
    public class ChartState
    {
        [XmlIgnore]
        public PersonID PersonID { get; set; }

        /// <summary>The person's ID as it is kept in the XML (the enum has names only for its special values).</summary>
        [XmlElement("PersonID")]
        public int PersonIDValue
        {
            get => (int)PersonID;
            set => PersonID = (PersonID)value;
        }
    }

    /// <summary>The options of a chart.</summary>
    public class BaseChartOptions
    {
        private static readonly ChartReportType[] Charts =
            { ChartReportType.HourGlass, ChartReportType.FourGeneration, ChartReportType.AvoSiraDescendant, ChartReportType.Origin, ChartReportType.Decendant };

        public ChartReportType ChartReportType { get; set; }
        public ChartLayoutTypes Layout { get; set; }
        public string ChartTitle { get; set; }
        public ChartState ChartState { get; set; } = new ChartState();
        public bool IncludeEmptyNodes { get; set; } = true;
        /// <summary>Whether the chart is kept only as part of a book, not as a publication of its own.</summary>
        public bool SuppressPublication { get; set; }
        /// <summary>The number of the chart's first page in its book; 0 when it is not in a book.</summary>
        public int StartingPageNumber { get; set; }

        /// <summary>The options of a chart of that type; null for a type that is a report, not a chart.</summary>
        public static BaseChartOptions GenerateChartOptions(ChartReportType chartType, bool suppressPublication) =>
            Charts.Contains(chartType) ? new BaseChartOptions { ChartReportType = chartType, SuppressPublication = suppressPublication } : null;

        public static void PrepareChartForBookBuilding(BaseChartOptions options, int startingPageNumber)
        {
            options.StartingPageNumber = startingPageNumber;
        }

        /// <summary>The publication of the chart, its options kept as XML to draw it when it is opened.</summary>
        public static PublicationData GenerateNonRenderedChartPublicationData(BaseChartOptions options, string itemName)
        {
            var xml = new StringWriter();
            new XmlSerializer(typeof(BaseChartOptions)).Serialize(xml, options);
            var chart = XElement.Parse(xml.ToString());
            chart.SetAttributeValue("ItemName", itemName);
            return new PublicationData { Category = PublicationCategory.Chart, Type = options.ChartReportType.ToString(), Xml = chart.ToString() };
        }
    }

    public class BookProperties
    {
        public string Author { get; set; }
        public string BookTitle { get; set; }
    }

    public class BookItemProperties
    {
        public string ItemName { get; set; }
    }

    /// <summary>A book as it is kept: its properties and its items by publication ID.</summary>
    public class PersistableBook
    {
        private readonly BookProperties _properties;

        public PersistableBook(BookProperties properties)
        {
            _properties = properties;
        }

        public string Title { get; set; }
        public Dictionary<int, BookItemProperties> SavedItems { get; } = new Dictionary<int, BookItemProperties>();

        public string GetXml() =>
            new XElement("Book", new XAttribute("Title", Title ?? ""), new XAttribute("BookTitle", _properties.BookTitle ?? ""),
                new XAttribute("Author", _properties.Author ?? ""),
                SavedItems.Select(item => new XElement("Item", new XAttribute("PublicationID", item.Key), new XAttribute("Name", item.Value.ItemName ?? ""))))
            .ToString();
    }
}
