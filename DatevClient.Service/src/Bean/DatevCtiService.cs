/*
 * Connects the client to the DATEV phone COM layer. IsDatevPhoneBasicInstalled checks that the
 * buddy type library is registered. Connect publishes the injected buddy adapter in the running
 * object table so the other side can find it, and Disconnect revokes it and clears stored call
 * data. Both hold one lock, and buddyRegId doubles as the registered flag. Note, contact and close
 * requests go straight to the call component.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

using Datev.Cti.Buddylib;

using DatevClient.DatevSddModel;
using DatevClient.Service.Api;
using DatevClient.Service.Api.Exception;
using DatevClient.Service.Component;

using log4net;

using Ninject;

namespace DatevClient.Service.Bean
{
    internal class DatevCtiService : IDatevCtiService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        private readonly object lockObj = new object();

        /// <summary>
        /// Zero means not registered; otherwise it holds the cookie from RegisterActiveObject that
        /// is needed to revoke the registration.
        /// </summary>
        private uint buddyRegId = 0;

        [Inject]
        public DatevBuddyAdapterComponent buddyAdapter { private get; set; }

        [Inject]
        public DatevCallComponent callComponent { private get; set; }

        public bool IsDatevPhoneBasicInstalled()
        {
            var guid = new Guid("7B4140CC-B0A3-4766-A412-AC7BB5EE85B1");
            ITypeLib typeLib;
            // Looks up the registered library by its fixed GUID at version 1.0; any nonzero result
            // counts as failure.
            uint errorCode = OleComponent.LoadRegTypeLib(ref guid, 1, 0, 0, out typeLib);
            if (errorCode > 0)
            {
                log.Error($"Could not load DatevCtiBuddy.tlb. Raised error was {errorCode}.");
                return false;
            }
            else if (typeLib == null)
            {
                log.Error("Could not load DatevCtiBuddy.tlb.");
                return false;
            }

            IntPtr pTypelibAttributes;
            typeLib.GetLibAttr(out pTypelibAttributes);
            System.Runtime.InteropServices.ComTypes.TYPELIBATTR typeLibAttributes = (System.Runtime.InteropServices.ComTypes.TYPELIBATTR)Marshal.PtrToStructure(pTypelibAttributes, typeof(System.Runtime.InteropServices.ComTypes.TYPELIBATTR));
            log.Info($"Successfully loaded DatevCtiBuddy.tlb version {typeLibAttributes.wMajorVerNum}.{typeLibAttributes.wMinorVerNum}.");

            // The attribute block from GetLibAttr must be handed back with ReleaseTLibAttr once it
            // has been read.
            typeLib.ReleaseTLibAttr(pTypelibAttributes);

            return true;
        }

        public void Connect()
        {
            lock (lockObj)
            {
                if (buddyRegId != 0)
                {
                    return;
                }

                var guid = buddyAdapter.GetType().GUID;
                // The adapter's type GUID serves as the class id under which it is registered.
                OleComponent.RegisterActiveObject(buddyAdapter, ref guid, 0, out buddyRegId);
            }
        }

        public void Disconnect()
        {
            lock (lockObj)
            {
                OleComponent.RevokeActiveObject(buddyRegId, null);
                // Resetting to zero lets a later Connect register again.
                buddyRegId = 0;

                callComponent.ClearCallData();
            }
        }

        public void AppendCallNote(IDatevCtiData datevCtiData)
        {
            // Null or empty notes are rejected, but a whitespace-only note passes on to
            // PushCallNote.
            if (string.IsNullOrEmpty(datevCtiData.Note))
            {
                string msg = "Pushing an empty call journal is not allowed.";
                log.Warn(msg);
                throw new DatevEmptyJournalException(msg);
            }
            callComponent.PushCallNote(datevCtiData);
        }

        public void SelectContact(Guid callId, DatevContact contact)
        {
            callComponent.SelectContact(callId, contact);
        }

        public void CloseCall(Guid callId)
        {
            callComponent.CloseCall(callId);
        }
    }

}
