using System;
using TaldaTor.Shared;

namespace FTM.Data.Errors
{
    /// <summary>Thrown by DateAuthority.ParseDate when nothing handles its ParseFailure event.</summary>
    public class DateParseException : Exception
    {
        public DateParseException(DateParseError error)
            : base("The date cannot be read.")
        {
            Error = error;
        }

        public DateParseError Error { get; }
    }
}
