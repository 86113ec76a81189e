// Stand-in for the online record image-id service client (API3), which cannot be had here. Asked for a record's
// "<record id>:<database id>", it answers the record's image id (the record id) as JSON when the record's image is at
// Settings.Default.RecordImagesAddress ("<database id>/<record id>.jpg", see LocatorService), and an empty answer else.
using System.Collections.Generic;
using System.Linq;
using FTM.Services;
using MyFamily.Shared.LocationConfiguration;
using Newtonsoft.Json;
using Sync.ATM3.Model;

namespace WebServiceProxies.API3.ServiceProvider
{
    public class GetImageIdProvider
    {
        private readonly List<string> _gids = new List<string>();

        public void AddGid(string gid) => _gids.Add(gid);

        /// <summary>The answer for the first record asked of: a GetImageIdResponse as JSON, or "{}" when it has no image.</summary>
        public string SendRequest()
        {
            string[] ids = _gids.FirstOrDefault()?.Split(':');
            bool found = ids?.Length == 2 && RecordImages.Exists(LocationProvider.Current.GetGetMediaURL(ids[1], ids[0]));
            return JsonConvert.SerializeObject(found ? new GetImageIdResponse { ImageId = ids[0] } : new GetImageIdResponse());
        }
    }
}

namespace Sync.ATM3.Model
{
    /// <summary>The image-id service's answer.</summary>
    public class GetImageIdResponse
    {
        public string ImageId { get; set; }
    }
}
