using System.Drawing;
using System.Windows.Forms;

namespace RemixOSPlayer
{
    class LoadingProgress : Form
    {
        private Label statusLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

        public bool ReadyToClose = false;

        public LoadingProgress()
        {
            Text = "Starting Remix OS Player";
            ClientSize = new Size(420, 90);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(statusLabel);
            FormClosing += (sender, e) =>
            {
                if (!ReadyToClose && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                }
            };
        }

        public void OnStatusUpdate(string status)
        {
            if (InvokeRequired)
            {
                Invoke(new RemixPlayRunner.UpdateStatusHandler(OnStatusUpdate), status);
                return;
            }
            statusLabel.Text = status;
        }
    }
}
