/*
 * Picks the IQueueMgr implementation from the DiskMode setting. In FlexDisk mode it binds
 * RabbitQueueMgr with the connection string that has passed through AesDecrypt, after logging that
 * string with its password masked; any other mode binds the no-op EmptyQueueMgr.
 */
using System;
using FlexDiskMessages.Extensions;
using FlexDiskMessages.Queue;
using log4net;
using Ninject.Modules;
using System.Text.RegularExpressions;
using System.Reflection;
using BrivoTra.Properties;

namespace BrivoTra.Ninject
{
    /// <summary>
    /// Dependency injection for this application.
    /// </summary>
    public class NotifierModule : NinjectModule
    {
        // logger for this module.
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Bind the queue manager as a singleton instance.
        /// </summary>
        public override void Load()
        {
            // Notifier.UpdateLogon repeats this case-insensitive test, so the two must stay in
            // step.
            if (Settings.Default.DiskMode.Equals("FlexDisk", StringComparison.CurrentCultureIgnoreCase))
            {
                var mqConnectionString = Settings.Default.MqConnectionString.AesDecrypt();
                
                // logging purposes
                var loggedString = Regex.Replace(mqConnectionString,
                    "((?:mongodb|amqp|amqps)://.*:)(.*)(@.*)", "$1<masked_pwd>$3");
                // Second pass covers the key=value form that starts with host, e.g.
                // 'host=mq;password=abc' becomes 'host=mq;password=<masked_pwd>'; everything after
                // the last 'password=' is masked.
                loggedString = Regex.Replace(loggedString,
                    "(^host.*password=)(.*)(.*)", "$1<masked_pwd>$3");
                Logger.Debug("Using MQ connection string: " + loggedString + ".");

                // Singleton scope makes Program's later Get<IQueueMgr> return the instance
                // Notifier received.
                Bind<IQueueMgr>().To<RabbitQueueMgr>().InSingletonScope()
                    .WithConstructorArgument("connectionString", mqConnectionString);
            }
            else
            {
                Bind<IQueueMgr>().To<EmptyQueueMgr>().InSingletonScope();
            }

        }
    }
}
