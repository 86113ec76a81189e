using FTM.Sync.Data;

namespace Sync.ATM3.JSON
{
    /// <summary>The online tree service's answer to a tree download: the version of its data and the tree.</summary>
    public class API3DownloadTreeResponse
    {
        public int Version { get; set; }
        public Project Tree { get; set; }
    }
}
