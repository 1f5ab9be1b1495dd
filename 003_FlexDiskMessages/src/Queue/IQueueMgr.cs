/*
 * Sets the contract for a message-queue manager over an EasyNetQ IBus: request/response,
 * publishing user state changes, async subscribe and respond handlers, connect and disconnect
 * events, and the connection status. It also covers building the connection, shutting it down and
 * testing a connection string.
 */
using System;
using EasyNetQ;
using FlexDiskMessages.Vmware;

namespace FlexDiskMessages.Queue
{
    public interface IQueueMgr
    {
        TResp Request<TReq, TResp>(TReq requestType)
            where TReq : class
            where TResp : class;

        void Publish(UserStateChangeMessage stateChangeMessage);

        void Initialize();

        IDisposable SubscribeAsync<T>(string subscriptionId,
            Func<T, System.Threading.Tasks.Task> handlerFunc)
            where T : class;

        IDisposable RespondAsync<TReq, TResp>(Func<TReq, System.Threading.Tasks.Task<TResp>> handlerFunc)
            where TReq : class
            where TResp : class;

        IBus Bus { get; }
        event EventHandler QueueDisconnected;
        event EventHandler QueueConnected;
        string ConnectionString { get; set; }
        bool Connected { get; }
        void Shutdown();
        bool Test(string connectionString);
    }
}
