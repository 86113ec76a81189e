/*
 * Bundles a media file record with the exception and path from a failed file operation, so each
 * problem can be reported with its media ID.
 */
using FTM.Data.DB;
using System;

namespace FTM.Export
{
    public class FileProblem
    {
        public int MediaID
        {
            get; private set;
        }
        public Exception Exception
        {
            get; private set;
        }
        public IDbMediaFile MediaFile { get; set; }
        public string Path
        {
            get; private set;
        }
        public FileProblem(IDbMediaFile media, Exception ex, string path)
        {
            Exception = ex;
            Path = path;
            MediaFile = media;
            // The ID is copied out of the media record at construction, so the media argument must
            // be non-null.
            MediaID = media.ID;
        }
    }
}
