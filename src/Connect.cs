/*
 * Integrates an add-in with SQL Server Management Studio. On connection it subscribes to Object
 * Explorer selection changes, and at startup it also adds toolbar buttons and Tools/Help menu
 * entries, which it deletes again when the host shuts down or the user closes the add-in.
 * Selection changes classify the selected node's context path with regexes and attach each
 * context-menu item once per menu id. Exec strips the "ProgID." prefix from a command name and
 * dispatches to one of four actions: quoting selected lines into an IN list, exporting a query
 * result, options, or about. The export path shares exportStatus and dsExport between ExecExport,
 * its loading-form callback ExportData and QueryStatus.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CnSharp.Data;
using EnvDTE;
using EnvDTE80;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Microsoft.VisualStudio.CommandBars;
using Extensibility;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;
using SqlSharp.Dialogs;

namespace SqlSharp
{
    /// <summary>The object for implementing an Add-in.</summary>
    /// <seealso class='IDTExtensibility2' />
    [Guid("9A22DA1E-8888-422B-837E-EAB565EF7057")]
    public class Connect : IDTExtensibility2, IDTCommandTarget
    {
        #region Command Name

        /// <summary>
        /// Exec compares these against the part of an incoming command name that follows "ProgID.",
        /// and AddSubMenu registers the options and about commands under these names.
        /// </summary>
        private const string SelectInCommandName = "selectIn";
        private const string ExportResultCommandName = "exportQueryResult";
        private const string OptionsCommandName = "SqlSharpOptions";
        private const string AboutCommandName = "AboutSqlSharp";

        #endregion

        /// <summary>
        /// Controls created here are kept so that OnDisconnection can delete them; commands is
        /// searched by isInCommand.
        /// </summary>
        private readonly IList<CommandBarButton> buttons = new List<CommandBarButton>();
        private readonly IList<CommandBarControl> menus = new List<CommandBarControl>();
        private readonly IList<Command> commands = new List<Command>();

        private readonly Regex dbFolderRegex = new Regex(@"^Server\[[^\]]*\]/Database\[[^\]]*\]/Folder");
        /// <summary>
        /// Object Explorer contexts are paths such as "Server[s]/Database[d]/Table[t]"; bracket
        /// contents may not contain ']', and these anchored patterns match a database node or a
        /// single table or view node exactly.
        /// </summary>
        private readonly Regex dbRegex = new Regex(@"^Server\[[^\]]*\]/Database\[[^\]]*\]$");

        /// <summary>
        /// Keyed by menu id; once an id is present AddContextMenu never adds that item again, so
        /// each item is attached only to the menu handler of the first matching node selected.
        /// </summary>
        private readonly Dictionary<string, HierarchyObject> menuRegister =
            new Dictionary<string, HierarchyObject>();

        /// <summary>
        /// Unlike the others this pattern has no leading anchor, so it matches a stored-procedure
        /// segment at the end of any longer path.
        /// </summary>
        private readonly Regex spRegex = new Regex(@"Server\[[^\]]*\]/Database\[[^\]]*\]/StoredProcedure\[[^\]]*\]$");
        private readonly Regex tableRegex = new Regex(@"^Server\[[^\]]*\]/Database\[[^\]]*\]/Table\[[^\]]*\]$");
        private readonly Regex viewRegex = new Regex(@"^Server\[[^\]]*\]/Database\[[^\]]*\]/View\[[^\]]*\]$");
        private AddIn addInInstance;
        private DTE2 dte;
        /// <summary>
        /// 0 after QueryStatus resets it, 1 while an export is running, and 2 once the loading
        /// dialog has closed; ExecExport refuses to start while it is 1.
        /// </summary>
        private int exportStatus;
        /// <summary>
        /// Written by ExportData during the loading dialog and read by ExecExport after the dialog
        /// closes.
        /// </summary>
        private DataSet dsExport;
        private IObjectExplorerEventProvider provider;


        #region event

        /// <summary>
        /// The selection subscription is made in every connect mode, but buttons and menus are
        /// created only at startup; any exception is logged and swallowed, so later steps in the
        /// block are skipped.
        /// </summary>
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            try
            {
                dte = (DTE2) application;
                addInInstance = (AddIn) addInInst;
                var es = ServiceCache.GetObjectExplorer() as IObjectExplorerService;
                provider = (IObjectExplorerEventProvider) es.GetService(typeof (IObjectExplorerEventProvider));
                provider.SelectionChanged += Provider_SelectionChanged;

                // Assigned before the startup check, so CommandHelper holds the host and add-in in
                // every connect mode.
                CommandHelper.DTE = dte;
                CommandHelper.AddIn = addInInstance;

                if (connectMode != ext_ConnectMode.ext_cm_Startup)
                {
                    return;
                }

                foreach (CommandButton button in CommandHelper.Buttons)
                {
                    AddButton(button);
                }

                AddSubMenu("Tools", OptionsCommandName, "SQL# Options...", null);
                AddSubMenu("Help", AboutCommandName, "About SQL#", null);
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        ///     add command to parent menu
        /// </summary>
        /// <param name="parentMenuName"></param>
        /// <param name="cmdName"></param>
        /// <param name="menuText"></param>
        private void AddSubMenu(string parentMenuName, string cmdName, string menuText, string hotKey)
        {
            // Resolves the localized parent menu, replaces any existing command with this name,
            // appends a text command at the end of the parent popup, optionally binds a global hot
            // key, and records the control for deletion; an ArgumentException abandons the step
            // silently.
            object[] contextGuids = new object[] {};
            Commands2 cmds = (Commands2) dte.Commands;
            string parentDispName = GetMenuName(parentMenuName);
            CommandBar menuBar = ((CommandBars) dte.CommandBars)["MenuBar"];
            CommandBarControl parentCmd = menuBar.Controls[parentDispName];
            CommandBarPopup parentPopup = (CommandBarPopup) parentCmd;

            try
            {
                // Matching is by substring, so a full name like "ProgID.SqlSharpOptions" is found;
                // only the first match is deleted before the command is registered again.
                foreach (EnvDTE.Command c in cmds)
                {
                    if (c.Name.Contains(cmdName))
                    {
                        c.Delete();
                        break;
                    }
                }

                // Supported and Enabled are separate bit flags, so adding them gives the same
                // value as combining them with OR.
                Command cmd = cmds.AddNamedCommand2(addInInstance, cmdName, menuText, "", true, 0, ref contextGuids,
                                                    (int) vsCommandStatus.vsCommandStatusSupported +
                                                    (int) vsCommandStatus.vsCommandStatusEnabled,
                                                    (int) vsCommandStyle.vsCommandStyleText,
                                                    vsCommandControlType.vsCommandControlTypeButton);

                if (cmd != null && parentPopup != null)
                {
                    CommandBarControl menuitm =
                        cmd.AddControl(parentPopup.CommandBar, parentPopup.Controls.Count + 1) as CommandBarControl;

                    // A hot key such as "Ctrl+Shift+O" becomes the binding "Global::Ctrl+Shift+O";
                    // both callers in this class pass null, so no binding is made by them.
                    if (!String.IsNullOrEmpty(hotKey))
                        cmd.Bindings = string.Format("Global::{0}", hotKey);

                    menus.Add(menuitm);
                }
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        ///     Gets the localize command bar name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        private string GetMenuName(string name)
        {
            // The resource key is a language prefix followed by the English menu name, e.g. an
            // English locale looks up "enTools"; Chinese locales use the parent culture's name as
            // the prefix instead of "zh" so simplified and traditional variants can differ.
            String localeName;

            try
            {
                ResourceManager resourceManager = new ResourceManager("SqlSharp.CommandBar",
                                                                      Assembly.GetExecutingAssembly());
                var cultureInfo = new System.Globalization.CultureInfo(this.dte.LocaleID);
                String key;

                if (cultureInfo.TwoLetterISOLanguageName == "zh")
                {
                    System.Globalization.CultureInfo parentCultureInfo = cultureInfo.Parent;
                    key = parentCultureInfo.Name + name;
                }
                else
                {
                    key = cultureInfo.TwoLetterISOLanguageName + name;
                }
                // A missing resource, or any exception from the culture or resource lookup, falls
                // back to the unlocalized name.
                localeName = resourceManager.GetString(key) ?? name;

            }
            catch
            {
                localeName = name;
            }

            return localeName;
        }


        /// <summary>
        /// The event handler is always detached; buttons and menus are deleted only for host
        /// shutdown or user close, and every exception is swallowed.
        /// </summary>
        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
            try
            {
                provider.SelectionChanged -= Provider_SelectionChanged;

                switch (disconnectMode)
                {
                    case ext_DisconnectMode.ext_dm_HostShutdown:
                    case ext_DisconnectMode.ext_dm_UserClosed:
                        foreach (CommandBarButton button in buttons)
                        {
                            button.Delete(true);
                        }

                        foreach (CommandBarControl menu in menus)
                        {
                            menu.Delete(true);
                        }

                        break;
                }
            }
            catch
            {
            }
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }

        #endregion

        #region Add Button and Menu

        /// <summary>
        ///     Adds a button and command and shows it on the toolbar
        /// </summary>
        private void AddButton(CommandButton button)
        {
            // Reuses a command named "ProgID.Id" when one exists; Item throws for an unknown name,
            // which the empty catch turns into a null command so a new one is registered below.
            object[] contextGuids = new object[] {};
            Command command = null;
            try
            {
                command = dte.Commands.Item(addInInstance.ProgID + "." + button.Id, -1);
            }
            catch
            {
            }

            if (command == null)
            {
                command = dte.Commands.AddNamedCommand(addInInstance, button.Id,
                                                       button.Name, button.Name,
                                                       true, 59,
                                                       ref contextGuids,
                                                       (int) vsCommandStatus.vsCommandStatusSupported +
                                                       (int) vsCommandStatus.vsCommandStatusEnabled);
            }

            CommandBars commandBars = (CommandBars) dte.CommandBars;
            CommandBar toolBar = commandBars[button.Group];
            // The control is appended after the last existing control of the command bar named by
            // button.Group, shown as an icon only with the button's picture.
            CommandBarButton menu = (CommandBarButton) command.AddControl(toolBar, toolBar.Controls.Count + 1);
            menu.Caption = button.Name;
            menu.Style = MsoButtonStyle.msoButtonIcon;
            menu.Picture = CommandHelper.LoadPicture(Resource.ResourceManager, button.Picture);
            menu.Visible = true;
            menu.BeginGroup = button.StartGroup;
            commands.Add(command);
            buttons.Add(menu);
        }

        /// <summary>
        /// Only the first selected node is considered; its context is tested as database, then
        /// table, then view, then procedure, e.g. "Server[s]/Database[d]/View[v]" yields
        /// MenuGroup.View, and anything unmatched stays Other.
        /// </summary>
        private void Provider_SelectionChanged(object sender, NodesChangedEventArgs args)
        {
            var es = ServiceCache.GetObjectExplorer() as IObjectExplorerService;
            int count;
            INodeInformation[] nodes;
            es.GetSelectedNodes(out count, out nodes);

            INodeInformation selectedNode = count > 0 ? nodes[0] : null;

            if (selectedNode == null) return;

            var group = MenuGroup.Other;

            if (dbRegex.IsMatch(selectedNode.Context))
                group = MenuGroup.Database;
            else if (tableRegex.IsMatch(selectedNode.Context))
                group = MenuGroup.Table;
            else if (viewRegex.IsMatch(selectedNode.Context))
                group = MenuGroup.View;
            else if (spRegex.IsMatch(selectedNode.Context))
                group = MenuGroup.Procedure;

            AddContextMenu(group, selectedNode);
        }

        /// <summary>
        /// For each configured menu of the node's group that is not yet registered, obtains the
        /// node's menu handler, adds an item built from the menu's class name, and records the id
        /// so it is never added twice.
        /// </summary>
        private void AddContextMenu(MenuGroup group, INodeInformation node)
        {
            if (group == MenuGroup.Other) return;
            foreach (var m in CommandHelper.Menus)
            {
                if (menuRegister.ContainsKey(m.Id) || m.Group != group) continue;

                var menuHandler = (HierarchyObject) node.GetService(typeof (IMenuHandler));
                var item = CommandHelper.GetMenuItem(m.ClassName);
                menuHandler.AddChild(string.Empty, item);

                menuRegister.Add(m.Id, menuHandler);
            }
        }

        /// <summary>
        ///     Gets all the bar names of your program
        /// </summary>
        [Conditional("DEBUG")]
        private void GetAllBarNames()
        {
            CommandBars bars = (CommandBars) dte.CommandBars;
            var all = string.Empty;
            foreach (CommandBar bar in bars)
                all += bar.Name + Environment.NewLine;

            ServiceCache.ScriptFactory.CreateNewBlankScript(ScriptType.Sql);
            TextDocument tdoc =
                (TextDocument) ServiceCache.ExtensibilityModel.Application.ActiveDocument.Object(null);
            tdoc.EndPoint.CreateEditPoint().Insert(all);
        }

        #endregion

        #region Code Exec

        /// <summary>
        ///     get the active text's connection info
        /// </summary>
        /// <returns></returns>
        private static string GetConnString()
        {
            IScriptFactory SF = ServiceCache.ScriptFactory;
            CurrentlyActiveWndConnectionInfo cwi = SF.CurrentlyActiveWndConnectionInfo;

            if (cwi == null) return string.Empty;
            var uci = cwi.UIConnectionInfo;

            if (uci.UserName == (Environment.UserDomainName + "\\" + Environment.UserName))
            {
                return string.Format("Server={0};Integrated Security=true;Database={1};",
                                     uci.ServerName,uci.AdvancedOptions["DATABASE"]);
            }
            return string.Format("Server={0};uid={1};pwd={2};Database={3};",
                                 uci.ServerName, uci.UserName, uci.Password, uci.AdvancedOptions["DATABASE"]);
        }

        #endregion

        #region IDTCommandTarget Members

        /// <summary>
        /// Only the default execute option is acted on; then handled is set to true even when the
        /// name matches none of the four commands.
        /// </summary>
        public void Exec(string cmdName, vsCommandExecOption executeOption, ref object variantIn,
                         ref object variantOut, ref bool handled)
        {
            handled = false;
            if (executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
            {
                var strCmd = cmdName.Substring(addInInstance.ProgID.Length + 1);
                switch (strCmd)
                {
                    case SelectInCommandName:
                        ExecFormatIn();
                        break;
                    case ExportResultCommandName:
                        ExecExport();
                        break;
                    case OptionsCommandName:
                        ExecOptions();
                        break;
                    case AboutCommandName:
                        ExecAbout();
                        break;
                }
                handled = true;
            }
        }

        /// <summary>
        /// Every command is reported enabled and supported, and each such query also resets
        /// exportStatus to 0, which clears ExecExport's running guard.
        /// </summary>
        public void QueryStatus(string cmdName, vsCommandStatusTextWanted neededText,
                                ref vsCommandStatus statusOption, ref object commandText)
        {
            if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
            {
                statusOption = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
                exportStatus = 0;
            }
        }

        /// <summary>
        /// Returns the raw selected text, or null when there is no active document or selection.
        /// </summary>
        private string GetActiveDocumentSelectionText()
        {
            if (dte.ActiveDocument == null) return null;
            TextSelection ts = (TextSelection) dte.ActiveDocument.Selection;
            return ts == null ? null : ts.Text;
        }

        /// <summary>
        /// Prefers the trimmed selection; when the selection is empty or whitespace, returns the
        /// whole document text from start to end.
        /// </summary>
        private string GetActiveDocumentStatement()
        {
            if (dte.ActiveDocument == null) return null;
            TextSelection ts = (TextSelection) dte.ActiveDocument.Selection;
            if (ts != null && !String.IsNullOrEmpty(ts.Text.Trim())) return ts.Text.Trim();

            var doc =
                (TextDocument) dte.ActiveDocument.Object("TextDocument");

            EditPoint tpStart = doc.StartPoint.CreateEditPoint();

            return tpStart.GetText(doc.EndPoint);
        }

        private void ExecFormatIn()
        {
            string content = GetActiveDocumentSelectionText();
            if (string.IsNullOrEmpty(content)) return;

            // Leading and trailing newline characters are trimmed first and carriage returns
            // after, so a leading "\r\n" leaves its "\n" behind.
            content = content.Trim(new[] {'\n'}).Trim(new[] {'\r'});
            // Each CRLF becomes quote-comma-CRLF-quote, so the selection "a\r\nb" ends up as "
            // (\r\n 'a',\r\n'b' \r\n)" after the next two steps; lines separated by a lone "\n"
            // stay one item.
            content = content.Replace("\r\n", "',\r\n'");
            content = "'" + content + "'";
            content = string.Format(" (\r\n {0} \r\n)", content);
            ((TextSelection) dte.ActiveDocument.Selection).Insert(content, (int) vsInsertFlags.vsInsertFlagsCollapseToEnd);
        }

        /// <summary>
        /// Runs the selected statement, or the whole document when nothing is selected, against the
        /// active window's connection, and shows the resulting DataSet in the export form.
        /// </summary>
        private void ExecExport()
        {
            if (exportStatus == 1) return;
            string content = (GetActiveDocumentStatement() ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(content)) return;

            string connStr = GetConnString();
            if (string.IsNullOrEmpty(connStr)) return;

            exportStatus = 1;
            // Cleared so that a result from an earlier export is not shown when this run produces
            // none.
            dsExport = null;

            var loadingForm = new FormLoading(ExportData, new[] { connStr, content });
            // The dialog blocks until ExportData has run, so dsExport is read only after the
            // loading form closes.
            loadingForm.ShowDialog();

            exportStatus = 2;
            if (dsExport != null)
            {
                var formExport = new FormExport(dsExport);
                formExport.ShowDialog();
            }
        }

        private void ExportData(object argument)
        {
            // The argument is the array built in ExecExport: connection string first, statement
            // text second; the whole text is executed as one batch through the SqlClient provider.
            var args = (string[])argument;
            var helper = new DbHelper("System.Data.SqlClient", args[0]);

            dsExport = helper.ExecuteDataSet(args[1]);
        }

        /// <summary>
        /// The confirmation message appears only when the options dialog returns OK.
        /// </summary>
        private void ExecOptions()
        {
            var optionsForm = new FormOptions();
            if (optionsForm.ShowDialog() == DialogResult.OK)
            {
                MessageBox.Show("Saved successfully,will be affceted after restart.");
            }
        }

        private void ExecAbout()
        {
            var frmAbout = new AboutForm();
            frmAbout.ShowDialog();
        }

        #endregion

        /// <summary>
        /// Returns true when cmdName equals "ProgID." followed by the name of any command recorded
        /// by AddButton.
        /// </summary>
        private bool isInCommand(string cmdName)
        {
            foreach (Command command in commands)
            {
                if (cmdName == addInInstance.ProgID + "." + command.Name)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
