/*
 * An Object Explorer menu item that opens a new SQL script holding a SELECT * over the selected
 * node. The regex takes the name and schema from the last step of the first selected node's
 * context path. The text is then inserted at the end of the new blank document.
 */
using System.Text.RegularExpressions;
using EnvDTE;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;

namespace SqlSharp
{
    public class ScriptSelectMenuItem : ToolsMenuItemBase
    {
        private readonly Regex nameRegex = new Regex(@"@Name='([^']*)' and @Schema='([^']*)'\]$");

        public ScriptSelectMenuItem()
        {
            Text = "Script SELECT";
        }

        public override void Invoke()
        {
            int count;
            INodeInformation[] nodes;
            ServiceCache.GetObjectExplorer().GetSelectedNodes(out count, out nodes);
            // Group 1 is the name and group 2 the schema: /Table[@Name='item' and @Schema='dbo']
            // gives item and dbo, which are written as [dbo].[item].
            var name = nameRegex.Match(nodes[0].Context).Groups;

            ServiceCache.ScriptFactory.CreateNewBlankScript(ScriptType.Sql);
            var tdoc = (TextDocument) ServiceCache.ExtensibilityModel.Application.ActiveDocument.Object(null);
            tdoc.EndPoint.CreateEditPoint().Insert($"SELECT * FROM [{name[2]}].[{name[1]}]");
        }
    }
}
