// Stand-in for the phone system's licence proxy client (a licence server that cannot be had here).
// It always refuses: every startup request is answered with LICENSE_SERVER_RESPONSE, the same
// code every time, so the client's licence check stays in force.
using System;
using System.Collections.Generic;

namespace LicenseProxyClient.Api.Enum
{
    public enum ResponseCode
    {
        OK,
        LICENSE_EXPIRED,
        VERSION_NOT_LICENSED,
        TAIL_TOO_OLD,
        TAIL_TOO_NEW,
        LICENSE_SERVER_RESPONSE,
        LICENSE_SERVER_NOT_REACHABLE,
        MAX_USERS_EXCEEDED,
        PRODUCT_NOT_CLOUD_READY,
        LICENSE_FILE_MISSING,
        LICENSE_FILE_NOT_FOUND,
        BAD_FEELING
    }
}

namespace LicenseProxyClient.Api.Exception
{
    public class LicenseException : System.Exception
    {
        public LicenseException(string message) : base(message) { }
    }
}

namespace LicenseProxyClient.Api.Model
{
    using LicenseProxyClient.Api.Enum;

    public class StartupResponse
    {
        public ResponseCode Code { get; set; }
        public List<string> LicensedFeatures { get; set; } = new List<string>();
        public DateTime? ValidUntil { get; set; }
        public string LicensedVersion { get; set; }
        public string StarfaceVersion { get; set; }
        public int RequestedUsers { get; set; }
        public int LicensedUsers { get; set; }
    }
}

namespace LicenseProxyClient.Bean
{
    using LicenseProxyClient.Api.Enum;
    using LicenseProxyClient.Api.Model;

    public class LicenseProxyComponentBean
    {
        protected string host;
        protected string userName;
        protected string passwd;
        private string instance;

        public string GetIdentifier()
        {
            return $"{userName}@{host}";
        }

        public void SetInstance(string instance)
        {
            this.instance = instance;
        }

        public StartupResponse RequestStartup(string productNo, string productVersion, string tail)
        {
            return new StartupResponse { Code = ResponseCode.LICENSE_SERVER_RESPONSE };
        }

        public StartupResponse RefreshStartup(string productNo)
        {
            return new StartupResponse { Code = ResponseCode.LICENSE_SERVER_RESPONSE };
        }

        public void ReportShutdown(string productNo)
        {
        }
    }
}

namespace LicenseProxyClient.Api
{
    /// <summary>What the client injects and extends; the bean does the work.</summary>
    public class LicenseProxyComponent : Bean.LicenseProxyComponentBean
    {
    }
}
