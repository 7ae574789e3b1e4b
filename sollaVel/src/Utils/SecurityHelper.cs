/*
 * Lets the operating system choose TLS versions for all later connections in this process.
 */
using System.Net;

namespace sollaVel.Utils
{
    public static class SecurityHelper
    {
        public static void SetSecurityProtocol(string uri = null)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
        }
    }
}
