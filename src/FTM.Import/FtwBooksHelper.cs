/*
 * Turns an imported book and its items into publication records in the database, giving each a
 * name that does not clash with earlier ones. CreateDbPublication is the entry point for one book
 * item: it switches on the item's type and calls one builder, and it falls back to
 * CreateMissingBookItem when no builder produced a publication. Most builders share one pattern.
 * They create a publication, fill a report-options object, serialize it through PersistableReport,
 * name it with GetDbPublicationName, set the Basic attribute and TextItem category, and save it.
 * CreateChart takes its category, type and XML from generated chart data instead. Each instance
 * keeps its own name counter, so all names made through one helper are kept apart from each other.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using FTM.Charting.Shared.Models;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Import.FTW;
using FTM.Shared;
using FTM.UI.PublishModule.Models.PersistableReports;
using FTM.UI.PublishModule.Models.ReportOptions;
using MyFamily.Shared;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared.Interfaces;

namespace FTM.Import
{
    public class FTWBooksHelper
    {
        /// <summary>
        /// Database handle used for every publication lookup, creation and save; set once by the
        /// public constructor.
        /// </summary>
        private FTM.Data.NextDB.IFtmDatabaseNext _db;

        /// <summary>
        /// Name parser, created on the first call to CreateMissingBookItem and then reused, so its
        /// failure handler is attached only once per helper.
        /// </summary>
        private MyFamily.Shared.NameAuthority       auth;
        /// <summary>
        /// Maps a lowercased, trimmed base name to the highest number suffix handed out for it so
        /// far (1 when the name has been used once without a suffix). Names that received a suffix
        /// are not added as keys themselves.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, int> _pubNames;
        /// <summary>
        /// When true, GetDbPublicationName also checks the database for existing publications with
        /// the same name, not just names issued by this helper.
        /// </summary>
        private bool _isImportBooksOnly;
        /// <summary>
        /// Set by auth_ParseFailure while a name is being parsed; CreateMissingBookItem resets it
        /// before parsing and reads it afterwards.
        /// </summary>
        private bool _nameParseFailed;

        /// <summary>
        /// Hidden so a helper cannot exist without a database and the books-only flag.
        /// </summary>
        private FTWBooksHelper()
        {
        }

        public FTWBooksHelper(FTM.Data.NextDB.IFtmDatabaseNext db, bool isImportBooksOnly)
        {
            _db = db;
            _pubNames = new System.Collections.Generic.Dictionary<string, int>();
            _isImportBooksOnly = isImportBooksOnly;
        }

        /// <summary>
        /// Only a ReadFailure sets the flag; parse errors with any other reason are ignored, and
        /// the parsed name is still used.
        /// </summary>
        private void auth_ParseFailure(object sender, MyFamily.Shared.NameParseEventArgs e)
        {
            if (e.Error.Reason == MyFamily.Shared.NameParseErrorType.ReadFailure)
            {
                _nameParseFailed = true;
            }
        }

        /// <summary>
        /// Returns origName, or origName with " N" appended, so that no name is handed out twice by
        /// this helper. origName must not be null, since ToLower would throw. Case and surrounding
        /// spaces are ignored when comparing, but the returned text keeps the caller's original
        /// form. Example: calling it three times with "Family" returns "Family", then "Family 2",
        /// then "Family 3". Each call bumps the counter stored under the key "family".
        /// </summary>
        public string GetDbPublicationName(string origName)
        {
            string orig2 = origName;
            string retName = origName;
            string k1 = origName.ToLower().Trim();
            int oldcount;
            int count2 = 0;
            // When the key is missing, TryGetValue sets oldcount to 0, which the database branch
            // below relies on to start suffixing at 1.
            bool found = _pubNames.TryGetValue(k1, out oldcount);
            // Keeps raising the suffix while the suffixed name is itself a key. Example: if
            // "Family 2" was earlier passed in as a base name and the counter for "family" is 1,
            // the loop skips to "Family 3".
            while (found)
            {
                count2 = ++oldcount;
                retName = orig2 + " " + oldcount;
                found = _pubNames.ContainsKey(retName.ToLower().Trim());
            }
            // A name already seen in this session gets only the counter update; the database is
            // not consulted on this path.
            if (count2 > 0)
            {
                _pubNames[k1] = count2;
            }
            else
            {
                // First sighting of the name in this session. Example: if the database already
                // holds "Family" and "Family 1", the loop yields "Family 1" and then "Family 2",
                // and stores 2 under "family". The database lookups use the untrimmed,
                // original-case text.
                if (_isImportBooksOnly)
                {
                    int? pId = _db.DbPublicationManager.GetPublicationWithName(origName);
                    while (pId != null)
                    {
                        count2 = ++oldcount;
                        retName = orig2 + " " + oldcount;
                        pId = _db.DbPublicationManager.GetPublicationWithName(retName);
                    }
                }
                if (count2 > 0)
                {
                    _pubNames[k1] = count2;
                }
                else
                    _pubNames.Add(k1, 1);
            }
            return retName;
        }

        /// <summary>
        /// Builds the publication record for the book itself, named through the same counter as its
        /// items. Unlike the item builders, it does not call SaveObject, so the returned
        /// publication is not saved here.
        /// </summary>
        public IDbPublication CreateDbBook(FtwBook book)
        {
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            pub.Name = GetDbPublicationName(book.name);
            pub.Category = (int)PublicationCategory.Book;
            pub.Type = FTM.Shared.GlobalStrings.GenealogyBook;
            return pub;
        }

        /// <summary>
        /// Adds a text item whose body is the imported-from-file message, with the book name put in
        /// place of "{0}". The publication name is built with String.Format around the book name
        /// and then passed through GetDbPublicationName like every other name.
        /// </summary>
        public IDbPublication CreateBookWasImportedBookItem(IDbPerson person, FtwBook fb, BookProperties bookProperties)
        {
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            TextItemReportOptions report = new TextItemReportOptions();
            report.RichText = FTM.Shared.GlobalStrings.FTWBookImport_ImportedFromFTWFile;
            report.RichText = report.RichText.Replace("{0}", fb.name);
            report.ReportTitle = fb.name;
            // A null person leaves the report without a root person; every builder below that
            // takes a person follows the same rule.
            if (person != null)
            {
                report.RootPersonId = person.ID;
                report.RootPersonName = person.Name;
            }

            // The options are serialized through this wrapper, and its XML becomes the
            // publication's stored content a few lines below.
            PersistableReport psReport = new PersistableReport(report);

            pub.Name = GetDbPublicationName(String.Format(FTM.Shared.GlobalStrings.FTWBookImport_ImportedIntoFTM2010, fb.name));
            pub.Attributes = (Int32)DbPublicationAttribute.Basic;
            pub.Category = (int)PublicationCategory.TextItem;
            pub.Type = report.ReportTypeName;
            pub.Xml = psReport.GetXml();
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }

        /// <summary>
        /// Stands in for a book item that could not be converted. It saves a text item whose body
        /// names the item type, its title and the root person's parsed name, or GlobalStrings.None
        /// when there is no name or parsing failed.
        /// </summary>
        public IDbPublication CreateMissingBookItem(IDbPerson person, FtwBookItem fbItem, BookItemProperties bookItemProperties)
        {
            if (auth == null)
            {
                auth = new NameAuthority();
                auth.ParseFailure += new EventHandler<NameParseEventArgs>(auth_ParseFailure);
            }
            // Reset for every item so a read failure recorded for an earlier item does not mark
            // this one.
            _nameParseFailed = false;

            IPersonName name2 = null;
            if (person != null && person.Name != null)
            {
                name2 = auth.ParseName(person.Name.ToString());
            }
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            TextItemReportOptions report = new TextItemReportOptions();
            report.RichText = FTM.Shared.GlobalStrings.FTWBookImport_ImportedFromFTWFileFailed;
            // The placeholders are filled with string.Replace rather than String.Format, so any
            // other braces in the text are left untouched. The order is {2} (item type), then {0}
            // (title), then {1} (name).
            report.RichText = report.RichText.Replace("{2}", fbItem.bookItemType.ToString());
            report.RichText = report.RichText.Replace("{0}", fbItem.title);
            report.RichText = report.RichText.Replace("{1}", ((name2 != null) && !_nameParseFailed) ? name2.ToString() : GlobalStrings.None);
            report.ReportTitle = fbItem.title;
            if (person != null)
            {
                report.RootPersonId = person.ID;
                report.RootPersonName = person.Name;
            }

            PersistableReport psReport = new PersistableReport(report);

            // Named from the item's name, while the title above is the item's title; every item
            // builder below draws on the same two fields.
            pub.Name = GetDbPublicationName(fbItem.name);
            pub.Attributes = (Int32)DbPublicationAttribute.Basic;
            pub.Category = (int)PublicationCategory.TextItem;
            pub.Type = report.ReportTypeName;
            pub.Xml = psReport.GetXml();
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }

        /// <summary>
        /// Saves a title page whose rich text comes from the book reader, with "\par" inserted just
        /// before the last closing brace.
        /// </summary>
        public IDbPublication CreateTitlePageReport(IDbPerson person, FtwBookItem fbItem, BookItemProperties bookItemProperties, string rtfText)
        {
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            TitlePageReportOptions report = new TitlePageReportOptions();
            // When rtfText is null or empty, i becomes 0, so nothing is inserted and RichText is
            // set to that null or empty value. When the text has no '}', LastIndexOf gives -1,
            // which also skips the insert.
            int i = string.IsNullOrEmpty(rtfText) ? 0 : rtfText.LastIndexOf("}");
            if (i > 1)
            {
                // The text is inserted at i - 1, one character before the brace. Example: "{ab}"
                // has its last '}' at 3, so the insert goes at 2 and gives "{a\parb}".
                rtfText = rtfText.Insert(i - 1, "\\par");
            }
            report.RichText = rtfText;
            report.ReportTitle = fbItem.title;
            if (person != null)
            {
                report.RootPersonId = person.ID;
                report.RootPersonName = person.Name;
            }

            PersistableReport psReport = new PersistableReport(report);

            pub.Name = GetDbPublicationName(fbItem.name);
            pub.Attributes = (Int32)DbPublicationAttribute.Basic;
            pub.Category = (int)PublicationCategory.TextItem;
            pub.Type = report.ReportTypeName;
            pub.Xml = psReport.GetXml();
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }

        /// <summary>
        /// Index and table of contents items need neither a person nor a title; only default
        /// options are stored, under the item's name.
        /// </summary>
        public IDbPublication CreateIndexReport(FtwBookItem fbItem, BookItemProperties bookItemProperties)
        {
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            IndexReportOptions report = new IndexReportOptions();

            PersistableReport psReport = new PersistableReport(report);

            pub.Name = GetDbPublicationName(fbItem.name);
            pub.Attributes = (Int32)DbPublicationAttribute.Basic;
            pub.Category = (int)PublicationCategory.TextItem;
            pub.Type = report.ReportTypeName;
            pub.Xml = psReport.GetXml();
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }

        public IDbPublication CreateTableOfContentsReport(FtwBookItem fbItem, BookItemProperties bookItemProperties)
        {
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            TableOfContentsReportOptions report = new TableOfContentsReportOptions();

            PersistableReport psReport = new PersistableReport(report);

            pub.Name = GetDbPublicationName(fbItem.name);
            pub.Attributes = (Int32)DbPublicationAttribute.Basic;
            pub.Category = (int)PublicationCategory.TextItem;
            pub.Type = report.ReportTypeName;
            pub.Xml = psReport.GetXml();
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }

        /// <summary>
        /// Descendant report using the NGSQuarterly numbering system; CreateDbPublication uses it
        /// for the register-style genealogy page.
        /// </summary>
        public IDbPublication CreateNGSReport(IDbPerson person, FtwBookItem fbItem, BookItemProperties bookItemProperties)
        {
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            DescendantReportOptions report = new DescendantReportOptions();
            report.NumberingSystem = DescendantNumberingSystem.NGSQuarterly;
            if (person != null)
            {
                report.RootPersonId = person.ID;
                report.RootPersonName = person.Name;
            }

            PersistableReport psReport = new PersistableReport(report);

            pub.Name = GetDbPublicationName(fbItem.name);
            pub.Attributes = (Int32)DbPublicationAttribute.Basic;
            pub.Category = (int)PublicationCategory.TextItem;
            pub.Type = report.ReportTypeName;
            pub.Xml = psReport.GetXml();
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }

        /// <summary>
        /// Timeline report rooted at the person, when one is given.
        /// </summary>
        public IDbPublication CreateTimelineReport(IDbPerson person, FtwBookItem fbItem, BookItemProperties bookItemProperties)
        {
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            TimelineReportOptions report = new TimelineReportOptions();
            if (person != null)
            {
                report.RootPersonId = person.ID;
                report.RootPersonName = person.Name;
            }

            PersistableReport psReport = new PersistableReport(report);

            pub.Name = GetDbPublicationName(fbItem.name);
            pub.Attributes = (Int32)DbPublicationAttribute.Basic;
            pub.Category = (int)PublicationCategory.TextItem;
            pub.Type = report.ReportTypeName;
            pub.Xml = psReport.GetXml();
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }


        /// <summary>
        /// Placeholder reserving a single page (NumberOfPages = 1) in the book.
        /// </summary>
        public IDbPublication CreatePlaceHolderReport(FtwBookItem fbItem, BookItemProperties bookItemProperties)
        {
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            PlaceholderReportOptions report = new PlaceholderReportOptions();
            report.NumberOfPages = 1;

            PersistableReport psReport = new PersistableReport(report);

            pub.Name = GetDbPublicationName(fbItem.name);
            pub.Attributes = (Int32)DbPublicationAttribute.Basic;
            pub.Category = (int)PublicationCategory.TextItem;
            pub.Type = report.ReportTypeName;
            pub.Xml = psReport.GetXml();
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }

        /// <summary>
        /// Generic text page. CreateDbPublication uses it for plain, numbered and blank pages
        /// alike, passing the reader's RTF for the item unchanged.
        /// </summary>
        public IDbPublication CreateTextItemReport(IDbPerson person, FtwBookItem fbItem, BookItemProperties bookItemProperties, string rtfText)
        {
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            TextItemReportOptions report = new TextItemReportOptions();
            report.RichText = rtfText;
            report.ReportTitle = fbItem.title;
            if (person != null)
            {
                report.RootPersonId = person.ID;
                report.RootPersonName = person.Name;
            }

            PersistableReport psReport = new PersistableReport(report);

            pub.Name = GetDbPublicationName(fbItem.name);
            pub.Attributes = (Int32)DbPublicationAttribute.Basic;
            pub.Category = (int)PublicationCategory.TextItem;
            pub.Type = report.ReportTypeName;
            pub.Xml = psReport.GetXml();
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }

        /// <summary>
        /// Family group sheet with IncludeOtherSpouses turned on.
        /// </summary>
        public IDbPublication CreateFamilyGroupSheetReport(IDbPerson person, FtwBookItem fbItem, BookItemProperties bookItemProperties)
        {
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            FamilyGroupSheetReportOptions report = new FamilyGroupSheetReportOptions();
            report.ReportTitle = fbItem.title;
            report.IncludeOtherSpouses = true;
            if (person != null)
            {
                report.RootPersonId = person.ID;
                report.RootPersonName = person.Name;
            }

            PersistableReport psReport = new PersistableReport(report);

            pub.Name = GetDbPublicationName(fbItem.name);
            pub.Attributes = (Int32)DbPublicationAttribute.Basic;
            pub.Category = (int)PublicationCategory.TextItem;
            pub.Type = report.ReportTypeName;
            pub.Xml = psReport.GetXml();
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }

        /// <summary>
        /// Calendar in landscape with 35 on every side; System.Drawing.Printing.Margins counts in
        /// hundredths of an inch, so that is 0.35 inch.
        /// </summary>
        public IDbPublication CreateCalendarReport(IDbPerson person, FtwBookItem fbItem, BookItemProperties bookItemProperties)
        {
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            CalendarReportOptions report = new CalendarReportOptions();
            report.Margins = new Margins(35, 35, 35, 35);
            report.Landscape = true;
            report.ReportTitle = fbItem.title;
            if (person != null)
            {
                report.RootPersonId = person.ID;
                report.RootPersonName = person.Name;
            }

            PersistableReport psReport = new PersistableReport(report);

            pub.Name = GetDbPublicationName(fbItem.name);
            pub.Attributes = (Int32)DbPublicationAttribute.Basic;
            pub.Category = (int)PublicationCategory.TextItem;
            pub.Type = report.ReportTypeName;
            pub.Xml = psReport.GetXml();
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }

        public IDbPublication CreateCustomReport(IDbPerson person, FtwBookItem fbItem, BookItemProperties bookItemProperties)
        {
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            CustomReportOptions report = new CustomReportOptions();
            report.ReportTitle = fbItem.title;
            if (person != null)
            {
                report.RootPersonId = person.ID;
                report.RootPersonName = person.Name;
            }

            PersistableReport psReport = new PersistableReport(report);

            pub.Name = GetDbPublicationName(fbItem.name);
            pub.Attributes = (Int32)DbPublicationAttribute.Basic;
            pub.Category = (int)PublicationCategory.TextItem;
            pub.Type = report.ReportTypeName;
            pub.Xml = psReport.GetXml();
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }

        /// <summary>
        /// Kinship report with ShowCivilCanon turned on; CreateDbPublication uses it for both
        /// kinship pages and cousin charts.
        /// </summary>
        public IDbPublication CreateKinshipReport(IDbPerson person, FtwBookItem fbItem, BookItemProperties bookItemProperties)
        {
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            KinshipReportOptions report = new KinshipReportOptions();
            report.ShowCivilCanon = true;
            report.ReportTitle = fbItem.title;
            if (person != null)
            {
                report.RootPersonId = person.ID;
                report.RootPersonName = person.Name;
            }

            PersistableReport psReport = new PersistableReport(report);

            pub.Name = GetDbPublicationName(fbItem.name);
            pub.Attributes = (Int32)DbPublicationAttribute.Basic;
            pub.Category = (int)PublicationCategory.TextItem;
            pub.Type = report.ReportTypeName;
            pub.Xml = psReport.GetXml();
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }

        public IDbPublication CreateOutlineReport(IDbPerson person, FtwBookItem fbItem, BookItemProperties bookItemProperties)
        {
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            OutlineDescendantReportOptions report = new OutlineDescendantReportOptions();
            report.ReportTitle = fbItem.title;
            if (person != null)
            {
                report.RootPersonId = person.ID;
                report.RootPersonName = person.Name;
            }

            PersistableReport psReport = new PersistableReport(report);

            pub.Name = GetDbPublicationName(fbItem.name);
            pub.Attributes = (Int32)DbPublicationAttribute.Basic;
            pub.Category = (int)PublicationCategory.TextItem;
            pub.Type = report.ReportTypeName;
            pub.Xml = psReport.GetXml();
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }

        /// <summary>
        /// Non-legacy genealogy report with the given chart type; CreateDbPublication does not call
        /// it.
        /// </summary>
        public IDbPublication CreateGenealogyReport(ChartReportType reportType, IDbPerson person, FtwBookItem fbItem, BookItemProperties bookItemProperties)
        {
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            GenealogyReportOptions report = new GenealogyReportOptions();
            report.ChartReportType = reportType;
            report.ReportTitle = fbItem.title;
            if (person != null)
            {
                report.RootPersonId = person.ID;
                report.RootPersonName = person.Name;
            }

            PersistableReport psReport = new PersistableReport(report);

            pub.Name = GetDbPublicationName(fbItem.name);
            pub.Attributes = (Int32)DbPublicationAttribute.Basic;
            pub.Category = (int)PublicationCategory.TextItem;
            pub.Type = report.ReportTypeName;
            pub.Xml = psReport.GetXml();
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }

        /// <summary>
        /// Legacy genealogy report for the given chart type.
        /// </summary>
        public IDbPublication CreateLegacyGenealogyReport(ChartReportType reportType, IDbPerson person, FtwBookItem fbItem, BookItemProperties bookItemProperties)
        {
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();

            // AhnentafelList gets Ahnentafel options; every other type gets register options. For
            // example, the Genealogy type passed for modified Ahnentafel pages ends up with
            // LegacyRegisterReportOptions.
            LegacyGenealogyReportOptions report = reportType != ChartReportType.AhnentafelList ? 
                                                  (new LegacyRegisterReportOptions() as LegacyGenealogyReportOptions) : 
                                                  (new LegacyAhnentafelReportOptions() as LegacyGenealogyReportOptions);

            report.ChartReportType = reportType;
            report.ReportTitle = fbItem.title;
            if (person != null)
            {
                report.RootPersonId = person.ID;
                report.RootPersonName = person.Name;
            }

            PersistableReport psReport = new PersistableReport(report);

            pub.Name = GetDbPublicationName(fbItem.name);
            pub.Attributes = (Int32)DbPublicationAttribute.Basic;
            pub.Category = (int)PublicationCategory.TextItem;
            pub.Type = report.ReportTypeName;
            pub.Xml = psReport.GetXml();
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }

        /// <summary>
        /// Create a chart of the specified type on the specified root person.
        /// </summary>
        public IDbPublication CreateChart(ChartReportType chartType, int startingPageNumber, IDbPerson person, FtwBookItem fbItem, BookItemProperties bookItemProperties)
        {
            // When no options can be generated for the chart type, this returns null, and
            // CreateDbPublication then stores a missing-item entry instead.
            BaseChartOptions chartOpts = BaseChartOptions.GenerateChartOptions(chartType, false);
            if (chartOpts == null)
            {
                return null;
            }
            // Suppresses publication on the options before they are turned into stored chart data
            // below.
            chartOpts.SuppressPublication = true;
            // These four chart types are forced to the Classic layout.
            if (chartOpts.ChartReportType == ChartReportType.HourGlass || chartOpts.ChartReportType == ChartReportType.FourGeneration || chartOpts.ChartReportType == ChartReportType.AvoSiraDescendant || chartOpts.ChartReportType == ChartReportType.Origin)
            {
                chartOpts.Layout = ChartLayoutTypes.Classic;
            }
            // Title and root person are set before PrepareChartForBookBuilding, so that call sees
            // them together with the starting page number.
            chartOpts.ChartTitle = fbItem.title;
            if (person != null)
            {
                chartOpts.ChartState.PersonID = (PersonID)person.ID;
            }
            BaseChartOptions.PrepareChartForBookBuilding(chartOpts, startingPageNumber);
            // Set after PrepareChartForBookBuilding, so hourglass charts end with
            // IncludeEmptyNodes false whatever that call left in place.
            if (chartType == ChartReportType.HourGlass)
            {
                chartOpts.IncludeEmptyNodes = false;
            }
            // bookItemProperties must not be null here, because its ItemName is read. The returned
            // data supplies the category, type and XML for the publication.
            MyFamily.Shared.Interfaces.PublicationData pubData = BaseChartOptions.GenerateNonRenderedChartPublicationData(chartOpts, bookItemProperties.ItemName);
            IDbPublication pub = _db.DbPublicationManager.CreatePublication();
            pub.Attributes = (int)DbPublicationAttribute.Basic;
            pub.Name = GetDbPublicationName(fbItem.name);
            // Unlike the report builders, category and type come from the chart data rather than
            // being fixed to TextItem.
            pub.Category = (int)pubData.Category;
            pub.Type = pubData.Type;
            pub.Xml = pubData.Xml;
            _db.DbPublicationManager.SaveObject(pub);
            return pub;
        }

        /// <summary>
        /// Creates and saves the publication for one book item, chosen by its item type, and always
        /// returns a publication. Text and title pages get their RTF from the book reader; chart
        /// types go through CreateChart with starting page 1.
        /// </summary>
        public IDbPublication CreateDbPublication(BookReader bkreader, FtwBookItem bookItem, BookItemProperties bookItemProperties, IDbPerson indPerson)
        {
            IDbPublication pub = null;
            switch (bookItem.bookItemType)
            {
                case BOOKITEMTYPE.blankPageNumbered:
                case BOOKITEMTYPE.textPage:
                    pub = CreateTextItemReport(indPerson, bookItem, bookItemProperties, bkreader.GetBookItemStyleRTFString(bookItem));
                    break;
                case BOOKITEMTYPE.titlePage:
                    pub = CreateTitlePageReport(indPerson, bookItem, bookItemProperties, bkreader.GetBookItemStyleRTFString(bookItem));
                    break;
                case BOOKITEMTYPE.hourglassChart:
                    pub = CreateChart(ChartReportType.HourGlass, 1, indPerson, bookItem, bookItemProperties);
                    break;
                case BOOKITEMTYPE.originChart:
                    pub = CreateChart(ChartReportType.Origin, 1, indPerson, bookItem, bookItemProperties);
                    break;
                case BOOKITEMTYPE.fourGenerationChart:
                    pub = CreateChart(ChartReportType.FourGeneration, 1, indPerson, bookItem, bookItemProperties);
                    break;
                case BOOKITEMTYPE.descendantChart:
                    pub = CreateChart(ChartReportType.Decendant, 1, indPerson, bookItem, bookItemProperties);
                    break;
                case BOOKITEMTYPE.avoSiraDescendantChart:
                    pub = CreateChart(ChartReportType.AvoSiraDescendant, 1, indPerson, bookItem, bookItemProperties);
                    break;
                case BOOKITEMTYPE.blankPage:
                    pub = CreateTextItemReport(indPerson, bookItem, bookItemProperties, bkreader.GetBookItemStyleRTFString(bookItem));
                    break;
                case BOOKITEMTYPE.textPageNumbered:
                    pub = CreateTextItemReport(indPerson, bookItem, bookItemProperties, bkreader.GetBookItemStyleRTFString(bookItem));
                    break;
                // An outline descendant chart is built as an HourGlass chart.
                case BOOKITEMTYPE.descendantOutlineChart:
                    pub = CreateChart(ChartReportType.HourGlass, 1, indPerson, bookItem, bookItemProperties);
                    break;
                // The plain genealogy page maps to the legacy Ahnentafel list, while the modified
                // Ahnentafel page further down maps to the legacy register options.
                case BOOKITEMTYPE.genealogyPage:
                    pub = CreateLegacyGenealogyReport(ChartReportType.AhnentafelList, indPerson, bookItem, bookItemProperties);
                    break;
                case BOOKITEMTYPE.genealogyPageRegisterStyle:  // preferred register style
                    pub = CreateNGSReport(indPerson, bookItem, bookItemProperties);
                    break;
                case BOOKITEMTYPE.modifiedAhnentafelPage:
                    pub = CreateLegacyGenealogyReport(ChartReportType.Genealogy, indPerson, bookItem, bookItemProperties);
                    break;
                case BOOKITEMTYPE.kinshipPage:
                case BOOKITEMTYPE.cousinChart:
                    pub = CreateKinshipReport(indPerson, bookItem, bookItemProperties);
                    break;
                case BOOKITEMTYPE.familyGroupSheet:
                    pub = CreateFamilyGroupSheetReport(indPerson, bookItem, bookItemProperties);
                    break;
                case BOOKITEMTYPE.outlineLandscape:
                    pub = CreateOutlineReport(indPerson, bookItem, bookItemProperties);
                    break;
                case BOOKITEMTYPE.calendarPage:
                    pub = CreateCalendarReport(indPerson, bookItem, bookItemProperties);
                    break;
                case BOOKITEMTYPE.customPage:
                    pub = CreateCustomReport(indPerson, bookItem, bookItemProperties);
                    break;
                case BOOKITEMTYPE.timeLineReport:
                    pub = CreateTimelineReport(indPerson, bookItem, bookItemProperties);
                    break;
                case BOOKITEMTYPE.placeHolder:
                    pub = CreatePlaceHolderReport(bookItem, bookItemProperties);
                    break;
                case BOOKITEMTYPE.tableOfContents:
                    pub = CreateTableOfContentsReport(bookItem, bookItemProperties);
                    break;
                case BOOKITEMTYPE.index:
                    pub = CreateIndexReport(bookItem, bookItemProperties);
                    break;
                // These two types, and any type not listed here, produce no publication and so
                // fall through to the missing-item path.
                case BOOKITEMTYPE.kinshipChart:
                    break;
                case BOOKITEMTYPE.descendantOutlineChartNumber:
                    break;
            }
            // Reached for unhandled types and for a chart whose options could not be generated.
            // ItemName is rewritten with the Missing format before the placeholder item is created
            // and saved.
            if (pub == null)
            {
                bookItemProperties.ItemName = string.Format(FTM.Shared.GlobalStrings.FTWBookImport_Missing, bookItemProperties.ItemName);
                pub = CreateMissingBookItem(indPerson, bookItem, bookItemProperties);
            }
            return pub;
        }
    }
}
