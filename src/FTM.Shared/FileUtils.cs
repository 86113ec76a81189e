using System;
using System.IO;

namespace FTM.Shared
{
    public static class FileUtils
    {
        /// <summary>The file name of a path written with '/' or '\' (tree media paths are "~\name").</summary>
        public static string GetFileName(string path) => path?.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);

        /// <summary>The folder of a tree's media files: "&lt;tree&gt; Media" beside the tree file.</summary>
        public static string TreeMediaDirectory(string treeFile) =>
            Path.Combine(Path.GetDirectoryName(Path.GetFullPath(treeFile)), Path.GetFileNameWithoutExtension(treeFile) + " Media");

        /// <summary>The path a tree keeps for the file of that name in its media folder: "~\name".</summary>
        public static string GetMediaPathInMediaFolder(string fileName) => "~\\" + fileName;

        /// <summary>The file name without its extension, of a path written with '/' or '\'.</summary>
        public static string GetFileNameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(GetFileName(path));

        /// <summary>The extension (".jpg"), of a path written with '/' or '\'.</summary>
        public static string GetExtension(string path) => Path.GetExtension(GetFileName(path));

        /// <summary>The folder for the program's temporary files.</summary>
        public static string TempDirectory => Path.GetTempPath();

        /// <summary>The folder for temporary files that other programs may read too.</summary>
        public static string SharedTempDirectory => TempDirectory;

        /// <summary>The id of the project (the online tree) of the tree the program has open; empty for none.</summary>
        public static string FtmProjectId { get; set; } = string.Empty;

        /// <summary>A new folder under the system's temporary folder; made at once when create is set.</summary>
        public static string GetNextTempDir(bool create)
        {
            string path = Path.Combine(Path.GetTempPath(), "FTM_" + Guid.NewGuid().ToString("N"));
            if (create)
                Directory.CreateDirectory(path);
            return path;
        }
    }
}
