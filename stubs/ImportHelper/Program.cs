// Stand-in for ImportHelper.exe, the maker's converter of other programs' family files (Family Tree Maker
// before FTW 16, Legacy, TMG, PAF, Generations, backups), which cannot be had. Like it, it is started as
//   ImportHelper "<in>" header.ftmx people.ftmx rels.ftmx
// reads the file through the GEDCOM library bridge (ImExGEDOld.GedCom, whose native library is the stand-in
// stubs/ImExGED) and writes each persona, relationship and data callback as a "::--::"-separated record line of
// the files that XMLImportProvider reads; a file the library cannot read gives an "onex" error line in the header.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ImExGEDOld;

namespace ImportHelper
{
    /// <summary>Writes the library's callbacks as the record lines of the people and relationship files.</summary>
    internal sealed class RecordWriter : IImportGedCom
    {
        private const string Separator = "::--::";
        private readonly List<string> _records = new List<string>(), _relationships = new List<string>();
        private readonly string _header, _people, _rels;
        private int _personas, _data;

        public RecordWriter(string header, string people, string rels)
        {
            _header = header;
            _people = people;
            _rels = rels;
        }

        public static string Record(params object[] words) => string.Join(Separator, words);

        public int GenerateIDs(string sType, int nCount) => 1;

        public bool OnPersona(int nPID, int fAttributes, string sAssertionXML, string sPIDCookie)
        {
            _personas++;
            _records.Add(Record("onp", nPID, fAttributes, sAssertionXML, sPIDCookie));
            return true;
        }

        public bool OnRelationship(int nPID, string sRelationshipType, int nRID, int fRelationshipAttributes, string sRelationshipXML, string sCookie)
        {
            _relationships.Add(Record("onr", nPID, sRelationshipType, nRID, fRelationshipAttributes, sRelationshipXML, sCookie));
            return true;
        }

        public bool OnData(int nID, string sType, string sDataXML, string sCookie)
        {
            _data++;
            _records.Add(Record("ond", nID, sType, sDataXML, sCookie));
            return true;
        }

        public bool OnObject(string pszGUID, string pszName, byte[] data, string pszType, string pszSubType, string pszMetaDataXML) => true;

        public bool OnObjectReference(string pszGUID, int idPersona) => true;

        public bool OnProgress(int nPercentComplete) => true;

        /// <summary>Writes the header with the counts, and the two record files, each closed by its "onc" line.</summary>
        public bool OnCompletion()
        {
            string complete = Record("onc", 1);
            File.WriteAllLines(_header, new[] { Record("onh", _records.Count + _relationships.Count, _personas, _relationships.Count, _data), complete });
            File.WriteAllLines(_people, _records.Concat(new[] { complete }));
            File.WriteAllLines(_rels, _relationships.Concat(new[] { complete }));
            return true;
        }
    }

    internal static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: ImportHelper <in> <header.ftmx> <people.ftmx> <rels.ftmx>");
                return 2;
            }
            try
            {
                return new GedCom().ImportFile(args[0], new RecordWriter(args[1], args[2], args[3])) ? 0 : 1;
            }
            catch (GedComException e)
            {
                File.WriteAllText(args[1], RecordWriter.Record("onex", "exc", e.Message) + Environment.NewLine);
                return 1;
            }
        }
    }
}
