// Replacement for Ninject.Extensions.Logging's ILogger (not served): the members the code calls.
using System;

namespace Ninject.Extensions.Logging
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void WarnException(string message, Exception exception);
    }
}
