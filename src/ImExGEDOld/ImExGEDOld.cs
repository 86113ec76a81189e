using System;
using System.Windows.Forms;
namespace ImExGEDOld
{
    /// <summary>
    /// Both interfaces declare the same OnPersona through OnObjectReference and OnCompletion
    /// signatures, so a class implementing both satisfies each pair with one method unless it uses
    /// explicit interface implementation.
    /// </summary>
    public interface IExportGedCom
    {
        // This gets called first, and gives the plugin or export provider a chance to prepare for the other notifications.
        bool Initialize();
        // Notification methods
        bool OnPersona(int nPID, int fAttributes, String sAssertionXML, String sPIDCookie);
        bool OnRelationship(int nPID, String sRelationshipType, int nRID, int fRelationshipAttributes, String sRelationshipXML, String sCookie);
        bool OnData(int nID, String sType, String sDataXML, String sCookie);
        bool OnObject(string pszGUID, string pszName, byte[] data, String pszType, String pszSubType, string pszMetaDataXML);
        bool OnObjectReference(string pszGUID, int idPersona);
        bool OnCompletion();
        /// <summary>
        /// Terminate returns void, so unlike every other call here a provider cannot report failure
        /// from it.
        /// </summary>
        void Terminate();
    }
    /// <summary>
    /// The import side has no Initialize or Terminate, and GenerateIDs is its only member returning
    /// a count-based int instead of a bool.
    /// </summary>
    public interface IImportGedCom
    {
        // This returns some number of unique IDs for a given type of record.  
        // Export/Import plugins use this to make sure that they don't generate conflicting IDs.
        int GenerateIDs(string sType, int nCount);
        // Notification methods
        bool OnPersona(int nPID, int fAttributes, String sAssertionXML, String sPIDCookie);
        bool OnRelationship(int nPID, String sRelationshipType, int nRID, int fRelationshipAttributes, String sRelationshipXML, String sCookie);
        bool OnData(int nID, String sType, String sDataXML, String sCookie);
        bool OnObject(string pszGUID, string pszName, byte[] data, String pszType, String pszSubType, string pszMetaDataXML);
        bool OnObjectReference(string pszGUID, int idPersona);

        // This gets called at the end of a group of notifications, notifying the provider that it should flush buffered records to disk.
        bool OnProgress(int nPercentComplete);
        // This is called after OnProgress() with 100, giving the provider a chance to do any post-import processing.
        bool OnCompletion();
    }
}
