/*
 * Shows a small Loading window with no control box while the given work runs on a BackgroundWorker
 * thread, then closes itself. Any exception from the work is shown in a message box first.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SqlSharp.Dialogs
{
    public class FormLoading : Form
    {
        public FormLoading(Action<object> work, object argument)
        {
            Text = "SQL#";
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(240, 60);
            Controls.Add(new Label { Text = "Loading...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });

            var worker = new BackgroundWorker();
            worker.DoWork += (sender, e) => work(argument);
            worker.RunWorkerCompleted += (sender, e) =>
            {
                if (e.Error != null) MessageBox.Show(this, e.Error.Message, Text);
                Close();
            };
            // The work starts from Shown, so the completion handler's Close cannot run before the
            // window is up.
            Shown += (sender, e) => worker.RunWorkerAsync();
        }
    }
}
