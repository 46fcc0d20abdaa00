/*
 * Lets the user switch each configured button and menu item on or off and saves the choice to
 * Commands.xml. The box is filled with all buttons and then all menus from one Load taken when the
 * form is created. OK walks both lists in that same order, so box item i maps back to the i-th
 * entry.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SqlSharp.Dialogs
{
    public class FormOptions : Form
    {
        private readonly CommandList commandList = CommandHelper.Load();
        private readonly CheckedListBox listCommands = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };

        public FormOptions()
        {
            Text = "SQL# Options";
            ClientSize = new Size(320, 240);
            commandList.Buttons.ForEach(b => listCommands.Items.Add(b.Name, b.Enabled));
            commandList.Menus.ForEach(m => listCommands.Items.Add($"{m.Name} ({m.Group})", m.Enabled));

            var buttonOk = new Button { Text = "OK", Dock = DockStyle.Bottom };
            var buttonCancel = new Button { Text = "Cancel", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
            buttonOk.Click += (sender, e) =>
            {
                var i = 0;
                // Both lambdas share i, so the menus carry on where the buttons stop: with 2
                // buttons, the first menu reads item 2.
                commandList.Buttons.ForEach(b => b.Enabled = listCommands.GetItemChecked(i++));
                commandList.Menus.ForEach(m => m.Enabled = listCommands.GetItemChecked(i++));
                CommandHelper.Save(commandList);
                DialogResult = DialogResult.OK;
            };
            Controls.AddRange(new Control[] { listCommands, buttonOk, buttonCancel });
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
        }
    }
}
