using System.IO;
using FTM.Data.NextDB.Managers;

namespace FTM.Data
{
    /// <summary>Where the original of an edited media file is kept: in "Originals" beside the media file.</summary>
    public class MediaBackuper
    {
        public const string BackupDirectoryRelativeToMediaDirectory = "Originals";

        private readonly string _fileName;
        private readonly int _mediaId;
        private readonly IDbMediaFileOriginalManager _originals;

        public MediaBackuper(string fileName, int mediaId, IDbMediaFileOriginalManager originals)
        {
            _fileName = fileName;
            _mediaId = mediaId;
            _originals = originals;
        }

        public string GetBackupPath() =>
            Path.Combine(Path.GetDirectoryName(_fileName) ?? string.Empty, BackupDirectoryRelativeToMediaDirectory,
                _originals.GetOriginalFileName(_mediaId) ?? ConstructBackupName(_fileName, _mediaId));

        /// <summary>The name of the backup of a media file; with an ID, the ID is part of it ("photo.12.jpg").</summary>
        public static string ConstructBackupName(string fileName, long? originalId) =>
            Path.GetFileNameWithoutExtension(fileName) + (originalId == null ? "" : "." + originalId) + Path.GetExtension(fileName);
    }

    /// <summary>Where the cropped pictures of people are kept: in "Profiles" in the tree's media folder.</summary>
    public static class PersonProfilesUtil
    {
        /// <summary>The media folder of the tree opened last.</summary>
        internal static string MediaDirectory { get; set; }

        public static string GetPersonProfileFolder(string mediaDirectory) => Path.Combine(mediaDirectory, "Profiles");

        public static string ConstructMediaPath(int personId) =>
            Path.Combine(GetPersonProfileFolder(MediaDirectory ?? string.Empty), personId + ".png");
    }
}
