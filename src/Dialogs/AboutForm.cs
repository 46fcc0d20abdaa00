/*
 * Shows the product name and the assembly's version, and OK closes it with DialogResult.OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SqlSharp.Dialogs
{
    public class AboutForm : Form
    {
        public AboutForm()
        {
            Text = "About SQL#";
            ClientSize = new Size(260, 100);
            var buttonOk = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            var version = GetType().Assembly.GetName().Version;
            // The label is added before the button because docking lays out later-added controls
            // first, so the button gets the bottom strip and the label fills the rest.
            Controls.Add(new Label { Text = $"SQL#\r\nVersion {version}", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            Controls.Add(buttonOk);
            AcceptButton = buttonOk;
        }
    }
}
