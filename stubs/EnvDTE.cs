// Stand-in for SSMS's automation model: the commands, documents and command bars of EnvDTE.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using EnvDTE;
using Microsoft.VisualStudio.CommandBars;

namespace EnvDTE
{
    public interface IDTCommandTarget
    {
        void Exec(string cmdName, vsCommandExecOption executeOption, ref object variantIn, ref object variantOut, ref bool handled);
        void QueryStatus(string cmdName, vsCommandStatusTextWanted neededText, ref vsCommandStatus statusOption, ref object commandText);
    }

    public enum vsCommandExecOption { vsCommandExecOptionDoDefault }
    public enum vsCommandStatusTextWanted { vsCommandStatusTextWantedNone }
    [Flags] public enum vsCommandStatus { vsCommandStatusSupported = 1, vsCommandStatusEnabled = 2 }
    public enum vsCommandControlType { vsCommandControlTypeButton = 2 }
    public enum vsInsertFlags { vsInsertFlagsCollapseToEnd = 2 }

    public class AddIn
    {
        public string ProgID;
    }

    public class Command
    {
        internal List<Command> Owner;
        internal string ButtonText;
        public string Name;
        public object Bindings;
        public void Delete() => Owner.Remove(this);

        public object AddControl(object owner, int position)
        {
            var controls = ((CommandBar) owner).Controls;
            var button = new CommandBarButton { Caption = ButtonText, Owner = controls };
            controls.Insert(position - 1, button);
            return button;
        }
    }

    public class Commands : IEnumerable
    {
        private readonly List<Command> list = new List<Command>();
        public IEnumerator GetEnumerator() => list.ToArray().GetEnumerator();
        public Command Item(object index, int id) => list.Find(c => c.Name == (string) index) ?? throw new ArgumentException(index + " is missing");

        /// <summary>
        /// This stub ignores the tooltip, bitmap, context GUIDs and disabled flags and keeps only
        /// the ProgID-prefixed name and the button text, unlike EnvDTE, which stores them on the
        /// new command.
        /// </summary>
        public Command AddNamedCommand(AddIn addIn, string name, string buttonText, string tooltip, bool msoButton,
                                       int bitmap, ref object[] contextUIGuids, int disabledFlags)
        {
            var command = new Command { Owner = list, Name = addIn.ProgID + "." + name, ButtonText = buttonText };
            if (list.Exists(c => c.Name == command.Name)) throw new ArgumentException(command.Name + " exists");
            list.Add(command);
            return command;
        }
    }

    public class Document
    {
        public string Text = "";
        public int SelectionStart, SelectionLength;
        public TextSelection Selection => new TextSelection { Document = this };
        public object Object(string kind) => new TextDocument { Document = this };
    }

    public class TextSelection
    {
        internal Document Document;
        public string Text => Document.Text.Substring(Document.SelectionStart, Document.SelectionLength);

        /// <summary>
        /// flags is ignored here: the selection is always replaced and the caret left after the new
        /// text, while EnvDTE's Insert follows the flags, for example keeping the new text
        /// selected.
        /// </summary>
        public void Insert(string text, int flags)
        {
            Document.Text = Document.Text.Remove(Document.SelectionStart, Document.SelectionLength).Insert(Document.SelectionStart, text);
            Document.SelectionStart += text.Length;
            Document.SelectionLength = 0;
        }
    }

    public class TextDocument
    {
        internal Document Document;
        public TextPoint StartPoint => new TextPoint { Document = Document };
        public TextPoint EndPoint => new TextPoint { Document = Document, Offset = Document.Text.Length };
    }

    public class TextPoint
    {
        internal Document Document;
        internal int Offset;
        public EditPoint CreateEditPoint() => new EditPoint { Document = Document, Offset = Offset };
    }

    public class EditPoint : TextPoint
    {
        public string GetText(TextPoint point) => Document.Text.Substring(Math.Min(Offset, point.Offset), Math.Abs(point.Offset - Offset));
        public void Insert(string text) => Document.Text = Document.Text.Insert(Offset, text);
    }
}

namespace EnvDTE80
{
    public enum vsCommandStyle { vsCommandStyleText = 2 }

    public class DTE2
    {
        public Commands Commands;
        public object CommandBars;
        public Document ActiveDocument;
        public int LocaleID;
        public DTE2 Application => this;
    }

    public class Commands2 : Commands
    {
        /// <summary>
        /// The bitmap, style flags and control type are dropped in this stub, while EnvDTE uses
        /// them to set the command's icon, style and control type.
        /// </summary>
        public Command AddNamedCommand2(AddIn addIn, string name, string buttonText, string tooltip, bool msoButton, object bitmap,
                                        ref object[] contextUIGuids, int statusValue, int styleFlags, vsCommandControlType controlType)
            => AddNamedCommand(addIn, name, buttonText, tooltip, msoButton, 0, ref contextUIGuids, statusValue);
    }
}

namespace Microsoft.VisualStudio.CommandBars
{
    public enum MsoButtonStyle { msoButtonIcon }

    public class CommandBars : List<CommandBar>
    {
        public CommandBar this[string name] => Find(b => b.Name == name);
    }

    public class CommandBar
    {
        public string Name;
        public readonly CommandBarControls Controls = new CommandBarControls();
    }

    public class CommandBarControls : List<CommandBarControl>
    {
        public CommandBarControl this[string caption] => Find(c => c.Caption == caption);
    }

    public class CommandBarControl
    {
        internal CommandBarControls Owner;
        public string Caption;
        public bool Visible, BeginGroup;
        public void Delete(object temporary) => Owner.Remove(this);
    }

    public class CommandBarButton : CommandBarControl
    {
        public MsoButtonStyle Style;
        public Image Picture;
    }

    public class CommandBarPopup : CommandBarControl
    {
        public CommandBar CommandBar;
        public CommandBarControls Controls => CommandBar.Controls;
    }
}
