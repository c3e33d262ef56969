/*
 * Contract for checking, starting, stopping and commanding a service; each operation reports its
 * outcome as a bool.
 */
namespace DatevContactExporterGui.Service.Api
{
    public interface IServiceControlService
    {
        bool IsServiceInstalled();
        bool IsServiceRunning();
        bool PerformDataExport();
        bool ReloadConfiguration();
        bool StartService();
        bool StopService();
    }
}
