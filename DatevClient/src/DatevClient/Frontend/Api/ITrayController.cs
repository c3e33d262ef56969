/*
 * Contract for the tray icon: visibility, balloon notifications, the current call's data and
 * connection status display, and it is IDisposable.
 */
using Datev.Cti.Buddylib;
using DatevClient.DatevSddModel;
using DatevClient.Service.Api.Model;
using Hardcodet.Wpf.TaskbarNotification;
using System;

namespace DatevClient.Frontend.Api
{
    public interface ITrayController: IDisposable
    {
        void Show();

        void Hide();

        void Notify(String title, String message, BalloonIcon icon);

        void SetCallData(IDatevCtiData datevCtiData, CallEvent callEvent, DatevContact contact);

        void ApplyStatus();

    }
}
