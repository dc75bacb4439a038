using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RemixOSPlayer.Utilities;
using Xunit;

namespace RemixOSPlayer.Tests
{
    // Runs RemixPlayRunner on the stand-ins that ./run lays in remixemu/ beside the program.
    public class RunnerTests
    {
        private static readonly string emulatorHome = Path.Combine(Utility.getCurrentInstalledPath(), "remixemu");
        private readonly RemixPlayRunner runner = new RemixPlayRunner();

        public RunnerTests()
        {
            runner.OnStatusUpdate += status => { };
        }

        private object Call(string method, params object[] args)
        {
            return typeof(RemixPlayRunner).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(runner, args);
        }

        private T Field<T>(string name)
        {
            return (T)typeof(RemixPlayRunner).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(runner);
        }

        [Fact]
        public void UserData_IsCopiedOnceAndResizedToTheSizeSet()
        {
            string userData = Path.Combine(emulatorHome, "avd", "Remix_OS.avd", "userdata-qemu.img");
            File.Delete(userData);
            typeof(RemixPlayRunner).GetField("parameter", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(runner, new Loader.SettingsParameter { userDataSizeInMB = 100 });

            Call("InitUserData");
            Call("ResizeUserData");
            Assert.Equal(100L << 20, new FileInfo(userData).Length);

            Call("InitUserData");
            Assert.Equal(100L << 20, new FileInfo(userData).Length);
        }

        [Theory]
        [InlineData("", 0, "", true)]
        [InlineData("reboot", 2, "", true)]
        [InlineData("verbose", 0, "", true)]
        [InlineData("fail", 1, "This computer does not support Intel VT-x.\nHAXM cannot be installed.\n", false)]
        public void Haxm_InstallerResultAndInstalledVersion(string mode, int exitCode, string error, bool installed)
        {
            File.Delete(Path.Combine(emulatorHome, "haxm-windows", "installed_version"));
            Environment.SetEnvironmentVariable("HAXM_STUB", mode);
            try
            {
                Assert.False((bool)Call("IntelHaxmIsInstalled"));
                object[] args = { null };
                Task<object> install = Task.Run(() => Call("InstallIntelHaxm", args));
                Assert.True(install.Wait(60000), "the installer's output was not read");
                Assert.Equal(exitCode, install.Result);
                Assert.Equal(error, args[0]);
                Assert.Equal(installed, (bool)Call("IntelHaxmIsInstalled"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HAXM_STUB", null);
            }
        }

        [Fact]
        public void Logcat_IsSavedWholeWhenAdbEnds()
        {
            typeof(RemixPlayRunner).GetField("parameter", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(runner, new Loader.SettingsParameter { shouldSaveLog = true });

            Call("runAddLogProcess", "emulator-5554");
            string[] logcat = File.ReadAllLines(Path.Combine(Field<string>("subLogPath"), "logcat.log"));
            Assert.Equal(5, logcat.Length);
            Assert.EndsWith("BOOT_TRACING_EVENT:Boot_Info,Launcher,ready", logcat[4]);
        }

        [Fact]
        public void Run_WhenTheEmulatorFails_ShowsItsArgumentsAndErrorInTheErrorWindow()
        {
            Environment.SetEnvironmentVariable("EMULATOR_STUB_FAIL", "1");
            runner.OnVtNotEnabled += status => true;
            Thread ui = new Thread(() =>
            {
                runner.Run(new Loader.SettingsParameter
                {
                    memoryInMB = 1536, resolution = "800x600", cpuCores = 1, userDataSizeInMB = 100
                });
                Application.Run();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            try
            {
                ErrorMessageForm errorForm = null;
                string text = "";
                for (int i = 0; i < 300 && !(text.Contains("Error message:") && errorForm.Visible); i++)
                {
                    Thread.Sleep(100);
                    errorForm = Field<ErrorMessageForm>("errorMessageForm");
                    text = errorForm == null ? "" : errorForm.Controls[0].Text;
                }
                Assert.Contains("Error message:", text);
                Assert.Contains("emulator @Remix_OS -show-kernel -selinux permissive -memory 1536 -skin 800x600 -qemu -smp cores=1 -m 1536 -append", text);
                Assert.Contains("ERROR: x86 emulation currently requires hardware acceleration!", text);
                Assert.False(Field<LoadingProgress>("loadingProgress").Visible);
                errorForm.Invoke(new MethodInvoker(errorForm.Close));
            }
            finally
            {
                Environment.SetEnvironmentVariable("EMULATOR_STUB_FAIL", null);
                ui.Join(10000);
            }
        }
    }
}
