/*
 * Watches the user's telephony state and, once it settles on AVAILABLE or QUEUE_PAUSE, has
 * UciCallComponent close every open call. userStateChanged stores the latest state and starts at
 * most one delayed check. After one second that check reads the latest state and calls
 * HandleTelephonyState unless it is RINGING, ACTIVE or UNAVAILABLE.
 */
using DatevClient.Service.Api.EventHandler;
using DatevClient.Service.Api.Model;
using DatevClient.Starface.Api;
using log4net;
using Ninject;
using System;
using System.Reflection;
using System.Threading.Tasks;
using de.starface.integration.uci.java.v30.messages.events;
using de.starface.integration.uci.java.v30.types;
using de.starface.integration.uci.java.v30.values;

namespace DatevClient.Service.Component
{
    internal class UciUserStateComponent : UciUserStateEvents
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly Object lockObj = new Object();
        private TelephonyState lastTelephonyState;
        /// <summary>
        /// True while a delayed check is pending, so a burst of state changes schedules only one
        /// check.
        /// </summary>
        private bool taskWaiting = false;

        [Inject]
        public UciCallComponent uciCallComponent { private get; set; }

        public void userStateChanged(UserState userState)
        {
            lock (lockObj)
            {
                log.Debug(String.Format("TelephonyState:{0}", userState.getTelephonyState()));

                lastTelephonyState = userState.getTelephonyState();
                // States not named in the switch also schedule a check.
                switch (lastTelephonyState.ToString())
                {
                    case "QUEUE_PAUSE":
                    case "AVAILABLE":
                        break;
                    case "RINGING":
                    case "ACTIVE":
                    case "UNAVAILABLE":
                        return;
                }

                if (taskWaiting) return;

                taskWaiting = true;
                ScheduleHandleTelephonyState();
            }
        }

        private async void ScheduleHandleTelephonyState()
        {
            await Task.Delay(1000);

            lock (lockObj)
            {
                try
                {
                    // Checked again because the state may have changed during the delay; a switch
                    // back to ACTIVE cancels closing the calls.
                    switch (lastTelephonyState.ToString())
                    {
                        case "QUEUE_PAUSE":
                        case "AVAILABLE":
                            break;
                        case "RINGING":
                        case "ACTIVE":
                        case "UNAVAILABLE":
                            return;
                    }

                    uciCallComponent.HandleTelephonyState(lastTelephonyState);
                }
                finally
                {
                    // Cleared even if HandleTelephonyState throws, so later state changes can
                    // schedule a new check.
                    taskWaiting = false;
                }
            }
        }
    }
}
