/*
 * Entry point of the command-line tool. It checks which of two argument forms was given, then runs
 * one TaskExecutor on a CloudFileSystem and prints its progress events. Exit code 0 means the run
 * succeeded; 1 means a usage error or any exception, whose message goes to stderr.
 */
using System;
using JitCut.Task;
using log4net.Config;
using LwL.Sys.Io.Cloud.Cloud;

namespace JitCut
{
    internal class Program
    {
        /// <summary>
        /// JitCut.exe &lt;jitGuid&gt; &lt;shortcutGuid&gt;, or JitCut.exe /xml &lt;package.xml[,more]&gt; &lt;link index&gt;.
        /// </summary>
        private static int Main(string[] args)
        {
            XmlConfigurator.Configure();
            // "/xml" counts only when there are exactly three arguments, so the pair "/xml a" is
            // taken as two GUIDs.
            var xml = args.Length == 3 && args[0].Equals("/xml", StringComparison.OrdinalIgnoreCase);
            if (args.Length != (xml ? 3 : 2))
            {
                Console.Error.WriteLine("Usage: JitCut.exe <jitGuid> <shortcutGuid> | JitCut.exe /xml <package.xml[,...]> <link index>");
                return 1;
            }
            // The /xml form shifts both operands one place to the right; the last flag tells the
            // executor which form it got.
            var executor = new TaskExecutor(new CloudFileSystem(), args[xml ? 1 : 0], args[xml ? 2 : 1], xml);
            executor.Progress += (sender, e) => Console.WriteLine($"{e.ProgressPercentage}% {e.UserState}");
            try
            {
                executor.Execute();
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
