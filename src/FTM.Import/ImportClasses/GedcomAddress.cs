/*
 * Collects a GEDCOM address record from the ADDR line's own text and its part sublines (address
 * lines, city, state, postal code, country). The constructor reads all sublines before doing
 * anything else, and only then, when the owner is a person, stores a single-line rendering from
 * ToString as an Address fact. AddressForNote renders the same fields as labeled lines instead.
 * ProcessLine accepts each part's long and short tag spellings, and returns false for anything
 * else so the caller can deal with it.
 */
using System;
using System.Linq;
using System.Text;
using FTM.Data.DB;
using FTM.Shared;
using TaldaTor.Shared.Interfaces;

namespace FTM.Import
{
    class GedcomAddress : GedcomRecord
    {
        /// <summary>
        /// Null unless the owning object passed to the constructor is an IDbPerson.
        /// </summary>
        public IDbFact AddrFact;
        /// <summary>
        /// Text on the ADDR line itself. When it is non-empty, ToString returns it as is and
        /// ignores the parts.
        /// </summary>
        public string FullAddress;
        public string Address1;
        public string Address2;
        public string Address3;
        public string City;
        public string State;
        public string PostalCode;
        public string Country;

        public GedcomAddress(GedcomLine line, GedcomImportProvider provider, IDbDataObject dbObject)
        {
            if (line.Tag != "ADDR" && line.Tag != "ADDRESS")
                provider.OnCriticalError();

            // An empty value is stored as null, so ToString builds the result from the parts
            // instead.
            FullAddress = String.IsNullOrEmpty(line.Text) ? null : line.Text;
            ProcessLines(line, provider);

            // The fact must be created after ProcessLines; otherwise ToString would see none of
            // the subline parts.
            if (dbObject is IDbPerson)
				AddrFact = provider.DbWrapper.CreateFact((IDbPerson)dbObject, FactTypeID.Address, ToString());
        }

        // Overridden from GedcomRecord
        // 1 ADDR
        // +1 ADR1
        // +1 ADR2
        // +1 CITY
        // +1 STAE
        // +1 POST
        // +1 CTRY
        internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider)
        {
            // A repeated tag overwrites the earlier value. Only the last ADR1, CITY and so on is
            // kept.
            switch (line.Tag)
            {
                case "ADDRESS1":
                case "ADR1":
                    Address1 = line.Text;
                    break;
                case "ADDRESS2":
                case "ADR2":
                    Address2 = line.Text;
                    break;
                case "ADDRESS3":
                case "ADR3":
                    Address3 = line.Text;
                    break;
                case "CITY":
                    City = line.Text;
                    break;
                case "STATE":
                case "STAE":
                    State = line.Text;
                    break;
                case "POSTAL_CODE":
                case "POST":
                    PostalCode = line.Text;
                    break;
                case "COUNTRY":
                case "CTRY":
                    Country = line.Text;
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Build a string with all the address lines appropriately labeled.
        /// This string was traditionally added to an address note.
        /// </summary>
        /// <returns></returns>
        public string AddressForNote()
        {
            StringBuilder skBuff = new StringBuilder();

            skBuff.Append(GlobalStrings.Address);
            // The Address label line is always written, with an empty value when there was no ADDR
            // text.
            skBuff.AppendLine(FullAddress ?? String.Empty);

            if (!String.IsNullOrEmpty(Address1))
            {
                skBuff.Append(GlobalStrings.Address1WithColon);
                skBuff.AppendLine(Address1);
            }

            if (!String.IsNullOrEmpty(Address2))
            {
                skBuff.Append(GlobalStrings.Address2WithColon);
                skBuff.AppendLine(Address2);
            }
            if (!String.IsNullOrEmpty(Address3))
            {
                skBuff.Append(GlobalStrings.Address3WithColon);
                skBuff.AppendLine(Address3);
            }
            if (!String.IsNullOrEmpty(City))
            {
                skBuff.Append(GlobalStrings.CityWithColon);
                skBuff.AppendLine(City);
            }
            if (!String.IsNullOrEmpty(State))
            {
                skBuff.Append(GlobalStrings.StateWithColon);
                skBuff.AppendLine(State);
            }
            if (!String.IsNullOrEmpty(PostalCode))
            {
                skBuff.Append(GlobalStrings.PostalCodeWithColon);
                skBuff.AppendLine(PostalCode);
            }
            if (!String.IsNullOrEmpty(Country))
            {
                skBuff.Append(GlobalStrings.CountryWithColon);
                // Country is written without a line break, so the result has no trailing newline
                // when a country is present.
                skBuff.Append(Country);
            }
            return skBuff.ToString();
        }

        public override string ToString()
        {
            if (!String.IsNullOrEmpty(FullAddress))
                return FullAddress;

            // The first flag makes sure a "/" separator goes only between segments, never before
            // the first one.
            bool first = true;
            StringBuilder bldr = new StringBuilder();
            if (!String.IsNullOrEmpty(Address1))
            {
                if (!first) bldr.Append("/");
                else first = false;
                bldr.Append(Address1);
            }
            if (!String.IsNullOrEmpty(Address2))
            {
                if (!first) bldr.Append("/");
                else first = false;
                bldr.Append(Address2);
            }
            if (!String.IsNullOrEmpty(Address3))
            {
                if (!first) bldr.Append("/");
                else first = false;
                bldr.Append(Address3);
            }
            // City, state and postal code together form one segment, so they share a single "/"
            // before them.
            if (!String.IsNullOrEmpty(City) || !String.IsNullOrEmpty(State) || !String.IsNullOrEmpty(PostalCode))
            {
                if (!first) bldr.Append("/");
                else first = false;
            }
            // Example: Address1 "12 Main St", City "Springfield", State "IL", PostalCode "62701",
            // Country "USA" gives "12 Main St/Springfield, IL 62701/USA".
            if (!String.IsNullOrEmpty(City))
                bldr.Append(City);
            if (!String.IsNullOrEmpty(State))
            {
                if (!String.IsNullOrEmpty(City))
                    bldr.Append(", ");
                bldr.Append(State);
            }
            if (!String.IsNullOrEmpty(PostalCode))
            {
                // The space before the postal code is added only when a city or state comes before
                // it in the same segment.
                if (!String.IsNullOrEmpty(City) || !String.IsNullOrEmpty(State))
                    bldr.Append(" ");
                bldr.Append(PostalCode);
            }
            if (!String.IsNullOrEmpty(Country))
            {
                if (!first) bldr.Append("/");
                else first = false;
                bldr.Append(Country);
            }
            return bldr.ToString();
        }
    }
}
