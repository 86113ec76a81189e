using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace FTM.Sync.Shared
{
    /// <summary>An online tree this machine syncs: its online id, the id of the tree synced with it, how its downloads went.</summary>
    public class TreeStats
    {
        public long AmtId { get; set; }
        public Guid FtmId { get; set; }
        public int BulkAttemptCount { get; set; }
        public int BulkSuccessCount { get; set; }
    }

    /// <summary>The online trees this machine syncs, kept in SyncProjects.xml in the program's settings folder.</summary>
    public class SyncProjects : IDisposable
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<TreeStats>));
        private readonly bool _readOnly;
        private readonly bool _createFile;

        /// <summary>Reads the list; with readOnly its changes are not saved, with createFile they are saved even where no list was yet.</summary>
        public SyncProjects(bool readOnly, bool createFile)
        {
            _readOnly = readOnly;
            _createFile = createFile;
            if (File.Exists(FileName))
            {
                using (var reader = File.OpenRead(FileName))
                    Projects = (List<TreeStats>)Serializer.Deserialize(reader);
            }
        }

        public static string FileName =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FTM", "SyncProjects.xml");

        protected List<TreeStats> Projects { get; } = new List<TreeStats>();

        public TreeStats FindProject(long amtId) => Projects.FirstOrDefault(p => p.AmtId == amtId);

        public void SaveChanges()
        {
            if (_readOnly || (!_createFile && !File.Exists(FileName)))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            using (var writer = File.Create(FileName))
                Serializer.Serialize(writer, Projects);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The download statistics of the online trees this machine syncs.</summary>
    public class TreeStatistics : SyncProjects
    {
        public TreeStatistics() : base(true, false)
        {
        }

        /// <summary>The statistics of the online tree; with create, new ones for a tree not yet listed.</summary>
        public TreeStats FindProject(long amtId, bool create)
        {
            TreeStats stats = FindProject(amtId);
            if (stats == null && create)
                Projects.Add(stats = new TreeStats { AmtId = amtId });
            return stats;
        }
    }
}
