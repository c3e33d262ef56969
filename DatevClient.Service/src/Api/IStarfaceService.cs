/*
 * Declares connecting, disconnecting, an asynchronous shutdown and a connection check, plus
 * placing a call, which returns a string, and hanging one up by string id.
 */
using System.Threading.Tasks;

namespace DatevClient.Service.Api
{
  public interface IStarfaceService
  {
    void Connect();
    void Disconnect();
    Task Shutdown();
    bool Connected();
    string PlaceCall(string destinationNumber);
    bool HangupCall(string callId);
  }
}
