using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using CommandLine;
using FlexDisk.Common.Tools;
using FlexDiskMessages.Queue;
using FlexDiskMessages.Vmware;
using BrivoTra.Properties;
using Microsoft.Win32;
using Ninject.Extensions.Logging;

namespace BrivoTra
{
    /// <summary>
    /// Manager class to handle notification
    /// and disk operation logic that must occur on
    /// logon and logoff.
    /// </summary>
    public class Notifier
    {
        /// <summary>
        /// Logger for instance.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Reference to queue manager.
        /// </summary>
        private readonly IQueueMgr _queueMgr;

        /// <summary>
        /// Local computer name
        /// </summary>
        private string _machineName;

        /// <summary>
        /// Local hostname as returned by Dns.GetHostEntry()
        /// </summary>
        private string _hostName;

        /// <summary>
        /// Const environment variable that will be populated in newer guest versions.
        /// that will provide the VC server name that the guest belongs to.
        /// </summary>
        private const string VcServerEnvVariable = "%VCSERVER%";

        /// <summary>
        /// Notifier constructor called to get instance of class.
        /// </summary>
        /// <param name="logger">Logger used to log.</param>
        /// <param name="queueMgr">Queue manager used to send messages / work with FlexDisk.</param>
        public Notifier(ILogger logger, IQueueMgr queueMgr)
        {
            _logger = logger;
            _queueMgr = queueMgr;

            _logger.Info("Notifier executable started.");
            _logger.Info("Version: " + Assembly.GetExecutingAssembly().GetName().Version);
            _logger.Info("Command Line: " + Environment.CommandLine);
            _logger.Debug("Getting local hostname.");

            // Resolving once here fixes both names for the whole run. On a DNS failure
            // _machineName becomes "Unknown" and _hostName stays null.
            GetLocalMachineName();
            _logger.Debug("Current user: " + Environment.UserName + " Domain: " + Environment.UserDomainName);
        }

        /// <summary>
        /// Get the local machine name, truncating domain
        /// and using Dns.GetHostEntry()
        /// </summary>
        protected void GetLocalMachineName()
        {
            try
            {
                // An empty host name makes Dns.GetHostEntry resolve the local computer, and the
                // name it returns may be fully qualified.
                _machineName = Dns.GetHostEntry(string.Empty).HostName;
                _hostName = _machineName;
                _logger.Debug("Resolved local host to: " + _hostName + ".");

                // remove domain, if any.
                var periodIndex = _machineName.IndexOf(".", StringComparison.Ordinal);
                // Only the first label is kept, e.g. "host1.example.local" becomes "host1". A name
                // without a period is kept whole.
                if (periodIndex != -1)
                {
                    _machineName = _machineName.Substring(0, periodIndex);
                }
            }
            catch (SocketException e)
            {
                // Only SocketException is caught, so the constructor can still finish and a
                // message can still be sent. Other exception types propagate to the caller.
                _logger.Error("Failed to resolve local computer name using DNS. Error: " + e.Message);
                _machineName = "Unknown";
            }
        }

        /// <summary>
        /// Update the appropriate logon with
        /// VHD or FD.
        /// </summary>
        public void UpdateLogon()
        {
            // Environment.GetCommandLineArgs includes the executable path as its first element,
            // and that whole array is what the parser receives.
            var options = new Options();
            if (!Parser.Default.ParseArguments(Environment.GetCommandLineArgs(), options))
            {
                // A parse failure ends the run normally, so Main still exits with 0. The SID hint
                // is logged only when no SID was parsed.
                if (string.IsNullOrEmpty(options.UserSid))
                {
                    _logger.Debug(
                        "Failed to parse command line options. Please specify SID by using -s <sidval> on the command line.");
                }
                return;
            }

            // If machine level, set the sid and name accordingly.
            if (options.MachineLevel)
            {
                // A machine-level event replaces any -s and -u values with the local machine name
                // and the well-known LocalSystem SID.
                options.UserName = _machineName;
                options.UserSid = "S-1-5-18"; // system
            }

            // DiskMode is compared case-insensitively. NotifierModule uses the same test to pick
            // the queue manager, so the two checks must stay in step.
            if (Settings.Default.DiskMode.Equals("FlexDisk", StringComparison.CurrentCultureIgnoreCase))
            {
                NotifyFlexDisk(options);
            }
            else if (Settings.Default.DiskMode.Equals("Vhd", StringComparison.CurrentCultureIgnoreCase))
            {
                // check command line options to override registry setting.
                if (!string.IsNullOrEmpty(options.VhdPath))
                {
                    _logger.Debug("Using VHD Path Specified: " + options.VhdPath);
                    // Command-line values overwrite the in-memory settings and are not saved here.
                    Settings.Default.VirtualDiskPath = options.VhdPath;
                }

                if (!string.IsNullOrEmpty(options.VhdFormat))
                {
                    _logger.Debug("Using VHD Format Specified: " + options.VhdFormat);
                    Settings.Default.VirtualDiskFormat = options.VhdFormat;
                }

                if (!string.IsNullOrEmpty(options.VhdSize))
                {
                    _logger.Debug("Using VHD Size Specified: " + options.VhdSize);
                    // Convert.ToInt32 throws on a non-numeric or out-of-range size. The exception
                    // reaches Main, which sets exit code 1.
                    Settings.Default.VirtualDiskSizeInGB = Convert.ToInt32(options.VhdSize);
                }
                
                if (!string.IsNullOrEmpty(options.VhdCompression))
                {
                    bool compValue;
                    // Only what bool.TryParse accepts ("True"/"False" in any case) is applied. Any
                    // other value keeps the configured setting.
                    if (bool.TryParse(options.VhdCompression, out compValue))
                    {
                        _logger.Debug("Using VHD compression Specified: " + options.VhdCompression);
                        Settings.Default.VirtualDiskCompression = compValue;
                    }
                    else
                    {
                        _logger.Warn("Failed to parse compression option: " + options.VhdCompression);
                    }
                }

                // The parser does not require -u. Without it HandleVhd names the disk after the
                // user running this process.
                HandleVhd(options.UserSid, options.UserName);
    }
            else
            {
                _logger.Error("Invalid disk mode specified: " + Settings.Default.DiskMode +
                              ". Please specify 'Vhd' or 'FlexDisk'");
            }
        }

        /// <summary>
        /// Handle logon based on VHD operations.
        /// </summary>
        /// <param name="userSid">User SID on which to operate.</param>
        /// <param name="userName">User name</param>
        private void HandleVhd(string userSid, string userName)
        {
            // First, create / attach VHD.
            var vhdPath = Regex.Replace(Settings.Default.VirtualDiskPath, Regex.Escape("%username%"), (userName ?? Environment.UserName).Replace("$", "$$"), RegexOptions.IgnoreCase);
            // %username% was already replaced by the case-insensitive regex above, with "$"
            // doubled so the name is taken literally. That matters because expansion here uses
            // this process's environment, not the target user's. For example,
            // \\srv\disks\%username%.vhd with user "kiosk$" gives \\srv\disks\kiosk$.vhd.
            vhdPath = Environment.ExpandEnvironmentVariables(vhdPath);
            _logger.Debug("Attaching VHD at path: " + vhdPath);
            // vhd.exe is looked up beside this executable, not on PATH.
            var startupPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            var vhdExePath = Path.Combine(startupPath, "vhd.exe");

            // If the path doesn't exist, create a new VHD
            if (!File.Exists(vhdPath))
            {
                _logger.Debug("VHD path does not exist. Creating new profile disk.");
                // Failures inside CreateVhd surface as Win32Exception and propagate to Main.
                if (!CreateVhd(vhdExePath, vhdPath, userSid))
                {
                    _logger.Error("Unable to continue with ProfileDisk operations. Exiting.");
                    return;
                }
           }

            // Here, we can assume the disk exists. Attach it and create the appropriate registry
            // edits. Were not passing a drive letter because we can choose a junction.
            _logger.Debug("Attaching to disk at path: " + vhdPath);
            if (!AttachVhd(vhdExePath, vhdPath))
            {
                _logger.Error("Failed to attach ProfileDisk.");
            }

            // Write the profile path
            try
            {
                _logger.Debug("Writing VHD path in profile key for reference.");
                // RegistryView.Default follows the process bitness, so a 32-bit process on 64-bit
                // Windows writes to the 32-bit registry view.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    // There is one subkey per SID. CreateSubKey opens the subkey if it already
                    // exists, and SetValue overwrites any earlier path.
                    using (var userKey = baseKey.CreateSubKey(@"Software\Renvetor Labs\ProfileDisk\" + userSid))
                    {
                        if (userKey != null)
                        {
                            _logger.Debug("Writing registry key: " + userKey.Name + " value: ProfileVhdPath = " +
                                          vhdPath + ".");
                            userKey.SetValue("ProfileVhdPath", vhdPath);
                            _logger.Debug("Value written successfully.");
                        }
                        else
                        {
                            _logger.Warn("Unable to create or open user profile key.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failed write is only warned about and does not change the exit code.
                _logger.Warn(
                    "Failed to write registry entry indicating VHD path. VHD may not be managed properly. Error: " +
                    e.Message);
            }
        }

        /// <summary>
        /// Get a user's security groups. Here we set the SID to include the group values, but we
        /// are not setting them within VHD; leaving them to the profile agent that lives in the user
        /// session to do it. 
        /// </summary>
        /// <param name="userName">User for which we will get the group names.</param>
        /// <returns>
        /// A list of security groups the user belongs to.
        /// </returns>
        private List<string> GetUserGroupSids(string userName)
        {
            var groups = new List<string>();

            _logger.Debug("Getting groups for user: " + userName);
            // Obtain the groups the user belongs to here.
            DirectorySearcher searcher = new DirectorySearcher(new DirectoryEntry());
            searcher.PropertiesToLoad.Add("name");
            searcher.PropertiesToLoad.Add("distinguishedName");
            searcher.Filter = "(sAMAccountName=" + EscapeLdapFilterValue(userName) + ")";
            _logger.Debug("Performing search.");
            var sr = searcher.FindOne();
            _logger.Debug(String.Format("Search done: {0}", sr));
            var dr = sr.GetDirectoryEntry();
            dr.RefreshCache(new string[] { "tokenGroups" });
            _logger.Debug("Token Groups gotten.");

            foreach (byte[] resultBytes in dr.Properties["tokenGroups"])
            {
                string groupSid = new SecurityIdentifier(resultBytes, 0).Value;
                _logger.Info("Group SID: " + groupSid);
                groups.Add(groupSid);
            }

            return groups;
        }

        /// <summary>
        /// Escape characters that have a special meaning in an LDAP search filter.
        /// </summary>
        /// <param name="value">Value to place in a filter.</param>
        /// <returns>The escaped value.</returns>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var builder = new StringBuilder();
            // Each special character becomes a backslash and its two hex digits, e.g. "a*b(c)"
            // becomes "a\2ab\28c\29". Null or empty input is returned unchanged.
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': builder.Append(@"\5c"); break;
                    case '*': builder.Append(@"\2a"); break;
                    case '(': builder.Append(@"\28"); break;
                    case ')': builder.Append(@"\29"); break;
                    case '\0': builder.Append(@"\00"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Attach a VHD and write the path to vDisk manager
        /// registry settings.
        /// </summary>
        /// <param name="vhdExePath">Path to VHD executable</param>
        /// <param name="vhdFilePath">Path to VHD file.</param>
        /// <returns>
        /// The outcome of the attach operation..
        /// </returns>
        private bool AttachVhd(string vhdExePath, string vhdFilePath)
        {
            // The path is quoted only when it contains a space, so vhd.exe receives it as a single
            // argument.
            if (vhdFilePath.Contains(" "))
            {
                vhdFilePath = "\"" + vhdFilePath + "\"";
            }
            _logger.Debug("VHD path: " + vhdFilePath + ".");
            // The log file goes under the temp folder of the account running this process.
            var logfile = Path.GetTempPath() + "\\ProfileUnity";
            var commandLine = "/p " + vhdFilePath + " /attachonly /log " + logfile;
            try
            {
                // On a non-zero exit RunLine throws a Win32Exception carrying vhd.exe's exit code.
                // It is logged and rethrown, so a failed attach is reported only by the exception.
                RunLine(vhdExePath, commandLine);
                return true;
            }
            catch (Win32Exception e)
            {
                _logger.Error("Failed to attach VHD. Error: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Create a VHD at a given path with a given user SID.
        /// </summary>
        /// <param name="vhdExePath">Path to VHD executable.</param>
        /// <param name="vhdFilePath">Target Path to ProfileDisk</param>
        /// <param name="userSid">SID associated to ProfileDisk.</param>
        /// <returns>True when the disk exists after the operation.</returns>
        private bool CreateVhd(string vhdExePath, string vhdFilePath, string userSid)
        {
            var vhdDir = Path.GetDirectoryName(vhdFilePath);
            var logfile = Path.GetTempPath() + "\\ProfileUnity";
            // Path.GetDirectoryName returns null for a root path such as C:\. Error code 2 is the
            // Win32 "file not found" code.
            if (vhdDir == null)
            {
                _logger.Error("Unable to get directory for disk path. Cannot continue");
                throw new Win32Exception(2);
            }
            if (!Directory.Exists(vhdDir))
            {
                try
                {
                    Directory.CreateDirectory(vhdDir);
                }
                catch (Exception e)
                {
                    _logger.Error("Failed to create target disk directory. Error: " + e.Message);
                    throw new Win32Exception(2);
                }
            }

            // Quoting happens only after the directory checks, which need the bare path. The catch
            // below strips the quotes again.
            if (vhdFilePath.Contains(" "))
            {
                vhdFilePath = "\"" + vhdFilePath + "\"";
            }

            var commandLine = "/c /p " + vhdFilePath + " /s " +
                              Convert.ToInt32(Settings.Default.VirtualDiskSizeInGB)
                              + "G" + " /d ProfileDisk /sid " + userSid + " /log " + logfile;

            // /z is added only when compression is on (default True). /f is added only for
            // "Fixed", so any other format value, including the default "Expandable", leaves it
            // off.
            if (Settings.Default.VirtualDiskCompression)
            {
                commandLine += " /z";
            }

            if (Settings.Default.VirtualDiskFormat.Equals("Fixed", StringComparison.CurrentCultureIgnoreCase))
            {
                commandLine += " /f";
            }

            try
            {
                RunLine(vhdExePath, commandLine);
                return true;
            }
            catch (Win32Exception e)
            {
                // before we definitively fail, check the path and make sure it doesn't exist.
                _logger.Error("Failed to create VHD. " +
                              "Error: " + e.Message +
                              " Checking VHD file.");
                // Removes the quotes added above so FileInfo gets a usable path.
                var localPath = vhdFilePath.TrimStart('\"').TrimEnd('\"');
                _logger.Debug("Trimmed VHD path that we will be checking on. " + localPath + ".");
                var vhdFileInfo = new FileInfo(localPath);

                // A non-zero exit is overridden when a non-empty file exists at the path. A
                // missing or zero-length file rethrows the original exception.
                if (vhdFileInfo.Exists && vhdFileInfo.Length > 0)
                {
                    _logger.Debug("VHD file exists and is not empty. Assuming error was erroneous.");
                    return true;
                }
                _logger.Debug("VHD path: " + localPath + " does not exist or is empty. VHD operations did fail.");
                throw;
            }
        }

        /// <summary>
        /// Run a given command line; being sure to wait for it to exit
        /// and throwing exceptions with error codes from the command.
        /// </summary>
        /// <param name="exePath">Executable path to run.</param>
        /// <param name="commandLine">Command line parameters to pass into executable</param>
        private void RunLine(string exePath, string commandLine)
        {
            try
            {
                _logger.Debug("Running command line: " + commandLine + ". Executable: " + exePath);
                using (var process = new Process())
                {
                    var startInfo = new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        FileName = exePath,
                        Arguments = commandLine,
                        LoadUserProfile = false,
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    process.StartInfo = startInfo;
                    process.Start();
                    _logger.Debug("Process started. Waiting for exit.");

                    // Polls in 100 ms steps. There is no overall timeout: the loop ends only when the
                    // process exits.
                    do
                    {
                        if (!process.HasExited)
                        {
                            process.Refresh();
                        }
                    } while (!process.WaitForExit(100));


                    // ExitCode is read only after exit. A non-zero code becomes the Win32Exception's
                    // NativeErrorCode.
                    if (process.ExitCode != 0)
                    {
                        _logger.Warn("Detected error in command line result. Throwing Win32Exception.");
                        throw new Win32Exception(process.ExitCode);
                    }
                    _logger.Debug("Process started successfully.");
                }
            }
            catch (Exception e)
            {
                // Start failures, such as a missing executable, also land here and are rethrown
                // unchanged after logging.
                _logger.Error("Failed to run process. Error: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Elevate a command line.
        /// </summary>
        /// <param name="triggerPath">Path to brisatec_trigger executable</param>
        /// <param name="commandLine">Type of commind line (vdm_attach or vdm_create).</param>
        private void ElevateLine(string triggerPath, string commandLine)
        {
            try
            {
                _logger.Debug("Elevating command line: " + commandLine);
                var process = new Process();
                var startInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    FileName = triggerPath,
                    Arguments = commandLine + " /elevate",
                    LoadUserProfile = false,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                process.StartInfo = startInfo;
                process.Start();
                _logger.Debug("Process started. Waiting for exit.");
                do
                {
                    if (!process.HasExited)
                    {
                        process.Refresh();
                    }
                } while (!process.WaitForExit(100));
            
                if (process.ExitCode != 0)
                {
                    _logger.Error("Deletected error in command line result. Throwing Win32Exception.");
                    throw new Win32Exception(process.ExitCode);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to elevate process. Error: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Notify Flex disk of user login with user SID.
        /// </summary>
        /// <param name="options">Options passed to executable.</param>
        private void NotifyFlexDisk(Options options)
        {
            // Bus comes from the queue manager bound in NotifierModule, which in this mode is the
            // RabbitQueueMgr. Connected is the inverse of -l, so a run without -l reports a logon,
            // and EventTime is in UTC.
            _logger.Debug("Publishing state change message to fabric.");

            // get the VM uuid. We'll use this information to
            // update the VDM registry based on the information that
            // was written when the OST was added to VDM.
            var uuid = UuidUtility.GetGuestVmUuid();

            // get the environment variable for the vcserver name (if set)
            string vcServer = Environment.ExpandEnvironmentVariables(VcServerEnvVariable);
            // ExpandEnvironmentVariables leaves an undefined variable's text unchanged, so getting
            // the literal back means it is not set. In that case an empty string is sent.
            if (vcServer == VcServerEnvVariable)
            {
                _logger.Debug("No VC server environment variable set.");
                vcServer = string.Empty;
            }
            else
            {
                _logger.Debug("Found VC server environment variable: " + vcServer + " sending that information to flexdisk.");
            }
            
            // build the message for the logon or logoff state change event.
            var logonMessage = new UserStateChangeMessage
            {
                Connected = !options.Logoff,
                InsideGuestSourced = true,
                UserSid = options.UserSid,
                UserName = options.UserName,
                MachineName = _machineName,
                HostName = _hostName,
                EventTime = DateTime.UtcNow,
                MachineId = uuid,
                VcServerName = vcServer,
                MachineLevel = options.MachineLevel
            };

            // publish the message to the state change
            // queue. this will be picked up by the guest agent.
            _queueMgr.Bus.Publish(logonMessage);

            _logger.Debug("User state change message published to fabric.");
        }
    }
}
