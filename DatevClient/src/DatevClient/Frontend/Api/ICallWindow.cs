/*
 * Contract for a call window: Show opens it with a call's data, state text, contact and event, and
 * UpdateData refreshes the same.
 */
using Datev.Cti.Buddylib;
using DatevClient.DatevSddModel;
using DatevClient.Service.Api.Model;

namespace DatevClient.Frontend.Api
{
    public interface ICallWindow
    {
        void Show(IDatevCtiData datevCtiData, string callState, DatevContact contact, CallEvent callEvent);

        void UpdateData(IDatevCtiData datevCtiData, string callState, DatevContact contact, CallEvent callEvent);
    }
}
