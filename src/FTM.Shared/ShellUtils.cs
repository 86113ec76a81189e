using System;
using System.IO;

namespace FTM.Shared
{
    public static class ShellUtils
    {
        /// <summary>
        /// Moves the file to the user's trash (the "Trash/files" folder of the local application data, as desktops keep it),
        /// under a name of its own there; with silent, nothing is asked.
        /// </summary>
        public static void Recycle(string fileName, bool silent)
        {
            string trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trash", "files");
            Directory.CreateDirectory(trash);
            File.Move(fileName, Path.Combine(trash, Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(fileName)));
        }
    }
}
