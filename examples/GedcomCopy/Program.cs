// Copies a GEDCOM file through the GEDCOM library bridge, ImExGEDOld.GedCom:
//   GedcomCopy <in.ged> <copy.ged>
// reads the file with GedCom.ImportFile and feeds every persona, relationship and data callback to the
// IExportGedCom that GedCom.ExportGedCom gives, which writes them to the copy as GEDCOM.
using System;
using System.IO;
using ImExGEDOld;

namespace GedcomCopy
{
    /// <summary>Hands each callback of the import on to the export.</summary>
    internal sealed class Forward : IImportGedCom
    {
        private readonly IExportGedCom _export;

        public Forward(IExportGedCom export) => _export = export;

        public int GenerateIDs(string sType, int nCount) => 1;

        public bool OnPersona(int nPID, int fAttributes, string sAssertionXML, string sPIDCookie) =>
            _export.OnPersona(nPID, fAttributes, sAssertionXML, sPIDCookie);

        public bool OnRelationship(int nPID, string sRelationshipType, int nRID, int fRelationshipAttributes, string sRelationshipXML, string sCookie) =>
            _export.OnRelationship(nPID, sRelationshipType, nRID, fRelationshipAttributes, sRelationshipXML, sCookie);

        public bool OnData(int nID, string sType, string sDataXML, string sCookie) => _export.OnData(nID, sType, sDataXML, sCookie);

        public bool OnObject(string pszGUID, string pszName, byte[] data, string pszType, string pszSubType, string pszMetaDataXML) =>
            _export.OnObject(pszGUID, pszName, data, pszType, pszSubType, pszMetaDataXML);

        public bool OnObjectReference(string pszGUID, int idPersona) => _export.OnObjectReference(pszGUID, idPersona);

        public bool OnProgress(int nPercentComplete) => true;

        public bool OnCompletion() => _export.OnCompletion();
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: GedcomCopy <in.ged> <copy.ged>");
                return 2;
            }
            var gedcom = new GedCom();
            try
            {
                using (FileStream copy = File.Create(args[1]))
                {
                    IExportGedCom export = gedcom.ExportGedCom(copy);
                    bool copied = export.Initialize() && gedcom.ImportFile(args[0], new Forward(export));
                    export.Terminate();
                    return copied ? 0 : 1;
                }
            }
            catch (GedComException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                gedcom.Cleanup();
            }
        }
    }
}
