using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NUnit.Framework;

namespace Tests
{
    public class JitCutTests
    {
        string _work;
        string _package;

        [SetUp]
        public void MakePackage()
        {
            _work = Path.Combine(Path.GetTempPath(), "jitcut-" + Guid.NewGuid());
            Directory.CreateDirectory(_work);
            _package = Path.Combine(_work, "app.package.xml");
            File.WriteAllText(Path.Combine(_work, "app.vhd"), "disk");
            File.WriteAllText(_package, "<Package Version=\"2\"><DisplayName>App</DisplayName><PackageType>Vhd</PackageType><Links>" +
                "<Link><Target>/bin/touch</Target><Arguments>" + _work + "/ran0</Arguments></Link>" +
                "<Link><Target>/bin/touch</Target><Arguments>" + _work + "/ran1</Arguments></Link></Links></Package>");
        }

        // Runs JitCut.exe under Mono in the work folder; returns what it printed.
        string Run(string arguments, int expectedExit = 0)
        {
            var exe = typeof(JitCut.Api.ApiClient).Assembly.Location;
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            { WorkingDirectory = _work, UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(60000);
                Assert.AreEqual(expectedExit, process.ExitCode, output);
                Thread.Sleep(500);
                return output;
            }
        }

        [Test]
        public void FirstActivationMountsPlaysAndRunsTheShortcut()
        {
            var output = Run("/xml " + _package + " 1");
            StringAssert.Contains("20% \n40% \n80% \n100% ", output.Replace("\r", ""));
            Assert.IsTrue(File.Exists(Path.Combine(_work, "ran1")));
            Assert.IsFalse(File.Exists(Path.Combine(_work, "ran0")));
        }

        [Test]
        public void SecondActivationOnlyPlaysAndRunsTheShortcut()
        {
            Run("/xml " + _package + " -1");
            Assert.IsFalse(File.Exists(Path.Combine(_work, "ran0")));
            var output = Run("/xml " + _package + " 0");
            Assert.AreEqual("", output);
            Assert.IsTrue(File.Exists(Path.Combine(_work, "ran0")));
        }

        [Test]
        public void IndexPastTheLastShortcutRunsNothing()
        {
            var output = Run("/xml " + _package + " 5");
            StringAssert.Contains("40%", output);
            Assert.IsFalse(File.Exists(Path.Combine(_work, "ran0")) || File.Exists(Path.Combine(_work, "ran1")));
            StringAssert.Contains("There is no shortcut at index: 5", File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(JitCut.Api.ApiClient).Assembly.Location), "JitCut.log")));
            Run("/xml " + Path.Combine(_work, "missing.package.xml") + " 0", 1);
        }
    }
}
