using System;

namespace FTM.Services
{
    /// <summary>What the locator service is asked the address of.</summary>
    public enum Location
    {
        /// <summary>The image of an online record cited by a citation (asked by the citation's PID).</summary>
        sourceImage,
    }

    /// <summary>An address the locator service gives.</summary>
    public class Endpoint
    {
        public string Location { get; set; }
    }

    /// <summary>The online service that gives the addresses of online resources.</summary>
    public interface ILocatorService
    {
        /// <summary>The address of the resource the key (ASCII) names; null when there is none.</summary>
        Endpoint GetEndpoint(Location location, byte[] key);

        /// <summary>The addresses of the resources the keys name (an XML string array, UTF-8), given to the callback.</summary>
        void GetEndpoints(Location location, byte[] keys, Action<bool, Endpoint[]> callback);
    }
}
