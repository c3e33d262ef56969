/*
 * Declares how a call whose number matches a list of contacts is handled: the selection window is
 * opened, moved and closed, and queries and a flag record whether selection is needed, possible or
 * was made. Every member takes the call's Guid.
 */
using System;
using System.Collections.Generic;
using DatevClient.DatevSddModel;

namespace DatevClient.Service.Api.EventHandler {
    public interface ISelectionNeededEventHandler {
        void HandleSelectionNeededEvent(Guid callId, string number, List<DatevContact> contacts);
        void OpenSelectionWindow(Guid callId);
        void MoveSelectionWindow(Guid callId);
        void CloseCall(Guid callId);
        void CloseSelectionWindow(Guid callId);
        bool IsSelectable(Guid callId);
        bool IsSelectionNeeded(Guid callId);
        bool WasSelected(Guid callId);
        void SetWasSelected(Guid callId);
    }
}
