/*
 * Opens a legacy compound-file family tree and reads quick statistics from it without a full
 * import: the person count, the home person's display name and their sex. Parse opens the storage,
 * loads GENERAL.DB fully into a Db object, and stops unless one of two version checks passes. It
 * then locates IND.DB and AUX.DB and reads one individual record. Results go into the properties,
 * which are only meaningful after Parse returns true. The storage and the Db's file objects are
 * closed in every case.
 */
using MyFamily.Shared;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared.Interfaces;
using FTM.Data.DB;
using FTM.Import.FTW;
using FTM.Import.FTW.CompoundFile.Storage;
using FTM.Data.NextDB;
using System.IO;

namespace FTM.Import.Import.FTW
{
    public class FTWStatReader
    {

        /// <summary>
        /// Stays fixed for the reader's lifetime; Parse opens it read through the storage wrapper.
        /// </summary>
        public string FilePath { get; }
        public int Peoples { get; private set; }
        public int Files { get; private set; }
        public string HomePerson { get; private set; }
        public Sex HomePersonSex { get; private set; }

        public FTWStatReader(string filePath)
        {
            this.FilePath = filePath;
        }

        /// <summary>
        /// Returns false when the storage cannot be opened, GENERAL.DB is missing, the version
        /// check fails, or IND.DB or AUX.DB cannot be found. Exceptions raised while reading are
        /// not caught here and reach the caller, but the finally block still runs.
        /// </summary>
        public bool Parse()
        {
            Db db = null;
            IBaseStorageWrapper IStor = null;
            try
            {
                IStor = new IStorageWrapper(FilePath, false);
                if (IStor.Storage == null)
                    return false;

                FileObject fo1 = new FileObject();
                if (IStor.FindFileObject("GENERAL.DB", fo1))
                {
                    // The whole GENERAL.DB stream is read into memory before Db is built from it;
                    // the length is cast to int for the Read call.
                    byte[] abFstData = new byte[fo1.Length];
                    fo1.Read(abFstData, 0, (int)fo1.Length);
                    fo1.Close();
                    db = new Db(abFstData, IStor);
                }

                if (db == null)
                    return false;

                var isCorrectCurVer = db.IsFTWVersion16() || db.IsFTWVersion2006();
                if (!isCorrectCurVer)
                    return false;

                // FindFileObject fills the Db's own file objects, so later reads on db.INDfileobj
                // depend on this call succeeding.
                if (!IStor.FindFileObject("IND.DB", db.INDfileobj))
                    return false;

                if (!IStor.FindFileObject("AUX.DB", db.AUXfileobj))
                    return false;
                Peoples = (int)db.indInUse;
                // With zero people no record is read, so HomePerson stays null and HomePersonSex
                // keeps its default.
                if (Peoples > 0)
                {
                    byte[] abIndData = new byte[128];
                    // Reads the 128 bytes at offset 128 and builds the record with index 1.
                    db.INDfileobj.Seek(128, SeekOrigin.Begin);
                    db.INDfileobj.Read(abIndData, 0, 128);
                    var ipers = new FTWInd(db, 1, abIndData);

                    if (!string.IsNullOrEmpty(ipers.name?.strName))
                    {
                        // The raw stored name goes through the name parser, and only a non-empty
                        // parsed text replaces HomePerson.
                        IPersonName name = new NameAuthority().ParseName(ipers.name.strName);

                        if (!string.IsNullOrEmpty(name?.Text))
                            HomePerson = name.Text;
                    }

                    HomePersonSex = Sex.Unknown;
                    // Only the first character matters, in either case: "m..." gives Male, "f..."
                    // gives Female, and anything else leaves Unknown.
                    if (!string.IsNullOrEmpty(ipers.sex))
                    {
                        if (ipers.sex[0] == 'M' || ipers.sex[0] == 'm')
                            HomePersonSex = Sex.Male;
                        else if (ipers.sex[0] == 'F' || ipers.sex[0] == 'f')
                            HomePersonSex = Sex.Female;
                    }

                }


            }
            finally
            {
                // Any exception while closing is swallowed so it cannot hide the method's result
                // or an exception already propagating.
                try
                {
                    if (db != null)
                    {
                        db.SRCfileobj?.Close();
                        db.AUXfileobj?.Close();
                        db.INDfileobj?.Close();
                    }
                    IStor?.Close();
                }
                catch
                {
                }
            }
            // Reached also when Peoples is 0, so true does not mean a home person was found.
            return true;
        }
    }
}
