using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.VisualStudio.CommandBars;
using SqlSharp;
using SqlSharp.Dialogs;
using Ssms;
using Xunit;

public class ConnectTests : IDisposable
{
    private static readonly string CommandsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Commands.xml");
    private readonly string commands = File.ReadAllText(CommandsFile);
    private readonly Host host = new Host(new Connect());
    private readonly List<Form> shown = new List<Form>();
    private EventHandler idle;

    public void Dispose()
    {
        Application.Idle -= idle;
        File.WriteAllText(CommandsFile, commands);
    }

    // Each dialog that opens goes into shown and to the next answer, else it is closed.
    private void Answer(params Action<Form>[] answers)
    {
        var next = new Queue<Action<Form>>(answers);
        idle = (sender, e) =>
        {
            // Idle keeps firing while a modal loop waits, so each new visible form is caught on
            // the first idle after it appears. Forms already in shown are skipped, so each one is
            // answered once.
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !shown.Contains(f));
            if (form == null) return;
            shown.Add(form);
            // The loading window is recorded but not touched, since it closes itself when its work
            // ends.
            if (form is FormLoading) return;
            if (next.Count > 0) next.Dequeue()(form);
            else form.Close();
        };
        Application.Idle += idle;
    }

    /// <summary>
    /// Reads the message text from a private field of the runtime's message-box form by reflection,
    /// so this depends on that Windows Forms implementation.
    /// </summary>
    private static string Message(Form messageBox) =>
        (string) messageBox.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(messageBox);

    [Fact]
    public void StartupAddsTheButtonsAndMenuItemsAndUnloadRemovesThem()
    {
        Assert.Equal("MenuBar: Tools | Help\nTools: SQL# Options...\nHelp: About SQL#\nSQL Editor: Select In | Export Query Result\n", host.Print());
        // A host with another locale ID must show the same captions, so placing the menu items
        // must not depend on the locale.
        Assert.Equal(host.Print(), new Host(new Connect(), 1036).Print());
        Assert.Equal(16, ((CommandBarButton) host.Bars["SQL Editor"].Controls[0]).Picture.Width);
        host.Unload();
        Assert.Equal("MenuBar: Tools | Help\nTools: \nHelp: \nSQL Editor: \n", host.Print());
    }

    [Fact]
    public void SelectInQuotesTheSelectedLines()
    {
        host.Run("selectIn", "a\r\nb\r\nc");
        // Lines a, b and c become a bracketed list of quoted items, one per line. An empty
        // selection leaves the empty document as it was.
        Assert.Equal(" (\r\n 'a',\r\n'b',\r\n'c' \r\n)", host.Dte.ActiveDocument.Text);
        host.Run("selectIn", "");
        Assert.Equal("", host.Dte.ActiveDocument.Text);
    }

    [Fact]
    public void ExportShowsEachResultTableAndSavesTheShownOneAsCsv()
    {
        var file = Path.GetTempFileName();
        var tabs = 0;
        Answer(form =>
        {
            tabs = form.Controls.OfType<TabControl>().Single().TabCount;
            ((FormExport) form).Export(file);
            form.Close();
        });
        // Two statements give two result sets and so two tabs. The first tab holds rows 1 and 2 of
        // the union, and the name with its comma and quotes is escaped in the CSV.
        host.Run("exportQueryResult", "select 1 as id, 'apple, \"red\"' as name union select 2, 'pear'; select 2 as n");
        // The query runs under the loading window, so it is the first form seen, ahead of the
        // export dialog.
        Assert.IsType<FormLoading>(shown[0]);
        Assert.Equal(2, tabs);
        Assert.Equal(new[] { "id,name", "1,\"apple, \"\"red\"\"\"", "2,pear" }, File.ReadAllLines(file));
    }

    [Fact]
    public void ExportOfAFailingStatementShowsItsErrorOnly()
    {
        Answer();
        host.Run("exportQueryResult", "select * from nosuch");
        // shown[1] is the message box that FormLoading opens when the work fails, holding SQLite's
        // error text.
        Assert.Contains("no such table", Message(shown[1]));
        // Whitespace-only text must open no window at all, not even the loading one, so the count
        // stays at the two forms from the first run.
        host.Run("exportQueryResult", " ");
        Assert.Equal(2, shown.Count);
    }

    [Fact]
    public void OptionsSavesTheCheckedCommandsForTheNextStartup()
    {
        Answer(form =>
        {
            // Unchecks the first item, the Select In button, and presses OK, which saves. The next
            // host then has only Export Query Result on the SQL Editor bar.
            form.Controls.OfType<CheckedListBox>().Single().SetItemChecked(0, false);
            form.AcceptButton.PerformClick();
        });
        host.Run("SqlSharpOptions", "");
        Assert.StartsWith("Saved successfully", Message(shown[1]));
        Assert.EndsWith("SQL Editor: Export Query Result\n", new Host(new Connect()).Print());
    }

    [Fact]
    public void AboutShowsTheNameAndVersion()
    {
        Answer();
        host.Run("AboutSqlSharp", "");
        Assert.Equal("SQL#\r\nVersion 1.0.0.0", shown[0].Controls.OfType<Label>().Single().Text);
    }

    [Theory]
    [InlineData("/Table[@Name='{0}' and @Schema='dbo']", "SELECT * FROM [dbo].[item]")]
    [InlineData("/View[@Name='{0}' and @Schema='dbo']", "SELECT * FROM [dbo].[item]")]
    [InlineData("/StoredProcedure[@Name='{0}' and @Schema='dbo']", "")]
    [InlineData("", "")]
    public void ScriptSelectIsAddedOnceToTablesAndViewsAndScriptsTheSelectedOne(string node, string script)
    {
        node = "Server[@Name='local']/Database[@Name='master']" + node;
        // Selecting another node of the same type first checks that the item is added only once
        // per type, because the second Select reuses the handler built by the first.
        host.Select(string.Format(node, "first"));
        var items = host.Select(string.Format(node, "item"));
        // Only tables and views get the item. Stored procedures and the database node get none, so
        // nothing is scripted and the document stays empty.
        Assert.Equal(script.Length > 0 ? new[] { "Script SELECT" } : new string[0], items.Select(i => i.Text));
        items.ForEach(i => i.Invoke());
        Assert.Equal(script, host.Dte.ActiveDocument.Text);
    }
}
