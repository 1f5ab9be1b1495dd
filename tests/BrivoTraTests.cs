using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using FlexDiskMessages.Queue;
using FlexDiskMessages.Vmware;
using Microsoft.Win32;
using NUnit.Framework;

namespace Tests
{
    public class BrivoTraTests
    {
        // Runs BrivoTra.exe under Mono from a copy of its folder whose config has the given disk mode.
        static int Run(string diskMode, string vhdPath, string arguments, string home = null)
        {
            var source = Path.GetDirectoryName(typeof(BrivoTra.Notifier).Assembly.Location);
            var folder = Path.Combine(Path.GetTempPath(), "brivotra-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            var config = Path.Combine(folder, "BrivoTra.exe.config");
            File.WriteAllText(config, File.ReadAllText(config)
                .Replace("<value>FlexDisk</value>", "<value>" + diskMode + "</value>")
                .Replace("%HOME%/ProfileDisks/%username%.vhd", vhdPath));
            var start = new ProcessStartInfo("mono", "BrivoTra.exe " + arguments) { WorkingDirectory = folder, UseShellExecute = false };
            if (home != null) start.EnvironmentVariables["HOME"] = home;
            using (var process = Process.Start(start))
            {
                process.WaitForExit(60000);
                return process.ExitCode;
            }
        }

        [Test]
        public void FlexDiskModePublishesLogonLogoffAndMachineEvents()
        {
            var manager = new RabbitQueueMgr(new FlexDiskMessagesTests.ConsoleLogger(), "host=localhost");
            var received = new BlockingCollection<UserStateChangeMessage>();
            manager.SubscribeAsync<UserStateChangeMessage>("brivotra-" + Guid.NewGuid(), m => Task.Run(() => received.Add(m)));
            try
            {
                Assert.AreEqual(0, Run("FlexDisk", "", "-s S-1-5-21-7 -u ann"));
                Assert.IsTrue(received.TryTake(out var logon, 10000));
                Assert.IsTrue(logon.Connected && logon.InsideGuestSourced);
                Assert.AreEqual("S-1-5-21-7", logon.UserSid);
                Assert.AreEqual("ann", logon.UserName);
                Assert.AreEqual(Environment.GetEnvironmentVariable("VCSERVER") ?? "", logon.VcServerName);

                Assert.AreEqual(0, Run("FlexDisk", "", "-s S-1-5-21-7 -u ann -l"));
                Assert.IsTrue(received.TryTake(out var logoff, 10000));
                Assert.IsFalse(logoff.Connected);

                Assert.AreEqual(0, Run("FlexDisk", "", "-m"));
                Assert.IsTrue(received.TryTake(out var machine, 10000));
                Assert.IsTrue(machine.MachineLevel);
                Assert.AreEqual("S-1-5-18", machine.UserSid);
                Assert.AreEqual(machine.MachineName, machine.UserName);
            }
            finally
            {
                manager.Shutdown();
            }
        }

        [Test]
        public void VhdModeCreatesAttachesAndRecordsTheDisk()
        {
            var folder = Path.Combine(Path.GetTempPath(), "disks-" + Guid.NewGuid());
            var sid = "S-1-5-21-" + new Random().Next();
            Assert.AreEqual(0, Run("Vhd", folder + "/%username%.vhd", "-s " + sid + " -u bob"));
            Assert.IsTrue(File.Exists(Path.Combine(folder, "bob.vhd")));
            using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Renvetor Labs\ProfileDisk\" + sid))
                Assert.AreEqual(folder + "/bob.vhd", key.GetValue("ProfileVhdPath"));

            File.WriteAllText(Path.Combine(folder, "kept.vhd"), "existing");
            Assert.AreEqual(0, Run("Vhd", folder + "/%username%.vhd", "-s " + sid + " -u kept"));
            Assert.AreEqual("existing", File.ReadAllText(Path.Combine(folder, "kept.vhd")));

            Assert.AreEqual(0, Run("Vhd", folder + "/%username%.vhd", "-s " + sid));
            Assert.IsTrue(File.Exists(Path.Combine(folder, Environment.UserName + ".vhd")));
        }

        [Test]
        public void BadCommandLineExitsZeroAndLogsUnderTheExpandedPathAndBadSizeExitsOne()
        {
            var home = Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid());
            Assert.AreEqual(0, Run("Vhd", "/tmp/none.vhd", "--nosuchoption", home));
            Assert.IsTrue(File.Exists(Path.Combine(home, "ProfileUnity", "BrivoTra.log")));
            Assert.AreEqual(1, Run("Vhd", Path.GetTempPath() + "/q-" + Guid.NewGuid() + "/%username%.vhd", "-s S-1 -u x -q abc"));
        }

        [Test]
        public void DiskModeChoosesTheQueueManagerIgnoringCase()
        {
            var settings = BrivoTra.Properties.Settings.Default;
            var mode = settings.DiskMode;
            try
            {
                settings.DiskMode = "vhd";
                using (var kernel = new Ninject.StandardKernel(new BrivoTra.Ninject.NotifierModule()))
                    Assert.AreSame(Ninject.ResolutionExtensions.Get<IQueueMgr>(kernel), Ninject.ResolutionExtensions.Get<IQueueMgr>(kernel));
                using (var kernel = new Ninject.StandardKernel(new BrivoTra.Ninject.NotifierModule()))
                    Assert.IsInstanceOf<BrivoTra.Ninject.EmptyQueueMgr>(Ninject.ResolutionExtensions.Get<IQueueMgr>(kernel));
                settings.DiskMode = "FLEXDISK";
                settings.MqConnectionString = FlexDiskMessages.Extensions.StringExtensions.AesEncrypt("host=localhost;password=x");
                using (var kernel = new Ninject.StandardKernel(new BrivoTra.Ninject.NotifierModule()))
                {
                    kernel.Bind<Ninject.Extensions.Logging.ILogger>().To<FlexDiskMessagesTests.ConsoleLogger>();
                    var manager = Ninject.ResolutionExtensions.Get<IQueueMgr>(kernel);
                    Assert.IsInstanceOf<RabbitQueueMgr>(manager);
                    Assert.AreEqual("host=localhost;password=x", manager.ConnectionString);
                }
            }
            finally
            {
                settings.DiskMode = mode;
            }
        }
    }
}
