using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.VisualBasic.Devices;
using RemixOSPlayer.Utilities;

namespace RemixOSPlayer
{
    class Loader : Form
    {
        public class SettingsParameter
        {
            public int memoryInMB;
            public string resolution;
            public int cpuCores;
            public int userDataSizeInMB;
            public bool shouldSaveLog;
        }

        private RemixPlayRunner runner;

        private TableLayoutPanel layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(10) };
        private NumericUpDown memoryInput = new NumericUpDown { Minimum = 512, Increment = 256 };
        private ComboBox resolutionInput = new ComboBox { Width = 120 };
        private NumericUpDown cpuCoresInput = new NumericUpDown { Minimum = 1, Maximum = Environment.ProcessorCount };
        private NumericUpDown userDataSizeInput = new NumericUpDown { Minimum = 1024, Maximum = 65536, Increment = 1024, Value = 4096 };
        private CheckBox saveLogInput = new CheckBox { Text = "Save logs", AutoSize = true };

        public Loader()
        {
            Text = "Remix OS Player Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            int totalMemoryInMB = (int)(new ComputerInfo().TotalPhysicalMemory / 1024 / 1024);
            memoryInput.Maximum = Math.Max(memoryInput.Minimum, totalMemoryInMB);
            memoryInput.Value = Math.Min(2048, memoryInput.Maximum);
            resolutionInput.Items.AddRange(new object[] { "1024x600", "1280x720", "1920x1080" });
            resolutionInput.Text = "1280x720";
            cpuCoresInput.Value = Math.Min(2, Environment.ProcessorCount);

            AddRow("Memory (MB):", memoryInput);
            AddRow("Resolution:", resolutionInput);
            AddRow("CPU cores:", cpuCoresInput);
            AddRow("User data size (MB):", userDataSizeInput);
            AddRow("", saveLogInput);
            Button startButton = new Button { Text = "Start" };
            startButton.Click += StartButton_Click;
            AddRow("", startButton);
            Controls.Add(layout);
            AcceptButton = startButton;

            runner = new RemixPlayRunner();
            runner.OnVtNotEnabled += AskToContinueWithoutVt;
            runner.OnRebootRequired += TellToReboot;
            Shown += (sender, e) => CheckForUpdate();
        }

        private void CheckForUpdate()
        {
            try
            {
                UpdateChecker.RemixOSPlayerVersion latest = UpdateChecker.Check();
                if (latest == null || latest.version <= Assembly.GetExecutingAssembly().GetName().Version)
                {
                    return;
                }
                string question = string.Format("Remix OS Player {0}, released {1}, is available.\n\n{2}\n\nDownload its torrent now?",
                    latest.version, latest.releaseDate, latest.description);
                if (MessageBox.Show(question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }
                string torrentPath = Path.Combine(Utility.getCurrentInstalledPath(), "Remix_OS_Player_" + latest.version + ".torrent");
                File.Delete(torrentPath);
                UpdateChecker.GetTorrentFile(latest, torrentPath);
                MessageBox.Show("The torrent of the new version is saved as " + torrentPath, Text);
            }
            catch (UpdateChecker.InternetConnectionException)
            {
                Logger.Error("update check: no connection to the update server");
            }
            catch (UpdateChecker.ServerFailureException e)
            {
                Logger.Error("update check: server failure: " + e.Message);
            }
        }

        private void AddRow(string label, Control input)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(input);
        }

        private void StartButton_Click(object sender, EventArgs e)
        {
            Hide();
            runner.Run(new SettingsParameter
            {
                memoryInMB = (int)memoryInput.Value,
                resolution = resolutionInput.Text,
                cpuCores = (int)cpuCoresInput.Value,
                userDataSizeInMB = (int)userDataSizeInput.Value,
                shouldSaveLog = saveLogInput.Checked
            });
        }

        private bool AskToContinueWithoutVt(SystemInfo.VtBiosStatus status)
        {
            string reason = status == SystemInfo.VtBiosStatus.NotIntel
                ? "This computer's CPU is not an Intel CPU."
                : "Intel VT-x is disabled in this computer's BIOS.";
            return (bool)Invoke(new Func<bool>(() => MessageBox.Show(
                reason + "\nRemix OS Player may run very slowly or not at all. Continue anyway?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes));
        }

        private void TellToReboot(object sender, EventArgs e)
        {
            Invoke(new MethodInvoker(() =>
            {
                MessageBox.Show("Intel HAXM has been installed. Please restart your computer to finish the installation, then start Remix OS Player again.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Application.Exit();
            }));
        }
    }
}
