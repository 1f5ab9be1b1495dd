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

        [Test]
        public void VersionOnePackageMapsToModelWithHashedMountAndIcon()
        {
            File.WriteAllText(_package, "<Package><Name>Old</Name><BasicPackageCreationMode>true</BasicPackageCreationMode></Package>");
            var service = new JitCut.PackageXmlService.Service.PackageXmlService(new JitCut.PackageXmlService.Mapping.PackageMapper());
            var package = service.GetPackage(_package);
            Assert.AreEqual("Old", package.DisplayName);
            Assert.AreEqual(JitCut.PackageXmlService.PackageType.Vhd, package.PackageType);
            Assert.AreEqual("app.vhd", package.FileName);
            package.Links.Add(new JitCut.PackageXmlService.Package.Link { Location = "a.lnk", Target = "t" });
            var model = AutoMapper.Mapper.Map<JitCut.Api.JitCutModel>(package);
            var hash = JitCut.Crypto.HashManager.Get().HashString(Path.Combine(package.FilePath, "app.vhd"));
            Assert.AreEqual(Path.Combine(@"c:\FADIA-T\VHDM", hash), model.VhdMountDir);
            Assert.AreEqual("a.lnk", model.Shortcuts[0].ShortcutLocation);
            Assert.AreEqual(Path.Combine(package.FilePath, "app.ico"), model.Shortcuts[0].IconLocation);
            File.WriteAllText(_package, "<Package Version=\"9\" />");
            Assert.Throws<NotSupportedException>(() => service.GetPackage(_package));
        }

        [Test]
        public void CloudPathsAreToldApartAndParsed()
        {
            var fs = new LwL.Sys.Io.Cloud.Cloud.CloudFileSystem();
            fs.Path.Parse("s3://bucket/dir/app.vhd", out var scheme, out var bucket, out var key);
            Assert.AreEqual(new[] { "s3", "bucket", "dir/app.vhd" }, new[] { scheme, bucket, key });
            fs.Path.Parse("https://acct.blob.core.windows.net/box/app.vhd", out scheme, out bucket, out key);
            Assert.AreEqual(new[] { "azure", "box", "app.vhd" }, new[] { scheme, bucket, key });
            Assert.IsTrue(fs.Path.IsGoogle("gs://b/k") && fs.Path.IsCloud("gs://b/k"));
            Assert.IsFalse(fs.Path.IsCloud(@"\\server\share\app.package.xml"));
            Assert.AreEqual("s3://bucket/dir", fs.Path.GetDirectoryName("s3://bucket/dir/app.vhd"));
        }
    }
}
