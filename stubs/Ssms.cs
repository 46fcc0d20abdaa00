// Stand-in for SSMS's automation model: the service cache, script factory and Object Explorer interfaces.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using EnvDTE80;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;

namespace Microsoft.SqlServer.Management.UI.VSIntegration
{
    public static class ServiceCache
    {
        public static IObjectExplorerService ObjectExplorer { private get; set; }
        public static IScriptFactory ScriptFactory { get; set; }
        public static DTE2 ExtensibilityModel { get; set; }
        public static IObjectExplorerService GetObjectExplorer() => ObjectExplorer;
    }
}

namespace Microsoft.SqlServer.Management.UI.VSIntegration.Editors
{
    public enum ScriptType { Sql }

    public interface IScriptFactory
    {
        CurrentlyActiveWndConnectionInfo CurrentlyActiveWndConnectionInfo { get; }
        void CreateNewBlankScript(ScriptType scriptType);
    }

    public class CurrentlyActiveWndConnectionInfo
    {
        public UIConnectionInfo UIConnectionInfo;
    }
}

namespace Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer
{
    public interface IObjectExplorerService
    {
        object GetService(Type serviceType);
        void GetSelectedNodes(out int count, out INodeInformation[] nodes);
    }

    public interface IObjectExplorerEventProvider
    {
        event EventHandler<NodesChangedEventArgs> SelectionChanged;
    }

    public class NodesChangedEventArgs : EventArgs
    {
    }

    public interface INodeInformation
    {
        string Context { get; }
        object GetService(Type serviceType);
    }

    public interface IMenuHandler
    {
    }

    public class HierarchyObject : IMenuHandler
    {
        public readonly List<object> Children = new List<object>();
        public void AddChild(string key, object item) => Children.Add(item);
    }

    public abstract class ToolsMenuItemBase
    {
        public string Text;
        public abstract void Invoke();
    }
}

namespace Microsoft.SqlServer.Management.Smo.RegSvrEnum
{
    public class UIConnectionInfo
    {
        public string ServerName, UserName, Password;
        public readonly NameValueCollection AdvancedOptions = new NameValueCollection();
    }
}
