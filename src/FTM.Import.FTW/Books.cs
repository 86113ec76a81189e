using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FTM.Import.FTW
{
    /// <summary>The kinds of book items of FTW.</summary>
    public enum BOOKITEMTYPE : byte
    {
        textPage = 1,
        textPageNumbered,
        blankPage,
        blankPageNumbered,
        titlePage,
        hourglassChart,
        originChart,
        fourGenerationChart,
        descendantChart,
        avoSiraDescendantChart,
        descendantOutlineChart,
        descendantOutlineChartNumber,
        genealogyPage,
        genealogyPageRegisterStyle,
        modifiedAhnentafelPage,
        kinshipPage,
        kinshipChart,
        cousinChart,
        familyGroupSheet,
        outlineLandscape,
        calendarPage,
        customPage,
        timeLineReport,
        placeHolder,
        tableOfContents,
        index,
    }

    /// <summary>A book: a named collection of report and chart items.</summary>
    public class FtwBook
    {
        public string name;
        public string author;
        /// <summary>The items by their place in the book.</summary>
        public Dictionary<int, FtwBookItem> items = new Dictionary<int, FtwBookItem>();
    }

    public class FtwBookItem
    {
        public BOOKITEMTYPE bookItemType;
        public string name;
        public string title;
        /// <summary>The individual the item is about.</summary>
        public uint indPrimary;
        internal string rtf;
    }

    /// <summary>Reads the BOOKS stream of an FTW file.</summary>
    public class BookReader
    {
        public BookReader(Db db)
        {
            byte[] data = db.DBGetBitmapData("BOOKS", false);
            if (data == null)
                return;
            var reader = new BinaryReader(new MemoryStream(data));
            books = new Dictionary<int, FtwBook>();
            for (int b = 0, count = reader.ReadUInt16(); b < count; b++)
            {
                var book = new FtwBook { name = Db.ReadString(reader), author = Db.ReadString(reader) };
                for (int i = 0, items = reader.ReadUInt16(); i < items; i++)
                {
                    book.items[i] = new FtwBookItem
                    {
                        bookItemType = (BOOKITEMTYPE)reader.ReadByte(), name = Db.ReadString(reader), title = Db.ReadString(reader),
                        indPrimary = reader.ReadUInt32(), rtf = Db.ReadString(reader),
                    };
                }
                books[b] = book;
            }
        }

        /// <summary>The books by their place in the file; null when the file has none.</summary>
        public Dictionary<int, FtwBook> books;
        public int m_BookCount => books?.Count ?? 0;
        public int totalBookItems => books?.Values.Sum(book => book.items.Count) ?? 0;

        /// <summary>The item's text with its styles, as RTF.</summary>
        public string GetBookItemStyleRTFString(FtwBookItem item) => item.rtf;
    }
}
