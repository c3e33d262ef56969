/*
 * COM-visible entry point that DATEV calls to dial, hang up or fetch call data. Dial marks the
 * request as outgoing, places the call through the phone system service and stores the returned
 * call id with DatevCallDataComponent. Drop hangs up by call id. GetCallData fills DATEV's object
 * from the stored entry and only logs a warning. Both injected properties must be set before DATEV
 * calls in.
 */
using Datev.Cti.Buddylib;
using log4net;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Ninject;
using DatevClient.Service.Api;
using DatevClient.Service.Api.Exception;
using DatevClient.Service.Properties;

namespace DatevClient.Service.Component
{
    /// <summary>
    /// <see cref="IDatevCtiControl"/> implementation used by DATEV.
    /// </summary>
    [Guid("D8CA0C15-8585-494A-93DF-07D706629793")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("DatevClient.Service.Component.DatevBuddyAdapterComponent")]
    internal class DatevBuddyAdapterComponent : IDatevCtiControl, IDatevCtiHistory
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [Inject]
        public IStarfaceService starfaceService { private get; set; }
        [Inject]
        public DatevCallDataComponent callDataComponent { private get; set; }

        /// <inheritdoc />
        public void Dial(object pCallData)
        {
            var datevCtiData = pCallData as IDatevCtiData;
            log.Info($"Received dial request from DATEV to number \"{datevCtiData.CalledNumber}\"");
            datevCtiData.Direction = ENUM_DIRECTION.eDirOutgoing;

            // The id returned by PlaceCall must be a Guid string, because InsertCallData runs it
            // through Guid.Parse, which throws FormatException otherwise.
            datevCtiData.CallID = starfaceService.PlaceCall(datevCtiData.CalledNumber);
            callDataComponent.InsertCallData(datevCtiData.CallID, ref datevCtiData);
        }

        /// <inheritdoc />
        public void Drop(object pCallData)
        {
            var datevCtiData = pCallData as IDatevCtiData;
            log.Info($"Received drop request from DATEV for call id {datevCtiData.CallID}");

            starfaceService.HangupCall(datevCtiData.CallID);
        }

        /// <inheritdoc />
        public void GetCallData(object pCallData)
        {
            var datevCtiData = pCallData as IDatevCtiData;
            // Properties are set on the object DATEV passed in; an unknown call id leaves it
            // untouched.
            callDataComponent.GetCallData(ref datevCtiData);

            log.Warn($"Received history data request. A history is not maintained by this software atm. Requested data: {datevCtiData}");
        }
    }
}
