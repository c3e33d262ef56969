/*
 * Declares starting up and shutting down the service, and returning its version string.
 */
namespace DatevClient.Service.Api {
  public interface IApplicationService {
    void Startup();
    void Shutdown();
    string GetVersionString();
  }
}
