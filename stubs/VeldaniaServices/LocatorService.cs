// Stand-in for the online locator service client, which cannot be had here. It answers from the record images at
// Settings.Default.RecordImagesAddress (a folder of this machine unless set otherwise): the image of the record a
// citation's PID ("1,<database id>::<record id>") names is "<database id>/<record id>.jpg" there; an address is given
// only for an image that is there.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using MyFamily.Shared.LocationConfiguration;

namespace FTM.Services
{
    public class LocatorService : ILocatorService
    {
        public Endpoint GetEndpoint(Location location, byte[] key)
        {
            string pid = Encoding.ASCII.GetString(key);
            int records = pid.IndexOf("::", StringComparison.Ordinal);
            if (location != Location.sourceImage || !pid.StartsWith("1,") || records < 0)
                return null;
            Uri image = LocationProvider.Current.GetGetMediaURL(pid.Substring(2, records - 2), pid.Substring(records + 2));
            return RecordImages.Exists(image) ? new Endpoint { Location = image.AbsoluteUri } : null;
        }

        public void GetEndpoints(Location location, byte[] keys, Action<bool, Endpoint[]> callback)
        {
            var pids = (string[])new XmlSerializer(typeof(string[])).Deserialize(new MemoryStream(keys));
            callback(true, pids.Select(pid => GetEndpoint(location, Encoding.ASCII.GetBytes(pid)) ?? new Endpoint()).ToArray());
        }
    }

    /// <summary>The record images the stand-ins answer from.</summary>
    internal static class RecordImages
    {
        /// <summary>Whether the image at the address is there.</summary>
        internal static bool Exists(Uri image)
        {
            try
            {
                using (WebRequest.Create(image).GetResponse())
                    return true;
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
