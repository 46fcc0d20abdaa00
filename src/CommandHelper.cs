/*
 * Holds the add-in's shared state and its command settings. DTE and AddIn are set by callers.
 * Commands.xml sits in the assembly's folder: Load reads it afresh on every call and Save
 * overwrites the whole file. Buttons and Menus each reload the file and keep only enabled entries,
 * so a change saved through Save shows on their next read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Xml.Serialization;
using EnvDTE;
using EnvDTE80;

namespace SqlSharp
{
    public static class CommandHelper
    {
        internal static readonly string Folder = Path.GetDirectoryName(typeof(CommandHelper).Assembly.Location);
        private static readonly string FileName = Path.Combine(Folder, "Commands.xml");
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(CommandList));

        public static DTE2 DTE { get; set; }
        public static AddIn AddIn { get; set; }
        public static List<CommandButton> Buttons => Load().Buttons.FindAll(b => b.Enabled);
        public static List<CommandMenu> Menus => Load().Menus.FindAll(m => m.Enabled);

        public static CommandList Load()
        {
            using (var stream = File.OpenRead(FileName))
                return (CommandList) Serializer.Deserialize(stream);
        }

        public static void Save(CommandList commandList)
        {
            using (var stream = File.Create(FileName))
                Serializer.Serialize(stream, commandList);
        }

        /// <summary>
        /// Type.GetType with true throws when className does not resolve, and Activator then needs
        /// a public parameterless constructor on that type.
        /// </summary>
        public static object GetMenuItem(string className) => Activator.CreateInstance(Type.GetType(className, true));

        public static Image LoadPicture(ResourceManager resourceManager, string name) => (Image) resourceManager.GetObject(name);
    }
}
