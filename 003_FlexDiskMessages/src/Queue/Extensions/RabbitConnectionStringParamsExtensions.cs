/*
 * Turns parsed RabbitMQ connection parameters into an EasyNetQ ConnectionConfiguration. Username,
 * password and virtual host are copied unchanged, and each server entry becomes one
 * HostConfiguration, with SSL settings applied when requested. When there is a single host that
 * names the local machine, it is rewritten to localhost. A localhost connection with no
 * credentials then gets guest/guest.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using EasyNetQ;
using FlexDiskMessages.Extensions;
using ProfileUnity.MessageBroker;
using ProfileUnity.Public.Utility;

namespace FlexDiskMessages.Queue.Extensions
{
    public static class RabbitConnectionStringParamsExtensions
    {
        public static ConnectionConfiguration GetConnectionConfiguration(this RabbitQueueMgr.IRabbitConnectionStringParams value)
        {
            var configuration = new ConnectionConfiguration()
            {
                UserName = value.Username,
                Password = value.Password,
                VirtualHost = value.VHost
            };

            // ReSharper disable once RedundantExplicitArrayCreation
            var hosts = new List<HostConfiguration>();
            // ReSharper disable once ForCanBeConvertedToForeach
            for (var i = 0; i < value.Servers.Length; i++)
            {
                var server = value.Servers[i];
                // Each entry must be host:port; "mq01:5671" gives host "mq01" and port 5671. An
                // entry without a colon makes parts[1] throw, and a port that is not a number from
                // 0 to 65535 makes ushort.Parse throw.
                var parts = server.Split(':');
                var host = parts[0];
                var port = parts[1];
                var hostconfig = new HostConfiguration()
                {
                    Host = host,
                    Port = ushort.Parse(port)
                };
                if (value.UseSsl)
                {
                    hostconfig.Ssl.Enabled = true;
                    hostconfig.Ssl.ServerName = host;
                    // With None as the only acceptable policy error, any certificate name or chain
                    // error fails the connection; ServerName is the host name the certificate is
                    // checked against.
                    hostconfig.Ssl.AcceptablePolicyErrors = SslPolicyErrors.None;
                }
                hosts.Add(hostconfig);
            }

            // Local-name rewriting and the guest default apply only to a one-host list; with two
            // or more hosts every entry is kept as given.
            if (hosts.Count == 1)
            {
                var current = hosts[0];
                if (current != null)
                {
                    var namestr = current.Host.ToLower();
                    // ReSharper disable ForCanBeConvertedToForeach
                    if (namestr == EnvironmentUtility.Fqdn.ToLower() || namestr == EnvironmentUtility.MachineName)
                    {
                        current.Host = "localhost";
                    }
                    // ReSharper restore ForCanBeConvertedToForeach

                    if (current.Host == "localhost" &&
                        configuration.UserName == null &&
                        configuration.Password == null)
                    {
                        configuration.UserName = "guest";
                        configuration.Password = "guest";
                    }
                }
            }
            configuration.Hosts = hosts;
            return configuration;
        }
    }
}
