/*
 * Declares the callbacks for a connection being established and dropped.
 */
namespace DatevClient.Service.Api.EventHandler {
  public interface IConnectionStatusEventHandler {
    void HandleConnect();
    void HandleDisconnect();
  }
}
