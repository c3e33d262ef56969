/*
 * Queries and controls the DatevContactExporterService Windows service on the local machine. It
 * can check whether the service is installed or running, start or stop it and wait for the result,
 * and send it numeric custom commands for a data export or a configuration reload. Only
 * InvalidOperationException from the service control calls becomes a false result. Other
 * exceptions, including the NotSupportedException thrown for pause states, reach the caller.
 */
using System;
using System.Reflection;
using System.ServiceProcess;

using DatevContactExporter.Commons.Api.Model;
using DatevContactExporterGui.Service.Api;

using log4net;
using Ninject;

namespace DatevContactExporterGui.Service.Bean
{
    /// <summary>
    /// Controls the Windows service on the local machine by name; every method creates a fresh
    /// ServiceController and disposes it, so no status is kept between calls.
    /// </summary>
    class ServiceControlService : IServiceControlService
    {
        /// <summary>
        /// Logging instance.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Name of the Windows service.
        /// </summary>
        private const string SERVICE_NAME = "DatevContactExporterService";

        /// <see cref="IServiceControlService.IsServiceInstalled"/>
        public bool IsServiceInstalled()
        {
            try
            {
                using var serviceController = new ServiceController(SERVICE_NAME, Environment.MachineName);

                // Querying Status throws an exception, if the service is not installed.
                var status = serviceController.Status;

                // The status value itself is ignored. Reaching this line only shows that the query
                // succeeded.
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <see cref="IServiceControlService.IsServiceRunning"/>
        public bool IsServiceRunning()
        {
            try
            {
                using var serviceController = new ServiceController(SERVICE_NAME, Environment.MachineName);

                // Every other status gives false, including StartPending and StopPending.
                return serviceController.Status == ServiceControllerStatus.Running;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <see cref="IServiceControlService.PerformDataExport"/>
        public bool PerformDataExport()
        {
            log.Info("Trigger SDD data export.");
            // The ServiceMethod value is passed to CallMethod, which sends it as the service's
            // numeric custom command code.
            return CallMethod(ServiceMethod.EXPORT_DATA);
        }

        /// <see cref="IServiceControlService.ReloadConfiguration"/>
        public bool ReloadConfiguration()
        {
            log.Info("Trigger configuration reload.");
            return CallMethod(ServiceMethod.RELOAD_CONFIGURATION);
        }

        /// <summary>
        /// Calls a given service method.
        /// </summary>
        /// <param name="method">The service method.</param>
        /// <returns><c>true</c>, if the call was successful. <c>false</c> otherwise.</returns>
        private bool CallMethod(ServiceMethod method)
        {
            try
            {
                // First create a ServiceController for the service on this machine.
                using var serviceController = new ServiceController(SERVICE_NAME, Environment.MachineName);
                // Assert the permission to control the service.
                var p = new ServiceControllerPermission(ServiceControllerPermissionAccess.Control, Environment.MachineName, SERVICE_NAME);
                p.Assert();

                // Reloads the controller's cached property values before the command is sent.
                serviceController.Refresh();
                // The enum value is cast to int and used directly as the control code. The service
                // receives it through its custom command handling.
                serviceController.ExecuteCommand((int) method);

                return true;
            }
            catch (InvalidOperationException)
            {
                // A false result covers both an uninstalled service and a command the service
                // control manager rejected.
                return false;
            }
        }

        /// <see cref="IServiceControlService.StartService"/>
        public bool StartService()
        {
            try
            {
                log.Info("Starting service.");

                using var serviceController = new ServiceController(SERVICE_NAME, Environment.MachineName);

                // Decides from the current status whether a start is needed. The Stopped and
                // StopPending cases fall through to Start. Running and StartPending return early.
                switch (serviceController.Status)
                {
                    case ServiceControllerStatus.ContinuePending:
                    case ServiceControllerStatus.PausePending:
                    case ServiceControllerStatus.Paused:
                        // Impossible case, since there is no pause state implemented in the service.
                        var message = $"The service is in status {serviceController.Status}. "
                                    + "Pausing is not implemented in the service, so this should be impossible.";

                        log.Error(message);
                        throw new NotSupportedException(message);

                    case ServiceControllerStatus.Running:
                        // The service is already Running, so this wait returns at once.
                        serviceController.WaitForStatus(ServiceControllerStatus.Running);
                        log.Info("Service is running.");
                        return true;

                    case ServiceControllerStatus.StartPending:
                        // Returns true without waiting, so the service may still be starting when
                        // the caller continues.
                        return true;

                    case ServiceControllerStatus.StopPending:
                        // Start would fail while a stop is still in progress, so this waits until
                        // the service is fully Stopped.
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                        break;

                    case ServiceControllerStatus.Stopped:
                        break;
                }

                serviceController.Start();
                // WaitForStatus has no timeout here, so this blocks until the service reports
                // Running.
                serviceController.WaitForStatus(ServiceControllerStatus.Running);

                log.Info("Service is running.");

                return true;
            }
            catch (InvalidOperationException e)
            {
                log.Warn("Service could not be started.", e);
                return false;
            }
        }

        /// <see cref="IServiceControlService.StopService"/>
        public bool StopService()
        {
            try
            {
                log.Info("Stopping service.");
                
                using var serviceController = new ServiceController(SERVICE_NAME, Environment.MachineName);

                // A Running service matches no case and falls through to Stop. StartPending first
                // waits for Running, because Stop needs a started service.
                switch (serviceController.Status)
                {
                    case ServiceControllerStatus.ContinuePending:
                    case ServiceControllerStatus.PausePending:
                    case ServiceControllerStatus.Paused:
                        // Impossible case, since there is no pause state implemented in the service.
                        var message = $"The service is in status {serviceController.Status}. "
                                    + "Pausing is not implemented in the service, so this should be impossible.";

                        log.Error(message);
                        throw new NotSupportedException(message);

                    case ServiceControllerStatus.StartPending:
                        serviceController.WaitForStatus(ServiceControllerStatus.Running);
                        break;

                    case ServiceControllerStatus.Stopped:
                        log.Info("Service was already stopped.");
                        // Stopping an already stopped service counts as success.
                        return true;

                    case ServiceControllerStatus.StopPending:
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                        log.Info("Service is stopped.");
                        return true;
                }

                serviceController.Stop();
                // This wait has no timeout and blocks until the service reports Stopped.
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                
                log.Info("Service is stopped.");
                
                return true;
            }
            catch (InvalidOperationException e)
            {
                log.Warn("Service could not be stopped.", e);
                return false;
            }
        }
    }
}
