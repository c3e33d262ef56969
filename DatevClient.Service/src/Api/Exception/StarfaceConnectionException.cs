/*
 * Signals a failed Starface connection; it derives from System.Exception directly, not from
 * DatevException.
 */
using System;

namespace DatevClient.Service.Api.Exception
{
    public class StarfaceConnectionException : System.Exception
    {
        public StarfaceConnectionException() : base()
        {
        }

        public StarfaceConnectionException(string msg) : base(msg)
        {
        }
    }
}
