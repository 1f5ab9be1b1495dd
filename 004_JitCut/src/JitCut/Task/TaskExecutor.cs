/*
 * Activates a packaged application and launches one of its shortcuts, in one of two modes chosen
 * at construction. In guid mode, Execute fetches a model from the API client, mounts its VHD,
 * deletes the model, plays back the mount directory and starts the shortcut whose Id matches the
 * second argument. In XML mode, ExecuteXml reads a package XML, first downloading it and building
 * a shadow and child VHD when the path is cloud or cifs. It then serializes work on the package
 * through a global named mutex, mounts and plays the package only in the process that created the
 * mutex, and runs the shortcut at the parsed index. Mount, CreateChild and Play all start helper
 * executables from the program's own directory through RunLine, which waits and turns a nonzero
 * exit code into a Win32Exception, and percentages are raised through the Progress event as stages
 * finish.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using AutoMapper;
using JitCut.Api;
using JitCut.Crypto;
using JitCut.Exceptions;
using JitCut.Extension;
using JitCut.PackageXmlService.Credential;
using JitCut.PackageXmlService.Mapping;
using JitCut.PackageXmlService.Model;
using JitCut.Properties;
using log4net;
using LwL.Sys.Io.Cloud;
using LwL.Sys.Io.Cloud.AmazonS3;
using LwL.Sys.Io.Cloud.Azure;
using LwL.Sys.Io.Cloud.Cloud;
using LwL.Sys.Io.Cloud.Google;
using Package = JitCut.PackageXmlService.Package;

namespace JitCut.Task
{
    internal class TaskExecutor
    {
        /// <summary>
        /// Only set in guid mode; it is the id passed to GetModel and to the model deletion in
        /// CleanJitCut().
        /// </summary>
        private readonly string _jitGuid;
        /// <summary>
        /// Only set in XML mode: an index into the package's Shortcuts list. A negative value means
        /// the package is activated but no shortcut is run.
        /// </summary>
        private readonly int _linkIndex;
        /// <summary>
        /// Only set in guid mode; matched case-insensitively against each shortcut's Id.
        /// </summary>
        private readonly string _scGuid;
        /// <summary>
        /// Fixed at construction; selects ExecuteXml over the guid path in Execute.
        /// </summary>
        private readonly bool _xmlSpecified;
        /// <summary>
        /// Used both to transfer cloud files and for its Path helpers (IsCloud, Parse, GetFileName,
        /// Combine), which are applied to cloud and local paths alike.
        /// </summary>
        private ICloudFileSystem _fileSystem;
        /// <summary>
        /// Overwritten during ExecuteXml, so a second Execute on the same instance starts from the
        /// local XML path rather than the constructor argument.
        /// </summary>
        private string _packagePath;

        /// <summary>
        /// The two string arguments change meaning with xmlSpecified: in XML mode jitGuid carries
        /// the package path, possibly comma separated, and scGuid the shortcut index, while the
        /// guid fields stay null.
        /// </summary>
        public TaskExecutor(ICloudFileSystem fileSystem, string jitGuid, string scGuid, bool xmlSpecified)
        {
            _xmlSpecified = xmlSpecified;
            _fileSystem = fileSystem;
            if (_xmlSpecified)
            {
                _packagePath = jitGuid;
                // TryParse writes 0 on failure, so "abc" selects the first shortcut and "-1" gives
                // -1, which skips running any shortcut.
                int.TryParse(scGuid, out _linkIndex);
                return;
            }
            _jitGuid = jitGuid;
            _scGuid = scGuid;
        }

        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Raised with a percentage between 5 and 100 and a null UserState, except when validation
        /// rejects a package and UserState carries an UnauthorizedAccessException.
        /// </summary>
        public event ProgressChangedEventHandler Progress;

        /// <summary>
        /// Guid mode mounts the model's VHD directly, with no child VHD, and deletes the model
        /// through the API right after the mount and before playback.
        /// </summary>
        public void Execute()
        {
            if (_xmlSpecified)
            {
                ExecuteXml();
                return;
            }
            Logger.Debug($"Getting model from container service API for {_jitGuid}");
            var model = GetModel();
            Logger.Debug($"Model gotten. Attaching VHD: {model.VhdPath} to {model.VhdMountDir}");
            // Mount reports failure by returning false instead of throwing, so the failure is
            // turned into a JitCutException here.
            if (!Mount(GetExePath("vhd.exe"), model.VhdPath, model.VhdMountDir))
            {
                throw new JitCutException($"Could not mount VHD: {model.VhdPath} to path: {model.VhdMountDir}. Check VHD logs for details.");
            }
            Progress?.Invoke(this, new ProgressChangedEventArgs(20, null));
            Logger.Debug("Deleting JITCut and then running player");
            CleanJitCut();
            Progress?.Invoke(this, new ProgressChangedEventArgs(40, null));
            Logger.Debug("Attachment and delete completed. Playing back application.");
            Play(model.VhdMountDir);
            Progress?.Invoke(this, new ProgressChangedEventArgs(60, null));
            Logger.Debug("Playback completed. Running shortcut target.");
            var shortcut = model.Shortcuts.FirstOrDefault(s =>
                s.Id.Equals(_scGuid, StringComparison.OrdinalIgnoreCase));
            // A missing shortcut is logged and ends the run without raising the 80 and 100
            // progress values.
            if (shortcut == null)
            {
                Logger.Error($"Could not locate JITCut shortcut information. GUID: {_scGuid}");
                return;
            }
            Logger.Debug($"Target file: {shortcut.Target} existence state: {File.Exists(shortcut.Target)}");
            // The target is started through the shell and not awaited, so Execute returns while
            // the target keeps running.
            RunLine(shortcut.Target, shortcut.Arguments, shortcut.WorkingDirectory, false, true, ProcessWindowStyle.Normal);
            Progress?.Invoke(this, new ProgressChangedEventArgs(80, null));
            Logger.Debug("JITCut processing completed.");
            Progress?.Invoke(this, new ProgressChangedEventArgs(100, null));
        }

        /// <summary>
        /// Resolves the package XML, takes the package mutex, activates the package if this process
        /// created the mutex, then runs the indexed shortcut. Once the mutex exists, the finally
        /// block runs on every exit, including the early returns and thrown exceptions.
        /// </summary>
        public void ExecuteXml()
        {
            var path = string.Empty;
            var trimmedPath = _packagePath;
            var paths = new[] { _packagePath };
            // Only the first comma-separated piece is checked for the cifs prefix; all pieces go
            // to ProcessCloudPackage, which tries them in order.
            if (trimmedPath.Contains(","))
            {
                //packages may have comma separated paths which need to be split out
                paths = trimmedPath.Split(',');
                trimmedPath = paths[0];
            }

            if (trimmedPath.StartsWith("cifs", StringComparison.OrdinalIgnoreCase) || _fileSystem.Path.IsCloud(_packagePath))
            {
                Logger.Debug($"The package path {_packagePath} is a cloud package. Processing cloud files.");
                // path receives the directory the child VHD was mounted to, and
                // ProcessCloudPackage has already rewritten _packagePath to the downloaded local
                // XML file.
                path = ProcessCloudPackage(paths);
                Logger.Debug("Cloud processing complete. Continuing with JitCut operations.");
                _packagePath = TrimCifs(_packagePath);
            }
            Logger.Debug($"Getting package information from file: {_packagePath}");
            var service = new JitCut.PackageXmlService.Service.PackageXmlService(new PackageMapper());
            // GetPackage reads _packagePath, which is the downloaded copy in the cloud branch or
            // the caller's path otherwise.
            var package = service.GetPackage(_packagePath);
            // AutoMapper's static Mapper builds the model from the parsed package; PackagePath is
            // then set by hand to the path that was actually read.
            var jitCut = Mapper.Map<JitCutModel>(package);
            jitCut.PackagePath = _packagePath;
            // In the cloud branch the directory mounted during cloud processing replaces the
            // mapped one, so the steps below act on that directory.
            if (!string.IsNullOrEmpty(path))
            {
                jitCut.VhdMountDir = path;
            }
            //allows by-session mounts and exclusion
            var mutexSecurity = new MutexSecurity();
            // The world SID gets Synchronize and Modify so processes of other users, in other
            // sessions, can open, wait on and release the same Global mutex.
            mutexSecurity.AddAccessRule(new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.Synchronize | MutexRights.Modify,
                AccessControlType.Allow));
            // Backslashes are not allowed in a kernel object name after the Global\ prefix, so
            // separators become underscores: C:\pkg\app.xml gives "Global\MUTEX package:
            // C:_pkg_app.xml". With initiallyOwned true, exists is the createdNew result: true
            // only for the caller that created the mutex, which then owns it without waiting.
            var mutex = new Mutex(true, @"Global\" + "MUTEX package: " + _packagePath.Replace(Path.DirectorySeparatorChar, '_'), out var exists, mutexSecurity);
            try
            {
                // Set only when the package is activated from scratch; it gates the later 80 and
                // 100 progress values.
                var newEnv = false;
                try
                {
                    Logger.Debug("Waiting for package mutex.");
                    // Blocks until no other process holds this package's mutex. The call that
                    // created it already owns it, and a second wait would take it twice.
                    if (!exists) mutex.WaitOne();
                    Logger.Debug("Package mutex acquired. Performing operations.");
                }
                catch (Exception e)
                {
                    // A failed wait is logged and the run carries on; an AbandonedMutexException
                    // from WaitOne still leaves the mutex owned by this thread.
                    Logger.Warn($"Error waiting for package mutex completion. Error: {e}");
                }
                // Only the creator of the mutex mounts and plays; a process that had to wait skips
                // straight to running the shortcut on the activation already in place.
                if (exists)
                {
                    //new mutex means we were able to begin mounts
                    var childVhdPath = jitCut.GetChildVhdPath();
                    // In Validate mode the locally mapped model is replaced by the API's model
                    // with the same PackagePath, and the child VHD path is recomputed from it.
                    if (Settings.Default.Validate)
                    {
                        Logger.Debug($"Validating package path: {_packagePath} to ensure user has rights to application.");
                        var models = GetAllModels();
                        // No case-insensitive match means the user may not use the package:
                        // progress jumps to 100 with an UnauthorizedAccessException carrying the
                        // display name, or an empty string when it is null, and the method returns
                        // while the finally block still runs.
                        if (!models.Any(m => m.PackagePath.Equals(_packagePath, StringComparison.OrdinalIgnoreCase)))
                        {
                            Logger.Debug(
                                $"User is not allowed to view the package: {_packagePath}. Refusing to proceed.");
                            Progress?.Invoke(this, new ProgressChangedEventArgs(100, new UnauthorizedAccessException(package.DisplayName ?? "")));
                            return;
                        }
                        jitCut = models.FirstOrDefault(m => m.PackagePath.Equals(_packagePath, StringComparison.OrdinalIgnoreCase));
                        Logger.Debug($"Using model with VHD path: {jitCut.VhdPath}");
                        childVhdPath = jitCut.GetChildVhdPath();
                    }

                    // A non-empty mount directory counts as an already active package: only Play
                    // runs, so this session gains access, and newEnv stays false.
                    if (!jitCut.VhdMountDir.PathIsEmpty())
                    {
                        Logger.Debug(
                            $"Directory is already mounted and contains files: {jitCut.VhdMountDir}. Assuming package is already activated and just executing target.");
                        Logger.Debug($"Playing path package at path: {jitCut.VhdMountDir} to ensure that current session has access");
                        Play(jitCut.VhdMountDir);
                        Logger.Debug("Playback completed.");
                    }
                    else
                    {
                        newEnv = true; //means we start from scratch and will appear to use progress bar
                        Logger.Debug($"Creating VHD mount directory: {jitCut.VhdMountDir}");
                        // Both the mount directory and the folder that will hold the child VHD are
                        // created before any helper runs.
                        Directory.CreateDirectory(jitCut.VhdMountDir);
                        Logger.Debug($"Creating child VHD directory: {childVhdPath}");
                        Directory.CreateDirectory(childVhdPath.SafeGetDirectoryName());
                        Logger.Debug("Directories created. Performing mount operations.");
                        // Without Validate this process builds the child from the parent VhdPath;
                        // with Validate no child is created here and the mount uses childVhdPath
                        // from the API model as is.
                        if (!Settings.Default.Validate)
                        {
                            Logger.Debug($"Creating child VHD at path: {childVhdPath}");
                            if (!CreateChild(GetExePath("vhd.exe"), jitCut.VhdPath, childVhdPath))
                            {
                                throw new JitCutException($"Failed to create child VHD at path: {childVhdPath}. Check VHD logs for more details. Can not continue.");
                            }
                            Progress?.Invoke(this, new ProgressChangedEventArgs(20, null));
                            Logger.Debug($"Child VHD created at path: {childVhdPath}.");
                        }

                        Logger.Debug($"Mounting VHD: {childVhdPath} to path: {jitCut.VhdMountDir}");
                        // A mount failure aborts with JitCutException; the finally block releases
                        // the mutex and the exception reaches the caller.
                        if (!Mount(GetExePath("vhd.exe"), childVhdPath, jitCut.VhdMountDir))
                        {
                            throw new JitCutException($"Could not mount child VHD: {childVhdPath} to path: {jitCut.VhdMountDir}. Check VHD logs for details.");
                        }
                        Logger.Debug("Mount completed.");
                        Progress?.Invoke(this, new ProgressChangedEventArgs(40, null));
                        // Validate mode also deletes the JITCut entries through the API after a
                        // successful mount, and after playback it posts CAP access for the
                        // package's other allowed sessions.
                        if (Settings.Default.Validate)
                        {
                            Logger.Debug($"Deleting JITCut(s) for package: {package.DisplayName}");
                            CleanJitCut(jitCut);
                            Logger.Debug("JITCuts deleted.");
                        }
                        Logger.Debug($"Playing path package at path: {jitCut.VhdMountDir}");
                        Play(jitCut.VhdMountDir);
                        Logger.Debug("Playback completed.");
                        if (Settings.Default.Validate)
                        {
                            Logger.Debug($"Ensuring that all sessions granted have access to {package.DisplayName}");
                            GrantSessionAccess(jitCut);
                            Logger.Debug("Session access granted to all allowed sessions.");
                        }
                    }
                }

                // Reached both by the activating process and by any that waited on the mutex; a
                // negative index means activate only.
                if (_linkIndex < 0) return;
                
                // ElementAtOrDefault returns null for an out-of-range index instead of throwing,
                // e.g. index 3 on a two-shortcut list.
                var shortcut = jitCut.Shortcuts.ElementAtOrDefault(_linkIndex);
                if (shortcut == null)
                {
                    Logger.Debug(
                        $"There is no shortcut at index: {_linkIndex} in the package XML: {_packagePath}. Not performing execution of target.");
                    return;
                }
                Logger.Debug($"Target file: {shortcut.Target} existence state: {File.Exists(shortcut.Target)}");
                // The target is launched only when ExecuteOnActivation is set, through the shell
                // and without waiting.
                if (Settings.Default.ExecuteOnActivation)
                {
                    RunLine(shortcut.Target, shortcut.Arguments, shortcut.WorkingDirectory, false, true, ProcessWindowStyle.Normal);
                    if (newEnv)
                    {
                        Progress?.Invoke(this, new ProgressChangedEventArgs(80, null));
                    }
                }
                Logger.Debug("JITCut processing completed.");
                // A run that reused an existing activation raises no final progress value.
                if (!newEnv) return;
                Progress?.Invoke(this, new ProgressChangedEventArgs(100, null));
            }
            finally
            {
                Logger.Debug($"Releasing package mutex for package: {_packagePath}");
                mutex.ReleaseMutex();
                Logger.Debug("Mutex released successfully.");
            }
        }

        /// <summary>
        /// Maps the package to a model and logs its package type and VHD path.
        /// </summary>
        protected virtual void HandleCloudPackage(Package package, bool createShadow = true)
        {
            var model = Mapper.Map<JitCutModel>(package);
            var sessionDir = Path.GetDirectoryName(model.GetChildVhdPath());
            Logger.Debug($"Cloud package type ({package.PackageType}) detected; vhd path : {model.VhdPath}");
        }

        /// <summary>
        /// Guid-mode cleanup: deletes the model identified by _jitGuid through a new ApiClient.
        /// </summary>
        private void CleanJitCut()
        {
            var client = new ApiClient();
            client.DeleteModel(_jitGuid);
        }

        /// <summary>
        /// XML-mode cleanup: hands the whole model to the API's CleanJitCut.
        /// </summary>
        private void CleanJitCut(JitCutModel model)
        {
            var client = new ApiClient();
            client.CleanJitCut(model);
        }

        /// <summary>
        /// Creates a child of parentPath at childPath by running vhd.exe through the trigger helper
        /// and waiting for it. It returns true only when the helper exits with code 0, and false
        /// after logging any exception, since every exception type is caught.
        /// </summary>
        private bool CreateChild(string vhdExePath, string parentPath, string childPath)
        {
            Logger.Debug($"Creating child VHD at path: {childPath}");
            try
            {
                Func<string, string> fixPath = (s) =>
                {
                    if (s.Contains(" "))
                    {
                        s = $"\"{s}\"";
                    }
                    return s;
                };
                // Path.GetDirectoryName returns null for a root path such as C:\, which ends the
                // attempt with false.
                var directoryName = Path.GetDirectoryName(childPath);
                if (directoryName == null)
                {
                    Logger.Debug($"Could not get directory name for path: {childPath}. Can't continue.");
                    return false;
                }

                Directory.CreateDirectory(directoryName);
                fixPath(childPath);
                fixPath(parentPath);
                // The trigger helper is chosen by the bitness of the operating system, not of this
                // process.
                var control = GetExePath(Environment.Is64BitOperatingSystem ? "lwl_userapp_trigger64.exe" : "lwl_userapp_trigger.exe");
                var logDir = $"{Path.GetTempPath()}ProfileUnity";
                // The trigger is the process actually started; vhd.exe, its doubled-slash
                // switches, the log folder under the temp directory and /elevate all go on its
                // command line.
                var commandArgs =
                    $"\"{vhdExePath}\" //c //x \"{parentPath}\" //p \"{childPath}\" //log \"{logDir}\" /elevate";
                RunLine(control, commandArgs, "", true);
                return true;
            }
            catch (Win32Exception e)
            {
                Logger.Error($"Failed to attach VHD. Error: {e.Message}");
            }
            catch (System.Exception e)
            {
                Logger.Error($"General error when creating child VHD. Error: {e}");
            }
            return false;
        }

        /// <summary>
        /// Quotes a path containing a space unless it already starts with a quote: C:\Program
        /// Files\x.exe comes back quoted, C:\tools\x.exe unchanged.
        /// </summary>
        private string EscapePath(string path)
        {
            if (path.Contains(" ") && !path.StartsWith("\""))
            {
                return $"\"{path}\"";
            }
            return path;
        }

        /// <summary>
        /// Every model the API returns; ExecuteXml uses the list both as an access check and to
        /// pick the model it works from.
        /// </summary>
        private List<JitCutModel> GetAllModels()
        {
            var client = new ApiClient();
            var models = client.GetAllModels();
            Logger.Debug($"Retrieved: {models.Count} models from service.");
            return models;
        }

        /// <summary>
        /// Helper executables are expected beside the running executable, e.g. a process started
        /// from C:\app\main.exe resolves vhd.exe to C:\app\vhd.exe.
        /// </summary>
        private string GetExePath(string exeName)
        {
            Logger.Debug($"Getting path for executable: {exeName}");
            var wd = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            if (wd == null)
            {
                // GetDirectoryName gives null only for a root or null path, which is reported as
                // ArgumentException.
                throw new ArgumentException($"Directory name invalid for working directory. Executable: {exeName}");
            }
            var exePath = Path.Combine(wd, exeName);
            Logger.Debug($"{exeName} executable path: {exePath}");
            return exePath;
        }

        /// <summary>
        /// A new ApiClient is made for each call; the model lookup is keyed by _jitGuid.
        /// </summary>
        private JitCutModel GetModel()
        {
            var client = new ApiClient();
            var model = client.GetModel(_jitGuid);
            Logger.Debug($"Model retrieved: {model.VhdPath}");
            return model;
        }

        /// <summary>
        /// For each active CAP whose file path lies under the package's mount directory, posts one
        /// descriptor per other allowed session.
        /// </summary>
        private void GrantSessionAccess(JitCutModel jitCut)
        {
            var client = new ApiClient();
            Logger.Debug("Getting active CAP information.");
            var capInfo = client.GetActiveCapInfo();
            Logger.Debug($"Active CAP information gotten. Count: {capInfo.Count}");
            foreach (var info in capInfo)
            {
                // A case-insensitive prefix match, so CAP files outside this mount directory are
                // skipped.
                if (!info.CapFilePath.StartsWith(jitCut.VhdMountDir, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var session in jitCut.AllowedSessions)
                {
                    // -1 means every session can already see the package, and break leaves the
                    // session loop for this CAP: with AllowedSessions [2, -1, 3], only session 2
                    // gets a post.
                    if (session == -1)
                    {
                        Logger.Debug($"Package path: {jitCut.PackagePath} is visible by everyone.");
                        break;
                    }
                    if (session == 0) continue; //invalid
                    if (session == Process.GetCurrentProcess().SessionId) continue; //current session, always has
                    // Each descriptor carries one session and one CAP path, so n qualifying
                    // sessions give n API posts per CAP.
                    var desc = new ApiClient.CapDescriptor
                    {
                        Session = session,
                        Paths = new List<string> { info.CapFilePath }
                    };
                    Logger.Debug($"Ensuring visibility to package: {jitCut.PackagePath} for session: {session}");
                    client.PostCap(desc);
                    Logger.Debug("Visibility operation completed.");
                }
            }
        }

        /// <summary>
        /// Mounts vhdFilePath at mountPath by running vhd.exe through the trigger and waiting; true
        /// means exit code 0, and any exception is logged and turned into false.
        /// </summary>
        private bool Mount(string vhdExePath, string vhdFilePath, string mountPath)
        {
            Logger.Debug($"Mounting VHD: {vhdFilePath} to {mountPath}");
            try
            {
                // The mount point is created before the helper runs; CreateDirectory does nothing
                // when it already exists.
                Directory.CreateDirectory(mountPath);
                if (vhdFilePath.Contains(" "))
                {
                    vhdFilePath = $"\"{vhdFilePath}\"";
                }
                var control = GetExePath(Environment.Is64BitOperatingSystem ? "lwl_userapp_trigger64.exe" : "lwl_userapp_trigger.exe");
                // TrimStart and TrimEnd remove every leading and trailing quote, so both C:\a
                // b.vhd and "C:\a b.vhd" become C:\a b.vhd before the format string adds one pair.
                vhdFilePath = vhdFilePath.TrimStart('"');
                vhdFilePath = vhdFilePath.TrimEnd('"');
                var logDir = $"{Path.GetTempPath()}\\ProfileUnity";
                var commandArgs =
                    $"\"{vhdExePath}\" //p \"{vhdFilePath}\" //m \"{mountPath}\" //log \"{logDir}\" /elevate";
                RunLine(control, commandArgs, "", true);
                return true;
            }
            catch (Win32Exception e)
            {
                Logger.Error($"Failed to attach VHD. Error: {e.Message}");
            }
            catch (System.Exception e)
            {
                Logger.Error($"General error in mounting VHD. Error: {e}");
            }
            return false;
        }

        /// <summary>
        /// Runs the player through the trigger with the mount directory as //capdir. Only
        /// Win32Exception is caught, so a nonzero exit is logged and does not stop the caller,
        /// while other exceptions still propagate.
        /// </summary>
        private void Play(string mountPath)
        {
            try
            {
                //we use '//sessionlock' here because we must prevent attaching
                //when in the process of detaching.
                var player = Environment.Is64BitOperatingSystem ? GetExePath("lwl_userapp_player64.exe") : GetExePath("lwl_userapp_player.exe");
                var control = GetExePath(Environment.Is64BitOperatingSystem ? "lwl_userapp_trigger64.exe" : "lwl_userapp_trigger.exe");
                // QuoteArgument escapes the mount path for the Windows command-line parser, unlike
                // the plain quoting used in Mount and CreateChild.
                var commandArgs = $"\"{player}\" //capdir {QuoteArgument(mountPath)} //driver //force //sessionlock /elevate";
                RunLine(control, commandArgs, "", true);
            }
            catch (Win32Exception e)
            {
                Logger.Error($"Player execution failed. Error: {e}");
            }
        }

        /// <summary>
        /// Wraps value in quotes so a standard Windows argv parser reads it back as one argument.
        /// C:\dir\ becomes "C:\dir\\", a"b becomes "a\"b", and null gives "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var sb = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Before a quote, n pending backslashes become 2n+1, n escaped plus one escaping
                // the quote; before any other character they stay n.
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not read as escaped.
            sb.Append('\\', backslashes * 2).Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Downloads the package XML and icon from the first path that works, replaces any old disk
        /// shadow for it and builds a new shadow, composite when several paths are given. It then
        /// creates and mounts a child VHD over the shadow and returns the mount directory, leaving
        /// _packagePath set to the local XML path.
        /// </summary>
        private string ProcessCloudPackage(params string[] packagePaths)
        {
            Progress?.Invoke(this, new ProgressChangedEventArgs(5, null));
            //the package path is actually the cloud path
            if (packagePaths.Length == 0)
            {
                throw new JitCutException("No cloud packages passed into process function.");
            }
            // The shadow is registered for the Windows session this process runs in.
            var sessionId = Process.GetCurrentProcess().SessionId;
            S3Credential s3Credential = null;
            GoogleCredential googCreds = null;
            AzureCredential azureCreds = null;
            var parsedPath = packagePaths[0];

            var apiClient = new ApiClient();
            var packageXmlFilePath = string.Empty;
            var localShadowPath = string.Empty;
            var shadowName = string.Empty;
            // Tries paths in order and stops at the first whose XML and icon both download; the
            // credentials and local names from that pass are the ones used after the loop.
            foreach (var packagePath in packagePaths)
            {
                CloudCredentials.Assign(packagePath, _fileSystem, out s3Credential, out azureCreds, out googCreds);
                parsedPath = TrimCifs(packagePath);
                Progress?.Invoke(this, new ProgressChangedEventArgs(10, null));
                var fileName = _fileSystem.Path.GetFileName(parsedPath);
                // The icon and shadow names come from the trimmed path through TrimExtension, the
                // shadow applying it twice before adding .vhd.
                var packageIcoName = $"{parsedPath.TrimExtension()}.ico";
                shadowName = $"{parsedPath.TrimExtension().TrimExtension()}.vhd";
                // The hash of the shadow name names one folder under C:\FADIA-T\VHDW that holds
                // the XML, icon and shadow side by side.
                var sessionDirId = HashManager.Get().HashString(shadowName);
                packageXmlFilePath = _fileSystem.Path.Combine("C:\\FADIA-T\\VHDW", sessionDirId + "\\" + fileName);
                var localPackageIcoPath = _fileSystem.Path.Combine("C:\\FADIA-T\\VHDW",
                    sessionDirId + "\\" + _fileSystem.Path.GetFileName(packageIcoName));
                localShadowPath = _fileSystem.Path.Combine("C:\\FADIA-T\\VHDW",
                    sessionDirId + "\\" + _fileSystem.Path.GetFileName(shadowName));
                try
                {
                    Logger.Debug($"Will save the package XML at the following location: {packageXmlFilePath}.");
                    _fileSystem.File.Download(parsedPath, packageXmlFilePath, true);
                    Logger.Debug($"Package XML saved to path: {packageXmlFilePath}");
                    Progress?.Invoke(this, new ProgressChangedEventArgs(20, null));
                    Logger.Debug($"Downloading package ICO file: {packageIcoName} to target: {localPackageIcoPath}");
                    _fileSystem.File.Download(packageIcoName, localPackageIcoPath, true);
                    Logger.Debug("Download of ICO complete.");
                    Progress?.Invoke(this, new ProgressChangedEventArgs(30, null));
                }
                catch (System.Exception ex)
                {
                    Logger.Error($"Failed to download package XML or ICO file from: {fileName}. Error: {ex}");
                    // With a single path a failed download is rethrown; with several, the next
                    // path is tried.
                    if (packagePaths.Length == 1)
                    {
                        throw;
                    }
                    continue; //just move on to the next package
                }
                //everything is hunky-dory, break out of the loop we're done here!
                break;
            }
            _packagePath = packageXmlFilePath;
            var service = new JitCut.PackageXmlService.Service.PackageXmlService(new PackageMapper());
            var package = service.GetPackage(packageXmlFilePath);
            // The mount directory is the child VHD's folder with VHDW swapped for VHDM, e.g.
            // C:\FADIA-T\VHDW\h\app.vhd gives C:\FADIA-T\VHDM\h.
            var mountDir = _fileSystem.Path.GetDirectoryName(package.ChildFileNameAndPath.Replace("VHDW", "VHDM"));

            // Parse splits the shadow name; cloudPath is compared with existing shadows'
            // RemotePath, and bucket goes to CreateShadowVhd.
            _fileSystem.Path.Parse(shadowName, out _, out var bucket, out var cloudPath);

            Progress?.Invoke(this, new ProgressChangedEventArgs(40, null));
            Logger.Debug($"Clearing existing disk shadows matching path: {localShadowPath}.");
            // Only the first shadow whose LocalPath (case-insensitive) and RemotePath (exact) both
            // match is deleted, so a new shadow can take the same local path.
            var diskShadows = apiClient.GetDiskShadows();
            if (diskShadows != null && diskShadows.Count > 0)
            {
                foreach (var shadow in diskShadows)
                {
                    if (!shadow.LocalPath.Equals(localShadowPath, StringComparison.OrdinalIgnoreCase) || shadow.RemotePath != cloudPath) continue;

                    Logger.Debug($"Found disk shadow matching path: {localShadowPath}, clearing.");
                    apiClient.DeleteDiskShadow(shadow);
                    Logger.Debug("Existing disk shadow cleared.");
                    break;
                }
            }
            Logger.Debug("Existing disk shadow operations completed.");
            Progress?.Invoke(this, new ProgressChangedEventArgs(60, null));
            // One path gives a plain shadow; several give one backing entry per path, combined
            // into a composite at the same local path.
            if (packagePaths.Length == 1)
            {
                GetCloudDetails(parsedPath, s3Credential, azureCreds, googCreds, shadowName,
                    out var accessName, out var secretCredential, out var cloudType, out var parsedKey, out var region);
                if (string.IsNullOrEmpty(cloudType))
                {
                    throw new JitCutException("Could not determine cloud or path type from string: " + parsedPath + ".");
                }

                // Non-cloud paths are labeled CIFS whatever type GetCloudDetails chose.
                if (!_fileSystem.Path.IsCloud(parsedPath))
                {
                    cloudType = "CIFS";
                }
                Logger.Debug($"Creating new disk shadow at path: {localShadowPath}. Bucket: {bucket} - Key: {parsedKey} - " +
                             $"Cloud: {cloudType} - Session: {sessionId} - Modified Ticks: {package.DateModified.ToUniversalTime().Ticks}." );
                // The package's DateModified is passed as UTC ticks, the same value the composite
                // branch uses.
                apiClient.CreateShadowVhd(region, accessName, secretCredential, bucket, parsedKey, cloudType, localShadowPath,
                    sessionId, package.DateModified.ToUniversalTime().Ticks);
            }
            else
            {
                Logger.Debug($"Creating composite disk shadow at path: {localShadowPath}. " +
                             $"Backing count: {packagePaths.Length}. " +
                             $"Modified Ticks: {package.DateModified.ToUniversalTime().Ticks}.");
                // Each backing entry repeats the single-path work for its own path, with
                // credentials, bucket and key parsed from that path, and CreateFromInfo is called
                // once per path.
                var backsShadows = packagePaths.Select(p =>
                {
                    var sName = $"{TrimCifs(p.TrimExtension().TrimExtension())}.vhd";
                    _fileSystem.Path.Parse(p, out _, out var sBucket, out var sPath);
                    CloudCredentials.Assign(p, _fileSystem, out var sS3Credential,
                        out var sAzureCredential, out var sGoogCreds);
                    GetCloudDetails(p, sS3Credential, sAzureCredential, sGoogCreds, sName,
                        out var sAccessName, out var sSecretCredential, out var sCloudType,
                        out var sParsedKey, out var sRegion);
                    if (!_fileSystem.Path.IsCloud(p))
                    {
                        sCloudType = "CIFS";
                    }
                    return apiClient.CreateFromInfo(sRegion, sAccessName, sSecretCredential, sBucket, sParsedKey, 
                        sCloudType, localShadowPath, sessionId, package.DateModified.ToUniversalTime().Ticks);
                })
                .ToList();
                apiClient.CreateCompositeShadowVhd(localShadowPath, backsShadows, sessionId, package.DateModified.ToUniversalTime().Ticks);
            }
            Logger.Debug("Shadow VHD created. Ensuring that the file exists.");

            // The shadow file must exist at localShadowPath once the API call returns; otherwise
            // FileNotFoundException aborts the run.
            if (!_fileSystem.File.Exists(localShadowPath))
            {
                throw new FileNotFoundException($"Couldn't locate disk shadow file at path: {localShadowPath}. Check VHD logs for more details. Can not continue.");
            }
            Progress?.Invoke(this, new ProgressChangedEventArgs(70, null));
            Logger.Debug($"Creating child VHD with parent being the disk shadow. Child path will be: {package.ChildFileNameAndPath}.");
            // The child is created with the shadow as parent at the path named in the XML, then
            // mounted at mountDir; either failure aborts with JitCutException.
            if (!CreateChild(GetExePath("vhd.exe"), localShadowPath, package.ChildFileNameAndPath))
            {
                throw new JitCutException($"Failed to create child VHD at path: {package.ChildFileNameAndPath}. Check VHD logs for more details. Can not continue.");
            }
            Logger.Debug("Child VHD created. Mounting child VHD.");
            if (!Mount(GetExePath("vhd.exe"), package.ChildFileNameAndPath, mountDir))
            {
                throw new JitCutException($"Could not mount child VHD: {package.ChildFileNameAndPath} to path: {mountDir}. Check VHD logs for details.");
            }
            Progress?.Invoke(this, new ProgressChangedEventArgs(80, null));
            Logger.Debug("Cloud disk operations completed successfully.");
            return mountDir;
        }

        /// <summary>
        /// Works out credentials, key, type and region for one path. Defaults are type s3, the
        /// whole vhdFileCloudPath as key and empty credentials. S3, Azure and Google paths replace
        /// the key with the path part from Parse and read the matching credential object, giving
        /// null when it is null. A path starting with CIFS gets type cifs; any other path keeps the
        /// defaults.
        /// </summary>
        private void GetCloudDetails(string workingPackagePath, S3Credential s3Credential, AzureCredential azureCredential, GoogleCredential googCredential, string vhdFileCloudPath,
            out string accessName, out string secretCredential, out string cloudType, out string parsedKey, out string region)
        {
            parsedKey = vhdFileCloudPath; //default
            cloudType = "s3"; //default
            secretCredential = string.Empty;
            accessName = string.Empty;
            region = _fileSystem.Directory.GetRegion(workingPackagePath);
            if (_fileSystem.Path.IsS3(workingPackagePath))
            {
                accessName = s3Credential?.AccessKey;
                secretCredential = s3Credential?.SecretKey;
                _fileSystem.Path.Parse(parsedKey, out _, out _, out parsedKey);
                cloudType = "s3";
            }
            else if (_fileSystem.Path.IsAzure(workingPackagePath))
            {
                accessName = azureCredential?.AccountName;
                secretCredential = azureCredential?.AccountKey;
                _fileSystem.Path.Parse(parsedKey, out _, out _, out parsedKey);
                cloudType = "azureBlob";
            }
            else if (_fileSystem.Path.IsGoogle(workingPackagePath))
            {
                accessName = null;
                secretCredential = googCredential?.CredentialsJson;
                _fileSystem.Path.Parse(parsedKey, out _, out _, out parsedKey);
                cloudType = "googlecloud";
            }
            else
            {
                if (workingPackagePath.StartsWith("CIFS", StringComparison.OrdinalIgnoreCase))
                {
                    accessName = null;
                    cloudType = "cifs";
                }
            }
        }

        /// <summary>
        /// Starts exePath with commandLine. With wait false it returns once the process starts and
        /// its exit code is never checked; with wait true it polls until exit and throws
        /// Win32Exception for any nonzero code. Any exception is logged and rethrown.
        /// </summary>
        private void RunLine(string exePath, string commandLine, string workingDir = "",
            bool wait = true, bool shellExecute = false, ProcessWindowStyle windowStyle = ProcessWindowStyle.Hidden)
        {
            try
            {
                Logger.Debug($"Running command line: {commandLine}. Executable: {exePath}");
                using (var process = new Process())
                {
                    var startInfo = new ProcessStartInfo();
                    // Paths with spaces are quoted; the working directory gets the same treatment
                    // below.
                    exePath = EscapePath(exePath);
                    Logger.Debug($"Final executable path: {exePath}");

                    startInfo.CreateNoWindow = true;
                    startInfo.FileName = exePath;
                    startInfo.Arguments = commandLine;
                    startInfo.LoadUserProfile = false; //we don't want this
                    // Helpers use the defaults, no shell and a hidden window; shortcut targets
                    // pass shell execute and a normal window.
                    startInfo.UseShellExecute = shellExecute;
                    startInfo.WindowStyle = windowStyle;
                    if (!string.IsNullOrEmpty(workingDir))
                    {
                        Logger.Debug($"Working dir: {workingDir} existence state: {Directory.Exists(workingDir)}");
                        workingDir = EscapePath(workingDir);
                        Logger.Debug($"Final working directory: {workingDir}");
                        startInfo.WorkingDirectory = workingDir;
                    }
                    process.StartInfo = startInfo;
                    process.Start();
                    Logger.Debug("Process started. Waiting for exit.");
                    if(!wait) return;
                    //This fixes hangs experienced on some code paths
                    do
                    {
                        if (!process.HasExited)
                        {
                            process.Refresh();
                        }
                    }
                    while (!process.WaitForExit(100));
                    if (process.ExitCode != 0)
                    {
                        Logger.Error($"Detected error in command line result. Throwing Win32Exception.");
                        // The exit code becomes the exception's NativeErrorCode; Mount,
                        // CreateChild and Play catch it.
                        throw new Win32Exception(process.ExitCode);
                    }
                    Logger.Debug("Process started successfully.");
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to run process. Error: {e}");
                throw;
            }
        }

        private string TrimCifs(string pathInput)
        {
            var path = pathInput;
            if (!path.StartsWith("cifs", StringComparison.OrdinalIgnoreCase)) return path;
            path = path.Substring(5);
            path = path.Replace("/","\\");
            return path;
        }
    }
}
