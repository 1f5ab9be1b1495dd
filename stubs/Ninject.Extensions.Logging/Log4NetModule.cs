// Replacement for Ninject.Extensions.Logging.Log4net (not served): binds ILogger to a log4net
// logger named after the class that asks for it.
using System;
using log4net;
using Ninject.Modules;

namespace Ninject.Extensions.Logging.Log4net
{
    public class Log4NetModule : NinjectModule
    {
        public override void Load()
        {
            Bind<ILogger>().ToMethod(context => new Log4NetLogger(LogManager.GetLogger(
                context.Request.Target == null ? typeof(Log4NetModule) : context.Request.Target.Member.DeclaringType)));
        }

        private class Log4NetLogger : ILogger
        {
            private readonly ILog _log;

            public Log4NetLogger(ILog log)
            {
                _log = log;
            }

            public void Debug(string message) => _log.Debug(message);
            public void Info(string message) => _log.Info(message);
            public void Warn(string message) => _log.Warn(message);
            public void Error(string message) => _log.Error(message);
            public void WarnException(string message, Exception exception) => _log.Warn(message, exception);
        }
    }
}
