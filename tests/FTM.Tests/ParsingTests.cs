/*
 * Unit tests for the text parsers behind import: dates through DateAuthority and Date, person
 * names through NameAuthority, places through PlaceName and PlaceAuthority, and the ANSEL text
 * encoding of the GEDCOM parser. The date and name parsers report problems through a ParseFailure
 * event, and without a handler a bad date throws instead. DayBeforeMonth is static and shared by
 * every DateAuthority, so a test that changes it restores it.
 */
using System;
using System.Text;
using FTM.Data.Errors;
using FTM.Import.Protocols;
using MyFamily.Shared;
using TaldaTor.Shared;
using TaldaTor.Shared.Interfaces;
using Xunit;

namespace FTM.Tests
{
    public class ParsingTests
    {
        /// <summary>
        /// Parses the text into a low and a high bound, then encodes them back as text, so each
        /// case is checked from input to the stored form.
        /// </summary>
        private static string Parse(string text)
        {
            new DateAuthority().ParseDate(text, out uint? low, out uint? high);
            return Date.CreateInstance(low, high).EncodeDate();
        }

        /// <summary>
        /// Stored forms upper-case keywords and months, put the day before the month, turn ISO
        /// dates into GEDCOM order, and drop INT with its phrase, keeping only the date.
        /// </summary>
        [Theory]
        [InlineData("12 JAN 1900", "12 JAN 1900")]
        [InlineData("Jan 12, 1900", "12 JAN 1900")]
        [InlineData("abt 1850", "ABT 1850")]
        [InlineData("BEF MAR 1900", "BEF MAR 1900")]
        [InlineData("AFT 1900", "AFT 1900")]
        [InlineData("EST 1901", "EST 1901")]
        [InlineData("BET 1900 AND 1910", "BET 1900 AND 1910")]
        [InlineData("FROM 1 MAY 1900 TO 1910", "FROM 1 MAY 1900 TO 1910")]
        [InlineData("1900-01-12", "12 JAN 1900")]
        [InlineData("INT 1900 (about then)", "1900")]
        public void DatesAreReadInTheirGedcomAndCommonForms(string text, string stored)
        {
            Assert.Equal(stored, Parse(text));
        }

        [Fact]
        public void NumericDatesFollowTheDayOrder()
        {
            bool dayBeforeMonth = DateAuthority.DayBeforeMonth;
            try
            {
                // Month first, 03/04/1900 is March 4, giving 4 MAR 1900; day first it is 3 APR
                // 1900.
                DateAuthority.DayBeforeMonth = false;
                Assert.Equal("4 MAR 1900", Parse("03/04/1900"));
                DateAuthority.DayBeforeMonth = true;
                Assert.Equal("3 APR 1900", Parse("03/04/1900"));
            }
            finally
            {
                DateAuthority.DayBeforeMonth = dayBeforeMonth;
            }
        }

        [Theory]
        [InlineData("31 FEB 1900", DateParseErrorType.OutOfRange)]
        [InlineData("45 FOO 1900", DateParseErrorType.Unrecognized)]
        [InlineData("BET 1900", DateParseErrorType.Unrecognized)]
        [InlineData("(sometime)", DateParseErrorType.Unrecognized)]
        public void BadDatesRaiseParseFailureOrThrowWithoutAHandler(string text, DateParseErrorType reason)
        {
            var authority = new DateAuthority();
            // Without a ParseFailure handler the parse throws, and the first ErrorInfo entry names
            // the reason. A day February does not have is OutOfRange; unknown words or a range
            // missing its end are Unrecognized.
            var exception = Assert.Throws<DateParseException>(() => authority.ParseDate(text, out _, out _));
            Assert.Equal(reason, exception.Error.ErrorInfo[0].Reason);

            DateParseError error = null;
            // With a handler attached the same input does not throw; the handler gets an error at
            // Error severity, and both bounds come back null.
            authority.ParseFailure += (sender, e) => error = e.Error;
            authority.ParseDate(text, out uint? low, out uint? high);
            Assert.Equal(DateParseError.SeverityLevel.Error, error.Severity);
            Assert.Null(low);
            Assert.Null(high);
        }

        [Fact]
        public void NamesAreSplitIntoGivenSurnameAndSuffix()
        {
            // Runs of spaces collapse, the part between slashes is the surname, and what follows
            // it is the suffix.
            IPersonName name = new NameAuthority().ParseName("John  Henry /Smith/ Jr.");
            Assert.Equal(("John Henry", "Smith", "Jr."), (name.GivenName, name.FamilyName, name.NameSuffix));
            Assert.Equal("John Henry /Smith/ Jr.", name.Text);
            // Text keeps the slashes; ToString leaves them out.
            Assert.Equal("John Henry Smith Jr.", name.ToString());
            // Without slashes, the last word is taken as the surname.
            Assert.Equal("Smith", new NameAuthority().ParseName("Ann Smith").FamilyName);
        }

        [Fact]
        public void NameParseFailureReportsUnbalancedSlashesAndExtraTitlesAndNicknames()
        {
            var authority = new NameAuthority();
            NameParseError error = null;
            // The handler keeps only the latest error, so each assert sees the one raised by the
            // call just before it.
            authority.ParseFailure += (sender, e) => error = e.Error;

            authority.ParseName("John /Smith");
            Assert.Equal(NameParseErrorType.UnbalancedSlashes, error.Reason);

            IPersonName name = authority.ParseName("Rev. Dr. John /Smith/");
            // Both titles are reported together, and the given name still comes out as John.
            Assert.Equal((NameParseErrorType.MultipleTitles, "Rev. Dr.", "John"), (error.Reason, error.Title, name.GivenName));

            name = authority.ParseName("John \"Jack\" \"Jo\" /Smith/");
            Assert.Equal((NameParseErrorType.MultipleNicknames, "\"Jack\" \"Jo\"", "John"), (error.Reason, error.Nickname, name.GivenName));
        }

        [Fact]
        public void PlacesAreReadFromTheCountryBackAndKeepTheirPosition()
        {
            var place = new PlaceName("Back Bay, Boston, Suffolk, Massachusetts, USA");
            // The last comma part is the country, then Geo1 to Geo4 going back toward the first
            // part.
            Assert.Equal(("USA", "Massachusetts", "Suffolk", "Boston", "Back Bay"), (place.Country, place.Geo1, place.Geo2, place.Geo3, place.Geo4));
            // Parts are trimmed and joined with ', ', and the two numbers follow after '|', the
            // same form Place.Name holds in the export tests.
            Assert.Equal("Oslo, Norway|1|0.5", new PlaceName(" Oslo ,Norway", null, 1f, 0.5f).EncodePlaceName());
            // Text of only a comma and spaces has no part to match, so there is no match.
            Assert.Null(new PlaceAuthority().FindMatch(" , "));
        }

        [Fact]
        public void AnselDecodesDiacriticsBeforeTheirLettersAcrossReads()
        {
            var ansel = new GedcomParser.AnselEncoding();
            // Ten bytes decode to eight characters because in ANSEL a combining-mark byte precedes
            // the letter it joins; GetBytes must give the same ten bytes back.
            byte[] bytes = { (byte)'J', (byte)'o', (byte)'s', 0xE2, (byte)'e', (byte)' ', 0xA1, 0xF0, (byte)'c', 0xC3 };
            Assert.Equal("José Łç©", ansel.GetString(bytes));
            Assert.Equal(bytes, ansel.GetBytes("José Łç©"));

            // A diacritic at the end of one read waits for its letter in the next.
            Decoder decoder = ansel.GetDecoder();
            var chars = new char[10];
            // The reads are bytes 0–3 and then 4–9; the second call writes at count, after the
            // characters the first produced.
            int count = decoder.GetChars(bytes, 0, 4, chars, 0);
            count += decoder.GetChars(bytes, 4, 6, chars, count);
            Assert.Equal("José Łç©", new string(chars, 0, count));
        }
    }
}
