/*
 * Manages one lazily built EasyNetQ bus for a stored connection string and runs request, publish,
 * subscribe and respond operations on it. The Bus getter, Publish, SubscribeAsync and RespondAsync
 * check _initialized under _lock and call Initialize when it is false. Initialize disposes any
 * earlier bus and parses the string in amqp or EasyNetQ format. It then creates the bus with a
 * wrapped logger and a timeout strategy, and re-raises the bus's connect and disconnect
 * notifications as this object's events. Failures in publishing, subscribing and responding are
 * logged, not thrown.
 */
using System;
using System.Linq;
using EasyNetQ;
using EasyNetQ.ConnectionString;
using FlexDiskMessages.Extensions;
using FlexDiskMessages.Queue.Extensions;
using FlexDiskMessages.Vmware;
using Ninject.Extensions.Logging;
using ProfileUnity.MessageBroker;
using ProfileUnity.Public.Utility;

namespace FlexDiskMessages.Queue
{
    public class RabbitQueueMgr : IQueueMgr
    {
        /// <summary>
        /// GetConnectionConfiguration splits each Servers entry on ':' into host and port.
        /// </summary>
        public interface IConnectionStringParams
        {
            string[] Servers { get; set; }
            string Username { get; set; }
            string Password { get; set; }
        }

        public interface IRabbitConnectionStringParams : IConnectionStringParams
        {
            string VHost { get; set; }
            bool UseSsl { get; set; }
        }

        public class RabbitConnectionStringParams : IRabbitConnectionStringParams
        {
            public string[] Servers { get; set; }
            public string VHost { get; set; }
            public bool UseSsl { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
        }

        private readonly ILogger _logger;
        private IBus _bus;
        /// <summary>
        /// Handed to FlexDiskTimeoutStrategy each time Initialize builds a bus; the constructor
        /// defaults it to 60.
        /// </summary>
        private ulong _timeout;
        /// <summary>
        /// Set only at the end of Initialize. It is checked under _lock, so concurrent first
        /// callers on the lazy paths build the bus once.
        /// </summary>
        private bool _initialized;
        private string _connectionString;
        public event EventHandler QueueDisconnected;
        public event EventHandler QueueConnected;

        /// <summary>
        /// False both before any bus exists and while the bus reports itself disconnected.
        /// </summary>
        public bool Connected
        {
            // ReSharper disable once PossibleNullReferenceException
            get { return _bus != null && _bus.IsConnected; }
        }

        public IBus Bus
        {
            get
            {
                lock (_lock)
                {
                    if (!_initialized)
                    {
                        Initialize();
                    }
                }
                return _bus;
            }
        }

        public string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }

        /// <summary>
        /// Guards the _initialized check and the Initialize call on the lazy paths; Shutdown, Test
        /// and a direct Initialize call do not take it.
        /// </summary>
        private object _lock = new Object();

        /// <summary>
        /// Only stores its arguments; nothing connects until the first lazy operation or an
        /// explicit Initialize.
        /// </summary>
        public RabbitQueueMgr(ILogger logger, string connectionString, ulong timeout = 60)
        {
            _logger = logger;
            _connectionString = connectionString;
            _timeout = timeout;
        }

        public IRabbitConnectionStringParams GetConnectionStringParams(string connectionString)
        {
            var result = new RabbitConnectionStringParams();
            // Null or blank input returns an instance with every property unset, Servers included.
            // Initialize calls this method only for strings starting with amqp.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return result;
            }
            var urlbuilder = new RabbitUrlBuilder(connectionString);
            result.VHost = urlbuilder.VHost;
            result.Username = urlbuilder.Username;
            result.Password = urlbuilder.Password;
            result.UseSsl = urlbuilder.UseSsl;
            result.Servers = urlbuilder.Servers.ConvertAll(x => x.ToString()).ToArray();
            return result;
        }


        public TResp Request<TReq, TResp>(TReq requestType)
            where TReq : class
            where TResp : class
            {
            // Goes through the Bus property so that the first request builds the connection;
            // exceptions from the bus are not caught here.
            return Bus.Request<TReq, TResp>(requestType);
        }

        public void Publish(UserStateChangeMessage stateChange)
        {
            try
            {
                lock (_lock)
                {
                    if (!_initialized)
                    {
                        _logger.Info("Initializing queue manager.");
                        Initialize();
                    }
                }
                // The task is not awaited: Publish returns after handing the message off, and the
                // continuation only logs the outcome, so callers never see it.
                _bus.PublishAsync(stateChange).ContinueWith(task =>
                {
                    // Completion and fault are checked separately, so a cancelled task matches
                    // neither check and logs nothing.
                    if (task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                    {
                        _logger.Debug("Published statechange message to the fabric successfully for user: "
                                      + stateChange.UserName + " on " + stateChange.MachineName);
                    }

                    if (task.IsFaulted)
                    {
                        if (task.Exception != null)
                            _logger.Error("Error in publishing state change message to the fabric. Error: "
                                          + task.Exception.Message + ". User: " + stateChange.UserName +
                                          " on " + stateChange.MachineName);
                        else
                            _logger.Error("Unknown error publishing state change message to the fabric. Session: "
                                          + stateChange.UserName + " on " + stateChange.MachineName);
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches synchronous failures, for example Initialize throwing, and logs them.
                _logger.Error("Unhandled exception publishing state change to fabric. Error: " +
                              ex.Message
                              + " User: " + stateChange.UserName + " on machine: " +
                              stateChange.MachineName);
            }
        }

        public IDisposable SubscribeAsync<T>(string subscriptionId, Func<T, System.Threading.Tasks.Task> handlerFunc)
            where T : class
        {
            lock (_lock)
            {
                try
                {
                    if (!_initialized)
                    {
                        _logger.Info("Initializing queue manager.");
                        Initialize();
                    }

                    return _bus.SubscribeAsync(subscriptionId, handlerFunc);
                }
                catch (Exception ex)
                {
                    _logger.Error("Unhandled exception subscribing to state change on fabric. Error: " +
                                  ex.Message + ". Please check user permissions on requested resource.");
                }
            }
            // Reached only when initialization or the subscription threw, so callers must handle a
            // null handle.
            return null;
        }

        public IDisposable RespondAsync<TReq, TResp>(Func<TReq, System.Threading.Tasks.Task<TResp>> handlerFunc)
            where TReq : class
            where TResp : class
        {
            lock (_lock)
            {
                try
                {
                    if (!_initialized)
                    {
                        _logger.Info("Initializing queue manager.");
                        Initialize();
                    }

                    return _bus.RespondAsync(handlerFunc);
                }
                catch (Exception ex)
                {
                    _logger.Error("Unhandled exception subscribing to state change on fabric. Error: " +
                                  ex.Message);
                }
            }
            // As in SubscribeAsync, null means initialization or registering the responder failed.
            return null;
        }

        /// <summary>
        /// Leaves _bus and _initialized unchanged, so only an explicit Initialize call replaces the
        /// bus afterwards.
        /// </summary>
        public void Shutdown()
        {
            if (_bus == null)
            {
                return;
            }

            try
            {
                _bus.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Error("Error on shutting down fabric. Error: " + ex.Message);
            }
        }

        public bool Test(string connectionString)
        {
            // ReSharper disable once TooWideLocalVariableScope
            IBus bus = null;
            try
            {
                // Uses EasyNetQ's string overload directly, without the amqp parsing, logger and
                // timeout strategy that Initialize adds.
                bus = RabbitHutch.CreateBus(connectionString);
                // A bus that builds but is not connected yet counts as a failure. The finally
                // block disposes the bus on every path, including the true return.
                if (bus.IsConnected)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                _logger.Info("Connection string test failed.");
            }
            finally
            {
                if (bus != null)
                {
                    bus.Dispose();
                }
            }
            return false;
        }

        public void Initialize()
        {
            _logger.Info("Initializing fabric connection. Request timeout value: " + _timeout + ".");
            try
            {
                // An error while disposing the old bus is only logged as a warning, so a new bus
                // is still built.
                if (_bus != null)
                {
                    _logger.Debug("Disposing existing bus.");
                    _bus.Advanced.Dispose();
                    _logger.Debug("Existing bus disposed.");
                }
            }
            catch (Exception ex)
            {
                _logger.WarnException("Failed to cleanup existing bus.", ex);
            }

            ConnectionConfiguration config;
            if (!_connectionString.StartsWith("amqp", StringComparison.OrdinalIgnoreCase))
            {
                _logger.Debug("Parsing connection string not in amqp format");
                config = new ConnectionStringParser().Parse(_connectionString);
            }
            else
            {
                _logger.Debug("Parsing connection string in amqp format");
                config = GetConnectionStringParams(_connectionString).GetConnectionConfiguration();
            }

            _bus = RabbitHutch.CreateBus(config, x =>
                x.Register<IEasyNetQLogger>(_ => new EasyNetQLogger(_logger))
                    .Register<ITimeoutStrategy>(_ => new FlexDiskTimeoutStrategy(_timeout)));

            // Set even when the new bus is not yet connected, so later calls reuse this bus and do
            // not build it again.
            _initialized = true;
            _logger.Info("Connected to fabric: " + _bus.IsConnected);
            // Each bus that Initialize creates gets new handlers, which re-raise its notifications
            // with this manager as sender and pass the bus's args through.
            _bus.Advanced.Disconnected += (sender, args) =>
            {
                _logger.Warn("Detected queue disconnect. Firing disconnected event.");
                if (QueueDisconnected != null)
                {
                    QueueDisconnected(this, args);
                    _logger.Warn("Disconnected event fired.");
                }
                else
                {
                    _logger.Warn("No handlers registered for QueueDisconnected event.");
                }
            };
            _bus.Advanced.Connected += (sender, args) =>
            {
                _logger.Debug("Queue connection detected. Firing connected event.");
                if (QueueConnected != null)
                {
                    QueueConnected(this, args);
                    _logger.Debug("Connected event fired.");
                }
                else
                {
                    _logger.Debug("No handlers registered for QueueConnected event.");
                }
            };
        }
    }
}
