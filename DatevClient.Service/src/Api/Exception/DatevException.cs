/*
 * Base exception for the DATEV side, with only a parameterless and a message constructor.
 */
using System;

namespace DatevClient.Service.Api.Exception
{
    public class DatevException : System.Exception
    {
        public DatevException() : base()
        {
        }

        public DatevException(string msg) : base(msg)
        {
        }
    }
}
