// Replacement for the old EasyNetQ API that FlexDiskMessages calls (no served version has it):
// called members only, handing the real work on to RabbitMQ.Client. Messages travel as JSON;
// a type's messages go through a topic exchange named after the type, requests through the
// direct exchange "easynetq.rpc" with the request type's name as routing key.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace EasyNetQ
{
    public interface IEasyNetQLogger
    {
        void DebugWrite(string format, params object[] args);
        void InfoWrite(string format, params object[] args);
        void ErrorWrite(string format, params object[] args);
    }

    public interface ITimeoutStrategy
    {
        ulong GetTimeoutSeconds(Type messageType);
    }

    public interface IServiceRegister
    {
        IServiceRegister Register<TService>(Func<IServiceProvider, TService> serviceCreator) where TService : class;
    }

    public interface IAdvancedBus : IDisposable
    {
        event EventHandler Connected;
        event EventHandler Disconnected;
    }

    public interface IBus : IDisposable
    {
        bool IsConnected { get; }
        IAdvancedBus Advanced { get; }
        void Publish<T>(T message) where T : class;
        Task PublishAsync<T>(T message) where T : class;
        TResp Request<TReq, TResp>(TReq request) where TReq : class where TResp : class;
        IDisposable SubscribeAsync<T>(string subscriptionId, Func<T, Task> onMessage) where T : class;
        IDisposable RespondAsync<TReq, TResp>(Func<TReq, Task<TResp>> responder) where TReq : class where TResp : class;
    }

    public class SslOption
    {
        public bool Enabled { get; set; }
        public string ServerName { get; set; }
        public SslPolicyErrors AcceptablePolicyErrors { get; set; }
    }

    public class HostConfiguration
    {
        public string Host { get; set; }
        public ushort Port { get; set; }
        public SslOption Ssl { get; } = new SslOption();
    }

    public class ConnectionConfiguration
    {
        public string UserName { get; set; } = "guest";
        public string Password { get; set; } = "guest";
        public string VirtualHost { get; set; } = "/";
        public ushort Port { get; set; } = 5672;
        public IEnumerable<HostConfiguration> Hosts { get; set; } = new List<HostConfiguration>();
    }

    public static class RabbitHutch
    {
        public static IBus CreateBus(string connectionString)
        {
            return CreateBus(new ConnectionString.ConnectionStringParser().Parse(connectionString), x => { });
        }

        public static IBus CreateBus(ConnectionConfiguration configuration, Action<IServiceRegister> registerServices)
        {
            var services = new Services();
            registerServices(services);
            return new RabbitBus(configuration, services);
        }

        class Services : IServiceRegister
        {
            public readonly Dictionary<Type, object> Created = new Dictionary<Type, object>();

            public IServiceRegister Register<TService>(Func<IServiceProvider, TService> serviceCreator) where TService : class
            {
                // This stub calls each creator right away with a null provider and keeps the
                // result, unlike EasyNetQ, which resolves registrations later through its
                // container and passes that container in.
                Created[typeof(TService)] = serviceCreator(null);
                return this;
            }

            public T Get<T>() where T : class
            {
                object service;
                return Created.TryGetValue(typeof(T), out service) ? (T)service : null;
            }
        }

        class RabbitBus : IBus, IAdvancedBus
        {
            /// <summary>
            /// EasyNetQ names its RPC exchange easy_net_q_rpc and puts the assembly name into
            /// exchange and queue names, so the names used here do not match the ones the library
            /// creates.
            /// </summary>
            const string RpcExchange = "easynetq.rpc";
            readonly IConnection _connection;
            readonly IModel _publishChannel;
            readonly IEasyNetQLogger _logger;
            readonly ITimeoutStrategy _timeouts;
            readonly object _lock = new object();

            public event EventHandler Connected;
            public event EventHandler Disconnected;

            public RabbitBus(ConnectionConfiguration configuration, Services services)
            {
                _logger = services.Get<IEasyNetQLogger>();
                _timeouts = services.Get<ITimeoutStrategy>();
                var factory = new ConnectionFactory
                {
                    UserName = configuration.UserName,
                    Password = configuration.Password,
                    VirtualHost = configuration.VirtualHost,
                    AutomaticRecoveryEnabled = true
                };
                var endpoints = configuration.Hosts.Select(h => new AmqpTcpEndpoint(h.Host, h.Port == 0 ? configuration.Port : h.Port,
                    new RabbitMQ.Client.SslOption(h.Ssl.ServerName, "", h.Ssl.Enabled) { AcceptablePolicyErrors = h.Ssl.AcceptablePolicyErrors })).ToList();
                try
                {
                    _connection = factory.CreateConnection(endpoints);
                    _publishChannel = _connection.CreateModel();
                    _publishChannel.ConfirmSelect();
                    _publishChannel.ExchangeDeclare(RpcExchange, ExchangeType.Direct, true);
                    _connection.ConnectionShutdown += (s, e) => Disconnected?.Invoke(this, EventArgs.Empty);
                    ((IAutorecoveringConnection)_connection).RecoverySucceeded += (s, e) => Connected?.Invoke(this, EventArgs.Empty);
                    _logger?.InfoWrite("Connected to RabbitMQ broker {0}", _connection.Endpoint);
                }
                catch (Exception ex)
                {
                    // If the first connection fails, this stub only logs it and the bus stays
                    // unconnected, unlike EasyNetQ, which keeps trying to connect in the
                    // background.
                    _logger?.ErrorWrite("Failed to connect to RabbitMQ broker: {0}", ex.Message);
                }
            }

            public bool IsConnected => _connection != null && _connection.IsOpen;
            public IAdvancedBus Advanced => this;

            static byte[] Serialize(object message) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            static T Deserialize<T>(ReadOnlyMemory<byte> body) => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(body.ToArray()));

            IModel Channel()
            {
                if (!IsConnected) throw new InvalidOperationException("The bus is not connected to RabbitMQ.");
                return _connection.CreateModel();
            }

            public void Publish<T>(T message) where T : class
            {
                if (!IsConnected) throw new InvalidOperationException("The bus is not connected to RabbitMQ.");
                lock (_lock)
                {
                    _publishChannel.ExchangeDeclare(typeof(T).FullName, ExchangeType.Topic, true);
                    _publishChannel.BasicPublish(typeof(T).FullName, "#", _publishChannel.CreateBasicProperties(), Serialize(message));
                    _publishChannel.WaitForConfirmsOrDie(TimeSpan.FromSeconds(30));
                }
                _logger?.DebugWrite("Published message of type {0}", typeof(T).FullName);
            }

            public Task PublishAsync<T>(T message) where T : class => Task.Run(() => Publish(message));

            public IDisposable SubscribeAsync<T>(string subscriptionId, Func<T, Task> onMessage) where T : class
            {
                var channel = Channel();
                var queue = typeof(T).FullName + ":" + subscriptionId;
                channel.ExchangeDeclare(typeof(T).FullName, ExchangeType.Topic, true);
                channel.QueueDeclare(queue, true, false, false);
                channel.QueueBind(queue, typeof(T).FullName, "#");
                var consumer = new EventingBasicConsumer(channel);
                consumer.Received += (s, e) =>
                {
                    // In this stub a handler that throws leaves the message unacknowledged, unlike
                    // EasyNetQ, which acknowledges it and moves it to its error queue.
                    onMessage(Deserialize<T>(e.Body)).Wait();
                    channel.BasicAck(e.DeliveryTag, false);
                };
                channel.BasicConsume(queue, false, consumer);
                return channel;
            }

            public TResp Request<TReq, TResp>(TReq request) where TReq : class where TResp : class
            {
                using (var channel = Channel())
                using (var answered = new ManualResetEventSlim())
                {
                    var replyQueue = channel.QueueDeclare().QueueName;
                    var correlationId = Guid.NewGuid().ToString();
                    TResp response = null;
                    var consumer = new EventingBasicConsumer(channel);
                    consumer.Received += (s, e) =>
                    {
                        if (e.BasicProperties.CorrelationId != correlationId) return;
                        response = Deserialize<TResp>(e.Body);
                        answered.Set();
                    };
                    channel.BasicConsume(replyQueue, true, consumer);
                    var properties = channel.CreateBasicProperties();
                    properties.ReplyTo = replyQueue;
                    properties.CorrelationId = correlationId;
                    channel.BasicPublish(RpcExchange, typeof(TReq).FullName, properties, Serialize(request));
                    var timeout = _timeouts?.GetTimeoutSeconds(typeof(TReq)) ?? 10;
                    if (!answered.Wait(TimeSpan.FromSeconds(timeout)))
                        throw new TimeoutException("Request timed out. CorrelationId: " + correlationId);
                    return response;
                }
            }

            public IDisposable RespondAsync<TReq, TResp>(Func<TReq, Task<TResp>> responder) where TReq : class where TResp : class
            {
                var channel = Channel();
                var queue = typeof(TReq).FullName;
                channel.QueueDeclare(queue, true, false, false);
                channel.QueueBind(queue, RpcExchange, queue);
                var consumer = new EventingBasicConsumer(channel);
                consumer.Received += (s, e) =>
                {
                    var response = responder(Deserialize<TReq>(e.Body)).Result;
                    var properties = channel.CreateBasicProperties();
                    properties.CorrelationId = e.BasicProperties.CorrelationId;
                    channel.BasicPublish("", e.BasicProperties.ReplyTo, properties, Serialize(response));
                    channel.BasicAck(e.DeliveryTag, false);
                };
                channel.BasicConsume(queue, false, consumer);
                return channel;
            }

            public void Dispose()
            {
                if (_connection == null) return;
                _connection.Close();
                _connection.Dispose();
            }
        }
    }
}

namespace EasyNetQ.ConnectionString
{
    /// <summary>
    /// Parses "host=a,b:5673;virtualHost=v;username=u;password=p;port=5672".
    /// </summary>
    public class ConnectionStringParser
    {
        public ConnectionConfiguration Parse(string connectionString)
        {
            var configuration = new ConnectionConfiguration();
            var hosts = new List<string>();
            foreach (var part in connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = part.Split(new[] { '=' }, 2);
                if (pair.Length != 2) throw new FormatException("Invalid connection string part: " + part);
                var value = pair[1].Trim();
                switch (pair[0].Trim().ToLowerInvariant())
                {
                    case "host": hosts.AddRange(value.Split(',')); break;
                    case "port": configuration.Port = ushort.Parse(value); break;
                    case "virtualhost": configuration.VirtualHost = value; break;
                    case "username": configuration.UserName = value; break;
                    case "password": configuration.Password = value; break;
                }
            }
            if (hosts.Count == 0) throw new FormatException("The connection string names no host.");
            configuration.Hosts = hosts.Select(h => h.Split(':')).Select(h => new HostConfiguration
            {
                Host = h[0].Trim(),
                Port = h.Length > 1 ? ushort.Parse(h[1]) : configuration.Port
            }).ToList();
            return configuration;
        }
    }
}
