using System.Drawing;
using System.Windows.Forms;

namespace RemixOSPlayer
{
    class ErrorMessageForm : Form
    {
        private TextBox messageBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill
        };

        public ErrorMessageForm()
        {
            Text = "Remix OS Player failed to start";
            ClientSize = new Size(640, 400);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(messageBox);
            FormClosed += (sender, e) => Application.Exit();
        }

        public void setText(string text)
        {
            messageBox.Text = text;
        }
    }
}
