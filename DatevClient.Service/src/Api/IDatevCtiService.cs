/*
 * Declares the CTI-side operations: an install check, connecting and disconnecting, appending a
 * note from call data, and selecting a contact for or closing a call by its Guid.
 */
using Datev.Cti.Buddylib;
using System;
using DatevClient.DatevSddModel;

namespace DatevClient.Service.Api
{
  public interface IDatevCtiService
  {
    bool IsDatevPhoneBasicInstalled();
    void Connect();
    void Disconnect();
    void AppendCallNote(IDatevCtiData datevCtiData);
    void SelectContact(Guid callId, DatevContact contact);
    void CloseCall(Guid callId);
  }
}
