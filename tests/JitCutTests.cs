/*
 * Integration tests for JitCut, run with NUnit. Each test gets a fresh work folder holding a
 * package XML, a small VHD file and two shortcut links that each touch a marker file. The tests
 * then either run JitCut.exe under Mono or call its classes directly. They check the printed
 * progress, the marker files, the log and the JSON state kept by ContainerService.exe. Serve must
 * run before Run in tests that use the service, because it changes _apiUrl and Run writes that
 * value into the copied config.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

namespace Tests
{
    public class JitCutTests
    {
        /// <summary>
        /// Unique per-test folder. Both launched processes use it as their working directory, so
        /// relative paths such as state.json resolve inside it.
        /// </summary>
        string _work;
        string _package;
        /// <summary>
        /// Matches the URL in the shipped config, so Run's Replace changes nothing until Serve
        /// points this at a real port.
        /// </summary>
        string _apiUrl = "http://localhost:8080/api/";
        /// <summary>
        /// Written into the config through bool.ToString, so setting it to true turns
        /// "&lt;value&gt;False&lt;/value&gt;" into "&lt;value&gt;True&lt;/value&gt;".
        /// </summary>
        bool _validate;
        /// <summary>
        /// Stays null in tests that never call Serve; TearDown handles that case.
        /// </summary>
        Process _service;

        [SetUp]
        public void MakePackage()
        {
            _work = Path.Combine(Path.GetTempPath(), "jitcut-" + Guid.NewGuid());
            Directory.CreateDirectory(_work);
            _package = Path.Combine(_work, "app.package.xml");
            // The text "disk" lets later asserts prove the disk was copied by reading the contents
            // back.
            File.WriteAllText(Path.Combine(_work, "app.vhd"), "disk");
            // Link 0 touches ran0 and link 1 touches ran1, so the shortcut-index argument can be
            // checked by which marker file appears.
            File.WriteAllText(_package, "<Package Version=\"2\"><DisplayName>App</DisplayName><PackageType>Vhd</PackageType><Links>" +
                "<Link><Target>/bin/touch</Target><Arguments>" + _work + "/ran0</Arguments></Link>" +
                "<Link><Target>/bin/touch</Target><Arguments>" + _work + "/ran1</Arguments></Link></Links></Package>");
        }

        [TearDown]
        public void StopService()
        {
            // Kills the service only if one was started and is still running.
            if (_service != null && !_service.HasExited) _service.Kill();
        }

        /// <summary>
        /// Read fresh on each access, from the app folder that Run copies JitCut.exe into.
        /// </summary>
        string Log => File.ReadAllText(Path.Combine(_work, "app", "JitCut.log"));

        /// <summary>
        /// Parsed again on each access, so asserts see the service's latest write.
        /// </summary>
        JObject State => JObject.Parse(File.ReadAllText(Path.Combine(_work, "state.json")));

        ProcessStartInfo Mono(string exe, string arguments)
        {
            // Quotes the exe path so temp paths with spaces survive. Redirects both output streams
            // so Run can capture them.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            { WorkingDirectory = _work, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Points cloud storage at work/store; the cloud test lays out buckets as folders
            // there, such as store/bkt/dir.
            start.EnvironmentVariables["CLOUD_STORAGE_ROOT"] = Path.Combine(_work, "store");
            return start;
        }

        // Starts the container service stand-in in the work folder, on a free port, with the given state.
        void Serve(object state)
        {
            // Binding to port 0 makes the OS pick a free port; the listener is stopped again so
            // the service can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _apiUrl = "http://localhost:" + port + "/api/";
            // The state file is written before the service starts. The service receives the
            // relative name state.json, which resolves because its working directory is the work
            // folder.
            File.WriteAllText(Path.Combine(_work, "state.json"), JObject.FromObject(state).ToString());
            var exe = Path.Combine(Path.GetDirectoryName(typeof(JitCut.Api.ApiClient).Assembly.Location), "ContainerService.exe");
            _service = Process.Start(Mono(exe, _apiUrl + " state.json"));
            // Polls up to 100 times, 100 ms apart (about 10 seconds), until a connection succeeds.
            // On timeout it returns with no error, and the later Run calls fail instead.
            for (var i = 0; i < 100; i++)
            {
                try { new TcpClient("localhost", port).Close(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        // Runs JitCut.exe under Mono in the work folder, from a copy whose config has the service's URL and the
        // Validate setting; returns what it printed.
        string Run(string arguments, int expectedExit = 0)
        {
            var source = Path.GetDirectoryName(typeof(JitCut.Api.ApiClient).Assembly.Location);
            var app = Directory.CreateDirectory(Path.Combine(_work, "app")).FullName;
            // Copies are overwritten on every call, so a test can call Run several times with
            // different settings.
            foreach (var file in new[] { "JitCut.exe", "AutoMapper.dll", "RestSharp.dll", "log4net.dll" })
                File.Copy(Path.Combine(source, file), Path.Combine(app, file), true);
            // Each Replace takes effect only if the shipped config contains that exact text.
            File.WriteAllText(Path.Combine(app, "JitCut.exe.config"), File.ReadAllText(Path.Combine(source, "JitCut.exe.config"))
                .Replace("http://localhost:8080/api/", _apiUrl).Replace("<value>False</value>", "<value>" + _validate + "</value>"));
            using (var process = Process.Start(Mono(Path.Combine(app, "JitCut.exe"), arguments)))
            {
                // Stdout comes first in the returned text, then stderr.
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit(60000);
                // The captured output is the assert message, so a wrong exit code shows what the
                // app printed.
                Assert.AreEqual(expectedExit, process.ExitCode, output);
                // Pauses half a second before callers check marker files, the log and service
                // state.
                Thread.Sleep(500);
                // Drops carriage returns so expected strings can use "\n" alone.
                return output.Replace("\r", "");
            }
        }

        [Test]
        public void FirstActivationMountsPlaysAndRunsTheShortcut()
        {
            // Index 1 selects the second link, so only ran1 may appear.
            var output = Run("/xml " + _package + " 1");
            StringAssert.Contains("20% \n40% \n80% \n100% ", output);
            Assert.IsTrue(File.Exists(Path.Combine(_work, "ran1")));
            Assert.IsFalse(File.Exists(Path.Combine(_work, "ran0")));
        }

        [Test]
        public void SecondActivationOnlyPlaysAndRunsTheShortcut()
        {
            // Index -1 activates the package but runs no shortcut.
            Run("/xml " + _package + " -1");
            Assert.IsFalse(File.Exists(Path.Combine(_work, "ran0")));
            // The second activation of the same package prints nothing at all, yet still runs link
            // 0.
            var output = Run("/xml " + _package + " 0");
            Assert.AreEqual("", output);
            Assert.IsTrue(File.Exists(Path.Combine(_work, "ran0")));
        }

        [Test]
        public void PackageIsFreeForTheNextActivationOnceOneEnds()
        {
            var folder = Environment.CurrentDirectory;
            // TaskExecutor runs in this process with the work folder as current directory. The
            // finally block restores the directory for later tests.
            Environment.CurrentDirectory = _work;
            try
            {
                new JitCut.Task.TaskExecutor(new LwL.Sys.Io.Cloud.Cloud.CloudFileSystem(), _package, "-1", true).Execute();
                // A background thread, so a hung second activation cannot keep the test process
                // alive. Join fails the test if it blocks for more than 10 seconds.
                var next = new Thread(() => new JitCut.Task.TaskExecutor(new LwL.Sys.Io.Cloud.Cloud.CloudFileSystem(), _package, "-1", true).Execute()) { IsBackground = true };
                next.Start();
                Assert.IsTrue(next.Join(10000));
            }
            finally
            {
                Environment.CurrentDirectory = folder;
            }
        }

        [Test]
        public void IndexPastTheLastShortcutRunsNothing()
        {
            // With only two links, index 5 still reaches 40% but runs nothing, and the log names
            // the index.
            var output = Run("/xml " + _package + " 5");
            StringAssert.Contains("40%", output);
            Assert.IsFalse(File.Exists(Path.Combine(_work, "ran0")) || File.Exists(Path.Combine(_work, "ran1")));
            StringAssert.Contains("There is no shortcut at index: 5", Log);
            // A package file that does not exist must end with exit code 1.
            Run("/xml " + Path.Combine(_work, "missing.package.xml") + " 0", 1);
            // The copy has no nodisk.vhd beside it, because the disk name follows the package file
            // name, as app.package.xml gives app.vhd.
            File.Copy(_package, Path.Combine(_work, "nodisk.package.xml"));
            StringAssert.Contains("Failed to create child VHD", Run("/xml " + Path.Combine(_work, "nodisk.package.xml") + " 0", 1));
            Assert.IsFalse(File.Exists(Path.Combine(_work, "ran0")));
        }

        [Test]
        public void VersionOnePackageMapsToModelWithHashedMountAndIcon()
        {
            // A package without a Version attribute takes the version-one path. Name becomes
            // DisplayName, and the type defaults to Vhd.
            File.WriteAllText(_package, "<Package><Name>Old</Name><BasicPackageCreationMode>true</BasicPackageCreationMode></Package>");
            var service = new JitCut.PackageXmlService.Service.PackageXmlService(new JitCut.PackageXmlService.Mapping.PackageMapper());
            var package = service.GetPackage(_package);
            Assert.AreEqual("Old", package.DisplayName);
            Assert.AreEqual(JitCut.PackageXmlService.PackageType.Vhd, package.PackageType);
            Assert.AreEqual("app.vhd", package.FileName);
            package.Links.Add(new JitCut.PackageXmlService.Package.Link { Location = "a.lnk", Target = "t" });
            var model = AutoMapper.Mapper.Map<JitCut.Api.JitCutModel>(package);
            // The mount folder is a fixed root plus a hash of the full disk path, so different
            // disk paths get different mount folders.
            var hash = JitCut.Crypto.HashManager.Get().HashString(Path.Combine(package.FilePath, "app.vhd"));
            Assert.AreEqual(Path.Combine(@"c:\FADIA-T\VHDM", hash), model.VhdMountDir);
            Assert.AreEqual("a.lnk", model.Shortcuts[0].ShortcutLocation);
            // The icon is expected next to the package as app.ico.
            Assert.AreEqual(Path.Combine(package.FilePath, "app.ico"), model.Shortcuts[0].IconLocation);
            // An unknown Version value must throw NotSupportedException, not fall back.
            File.WriteAllText(_package, "<Package Version=\"9\" />");
            Assert.Throws<NotSupportedException>(() => service.GetPackage(_package));
        }

        [Test]
        public void CloudPathsAreToldApartAndParsed()
        {
            var fs = new LwL.Sys.Io.Cloud.Cloud.CloudFileSystem();
            // An s3 URL splits into scheme, bucket and the key after the bucket.
            fs.Path.Parse("s3://bucket/dir/app.vhd", out var scheme, out var bucket, out var key);
            Assert.AreEqual(new[] { "s3", "bucket", "dir/app.vhd" }, new[] { scheme, bucket, key });
            // An Azure blob host is reported as scheme "azure", with the container in the bucket
            // slot.
            fs.Path.Parse("https://acct.blob.core.windows.net/box/app.vhd", out scheme, out bucket, out key);
            Assert.AreEqual(new[] { "azure", "box", "app.vhd" }, new[] { scheme, bucket, key });
            Assert.IsTrue(fs.Path.IsGoogle("gs://b/k") && fs.Path.IsCloud("gs://b/k"));
            Assert.IsFalse(fs.Path.IsCloud(@"\\server\share\app.package.xml"));
            // The directory name keeps the scheme and bucket and drops only the file name.
            Assert.AreEqual("s3://bucket/dir", fs.Path.GetDirectoryName("s3://bucket/dir/app.vhd"));
        }

        [Test]
        public void GuidModeActivatesTheServiceModelDeletesItAndRunsTheShortcut()
        {
            // One shortcut shared by all three models. Its Id is "S1", but the runs pass "s1", so
            // the lookup is expected to ignore case.
            var shortcut = new { Id = "S1", Target = "/bin/touch", Arguments = _work + "/ran" };
            Serve(new { JitCuts = new[] {
                new { Id = "J1", VhdPath = _work + "/app.vhd", VhdMountDir = _work + "/mnt1", Shortcuts = new[] { shortcut } },
                new { Id = "J2", VhdPath = _work + "/app.vhd", VhdMountDir = _work + "/mnt2", Shortcuts = new[] { shortcut } },
                new { Id = "J3", VhdPath = _work + "/none.vhd", VhdMountDir = _work + "/mnt3", Shortcuts = new[] { shortcut } } } });
            // GUID mode prints five progress steps when the shortcut is found.
            Assert.AreEqual("20% \n40% \n60% \n80% \n100% \n", Run("J1 s1"));
            Assert.AreEqual("disk", File.ReadAllText(Path.Combine(_work, "mnt1", "app.vhd")));
            Assert.IsTrue(File.Exists(Path.Combine(_work, "ran")));
            // The activated model J1 is deleted from the service state.
            Assert.AreEqual(new[] { "J2", "J3" }, State["JitCuts"].Select(m => (string)m["Id"]).ToArray());

            File.Delete(Path.Combine(_work, "ran"));
            // With an unknown shortcut GUID the run stops after 60%, still exits 0, and logs the
            // GUID.
            Assert.AreEqual("20% \n40% \n60% \n", Run("J2 unknown"));
            Assert.IsFalse(File.Exists(Path.Combine(_work, "ran")));
            StringAssert.Contains("Could not locate JITCut shortcut information. GUID: unknown", Log);

            // J3 points at a disk that does not exist, so mounting fails with exit code 1. J3
            // stays in the state while J2 is gone.
            StringAssert.Contains("Could not mount VHD", Run("J3 s1", 1));
            Assert.IsFalse(File.Exists(Path.Combine(_work, "ran")));
            Assert.AreEqual(new[] { "J3" }, State["JitCuts"].Select(m => (string)m["Id"]).ToArray());
        }

        [Test]
        public void ValidateRefusesUnlistedPackagesAndGrantsTheListedOnesSessions()
        {
            _validate = true;
            var mount = _work + "/VHDM/m";
            // Child disk expected under VHDW; its text "child" later shows up in the mount folder.
            Directory.CreateDirectory(_work + "/VHDW/m");
            File.WriteAllText(_work + "/VHDW/m/app.vhd", "child");
            var current = Process.GetCurrentProcess().SessionId;
            Serve(new
            {
                JitCuts = new[] { new { PackagePath = _package, VhdPath = _work + "/app.vhd", VhdMountDir = mount,
                    AllowedSessions = new[] { 0, 7, current, 9, -1, 11 },
                    Shortcuts = new[] { new { Target = "/bin/touch", Arguments = _work + "/ran" } } } },
                ActiveCapFiles = new[] { new { CapFilePath = mount + "/a.cap" }, new { CapFilePath = _work + "/other/b.cap" } }
            });
            File.Copy(_package, Path.Combine(_work, "other.package.xml"));
            // A package not listed in the service state is refused. The app prints 100% and an
            // UnauthorizedAccessException carrying the display name, but still exits 0.
            Assert.AreEqual("100% System.UnauthorizedAccessException: App\n", Run("/xml " + _work + "/other.package.xml 0"));
            // The refusal must leave no c:-prefixed entries in the work folder.
            Assert.IsEmpty(Directory.GetFileSystemEntries(_work, "c:*"));

            StringAssert.Contains("40% \n80% \n100% ", Run("/xml " + _package + " 0"));
            Assert.AreEqual("child", File.ReadAllText(mount + "/app.vhd"));
            Assert.IsTrue(File.Exists(Path.Combine(_work, "ran")));
            // The listed model is consumed by its activation.
            Assert.IsEmpty(State["JitCuts"]);
            var grants = State["CapFiles"];
            // Of the allowed sessions given, the test expects grants for sessions 7 and 9 only, in
            // that order.
            Assert.AreEqual(new[] { 7, 9 }, grants.Select(g => (int)g["Session"]).ToArray());
            // The second grant carries the cap file under this package's mount folder, not the one
            // under other.
            Assert.AreEqual(mount + "/a.cap", (string)grants[1]["Paths"][0]);
        }

        [Test]
        public void CloudPackagesActivateThroughANewDiskShadow()
        {
            var bucket = Directory.CreateDirectory(Path.Combine(_work, "store", "bkt", "dir")).FullName;
            File.Copy(_package, Path.Combine(bucket, "app.package.xml"));
            File.WriteAllText(Path.Combine(bucket, "app.package.ico"), "icon");
            File.WriteAllText(Path.Combine(bucket, "app.vhd"), "cloud disk");
            // The shadow's local path is derived from a hash of the remote disk URL. The icon and
            // the mounted child disk land in folders named by the same hash.
            var hash = JitCut.Crypto.HashManager.Get().HashString("s3://bkt/dir/app.vhd");
            var shadow = "C:/FADIA-T/VHDW/" + hash + "/app.vhd";
            // The service starts knowing one s3 shadow for this disk, without a bucket name.
            Serve(new { DiskShadows = new[] { new { Kind = "s3", LocalPath = shadow, RemotePath = "dir/app.vhd" } } });
            StringAssert.Contains("60% \n70% \n80% ", Run("/xml s3://bkt/dir/app.package.xml 0"));
            Assert.AreEqual("icon", File.ReadAllText(Path.Combine(_work, "C:/FADIA-T/VHDW", hash, "app.package.ico")));
            Assert.AreEqual("cloud disk", File.ReadAllText(Path.Combine(_work, "C:/FADIA-T/VHDM", hash, "child_app.vhd")));
            Assert.IsTrue(File.Exists(Path.Combine(_work, "ran0")));
            var shadows = State["DiskShadows"];
            // Still one shadow, so the existing one was reused; its bucket name is now filled in.
            Assert.AreEqual(1, shadows.Count());
            Assert.AreEqual("bkt", (string)shadows[0]["BucketName"]);

            var share = Directory.CreateDirectory(Path.Combine(_work, "share")).FullName;
            foreach (var file in Directory.GetFiles(bucket)) File.Copy(file, Path.Combine(share, Path.GetFileName(file)));
            // A comma-separated list gives two locations for the same package. Index -1 activates
            // without running a shortcut.
            Run("/xml s3://none/app.package.xml,cifs:/" + share + "/app.package.xml -1");
            var composite = State["DiskShadows"].Last;
            Assert.AreEqual("Composite", (string)composite["Kind"]);
            // The new composite shadow lists its backings in the order the locations were given.
            Assert.AreEqual(new[] { "s3", "CIFS" }, composite["BackingList"].Select(b => (string)b["Kind"]).ToArray());

            File.Delete(Path.Combine(bucket, "app.vhd"));
            // With the remote disk gone, the shadow file cannot be found and the run exits 1.
            StringAssert.Contains("Couldn't locate disk shadow file", Run("/xml s3://bkt/dir/app.package.xml 0", 1));
        }

        [Test]
        public void ShadowRequestsCarryTheFieldsOfTheirCloud()
        {
            var client = new JitCut.Api.ApiClient();
            // Argument order as these asserts show: region, access key, secret, bucket, remote
            // path, kind, local path, then two numbers; the last becomes LastModifiedTicks.
            var s3 = client.CreateFromInfo("eu-west-1", "key", "secret", "bkt", "a.vhd", "S3", "l.vhd", 1, 5);
            Assert.AreEqual(new object[] { "S3", "key", "secret", "bkt", "eu-west-1", 5L },
                new object[] { s3.Kind, s3.AwsAccessKey, s3.AwsSecretKey, s3.BucketName, s3.Region, s3.LastModifiedTicks });
            var azure = client.CreateFromInfo("", "acct", "k", "box", "a.vhd", "azureBlob", "l.vhd", 1, 5);
            Assert.AreEqual("box", azure.AzureBlobContainerName);
            // For Azure, account name and key are folded into one connection string, and the
            // bucket field stays null.
            Assert.AreEqual("DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=k", azure.AzureCredential);
            Assert.IsNull(azure.BucketName);
            var google = client.CreateFromInfo("", null, "{}", "gb", "a.vhd", "googlecloud", "l.vhd", 1, 5);
            // The Google credential JSON is stored in a different form from the one passed in.
            Assert.AreEqual(new[] { "gb", "e30=" }, new[] { google.BucketName, google.GoogleCredentialJson });
            var cifs = client.CreateFromInfo("", null, "", null, @"\\s\a.vhd", "CIFS", "l.vhd", 1, 5);
            Assert.AreEqual(@"\\s\a.vhd", cifs.RemotePath);
            // A CIFS request keeps the remote path and carries no credentials of any kind.
            Assert.IsNull(cifs.AwsAccessKey ?? cifs.AzureCredential ?? cifs.GoogleCredentialJson);
        }

        [Test]
        public void CloudDetailsFollowThePathsCloud()
        {
            var executor = new JitCut.Task.TaskExecutor(new LwL.Sys.Io.Cloud.Cloud.CloudFileSystem(), "", "", false);
            // GetCloudDetails is private, so it is reached by reflection.
            var method = executor.GetType().GetMethod("GetCloudDetails", BindingFlags.NonPublic | BindingFlags.Instance);
            string[] Details(string path, string vhd, params object[] credentials)
            {
                // Slots 0 to 4 hold the path, the three credentials and the disk path. The five
                // trailing nulls are filled by the method as out values and read back from index 5
                // on.
                var values = new object[] { path }.Concat(credentials).Concat(new object[] { vhd, null, null, null, null, null }).ToArray();
                method.Invoke(executor, values);
                return values.Skip(5).Cast<string>().ToArray();
            }
            var s3 = new JitCut.PackageXmlService.Credential.S3Credential { AccessKey = "ak", SecretKey = "sk" };
            var azure = new JitCut.PackageXmlService.Credential.AzureCredential { AccountName = "acct", AccountKey = "k" };
            var google = new JitCut.PackageXmlService.Credential.GoogleCredential { CredentialsJson = "{}" };
            // For s3 the results are the access key, the secret, kind "s3", the key inside the
            // bucket and region us-east-1.
            Assert.AreEqual(new[] { "ak", "sk", "s3", "d/a.vhd", "us-east-1" }, Details("s3://b/d/a.package.xml", "s3://b/d/a.vhd", s3, azure, google));
            Assert.AreEqual(new[] { "acct", "k", "azureBlob", "a.vhd", "" },
                Details("https://acct.blob.core.windows.net/box/a.package.xml", "https://acct.blob.core.windows.net/box/a.vhd", s3, azure, google));
            Assert.AreEqual(new[] { null, "{}", "googlecloud", "d/a.vhd", "" }, Details("gs://b/d/a.package.xml", "gs://b/d/a.vhd", s3, azure, google));
            // For CIFS the whole disk URL is kept as the key, with no access key and an empty
            // secret.
            Assert.AreEqual(new[] { null, "", "cifs", "cifs://s/a.vhd", "" }, Details("cifs://s/a.package.xml", "cifs://s/a.vhd", s3, azure, google));
            // A plain local path comes back as kind "s3" with empty credentials, and its full path
            // as the key.
            Assert.AreEqual(new[] { "", "", "s3", "/p/a.vhd", "" }, Details("/p/a.package.xml", "/p/a.vhd", s3, azure, google));
        }
    }
}
