/*
 * Holds a fixed table of built-in fact types and looks one up by its numeric ID to give its name,
 * short name or abbreviation. Each Entry pairs an ID with a GEDCOM tag, three display texts and
 * the flags of its fact class. The table is built per instance, and Default gives one shared
 * instance. Format only reads the table, so nothing in it changes after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaldaTor.Shared.Interfaces;

namespace MyFamily.Shared
{
    /// <summary>The built-in fact types: their GEDCOM tags, names ("G"), short names ("S") and abbreviations ("A").</summary>
    public class FactTypeFormatInfo
    {
        /// <summary>
        /// Immutable: every property is set once in the constructor, and the constructor is
        /// internal, so only this assembly can create entries.
        /// </summary>
        public class Entry
        {
            /// <summary>
            /// The parameters map one to one onto the properties; no value is checked, so a null
            /// tag or name is kept as given.
            /// </summary>
            internal Entry(int id, string tag, string name, string shortName, string abbreviation, FactTypeInfo factClass)
            {
                ID = id;
                Tag = tag;
                Name = name;
                ShortName = shortName;
                Abbreviation = abbreviation;
                FactClass = factClass;
            }

            /// <summary>
            /// The key Format looks an entry up by; it is unique within the table.
            /// </summary>
            public int ID { get; }
            /// <summary>
            /// A GEDCOM tag; tags starting with an underscore are not standard GEDCOM tags, and the
            /// same tag may appear in more than one entry.
            /// </summary>
            public string Tag { get; }
            public string Name { get; }
            public string ShortName { get; }
            public string Abbreviation { get; }
            public FactTypeInfo FactClass { get; }
        }

        private const FactTypeInfo I = FactTypeInfo.Individual | FactTypeInfo.Standard;
        private const FactTypeInfo M = FactTypeInfo.Marriage | FactTypeInfo.Standard;
        /// <summary>
        /// Ev is added to most entries, but not to NAME, SEX, EMAIL, SSN, AFN and some others.
        /// </summary>
        private const FactTypeInfo Ev = FactTypeInfo.Event | FactTypeInfo.PlaceSystemFact;
        /// <summary>
        /// Every entry in the table includes D.
        /// </summary>
        private const FactTypeInfo D = FactTypeInfo.PureRoleSystemFact;

        /// <summary>
        /// One shared instance; a new FactTypeFormatInfo builds its own copy of the table.
        /// </summary>
        public static FactTypeFormatInfo Default { get; } = new FactTypeFormatInfo();

        /// <summary>
        /// IDs are unique but not contiguous (10, 26, 31 and others are absent), while tags repeat.
        /// REFN is both entry 53, a person fact, and entry 64, a couple fact, so only the ID picks
        /// one entry. In every entry Name and ShortName are the same text. The abbreviation is
        /// mostly the tag without its leading underscore, but _MILI gives MILT and _FSFTID gives
        /// FSID.
        /// </summary>
        public IReadOnlyList<Entry> FactTypes { get; } = new[]
        {
            new Entry(1, "NAME", "Name", "Name", "NAME", I | D),
            new Entry(2, "BIRT", "Birth", "Birth", "BIRT", I | Ev | D),
            new Entry(3, "DEAT", "Death", "Death", "DEAT", I | Ev | D),
            new Entry(4, "MARR", "Marriage", "Marriage", "MARR", M | Ev | D),
            new Entry(5, "ADOP", "Adoption", "Adoption", "ADOP", I | Ev | D),
            new Entry(6, "ANUL", "Annulment", "Annulment", "ANUL", M | Ev | D),
            new Entry(7, "BAPM", "Baptism", "Baptism", "BAPM", I | Ev | D),
            new Entry(8, "BAPL", "Baptism (LDS)", "Baptism (LDS)", "BAPL", I | Ev | D),
            new Entry(9, "BARM", "Bar Mitzvah", "Bar Mitzvah", "BARM", I | Ev | D),
            new Entry(11, "BASM", "Bat Mitzvah", "Bat Mitzvah", "BASM", I | Ev | D),
            new Entry(12, "BLES", "Blessing", "Blessing", "BLES", I | Ev | D),
            new Entry(13, "BURI", "Burial", "Burial", "BURI", I | Ev | D),
            new Entry(14, "CAST", "Caste", "Caste", "CAST", I | Ev | D),
            new Entry(15, "CENS", "Census", "Census", "CENS", I | Ev | D),
            new Entry(16, "CHR", "Christening", "Christening", "CHR", I | Ev | D),
            new Entry(17, "_CIRC", "Circumcision", "Circumcision", "CIRC", I | Ev | D),
            new Entry(18, "CONF", "Confirmation", "Confirmation", "CONF", I | Ev | D),
            new Entry(19, "CONL", "Confirmation (LDS)", "Confirmation (LDS)", "CONL", I | Ev | D),
            new Entry(20, "CREM", "Cremation", "Cremation", "CREM", I | Ev | D),
            new Entry(21, "_DEG", "Degree", "Degree", "DEG", I | Ev | D),
            new Entry(22, "DIV", "Divorce", "Divorce", "DIV", M | Ev | D),
            new Entry(23, "EDUC", "Education", "Education", "EDUC", I | Ev | D),
            new Entry(24, "_ELEC", "Elected", "Elected", "ELEC", I | Ev | D),
            new Entry(25, "EMIG", "Emigration", "Emigration", "EMIG", I | Ev | D),
            new Entry(27, "ENDL", "Endowment (LDS)", "Endowment (LDS)", "ENDL", I | Ev | D),
            new Entry(28, "ENGA", "Engagement", "Engagement", "ENGA", M | Ev | D),
            new Entry(29, "_EXCM", "Excommunication", "Excommunication", "EXCM", I | Ev | D),
            new Entry(30, "FCOM", "First Communion", "First Communion", "FCOM", I | Ev | D),
            new Entry(32, "GRAD", "Graduation", "Graduation", "GRAD", I | Ev | D),
            new Entry(33, "IMMI", "Immigration", "Immigration", "IMMI", I | Ev | D),
            new Entry(34, "_MILI", "Military Service", "Military Service", "MILT", I | Ev | D),
            new Entry(35, "_MISN", "Mission (LDS)", "Mission (LDS)", "MISN", I | Ev | D),
            new Entry(38, "NATU", "Naturalization", "Naturalization", "NATU", I | Ev | D),
            new Entry(39, "ORDN", "Ordination", "Ordination", "ORDN", I | Ev | D),
            new Entry(40, "PROB", "Probate", "Probate", "PROB", I | Ev | D),
            new Entry(41, "PROP", "Property", "Property", "PROP", I | Ev | D),
            new Entry(42, "RETI", "Retirement", "Retirement", "RETI", I | Ev | D),
            new Entry(43, "SLGC", "Sealed to Parents (LDS)", "Sealed to Parents (LDS)", "SLGC", I | Ev | D),
            new Entry(44, "_SEPR", "Separation", "Separation", "SEPR", M | Ev | D),
            new Entry(45, "WILL", "Will", "Will", "WILL", I | Ev | D),
            new Entry(46, "_AKA", "Nickname", "Nickname", "AKA", I | D),
            new Entry(47, "TITL", "Title", "Title", "TITL", I | Ev | D),
            new Entry(48, "SEX", "Sex", "Sex", "SEX", I | D),
            new Entry(49, "ADDR", "Address", "Address", "ADDR", I | Ev | D),
            new Entry(50, "EMAIL", "Email", "Email", "EMAIL", I | D),
            new Entry(51, "WWW", "Web Address", "Web Address", "WWW", I | D),
            new Entry(52, "PHON", "Phone Number", "Phone Number", "PHON", I | D),
            new Entry(53, "REFN", "Reference Number", "Reference Number", "REFN", I | D),
            new Entry(54, "DSCR", "Description", "Description", "DSCR", I | D),
            new Entry(55, "_HEIG", "Height", "Height", "HEIG", I | Ev | D),
            new Entry(56, "_WEIG", "Weight", "Weight", "WEIG", I | Ev | D),
            new Entry(57, "CAUS", "Cause of Death", "Cause of Death", "CAUS", I | D),
            new Entry(58, "_MDCL", "Medical Condition", "Medical Condition", "MDCL", I | Ev | D),
            new Entry(59, "NPFX", "Name Prefix", "Name Prefix", "NPFX", I | D),
            new Entry(60, "NATI", "Nationality", "Nationality", "NATI", I | Ev | D),
            new Entry(61, "OCCU", "Occupation", "Occupation", "OCCU", I | Ev | D),
            new Entry(62, "RELI", "Religion", "Religion", "RELI", I | Ev | D),
            new Entry(64, "REFN", "Reference Number", "Reference Number", "REFN", M | D),
            new Entry(65, "_NAMS", "Namesake", "Namesake", "NAMS", I | D),
            new Entry(66, "CHRA", "Adult Christening", "Adult Christening", "CHRA", I | Ev | D),
            new Entry(67, "RESI", "Residence", "Residence", "RESI", I | Ev | D),
            new Entry(74, "SLGS", "Sealed to Spouse (LDS)", "Sealed to Spouse (LDS)", "SLGS", M | Ev | D),
            new Entry(75, "MARL", "Marriage License", "Marriage License", "MARL", M | Ev | D),
            new Entry(76, "MARC", "Marriage Contract", "Marriage Contract", "MARC", M | Ev | D),
            new Entry(77, "MARB", "Marriage Banns", "Marriage Banns", "MARB", M | Ev | D),
            new Entry(78, "MARS", "Marriage Settlement", "Marriage Settlement", "MARS", M | Ev | D),
            new Entry(81, "DIVF", "Divorce Filed", "Divorce Filed", "DIVF", M | Ev | D),
            new Entry(82, "SSN", "Social Security Number", "Social Security Number", "SSN", I | D),
            new Entry(83, "_FSFTID", "FamilySearch ID", "FamilySearch ID", "FSID", I | D),
            new Entry(85, "AFN", "Ancestral File Number", "Ancestral File Number", "AFN", I | D),
            new Entry(86, "_ARVL", "Arrival", "Arrival", "ARVL", I | Ev | D),
            new Entry(87, "_DPRT", "Departure", "Departure", "DPRT", I | Ev | D),
        };

        /// <summary>"G" gives the name, "S" the short name, "A" the abbreviation of a built-in fact type.</summary>
        public string Format(string format, FactTypeID factType, IFormatProvider provider)
        {
            // A linear scan comparing the enum's numeric value with each ID; for example
            // (FactTypeID)34 finds Military Service.
            Entry entry = FactTypes.FirstOrDefault(e => e.ID == (int)factType);
            // An ID not in the table, such as 10 or 26, gives null rather than an empty string;
            // the provider argument is never used.
            if (entry == null)
                return null;
            // Only "S" and "A" are told apart; the string switch is ordinal and case-sensitive, so
            // "s" falls to the default.
            switch (format)
            {
                case "S":
                    return entry.ShortName;
                case "A":
                    return entry.Abbreviation;
                // Covers "G", null and any other format. Since Name equals ShortName in each
                // entry, "G" and "S" give the same text, for example "Military Service" for 34,
                // while "A" gives "MILT".
                default:
                    return entry.Name;
            }
        }
    }
}
