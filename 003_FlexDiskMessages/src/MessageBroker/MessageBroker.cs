/*
 * Prepares the parts that set up the message bus. RabbitUrlBuilder splits an AMQP URL into scheme,
 * credentials, servers and virtual host. EasyNetQLogger sends the bus's formatted log lines to an
 * injected logger. FlexDiskTimeoutStrategy gives one fixed request timeout. The three classes
 * share no state.
 */
using System;
using System.Collections.Generic;
using EasyNetQ;
using Ninject.Extensions.Logging;

namespace ProfileUnity.MessageBroker
{
    /// <summary>
    /// Parses "amqp[s]://[user[:password]@]host[:port][,host[:port]...][/vhost]". Username and
    /// Password stay null when the URL has none; a server without a port gets 5672 (5671 for amqps).
    /// </summary>
    public class RabbitUrlBuilder
    {
        public RabbitUrlBuilder(string url)
        {
            var rest = url;
            // Without "://" the whole text is read as the rest of the URL and UseSsl stays false.
            var scheme = rest.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                UseSsl = rest.Substring(0, scheme).Equals("amqps", StringComparison.OrdinalIgnoreCase);
                rest = rest.Substring(scheme + 3);
            }
            // The last '@' separates the credentials, and the split on ':' keeps only two parts,
            // so "u:p@s:x@h" gives user "u" and password "p@s:x". Both are percent-decoded.
            var at = rest.LastIndexOf('@');
            if (at >= 0)
            {
                var credentials = rest.Substring(0, at).Split(new[] { ':' }, 2);
                Username = Uri.UnescapeDataString(credentials[0]);
                Password = credentials.Length > 1 ? Uri.UnescapeDataString(credentials[1]) : null;
                rest = rest.Substring(at + 1);
            }
            var slash = rest.IndexOf('/');
            // "h" and "h/" both give "/", "h/%2f" gives "/", and "h/a/b" gives "a/b".
            VHost = slash >= 0 && slash < rest.Length - 1 ? Uri.UnescapeDataString(rest.Substring(slash + 1)) : "/";
            // "a,b:5673" gives a:5672 and b:5673; a port that is not a number makes ushort.Parse
            // throw.
            foreach (var server in (slash >= 0 ? rest.Substring(0, slash) : rest).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = server.Split(':');
                Servers.Add(new Server(parts[0], parts.Length > 1 ? ushort.Parse(parts[1]) : (ushort)(UseSsl ? 5671 : 5672)));
            }
        }

        public string VHost { get; }
        public string Username { get; }
        public string Password { get; }
        public bool UseSsl { get; }
        public List<Server> Servers { get; } = new List<Server>();

        public class Server
        {
            public Server(string host, ushort port)
            {
                Host = host;
                Port = port;
            }

            public string Host { get; }
            public ushort Port { get; }
            public override string ToString() => Host + ":" + Port;
        }
    }

    /// <summary>
    /// Passes the bus's log calls on to the given logger.
    /// </summary>
    public class EasyNetQLogger : IEasyNetQLogger
    {
        private readonly ILogger _logger;

        public EasyNetQLogger(ILogger logger)
        {
            _logger = logger;
        }

        public void DebugWrite(string format, params object[] args) => _logger.Debug(string.Format(format, args));
        public void InfoWrite(string format, params object[] args) => _logger.Info(string.Format(format, args));
        public void ErrorWrite(string format, params object[] args) => _logger.Error(string.Format(format, args));
    }

    /// <summary>
    /// Gives every request the timeout, in seconds, that the queue manager was made with.
    /// </summary>
    public class FlexDiskTimeoutStrategy : ITimeoutStrategy
    {
        private readonly ulong _timeout;

        public FlexDiskTimeoutStrategy(ulong timeout)
        {
            _timeout = timeout;
        }

        /// <summary>
        /// The message type is ignored, so every request waits the same number of seconds.
        /// </summary>
        public ulong GetTimeoutSeconds(Type messageType) => _timeout;
    }
}
