using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MyFamily.Shared.Interfaces;

namespace FTM.Shared
{
    public static class Utils
    {
        /// <summary>The sex a person's stored sex stands for ("0" or "m" male, "1" or "f" female, else unknown).</summary>
        public static Sex TranslateSex(this string sex)
        {
            switch (sex?.ToLower())
            {
                case "0":
                case "m":
                case "male":
                    return Sex.Male;
                case "1":
                case "f":
                case "female":
                    return Sex.Female;
                default:
                    return Sex.Unknown;
            }
        }

        /// <summary>
        /// A zip entry name for the file in the folder, under name (or the file's own name), made unique among the
        /// entries taken by adding "-1", "-2", ... before the extension.
        /// </summary>
        public static string CreateUniqueZipEntryPath(string folder, string filePath, string name, ICollection<string> taken)
        {
            name = name ?? FileUtils.GetFileName(filePath);
            string entry = folder + "\\" + name;
            for (int i = 1; taken.Contains(entry); i++)
                entry = folder + "\\" + Path.GetFileNameWithoutExtension(name) + "-" + i + Path.GetExtension(name);
            return entry;
        }

        /// <summary>The text without the characters a file name cannot hold.</summary>
        public static string CleanFileName(this string name) =>
            new string(name.Where(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0).ToArray()).Trim();

        public static string FileNameWithoutExtension(string path) => FileUtils.GetFileNameWithoutExtension(path);

        /// <summary>
        /// The first path "folder\name[separator n]suffix extension" that is neither a file nor among the names taken (n from 1);
        /// with create, an empty file is made there.
        /// </summary>
        public static string FindNextAvailableFileName(string folder, string name, string extension, string separator, string suffix, bool create,
            ICollection<string> taken)
        {
            string path = Path.Combine(folder, name + suffix + extension);
            for (int n = 1; File.Exists(path) || (taken?.Contains(path) ?? false); n++)
                path = Path.Combine(folder, name + separator + n + suffix + extension);
            if (create)
                File.Create(path).Close();
            return path;
        }

        /// <summary>Whether a media file is left out of a sync: it is not there, or (with checkForSize) it is empty.</summary>
        public static bool IsFileIgnoredForSync(string path, bool checkForSize) =>
            !File.Exists(path) || (checkForSize && new FileInfo(path).Length == 0);

        public static bool IsRtfPlainText(string text) => MyFamily.Shared.Data.RtfUtils.StringIsRtf(text);

        /// <summary>The text of rich text, with its line breaks.</summary>
        public static string FastRtfToText(string rtf) => MyFamily.Shared.Data.RtfUtils.RtfToText(rtf, true);

        /// <summary>Whether the text can be a file's name: not empty, without the characters a file name cannot hold.</summary>
        public static bool IsFileNameValid(this string name) => !string.IsNullOrWhiteSpace(name) && name == CleanFileName(name);

        /// <summary>The traces the program gives of what it does, when instrumentation is on (it is off unless set).</summary>
        public static class InstrumentationTracer
        {
            public static bool InstrumentationOn { get; set; }

            public static void TraceEvent(System.Diagnostics.TraceEventType type, int id, string name, Dictionary<string, string> values) =>
                System.Diagnostics.Trace.WriteLine($"{type} {id} {name}: " + string.Join(", ", values.Select(v => v.Key + "=" + v.Value)));
        }

        /// <summary>
        /// The long form of a path into the buffer, as Windows' GetLongPathName gives it; paths here have no
        /// short forms, so it is the path itself. Returns the length of the path, or 0 when it does not fit.
        /// </summary>
        public static int GetLongPathName(string path, System.Text.StringBuilder longPath, int bufferLength)
        {
            if (path.Length >= bufferLength)
                return 0;
            longPath.Clear().Append(path);
            return path.Length;
        }

        /// <summary>The free bytes on the drive that holds the path.</summary>
        public static ulong AvailableDiskSpace(string path)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            return (ulong)new DriveInfo(Path.GetPathRoot(folder)).AvailableFreeSpace;
        }

        /// <summary>Substring that stops at the end of the string instead of throwing; null stays null.</summary>
        public static string SafeSubstring(string text, int start, int length)
        {
            if (text == null || start >= text.Length)
                return text == null ? null : string.Empty;
            return text.Substring(start, Math.Min(length, text.Length - start));
        }

        /// <summary>The text without its white space, cut to maxLength.</summary>
        public static string RemoveWhitespaceMaxLen(string text, int maxLength)
        {
            if (text == null)
                return null;
            return SafeSubstring(new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()), 0, maxLength);
        }
    }

    /// <summary>Holds back the cleanup of weak event listeners while a long operation runs.</summary>
    public static class WeakEventManagerHelper
    {
        public static bool IsCleanupDisabled { get; private set; }

        public static void DisableCleanup(bool disable)
        {
            IsCleanupDisabled = disable;
        }
    }
}
