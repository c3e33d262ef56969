/*
 * Contract for choosing among several contacts for a number, tied to a call ID that can be
 * updated.
 */
using DatevClient.DatevSddModel;
using System;
using System.Collections.Generic;

namespace DatevClient.Frontend.Api
{
    public interface ISelectionWindow
    {
        void Show(Guid callId, String number, List<DatevContact> contacts);

        void UpdateCallId(Guid callId);

        void Move();

        void Close();
    }
}
