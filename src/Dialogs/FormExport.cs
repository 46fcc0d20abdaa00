/*
 * Shows each table of a DataSet in a read-only grid on its own tab and writes the table on the
 * selected tab to a CSV file. The Export button starts disabled when the set has no tables. Export
 * can also be called directly with a file name.
 */
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SqlSharp.Dialogs
{
    public class FormExport : Form
    {
        private readonly DataSet dataSet;
        private readonly TabControl tabResults = new TabControl { Dock = DockStyle.Fill };

        public FormExport(DataSet dataSet)
        {
            this.dataSet = dataSet;
            Text = "Export Query Result";
            ClientSize = new Size(640, 400);
            foreach (DataTable table in dataSet.Tables)
            {
                var page = new TabPage(table.TableName);
                page.Controls.Add(new DataGridView { Dock = DockStyle.Fill, DataSource = table, ReadOnly = true });
                tabResults.TabPages.Add(page);
            }

            var buttonExport = new Button { Text = "Export", Dock = DockStyle.Bottom, Enabled = dataSet.Tables.Count > 0 };
            buttonExport.Click += (sender, e) =>
            {
                var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv" };
                if (dialog.ShowDialog(this) == DialogResult.OK) Export(dialog.FileName);
            };
            Controls.Add(tabResults);
            Controls.Add(buttonExport);
        }

        // Saves the shown table as CSV: a header row, then a line a row, values quoted where needed.
        public void Export(string fileName)
        {
            // Tabs were added in table order, so the selected tab's index is also the table's
            // index.
            var table = dataSet.Tables[tabResults.SelectedIndex];
            // The header row is put in front as one more sequence of strings, so headers and
            // values go through the same quoting. A DBNull value writes as an empty field because
            // DBNull.ToString gives an empty string.
            var lines = new[] { table.Columns.Cast<DataColumn>().Select(c => c.ColumnName) }
                .Concat(table.Rows.Cast<DataRow>().Select(row => row.ItemArray.Select(v => v.ToString())));
            File.WriteAllLines(fileName, lines.Select(values => string.Join(",", values.Select(Quote))));
        }

        /// <summary>
        /// A value is left bare unless it holds a comma, a quote or a line break. Otherwise inner
        /// quotes are doubled and the whole value is wrapped in quotes: apple, "red" becomes
        /// "apple, ""red""".
        /// </summary>
        private static string Quote(string value) =>
            value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
