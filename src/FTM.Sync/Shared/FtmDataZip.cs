using System.Collections.Generic;
using System.Linq;
using FTM.Sync.Data;

namespace FTM.Sync.Shared
{
    /// <summary>What the online tree holds beyond a tree's records, kept beside a synced tree; null while no sync has any.</summary>
    public class FtmDataZip
    {
        public static FtmDataZip Instance { get; set; }

        public ExtraData ExtraData { get; } = new ExtraData();
    }

    /// <summary>The online sources as they are online (a read-only source's full title and template).</summary>
    public class ExtraData
    {
        public List<Source> Sources { get; } = new List<Source>();

        public Source FindSource(string amtId) => Sources.FirstOrDefault(s => s.AmtId == amtId);

        public void RemoveSource(Source source) => Sources.RemoveAll(s => s.AmtId == source.AmtId);
    }
}
