using System;
using System.Linq;
using FTM.Data.DB;
using TaldaTor.Shared;
using TaldaTor.Shared.Interfaces;
using FTM.Shared;

namespace FTM.Import
{
    class GedcomDateTime : GedcomRecord
    {
        public string date;
        public string time = "";

        /// <summary>
        /// Parses a line like:
        ///    1 DATE 23 NOV 2005
        ///      2 TIME 10:35:12
        /// </summary>
        /// <param name="line"></param>
        /// <param name="provider"></param>
        /// <param name="missingErrCode"></param>
        /// <param name="badErrCode"></param>
        /// <returns></returns>
        public DateTime? Process(GedcomLine line, GedcomImportProvider provider,
            GedcomErrCode missingErrCode, GedcomErrCode badErrCode)
        {
            if (line.Tag != "DATE")
                provider.OnCriticalError();

            // Save the date
            date = line.Text;
            // Process all the lines in order to pick up the subtags
            ProcessLines(line, provider);

            if (date == null || date.Length == 0)
                provider.LogError(line.LineNum, missingErrCode);
            else
            {
                try
                {
                    int year, month, day;
                    if (ParseDate(date, out year, out month, out day))
                    {
                        if (time.Length == 8)
                        {
                            int hour, minute, second;
                            if (ParseTime(time, out hour, out minute, out second))
                            {
                                return new DateTime(year, month, day, hour, minute, second);
                            }
                        }
                        else
                        {
                            return new DateTime(year, month, day);
                        }
                    }
                }
                catch
                {
                }
                provider.LogError(line.LineNum, badErrCode, new object[] { date + (time.Length == 0 ? "" : " " + time) });
            }

            return null;
        }

        // Overridden from GedcomRecord
        internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider)
        {
            if (line.Tag != "TIME")
                return false;
            time = line.Text;
            return true;
        }


        /// <summary>
        /// Parses the date portion of a gedcom source line.
        ///
        ///   DATE5.X
        ///   DATE5.1
        ///   DATE5.3
        /// Requirements 1) Input dates should be in the format dd mmm yyyy
        ///				 2) Unqualified dates are assumed to be exact
        /// Phrase					=	"(" AnyText ")"
        /// AnyText					=	Any string of Alphanumeric, space, or punctuation
        /// Date					=	[DateQualifier][Date] |
        ///                             DateRange |
        ///                             DateApprox | DateKeyword Date | DatePhrase
        /// DateRange				=	"BEF" DDateValue |
        ///                             "AFT" DDateValue |
        ///								"BET" DDateValue "AND" DDateValue |
        ///							    "FROM" DDateValue ["TO" DDateValue]
        /// DateKeyword				=		"INT" | "T_PLUS" | "T_MINUS" | "BCE"
        /// DateApprox				=	"ABT" DDateValue |
        ///							    "CAL" DDateValue | "EST" DDateValue
        /// DateQualifier			= "ABT" | "BEF" | "AFT" | "CAL" | "EST"
        /// DateValue				=	[Day] Month Year | Month Year | Year
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static bool ParseDate(string s, out int year, out int month, out int day)
        {
            bool ret = false;

            year = month = day = 0;
            try
            {
                uint? dateUpper, dateLower;
                DateAuthority _dateAuthority = new DateAuthority();
                _dateAuthority.ParseDate(s, out dateUpper, out dateLower);
                Date dateRecord = Date.CreateInstance(dateUpper, dateLower);

                year = dateRecord.Year.Value;
                month = dateRecord.Month.Value;
                day = dateRecord.Day.Value;
                ret = true;
            }
            catch (Exception)
            {
            }
            return ret;
        }


        static private bool ParseTime(string s, out int hour, out int minute, out int second)
        {
            hour = minute = second = 0;
            if (s == null || s.Length < 8)
                return false;
            if (s[0] < '0' || s[0] > '9' || s[1] < '0' || s[1] > '9')
                return false;
            hour = (s[0] - '0') * 10 + (s[1] - '0');
            if (s[3] < '0' || s[3] > '9' || s[4] < '0' || s[4] > '9')
                return false;
            minute = (s[3] - '0') * 10 + (s[4] - '0');
            if (s[6] < '0' || s[6] > '9' || s[7] < '0' || s[7] > '9')
                return false;
            second = (s[6] - '0') * 10 + (s[7] - '0');
            return true;
        }
    }
}
