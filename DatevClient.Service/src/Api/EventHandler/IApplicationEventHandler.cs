/*
 * Declares four lifecycle callbacks, one each for application startup, init, running and shutdown.
 */
namespace DatevClient.Service.Api.EventHandler {
    public interface IApplicationEventHandler {
        void ApplicationStartup();
        void ApplicationRunning();
        void ApplicationInit();
        void ApplicationShutdown();
    }
}
