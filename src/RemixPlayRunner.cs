/*
 * Starts the bundled Android emulator under the install folder and watches it until its window
 * appears or it fails. Run shows the loading form and starts RunRemixOS on a new thread. That
 * thread checks firmware virtualization, checks or installs the driver through the script under
 * haxm-windows, prepares the user data image and launches emulator.exe with its output redirected.
 * Output lines feed Process_OutputDataReceived, which records them, forwards boot-tracing events
 * to analytics and, on the console-port line, starts AddLogProcess to stream adb logcat.
 * FindWindow waits for the emulator window, then closes the logger, optionally zips the logs and
 * exits; on failure it shows the collected output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic.Devices;
using RemixOSPlayer.Utilities;

namespace RemixOSPlayer
{
    class RemixPlayRunner
    {
        /// <summary>
        /// Raised when the install script exits with code 2; RunRemixOS then returns without
        /// starting the emulator.
        /// </summary>
        public event EventHandler OnRebootRequired;

        /// <summary>
        /// The handler's return value decides whether startup goes on: false closes the loading
        /// form and exits the application.
        /// </summary>
        public delegate bool VTDisabledHandler(SystemInfo.VtBiosStatus status);

        public event VTDisabledHandler OnVtNotEnabled;

        public delegate void UpdateStatusHandler(string status);

        /// <summary>
        /// RunRemixOS and the install helpers raise this without a null check, which is why Run
        /// subscribes the loading form before starting the worker thread.
        /// </summary>
        public event UpdateStatusHandler OnStatusUpdate;

        private LoadingProgress loadingProgress;
        /// <summary>
        /// Holds every emulator stdout and stderr line, so FindWindow can report them if the window
        /// never appears.
        /// </summary>
        private StringBuilder outputBuilder = new StringBuilder();
        private ErrorMessageForm errorMessageForm;

        private string emulatorHome;
        private string adbPath;
        private string logPath;
        private string subLogPath;

        private Loader.SettingsParameter parameter;

        private SystemInfo.VtBiosStatus vtBiosStatus = SystemInfo.VtBiosStatus.Unknown;

        private GAnalytics ganalytics;

        /// <summary>
        /// Set once the console port is seen, so only one AddLogProcess thread is started.
        /// </summary>
        private bool hasStartedAddLog = false;

        private const string EMULATOR_DEVICE_PREFIX = "emulator-";

        /// <summary>
        /// Starts with no permit and holds at most one. RunRemixOS releases it after launching the
        /// emulator, and AddLogProcess takes it for the whole adb session and gives it back
        /// afterwards. FindWindow takes it before closing the logger and zipping, so it waits while
        /// a logcat session still holds it.
        /// </summary>
        private Semaphore sem = new Semaphore(0, 1);

        private Regex getEmulatorPortRegex = new Regex("console connections on port: ([0-9]+)");
        /// <summary>
        /// Groups 1 to 3 are category, action and label; group 5 is the optional value after a
        /// fourth comma.
        /// </summary>
        private Regex bootTracingPattern = new Regex(".*BOOT_TRACING_EVENT:([0-9a-zA-Z_-]+),([0-9a-zA-Z_-]+),([0-9a-zA-Z_-]+)(,([0-9a-zA-Z_-]*))?.*");

        /// <summary>
        /// Creates the log and subLog folders under remixemu and deletes the previous DebugLog.txt
        /// so each run starts a fresh log. It then points Logger at that file and sets the
        /// environment variables before any child process is started.
        /// </summary>
        public RemixPlayRunner()
        {
            emulatorHome = Path.Combine(Utility.getCurrentInstalledPath(), "remixemu");

            adbPath = Path.Combine(emulatorHome, Path.Combine("platform-tools","adb.exe"));

            logPath = Path.Combine(emulatorHome, "log");

            subLogPath = Path.Combine(logPath, "subLog");

            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            if (!Directory.Exists(subLogPath))
            {
                Directory.CreateDirectory(subLogPath);
            }

            String logFileName = Path.Combine(subLogPath, "DebugLog.txt");

            if (File.Exists(logFileName))
            {
                File.Delete(logFileName);
            }

            Logger.SetPath(logFileName);

            SetupEnv(emulatorHome);

            ganalytics = new GAnalytics();
        }

        public void sendGAEvent(string category, string action, string label = "", string value = "")
        {
            ganalytics.SendGaEvent(category, action, label, value);
        }

        private bool IntelHaxmIsInstalled()
        {
            var haxmHome = Path.Combine(emulatorHome, "haxm-windows");
            var haxmScript = Path.Combine(haxmHome, "silent_install.bat");
            OnStatusUpdate("Checking Intel HAXM installation ...");

            // Runs the script with -v; its standard output is taken as the installed version text.
            var process = Process.Start(new ProcessStartInfo("cmd")
            {
                WorkingDirectory = haxmHome,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Arguments = "/C \"" + haxmScript + "\" -v",
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            StringBuilder currentVersion = new StringBuilder();
            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    // Lines are appended with no separator, so only a single-line version string
                    // parses.
                    currentVersion.Append(e.Data);
                }
            };

            process.BeginOutputReadLine();

            // The parameterless WaitForExit also waits for the asynchronous output to finish, so
            // currentVersion is complete before it is read.
            process.WaitForExit();
            if (process.ExitCode == 0 && currentVersion.Length > 0)
            {
                try
                {
                    // An installed "6.1.0" passes the 6.0.4 minimum and "6.0.3" fails. Text that
                    // Version can't parse throws and counts as not installed.
                    System.Version installedVersion = new System.Version(currentVersion.ToString());
                    System.Version requiredVersion = new System.Version("6.0.4");
                    if (installedVersion >= requiredVersion)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the script's exit code. 1 means failure, with errorMessage taken from the
        /// script's log file; RunRemixOS treats 2 as reboot required and any other code as success.
        /// </summary>
        private int InstallIntelHaxm(out string errorMessage)
        {
            var haxmHome = Path.Combine(emulatorHome, "haxm-windows");
            var haxmScript = Path.Combine(haxmHome, "silent_install.bat");
            OnStatusUpdate("Installing Intel HAXM ...");

            Logger.Debug("try install intel haxm");
            var p = new ProcessStartInfo("cmd");
            p.WorkingDirectory = haxmHome;
            p.CreateNoWindow = true;
            p.RedirectStandardOutput = true;
            p.RedirectStandardError = true;

            // Passes total RAM minus 2500 MB to the script: 8192 MB of RAM gives "-m 5692".
            int memInMB = (int)(new ComputerInfo().TotalPhysicalMemory / 1024 / 1024) - 2500;
            p.Arguments = "/C \"" + haxmScript + "\" -m " + memInMB;
            p.UseShellExecute = false;
            p.WindowStyle = ProcessWindowStyle.Hidden;
            var process = Process.Start(p);
            // Both streams are read asynchronously with no handlers attached, which keeps the
            // pipes drained while the script runs.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            if (process.ExitCode == 1)
            {
                string line;
                StreamReader logFile = new StreamReader(Path.Combine(haxmHome, "haxm_silent_run.log"));
                StringBuilder errorMessageBuilder = new StringBuilder();
                while ((line = logFile.ReadLine()) != null)
                {
                    // Lines starting with "==" are skipped; every other log line becomes part of
                    // the message sent to analytics.
                    if (!line.StartsWith("=="))
                    {
                        errorMessageBuilder.AppendLine(line);
                    }
                }
                logFile.Close();
                errorMessage = errorMessageBuilder.ToString();
            }
            else
            {
                errorMessage = "";
            }
            return process.ExitCode;
        }

        /// <summary>
        /// Copies the template image from system-images only when the AVD has no user data yet; an
        /// existing image is left untouched.
        /// </summary>
        private void InitUserData()
        {
            this.OnStatusUpdate("Initialize Remix OS Player File system ...");
            var userDatapath = Path.Combine(emulatorHome, "avd\\Remix_OS.avd\\userdata-qemu.img");

            if (File.Exists(userDatapath))
                return;
            File.Copy(Path.Combine(emulatorHome, "system-images\\userdata-qemu.img"), userDatapath, false);
        }

        /// <summary>
        /// Must run after InitUserData, because it does nothing when the image is missing. qemu-img
        /// resizes the image to the configured size: userDataSizeInMB 8192 gives "resize ...
        /// 8192M".
        /// </summary>
        private void ResizeUserData()
        {
            OnStatusUpdate("Initialize Remix OS Player File system ...");
            string userDatapath = Path.Combine(emulatorHome, "avd\\Remix_OS.avd\\userdata-qemu.img");

            if (!File.Exists(userDatapath))
                return;

            Process.Start(new ProcessStartInfo(Path.Combine(emulatorHome, "qemu-img\\qemu-img.exe"))
            {
                WorkingDirectory = emulatorHome,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Arguments = $" resize \"{userDatapath}\" {parameter.userDataSizeInMB}M",
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden
            }).WaitForExit();
        }
        /// <summary>
        /// Produces the emulator flags followed by raw QEMU flags after -qemu, so memory is passed
        /// to both. With 2048 MB and 4 cores the string ends with " -qemu -smp cores=4 -m 2048".
        /// </summary>
        private string getParameter()
        {
            StringBuilder parameter = new StringBuilder();
            parameter.Append(" -show-kernel ");
            parameter.Append(" -selinux permissive");
            parameter.Append(" -memory " + this.parameter.memoryInMB);

            //resolution
            parameter.Append(" -skin " + this.parameter.resolution);

            parameter.Append(" -qemu -smp cores=" + this.parameter.cpuCores);
            parameter.Append(" -m " + this.parameter.memoryInMB);
            return parameter.ToString();
        }

        /// <summary>
        /// The forms are created on the calling thread. Show followed by Hide on the error form
        /// creates its window handle, which Control.Invoke from the worker threads needs, without
        /// leaving the form visible.
        /// </summary>
        public void Run(Loader.SettingsParameter parameter)
        {
            this.parameter = parameter;
            errorMessageForm = new ErrorMessageForm();
            errorMessageForm.Show();
            errorMessageForm.Hide();

            loadingProgress = new LoadingProgress();
            loadingProgress.Show();
            // Subscribed before the worker starts, since RunRemixOS raises OnStatusUpdate during
            // its checks.
            OnStatusUpdate += loadingProgress.OnStatusUpdate;
            (new Thread(RunRemixOS)).Start();
        }

        public void RunRemixOS()
        {
            vtBiosStatus = SystemInfo.getVtBiosStatus();
            sendGAEvent("Installation_Info", "VTBIOSStatus", vtBiosStatus.ToString(), "");
            // Only Disabled and NotIntel prompt the handler; Unknown goes on as if virtualization
            // were enabled.
            if (vtBiosStatus != SystemInfo.VtBiosStatus.Enabled &&
                vtBiosStatus != SystemInfo.VtBiosStatus.Unknown)
            {
                // With several subscribers, the last handler's return value decides.
                if (!OnVtNotEnabled(vtBiosStatus))
                {
                    loadingProgress.Invoke(new MethodInvoker(() =>
                    {
                        loadingProgress.ReadyToClose = true;
                        loadingProgress.Close();
                    }));
                    // ReadyToClose is set before Close, as everywhere this form is closed, and the
                    // return stops the worker without launching anything.
                    Application.Exit();

                    return;
                }
            }

            if (!IntelHaxmIsInstalled())
            {
                sendGAEvent("Installation_Info", "HAXMInstallation", "", "");
                string errorMessage;
                int ret = InstallIntelHaxm(out errorMessage);
                String result = "success";
                // Exit code 1 sends the script's log text as an error event; code 2 raises
                // OnRebootRequired below and skips the emulator launch.
                if (ret == 1)
                {
                    result = "fail";
                    sendGAEvent("Installation_Error_Info", "InstallIntelHaxm", errorMessage, "");
                }
                else if (ret == 2)
                {
                    result = "rebootRequired";
                }
                sendGAEvent("Installation_Info", "HAXMInstallationResults", result, "");
                if (ret == 2)
                {
                    OnRebootRequired(this, null);
                    return;
                }
            }

            // The virtualization probe runs on the thread pool alongside startup and only reports
            // an event, so it never delays the launch.
            ThreadPool.QueueUserWorkItem(checkAndSendIfVirtualization);

            InitUserData();
            
            ResizeUserData();
            OnStatusUpdate("Loading Remix OS Player, please wait ...");
            var executable = Path.Combine(emulatorHome, Path.Combine("tools", "emulator.exe"));
            // Arguments combine the AVD named after @ with the flags from getParameter and the
            // kernel command line from getKernelCmdlineParameter.
            var process = Process.Start(new ProcessStartInfo(executable)
            {
                FileName = executable,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                Arguments = "@Remix_OS" + getParameter() + getKernelCmdlineParameter(),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Both streams share one handler, which is synchronized because their callbacks can
            // arrive on different threads.
            process.ErrorDataReceived += Process_OutputDataReceived;
            process.OutputDataReceived += Process_OutputDataReceived;
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // Releases the single permit only after output reading has begun, so AddLogProcess
            // cannot proceed before the emulator is running.
            sem.Release();

            var findWindowThread = new Thread(FindWindow);
            findWindowThread.Start(process);
        }

        /// <summary>
        /// Runs the script with -c and reports "true" only for exit code 0. If the process fails to
        /// start, exitCode stays at -1 and "false" is reported.
        /// </summary>
        private void checkAndSendIfVirtualization(object threadContext)
        {
            var haxmHome = Path.Combine(emulatorHome, "haxm-windows");
            var haxmScript = Path.Combine(haxmHome, "silent_install.bat");

            var checkVirtualizationProcess = new Process();
            checkVirtualizationProcess.StartInfo = new ProcessStartInfo(haxmScript);
            checkVirtualizationProcess.StartInfo.WorkingDirectory = haxmHome;
            checkVirtualizationProcess.StartInfo.RedirectStandardOutput = true;
            checkVirtualizationProcess.StartInfo.RedirectStandardError = true;
            checkVirtualizationProcess.StartInfo.CreateNoWindow = true;
            checkVirtualizationProcess.StartInfo.UseShellExecute = false;
            checkVirtualizationProcess.StartInfo.Arguments = "-c";

            int exitCode = -1;
            try
            {
                checkVirtualizationProcess.Start();

                checkVirtualizationProcess.WaitForExit();
                exitCode = checkVirtualizationProcess.ExitCode;
            }
            catch (Exception)
            {
            }
            string result = "false";
            if (exitCode == 0)
            {
                result = "true";
            }

            sendGAEvent("Installation_Info", "VirtualizationEnabled", result, "");
        }

        /// <summary>
        /// A line like "...BOOT_TRACING_EVENT:boot,init,done,12" sends category boot, action init,
        /// label done and value 12. Without the fourth field, group 5 is empty and value is "".
        /// Lines reach this method from both emulator output and logcat.
        /// </summary>
        private void handleBootTracingLog(string line)
        {
            Match match = bootTracingPattern.Match(line);
            if (match.Success)
            {
                string category = match.Groups[1].Value;
                string action = match.Groups[2].Value;
                string label = match.Groups[3].Value;
                string value;
                if (match.Groups.Count > 5)
                {
                    value = match.Groups[5].Value;
                }
                else
                {
                    value = "";
                }
                ganalytics.SendGaEvent(category, action, label, value);
            }
        }

        /// <summary>
        /// Locked on this instance so the two stream callbacks never touch outputBuilder and
        /// hasStartedAddLog at the same time. A null Data marks the end of a stream and is ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
            {
                return;
            }
            Logger.Debug("log:" + e.Data);

            handleBootTracingLog(e.Data);

            outputBuilder.AppendLine(e.Data);

            if (!hasStartedAddLog)
            {
                Match match = getEmulatorPortRegex.Match(e.Data);
                if (match.Success)
                {
                    // "console connections on port: 5554" gives the device "emulator-5554", the
                    // serial passed to adb -s.
                    String deviceString = EMULATOR_DEVICE_PREFIX + match.Groups[1];
                    Logger.Debug("got the devices: " + deviceString);
                    hasStartedAddLog = true;
                    Thread addLogThread = new Thread(AddLogProcess);
                    addLogThread.Start(deviceString);
                }
            }
        }

        /// <summary>
        /// Runs on its own thread and decides the outcome. It polls WindowFinder.Find with the main
        /// title without sleeping, and breaks out if the emulator exits or 300000 ms (five minutes)
        /// pass by TickCount. The loading title only triggers a one-time analytics event.
        /// </summary>
        public void FindWindow(object process)
        {
            Process currentProcess = (Process)process;
            int start = Environment.TickCount;
            bool success = false;
            bool returnFromWindow = false;
            bool windowNotFound = false;
            loadingProgress.Invoke(new MethodInvoker(() => { loadingProgress.Show(); }));
            do
            {
                if (currentProcess.HasExited)
                {
                    Logger.Debug("process exit");
                    windowNotFound = true;
                    break;
                }
                if (Environment.TickCount - start > 5 * 60 * 1000)
                {
                    Logger.Debug("timeout");
                    windowNotFound = true;
                    break;
                }

                if (!success)
                {
                    if (WindowFinder.Find("Loading Remix OS Player ..."))
                    {
                        success = true;
                        sendGAEvent("Installation_Info", "LoadupEmulator", "loading_window_up", "");
                    }
                }
            } while (!WindowFinder.Find("Remix OS Player"));

            if (!windowNotFound)
            {
                if (vtBiosStatus == SystemInfo.VtBiosStatus.Disabled)
                {
                    sendGAEvent("Installation_Info", "SuccessWithVTDisabled", "", "");
                }
                sendGAEvent("Installation_Info", "LoadupEmulator", "success", "");
                Logger.Debug("window found");
                loadingProgress.Invoke(new MethodInvoker(() =>
                {
                    loadingProgress.ReadyToClose = true;
                    loadingProgress.Close();
                }));
                // The semaphore wait blocks until AddLogProcess returns the permit. Zipping must
                // come after Logger.Close, because the listener holds DebugLog.txt open inside
                // subLog.
                Thread.Sleep(5000);
                sem.WaitOne();
                Logger.Close();
                if (parameter.shouldSaveLog)
                {
                    ZipAllLogs();
                }
                returnFromWindow = true;
            }

            // Waits 100 ms; if the emulator has exited, the parameterless WaitForExit then lets
            // its redirected output finish.
            if (currentProcess.WaitForExit(100))
            {
                currentProcess.WaitForExit();
            }
            Logger.Debug("exit loop");
            if (returnFromWindow)
            {
                // After a success, this spins until the main window can no longer be found.
                do
                {
                } while (WindowFinder.Find("Remix OS Player"));

                // The flag is saved before the dialog is shown, so the rating dialog appears at
                // most once for these user settings.
                if (!RemixOSPlayer.Properties.Settings.Default.isRatingDialogShown)
                {
                    RemixOSPlayer.Properties.Settings.Default.isRatingDialogShown = true;
                    RemixOSPlayer.Properties.Settings.Default.Save();

                    RateRemixOSForm form = new RateRemixOSForm();
                    form.ShowDialog();
                }
                Thread.Sleep(5000);
                Application.Exit();
            }
            else
            {
                loadingProgress.Invoke(new MethodInvoker(() =>
                {
                    loadingProgress.ReadyToClose = true;
                    loadingProgress.Close();
                }));

                if (outputBuilder.Length > 0)
                {
                    // Newlines are stripped for the analytics label, while the error form gets the
                    // full multi-line output.
                    String outString = outputBuilder.ToString().Replace(Environment.NewLine, "");
                    sendGAEvent("Installation_Error_Info", "LoadUpEmulator", outString, "");
                    StringBuilder messageBuilder = new StringBuilder();
                    messageBuilder.AppendLine("Find help in our FAQ: http://bit.ly/remixos-player");
                    messageBuilder.AppendLine("Error message:");
                    messageBuilder.AppendLine(outputBuilder.ToString());
                    Logger.Error("error:" + outputBuilder.ToString());
                    errorMessageForm.Invoke(new MethodInvoker(() =>
                        {
                            errorMessageForm.setText(messageBuilder.ToString());
                            errorMessageForm.Show();
                        }));
                    sendGAEvent("Installation_Info", "LoadupEmulator", "failure", "");
                }
                else
                {
                    // When the emulator produced no output at all, the outcome is reported as
                    // "unknown" and no error form is shown.
                    sendGAEvent("Installation_Info", "LoadupEmulator", "unknown", "");
                }
            }
        }

        /// <summary>
        /// Thread body started once from the output handler with the device serial. It waits for
        /// the permit, waits up to five minutes for adb to see the device, then runs logcat.
        /// Exceptions from logcat are logged, and the permit is then given back.
        /// </summary>
        private void AddLogProcess(object deviceId)
        {
            sem.WaitOne();
            String deviceIdParam = " -s " + deviceId;

            Process waitForDeviceProcess = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = adbPath,
                    Arguments = deviceIdParam + " wait-for-device",
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            waitForDeviceProcess.Start();
            Logger.Debug("adb " + deviceIdParam + " wait-for-device");
            if (waitForDeviceProcess.WaitForExit(5 * 60 * 1000))
            {
                Logger.Debug("adb wait-for-device: got the device, begin addLogProcess");
                try
                {
                    runAddLogProcess(deviceId);
                }
                catch (Exception exception)
                {
                    Logger.Debug("runAddLogProcess catch an exception: " + exception);
                }
            }
            else
            {
                // On timeout the waiting adb process is killed and no logcat runs.
                waitForDeviceProcess.Kill();
                Logger.Debug("adb wait-for-device timeout, cancel adb logcat");
            }
            sem.Release();
        }

        /// <summary>
        /// Without shouldSaveLog, only error-level messages are requested ("*:e") and nothing is
        /// written to disk. With it, every line goes to subLog\logcat.log and is flushed line by
        /// line. Boot-tracing lines are forwarded to analytics either way.
        /// </summary>
        private void runAddLogProcess(object deviceId)
        {
            String deviceIdParam = " -s " + deviceId + " ";
            String addLogcatCmd = "logcat";
            if (!parameter.shouldSaveLog)
            {
                addLogcatCmd = addLogcatCmd + " *:e";
            }

            string logcatFilePath = Path.Combine(subLogPath, "logcat.log");
            if (File.Exists(logcatFilePath))
            {
                File.Delete(logcatFilePath);
            }
            StreamWriter logcatWriter = null;
            if (parameter.shouldSaveLog)
            {
                logcatWriter = File.CreateText(logcatFilePath);
            }
            // Logcat is killed after 30 minutes (1800000 ms). The second WaitForExit lets the
            // remaining output callbacks finish before the writer is disposed.
            int ADD_LOG_TIMEOUT = 30 * 60 * 1000; //30 min
            try
            {
                Process addLogProcess = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = adbPath,
                        Arguments = deviceIdParam + addLogcatCmd,
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                addLogProcess.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        handleBootTracingLog(e.Data);
                        if (parameter.shouldSaveLog)
                        {
                            logcatWriter.WriteLine(e.Data);
                            logcatWriter.Flush();
                        }
                    }
                };
                addLogProcess.Start();
                addLogProcess.BeginOutputReadLine();
                if (!addLogProcess.WaitForExit(ADD_LOG_TIMEOUT))
                {
                    addLogProcess.Kill();
                }
                addLogProcess.WaitForExit();
            }
            finally
            {
                if (parameter.shouldSaveLog)
                {
                    logcatWriter.Dispose();
                    logcatWriter.Close();
                }
            }
        }

        /// <summary>
        /// Variables set here belong to this process and are inherited by emulator.exe, adb and the
        /// scripts started later; platform-tools is added at the end of PATH.
        /// </summary>
        private void SetupEnv(String emulatorHome)
        {
            Environment.SetEnvironmentVariable("ANDROID_EMULATOR_HOME", emulatorHome);
            Environment.SetEnvironmentVariable("ANDROID_SDK_HOME", emulatorHome);
            Environment.SetEnvironmentVariable("HOME", emulatorHome);
            string oldPath = Environment.GetEnvironmentVariable("PATH");

            Environment.SetEnvironmentVariable(
                "PATH",
                oldPath + ";" + Path.Combine(emulatorHome, "platform-tools"));
        }

        /// <summary>
        /// Kernel command line passed through -append; serialno comes from SerialNumber.Get, the
        /// same call that supplies the analytics client id.
        /// </summary>
        private string getKernelCmdlineParameter()
        {
            return string.Format(" -append \"qemu=1 clocksource=pit android.checkjni=1 console=ttyS0,38400 androidboot.hardware=ranchu " +
                                 " qemu.gles=1 androidboot.selinux=permissive android.qemud=1" +
                                 " ndns=2 androidboot.serialno={0}\"",
                    SerialNumber.Get());
        }

        /// <summary>
        /// Archives subLog into a zip in the log folder, named from the local time down to the
        /// second, then deletes subLog with everything in it.
        /// </summary>
        private void ZipAllLogs()
        {
            string zipFileName = string.Format("log_{0}.zip", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            string destinationPath = Path.Combine(logPath, zipFileName);
            ZipFile.CreateFromDirectory(subLogPath, destinationPath);
            Directory.Delete(subLogPath, true);
        }
    }
}
