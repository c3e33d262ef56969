/*
 * Declares how callers connect to a host, disconnect, and fetch the current UCI proxy.
 */
using de.starface.integration.uci.v30.client;

namespace DatevClient.Starface.Api 
{
    public interface IStarfaceRemote
    {
        UciProxy Connect(string host, string loginId, string passwd);

        void Disconnect();

        UciProxy GetUciProxy();
    }
}
