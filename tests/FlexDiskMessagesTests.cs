using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using FlexDiskMessages.Extensions;
using FlexDiskMessages.Queue;
using FlexDiskMessages.Queue.Extensions;
using FlexDiskMessages.Vmware;
using Ninject.Extensions.Logging;
using NUnit.Framework;
using ProfileUnity.MessageBroker;

namespace Tests
{
    public class FlexDiskMessagesTests
    {
        internal class ConsoleLogger : ILogger
        {
            public void Debug(string message) => Console.WriteLine(message);
            public void Info(string message) => Console.WriteLine(message);
            public void Warn(string message) => Console.WriteLine(message);
            public void Error(string message) => Console.WriteLine(message);
            public void WarnException(string message, Exception exception) => Console.WriteLine(message + exception);
        }

        public class Ping { public int Value { get; set; } }
        public class Pong { public int Value { get; set; } }

        [Test]
        public void PublishedStateChangeReachesSubscriber()
        {
            var manager = new RabbitQueueMgr(new ConsoleLogger(), "host=localhost");
            var received = new BlockingCollection<UserStateChangeMessage>();
            var subscription = manager.SubscribeAsync<UserStateChangeMessage>("tests-" + Guid.NewGuid(), m => Task.Run(() => received.Add(m)));
            manager.Publish(new UserStateChangeMessage { Connected = true, UserSid = "S-1-5-21-1", UserName = "ann" });
            Assert.IsTrue(received.TryTake(out var message, 10000));
            Assert.IsTrue(message.Connected);
            Assert.AreEqual("S-1-5-21-1", message.UserSid);
            subscription.Dispose();
            manager.Shutdown();
        }

        [Test]
        public void RequestIsAnsweredByResponder()
        {
            var manager = new RabbitQueueMgr(new ConsoleLogger(), "amqp://guest:guest@localhost:5672/", 5);
            manager.RespondAsync<Ping, Pong>(p => Task.FromResult(new Pong { Value = p.Value + 1 }));
            var requester = new RabbitQueueMgr(new ConsoleLogger(), "amqp://localhost:5672");
            Assert.AreEqual(42, requester.Request<Ping, Pong>(new Ping { Value = 41 }).Value);
            Assert.IsTrue(manager.Connected);
            requester.Shutdown();
            manager.Shutdown();
        }

        [Test]
        public void TestTellsGoodFromBadConnectionStrings()
        {
            var manager = new RabbitQueueMgr(new ConsoleLogger(), "");
            Assert.IsTrue(manager.Test("host=localhost;username=guest;password=guest"));
            Assert.IsFalse(manager.Test("host=localhost:1"));
            Assert.IsFalse(manager.Test("not a connection string"));
        }

        [Test]
        public void AmqpUrlIsParsedIntoConfiguration()
        {
            var url = new RabbitUrlBuilder("amqps://user:p%40ss@mq1:5673,mq2/vh");
            Assert.AreEqual("user", url.Username);
            Assert.AreEqual("p@ss", url.Password);
            Assert.AreEqual("vh", url.VHost);
            Assert.IsTrue(url.UseSsl);
            CollectionAssert.AreEqual(new[] { "mq1:5673", "mq2:5671" }, url.Servers.ConvertAll(s => s.ToString()));
            Assert.IsNull(new RabbitUrlBuilder("amqp://localhost").Username);
        }

        [Test]
        public void OwnMachineNameBecomesLocalhostWithGuestDefault()
        {
            var manager = new RabbitQueueMgr(new ConsoleLogger(), "");
            var config = manager.GetConnectionStringParams("amqp://" + Environment.MachineName + ":5672").GetConnectionConfiguration();
            Assert.AreEqual("localhost", ((System.Collections.Generic.List<EasyNetQ.HostConfiguration>)config.Hosts)[0].Host);
            Assert.AreEqual("guest", config.UserName);
            config = manager.GetConnectionStringParams("amqp://bob@other:5672").GetConnectionConfiguration();
            Assert.AreEqual("bob", config.UserName);
            Assert.IsNull(config.Password);
        }

        [Test]
        public void AesEncryptRoundTrips()
        {
            var secret = "host=localhost;password=x";
            Assert.AreNotEqual(secret, secret.AesEncrypt());
            Assert.AreEqual(secret, secret.AesEncrypt().AesDecrypt());
        }

        [Test]
        public void PascalCaseSkipsRepeatedAndOuterSpaces()
        {
            Assert.AreEqual("UserStateChange", " user  STATE change ".ToPascalCase());
        }
    }
}
