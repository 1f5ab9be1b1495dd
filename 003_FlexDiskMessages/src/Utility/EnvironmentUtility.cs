using System;
using System.Net;
using System.Net.NetworkInformation;

namespace ProfileUnity.Public.Utility
{
    public static class EnvironmentUtility
    {
        /// <summary>
        /// This machine's fully qualified name: its host name with the domain, when it has one.
        /// </summary>
        public static string Fqdn
        {
            get
            {
                var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                var host = Dns.GetHostName();
                return string.IsNullOrEmpty(domain) || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)
                    ? host : host + "." + domain;
            }
        }

        public static string MachineName => Environment.MachineName;
    }
}
