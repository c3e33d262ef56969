/*
 * Declares per-call callbacks keyed by a call Guid that carry CTI call data, a CallEvent and a
 * contact, and that open, mark opened and close a call window.
 */
using System;
using Datev.Cti.Buddylib;
using DatevClient.DatevSddModel;
using DatevClient.Service.Api.Model;

namespace DatevClient.Service.Api.EventHandler {
  public interface ICallEventHandler {
    void HandleCallEvent(Guid callId, IDatevCtiData datevCtiData, CallEvent callEvent, DatevContact foundContact);
    void SetCallWindowOpened(Guid callId);
    void OpenCallWindow(IDatevCtiData datevCtiData, CallEvent callEvent, DatevContact contact);
    void CloseCallWindow(Guid callId);
  }
}
