/*
 * Extends the library license proxy component with one call that sets host and credentials.
 */
namespace DatevClient.Service.License
{
    internal class LicenseProxyComponent : LicenseProxyClient.Api.LicenseProxyComponent
    {
        public void SetHost(string host, string userName, string passwd)
        {
            // Stored as given, null included, in fields inherited from the base component.
            this.host = host;
            this.userName = userName;
            this.passwd = passwd;
        }
    }
}
