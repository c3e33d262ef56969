/*
 * Signals a rejected empty call journal; it derives from DatevException, so catching that also
 * catches this.
 */
using System;

namespace DatevClient.Service.Api.Exception
{
    public class DatevEmptyJournalException : DatevException
    {
        public DatevEmptyJournalException() : base()
        {
        }

        public DatevEmptyJournalException(string msg) : base(msg)
        {
        }
    }
}
