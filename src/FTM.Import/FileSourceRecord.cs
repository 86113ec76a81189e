/*
 * Reads the header's SOUR block, which names the program that wrote the file, along with its VERS
 * and NAME lines. It then sets the provider's ImportSource, AppendSpaceOnConc and ChangeTimeInUTC
 * from that program and version. Process stores the program name before ProcessLines runs, so the
 * version parser can fall back to program-specific formats. The version text becomes a decimal
 * whose whole part is kept as majorVer.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using FTM.Shared;

namespace FTM.Import
{
    internal class FileSourceRecord : GedcomRecord
    {
        public string source = "";
        public string version = "";
        public string name = "";
        /// <summary>
        /// Stays 0 when no version could be parsed.
        /// </summary>
        public decimal verNum;
        public int majorVer;

        public void Process(GedcomLine line, GedcomImportProvider provider)
        {
            if ((line.Tag != "SOUR") && (line.Tag != "SOURCE"))
                provider.OnCriticalError();

            // Must be set before ProcessLines, because the VERS fallback branches on it.
            source = line.Text;
            ProcessLines(line, provider);
            switch (source)
            {
                case "FTW":
                    provider.ImportSource = ImportSource.FtmOld;
                    // FTW versions below 12, including a version left at 0 because it was missing
                    // or unparsed, get AppendSpaceOnConc; from 12 up, the provider's value is left
                    // as it was.
                    if ((version != null) && (verNum < 12))
                        provider.AppendSpaceOnConc = true;
                    break;
                case "FTM":
                    provider.ImportSource = ImportSource.FtmOhana;
                    provider.AppendSpaceOnConc = false;
                    break;
                case "FamilyOrigins":
                    provider.ImportSource = ImportSource.FamilyOrigins;
                    provider.AppendSpaceOnConc = true;
                    break;
                case "RootsMagic":
                    provider.ImportSource = ImportSource.RootsMagic;
                    provider.AppendSpaceOnConc = true;
                    break;
                // Sources without a case here leave ImportSource and AppendSpaceOnConc unchanged;
                // PAF, Ancestry.com Family Trees and Reunion set only ImportSource.
                case "PAF":
                    provider.ImportSource = ImportSource.PAF;
                    break;
                case "Ancestry.com Family Trees":
                    provider.ImportSource = ImportSource.AncestryDotComTrees;
                    break;
                case "GEDitCOM":
                    provider.ImportSource = ImportSource.GEDitCOM;
                    provider.AppendSpaceOnConc = true;
                    break;
                case "Reunion":
                    provider.ImportSource = ImportSource.Reunion;
                    break;
            }

            if (source != "FTW")
                provider.ChangeTimeInUTC = false;

            // majorVer keeps the whole part, e.g. 16.2 gives 16.
            if (verNum > 0)
            {
                majorVer = (int)verNum;
            }
        }

        internal override bool ProcessLine(GedcomLine line, GedcomImportProvider provider)
        {
            switch (line.Tag)
            {
                // Text that GetVersionDecimal rejects gets a second try for FTW and Reunion only;
                // other sources keep the raw text with verNum unchanged.
                case "VERSION":
                case "VERS":
                    try
                    {
                        version = line.Text;
                        verNum = GetVersionDecimal(version);
                    }
                    catch (FormatException ex)
                    {
                        if (source == "FTW")
                        {
                            // FTW: parse what lies between the first '(' and the first ')'. The
                            // i++ moves the start past '(' after the test, e.g. Deluxe (10.0)
                            // yields 10.0. Missing or misordered parentheses leave version as the
                            // whole text.
                            int i = line.Text.IndexOf('(');
                            if (i++ >= 0)
                            {
                                int j = line.Text.IndexOf(')');
                                if ((j >= 0) && (j > i))
                                {
                                    version = line.Text.Substring(i, j - i);
                                    try
                                    {
                                        verNum = GetVersionDecimal(version);
                                    }
                                    catch (FormatException e)
                                    {
                                        verNum = 0;
                                    }
                                }
                            }
                        }
                        else if (source == "Reunion")
                        {
                            // Reunion: take the first dotted number, e.g. Version 9.0.2 yields
                            // 9.0.2, which GetVersionDecimal cuts to 9.0; a failed parse sets 0.
                            var regex = new Regex(@"\d+(\.\d+)+");
                            version = regex.Match(line.Text).Value;
                            try
                            {
                                verNum = GetVersionDecimal(version);
                            }
                            catch (FormatException f)
                            {
                                verNum = 0;
                            }
                        }
                    }
                    return true;
                case "NAME":
                    name = line.Text;
                    return true;
                // Accepted and ignored; any other tag returns false as not handled here.
                case "FORM":
                case "DATA":
                case "CORPORATE":
                case "CORP":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Parses with the invariant culture so '.' is always the decimal point. Text from the
        /// second dot on is dropped, e.g. 16.0.1 parses as 16.0, while 12 or 11.5 parse whole.
        /// Unparseable text throws FormatException for ProcessLine to catch.
        /// </summary>
        private decimal GetVersionDecimal(string version)
        {
            string parseString = version;
            int firstDot = version.IndexOf('.');
            int secondDot = version.IndexOf('.', firstDot + 1);
            if (firstDot > -1 && secondDot > -1 && firstDot != secondDot)
            {
                //Converting to decimal on dual dotted strings gives us an error - so fix it
                parseString = version.Substring(0, secondDot);
                
            }
            return Convert.ToDecimal(parseString, CultureInfo.InvariantCulture);
        }
    }
}
