using System;
using FTM.Services;

namespace FTM.Sync.Composite
{
    /// <summary>A media file to download for the tree: from where, to which file of its media folder, for which media record.</summary>
    public class MediaDownloadInfo
    {
        /// <summary>The online id of the media item.</summary>
        public Guid AmtId { get; set; }
        public Endpoint Endpoint { get; set; }
        public string DownloadUrl { get; set; }
        public int FtmMediaId { get; set; }
        /// <summary>The file's name in the tree's media folder.</summary>
        public string LocalFilePath { get; set; }
    }
}

namespace FTM.Sync.Composite
{
    /// <summary>A media file of the tree to upload: its record, its GUID and online id, its file, the watermark it is sent with.</summary>
    public class MediaUploadInfo
    {
        public int FtmMediaId { get; set; }
        public Guid FtmMediaGuid { get; set; }
        public Guid AmtId { get; set; }
        public string LocalFilePath { get; set; }
        public FTM.Shared.Controls.ImageProcessing.WatermarkOptions WatermarkOptions { get; set; }
    }
}
