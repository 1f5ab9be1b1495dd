/*
 * Configures log4net and moves file appenders to environment-expanded paths. It then builds a
 * Ninject kernel from the logging and notifier modules and runs one logon or logoff update.
 * Finally it shuts down the queue manager and sets the process exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using FlexDiskMessages.Queue;
using BrivoTra.Ninject;
using Ninject;
using Ninject.Extensions.Logging.Log4net;
using log4net;
using log4net.Appender;
using System.Configuration;
using log4net.Config;

namespace BrivoTra
{
    /// <summary>
    /// Program entry class.
    /// </summary>
    internal class Program
    {
        // logger for static main.
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Main entry method.
        /// All DI is setup here.
        /// </summary>
        /// <param name="args">Command line options passed in.</param>
        private static void Main(string[] args)
        {
            int returnCode = 0;
            // Must run before ReplaceEnvironment, which walks the appenders this call creates.
            XmlConfigurator.Configure();
            
            ReplaceEnvironment();

            // Extension scanning is off, so the log4net logging module is passed in explicitly.
            var settings = new NinjectSettings{LoadExtensions = false};
            using (var kernel = new StandardKernel(settings, new Log4NetModule(), new NotifierModule()))
            {
                // Any exception from resolving or running Notifier is caught and becomes a
                // non-zero exit code, so Shutdown below still runs.
                try
                {
                    var notifier = kernel.Get<Notifier>();
                    notifier.UpdateLogon();
                }
                catch
                {
                    Logger.Info("Setting exit code to be -1");
                    returnCode = 1;
                }

                // Returns the singleton Notifier used, or creates one if resolution failed before
                // that.
                var queueMgr = kernel.Get<IQueueMgr>();
                queueMgr.Shutdown();
            }

            Environment.ExitCode = returnCode;
        }

        /// <summary>
        /// Replace environment variables in log file path.
        /// </summary>
        public static void ReplaceEnvironment()
    {
        // For each file appender, finds the appender element of the same name in the raw config
        // XML and reads its 'file' param. It expands %VAR% references in that value, creates the
        // folder, and reopens the appender there.
        var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        foreach (var appender in log4net.LogManager.GetRepository().GetAppenders())
        {
            var fileAppender = appender as FileAppender;
            if (fileAppender != null)
            {
                // First throws if a matching appender element has no param named file.
                var fileAppenderPath = XElement.Load(configuration.FilePath).Descendants("appender")
                    .Where(aps => (aps.Attribute("name")?.Value == appender.Name))
                    .Select(aps => aps.Descendants("param")
                        .First(p => (p.Attribute("name")?.Value.ToLower() == "file"))
                        .Attribute("value")?.Value);
                // Select yields a lazy sequence, so the cast gives null and ToArray runs the query
                // once.
                var fileAppenderPathArray = fileAppenderPath as string[] ?? fileAppenderPath.ToArray();
                if (fileAppenderPathArray.Any())
                {
                    var path = Environment.ExpandEnvironmentVariables(fileAppenderPathArray.First());
                    var directory = Path.GetDirectoryName(path);
                    if (directory != null) Directory.CreateDirectory(directory);
                    fileAppender.File = path;
                    // ActivateOptions makes the appender reopen its file at the new path.
                    fileAppender.ActivateOptions();
                }
            }
        }
    }
    }
}
