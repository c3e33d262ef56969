/*
 * Declares callbacks for four application lifecycle stages; the interface itself fixes no order
 * among them.
 */
namespace DatevContactExporterGui.Service.Api.EventHandler
{
    public interface IApplicationEventHandler
    {
        void ApplicationStartup();
        void ApplicationRunning();
        void ApplicationInit();
        void ApplicationShutdown();
    }
}
