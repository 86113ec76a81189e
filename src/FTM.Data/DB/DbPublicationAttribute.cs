using System;

namespace FTM.Data.DB
{
    [Flags]
    public enum DbPublicationAttribute
    {
        Basic = 0x01,
        /// <summary>Not chosen for an export to another tree.</summary>
        Hidden = 0x02,
    }
}
