// Stand-in for SSMS itself: builds its automation objects, loads the add-in and drives it as SSMS does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using EnvDTE;
using EnvDTE80;
using Extensibility;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Microsoft.VisualStudio.CommandBars;

namespace Ssms
{
    // SSMS: a query window on the stand-in SQL Server, and Object Explorer, itself its selected node.
    public class Host : IScriptFactory, IObjectExplorerService, IObjectExplorerEventProvider, INodeInformation
    {
        private static readonly SqlServer Server = new SqlServer();
        public readonly CommandBars Bars = new CommandBars { new CommandBar { Name = "MenuBar" } };
        public readonly DTE2 Dte = new DTE2 { Commands = new Commands2(), ActiveDocument = new Document() };
        private readonly Dictionary<string, HierarchyObject> menuHandlers = new Dictionary<string, HierarchyObject>();
        private readonly IDTExtensibility2 addIn;
        private HierarchyObject menuHandler;
        private Array custom;

        public Host(IDTExtensibility2 addIn, int localeId = 1033)
        {
            Dte.LocaleID = localeId;
            foreach (var name in new[] { "Tools", "Help" })
            {
                Bars.Add(new CommandBar { Name = name });
                Bars[0].Controls.Add(new CommandBarPopup { Caption = name, CommandBar = Bars[name] });
            }
            Bars.Add(new CommandBar { Name = "SQL Editor" });
            Dte.CommandBars = Bars;
            var connection = new UIConnectionInfo { ServerName = "127.0.0.1," + Server.Port, UserName = "sa", Password = "" };
            connection.AdvancedOptions["DATABASE"] = "master";
            CurrentlyActiveWndConnectionInfo = new CurrentlyActiveWndConnectionInfo { UIConnectionInfo = connection };
            ServiceCache.ObjectExplorer = this;
            ServiceCache.ScriptFactory = this;
            ServiceCache.ExtensibilityModel = Dte;
            this.addIn = addIn;
            addIn.OnConnection(Dte, ext_ConnectMode.ext_cm_Startup, new AddIn { ProgID = "SqlSharp.Connect" }, ref custom);
        }

        public event EventHandler<NodesChangedEventArgs> SelectionChanged;
        public CurrentlyActiveWndConnectionInfo CurrentlyActiveWndConnectionInfo { get; }
        public string Context { get; private set; }

        public void CreateNewBlankScript(ScriptType scriptType) => Dte.ActiveDocument = new Document();

        public object GetService(Type serviceType) => serviceType == typeof(IMenuHandler) ? menuHandler : (object) this;

        public void GetSelectedNodes(out int count, out INodeInformation[] nodes)
        {
            nodes = new INodeInformation[] { this };
            count = Context == null ? 0 : 1;
        }

        // Selects the node with that context and returns its context menu's items, shared by its type.
        public List<ToolsMenuItemBase> Select(string context)
        {
            var type = Regex.Match(context, @"(\w+)\[[^\]]*\]$").Groups[1].Value;
            if (!menuHandlers.TryGetValue(type, out menuHandler)) menuHandlers[type] = menuHandler = new HierarchyObject();
            Context = context;
            SelectionChanged(this, new NodesChangedEventArgs());
            return menuHandler.Children.Cast<ToolsMenuItemBase>().ToList();
        }

        // Opens a query window holding the text, all of it selected for selectIn, and clicks the command.
        public void Run(string command, string text)
        {
            Dte.ActiveDocument = new Document { Text = text, SelectionLength = command == "selectIn" ? text.Length : 0 };
            var name = Dte.Commands.Item("SqlSharp.Connect." + command, -1).Name;
            // Exec below is called whatever status QueryStatus returns, while SSMS only runs a
            // command that reports itself enabled.
            var status = default(vsCommandStatus);
            object commandText = null, variantIn = null, variantOut = null;
            var handled = false;
            ((IDTCommandTarget) addIn).QueryStatus(name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref commandText);
            ((IDTCommandTarget) addIn).Exec(name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref variantIn, ref variantOut, ref handled);
        }

        public void Unload() => addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);

        public string Print() => string.Concat(Bars.Select(b => $"{b.Name}: {string.Join(" | ", b.Controls.Select(c => c.Caption))}\n"));
    }

    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var addIn = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlSharp.dll")).CreateInstance("SqlSharp.Connect");
            var host = new Host((IDTExtensibility2) addIn);
            if (args.Length == 0)
            {
                Console.Write("After start-up:\n" + host.Print());
                host.Unload();
                Console.Write("After unloading:\n" + host.Print());
                return;
            }
            if (args[0] != "node")
                host.Run(args[0], args.Length > 1 ? string.Join("\r\n", File.ReadAllLines(args[1])) : "");
            else
            {
                var items = host.Select(args[1]);
                items.ForEach(i => Console.WriteLine(i.Text));
                if (args.Length < 3) return;
                items.First(i => i.Text == args[2]).Invoke();
            }
            Console.WriteLine(host.Dte.ActiveDocument.Text);
        }
    }
}
