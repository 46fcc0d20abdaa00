/*
 * The shape of Commands.xml as XmlSerializer reads and writes it: a list of buttons and a list of
 * menu items, each field held as an XML attribute, with MenuGroup written by member name.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SqlSharp
{
    public class CommandList
    {
        public List<CommandButton> Buttons;
        public List<CommandMenu> Menus;
    }

    public class CommandButton
    {
        [XmlAttribute] public string Id, Name, Group, Picture;
        [XmlAttribute] public bool StartGroup, Enabled;
    }

    public class CommandMenu
    {
        [XmlAttribute] public string Id, Name, ClassName;
        [XmlAttribute] public MenuGroup Group;
        [XmlAttribute] public bool Enabled;
    }

    public enum MenuGroup { Other, Database, Table, View, Procedure }
}
