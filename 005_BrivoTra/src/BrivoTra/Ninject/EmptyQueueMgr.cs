/*
 * No-op IQueueMgr bound when the disk mode is not FlexDisk. Every member returns at once with
 * null, false or a default value, and nothing connects, subscribes or publishes.
 */
using System;
using System.Threading.Tasks;
using EasyNetQ;
using FlexDiskMessages.Queue;
using FlexDiskMessages.Vmware;

namespace BrivoTra.Ninject
{
    internal class EmptyQueueMgr : IQueueMgr
    {
        public event EventHandler QueueDisconnected;
        public event EventHandler QueueConnected;
        public string ConnectionString { get; set; }
        /// <summary>
        /// Never assigned, so Bus stays null. Notifier only reaches Bus.Publish in FlexDisk mode,
        /// where this class is not bound.
        /// </summary>
        public IBus Bus { get; private set; }
        public bool Connected { get; private set; }
        public TResp Request<TReq, TResp>(TReq requestType) where TReq : class where TResp : class
        {
            // TResp is constrained to class, so default(TResp) is null here.
            return default(TResp);
        }

        public void Publish(UserStateChangeMessage stateChangeMessage)
        {
        }

        public void Initialize()
        {
        }

        public IDisposable SubscribeAsync<T>(string subscriptionId, Func<T, Task> handlerFunc) where T : class
        {
            return null;
        }

        public IDisposable RespondAsync<TReq, TResp>(Func<TReq, Task<TResp>> handlerFunc) where TReq : class where TResp : class
        {
            return null;
        }
        public void Shutdown()
        {
        }

        public bool Test(string connectionString)
        {
            return false;
        }
    }
}
