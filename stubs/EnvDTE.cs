// Stands in for Visual Studio's automation API (EnvDTE, EnvDTE80), which cannot run here: just the
// members that the add-in and the host's own loop call, under their real names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.VisualStudio.CommandBars;

namespace EnvDTE
{
    public enum vsCommandStatusTextWanted { vsCommandStatusTextWantedNone = 0 }

    [Flags]
    public enum vsCommandStatus { vsCommandStatusSupported = 1, vsCommandStatusEnabled = 2 }

    public enum vsCommandExecOption { vsCommandExecOptionDoDefault = 0 }

    public enum vsSaveChanges { vsSaveChangesNo = 2 }

    public enum vsCommandBarType { vsCommandBarTypeToolbar = 2 }

    public static class Constants
    {
        public const string vsWindowKindCommandWindow = "{28836128-FC2C-11D2-A433-00C04F72D18A}";
    }

    public interface IDTCommandTarget
    {
        void QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText);
        void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool Handled);
    }

    public class AddIn
    {
        public string ProgID { get; set; }
        public object Object { get; set; }
    }

    public class _DTE
    {
        public object CommandBars { get; } = new CommandBars();
        public Commands Commands { get; }
        public Events Events { get; } = new Events();
        public Solution Solution { get; } = new Solution();
        public object ActiveSolutionProjects { get; set; } = new Project[0];
        public SelectedItems SelectedItems { get; } = new SelectedItems();
        public ItemOperations ItemOperations { get; } = new ItemOperations();
        public Windows Windows { get; }

        public _DTE()
        {
            Commands = new Commands(this);
            Windows = new Windows(this);
        }

        /// <summary>Finds the named command regardless of case, asks its add-in's QueryStatus and runs its Exec.</summary>
        public void ExecuteCommand(string CommandName, string CommandArgs = "")
        {
            Command command = Commands.Item(CommandName);
            IDTCommandTarget target = (IDTCommandTarget)command.AddIn.Object;
            vsCommandStatus status = 0;
            object text = null, varIn = CommandArgs, varOut = null;
            bool handled = false;
            target.QueryStatus(command.Name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
            if ((status & vsCommandStatus.vsCommandStatusEnabled) == 0) throw new InvalidOperationException("Command not enabled: " + CommandName);
            target.Exec(command.Name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
        }
    }

    public class Commands : List<Command>
    {
        private readonly _DTE dte;

        internal Commands(_DTE dte) { this.dte = dte; }

        /// <summary>
        /// Looks up by full name only and ignores ID, whereas the real Commands.Item also accepts a
        /// command GUID together with its ID.
        /// </summary>
        public Command Item(object index, int ID = -1)
        {
            Command command = Find(c => string.Equals(c.Name, (string)index, StringComparison.OrdinalIgnoreCase));
            if (command == null) throw new ArgumentException("Command \"" + index + "\" is not valid.");
            return command;
        }

        /// <summary>
        /// Keeps only the name, caption and add-in. Tooltip, bitmap and the status flags are
        /// dropped, so here only QueryStatus decides whether a command is enabled.
        /// </summary>
        public Command AddNamedCommand(AddIn AddInInstance, string Name, string ButtonText, string Tooltip, bool MSOButton, int Bitmap, ref object[] ContextUIGUIDs, int vsCommandDisabledFlagsValue = 16)
        {
            Command command = new Command { Name = AddInInstance.ProgID + "." + Name, Caption = ButtonText, AddIn = AddInInstance, Commands = this };
            Add(command);
            return command;
        }

        /// <summary>
        /// Type, parent and position are ignored, and the bar is simply added under its name.
        /// </summary>
        public object AddCommandBar(string Name, vsCommandBarType Type, CommandBar CommandBarParent = null, int Position = 1)
        {
            return ((CommandBars)dte.CommandBars).Add(Name);
        }

        public void RemoveCommandBar(object CommandBar)
        {
            ((CommandBars)dte.CommandBars).Remove((CommandBar)CommandBar);
        }
    }

    public class Command
    {
        internal string Caption;
        internal AddIn AddIn;
        internal Commands Commands;
        private readonly List<CommandBarControl> controls = new List<CommandBarControl>();

        public string Name { get; internal set; }

        public object AddControl(object Owner, int Position = 1)
        {
            CommandBarControl control = ((CommandBar)Owner).Controls.Insert(new CommandBarControl { Caption = Caption }, Position);
            controls.Add(control);
            return control;
        }

        /// <summary>Removes the command and every menu entry that it put on a command bar.</summary>
        public void Delete()
        {
            foreach (CommandBarControl control in controls) control.Delete(null);
            Commands.Remove(this);
        }
    }

    public delegate void _dispSolutionEvents_OpenedEventHandler();
    public delegate void _dispSolutionEvents_QueryCloseSolutionEventHandler(ref bool fCancel);

    public class Events
    {
        public SolutionEvents SolutionEvents { get; } = new SolutionEvents();
    }

    public class SolutionEvents
    {
        public event _dispSolutionEvents_OpenedEventHandler Opened;
        public event _dispSolutionEvents_QueryCloseSolutionEventHandler QueryCloseSolution;

        internal void RaiseOpened() { if (Opened != null) Opened(); }

        internal void RaiseQueryCloseSolution()
        {
            bool cancel = false;
            if (QueryCloseSolution != null) QueryCloseSolution(ref cancel);
        }
    }

    public class Solution
    {
        public string FullName { get; internal set; } = "";
    }

    public class Project
    {
        /// <summary>
        /// Every project gives this same fixed Kind, whereas in Visual Studio Kind depends on the
        /// project's type.
        /// </summary>
        public string Kind { get { return "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}"; } }
        public string FullName { get; internal set; }
        public Properties Properties { get; } = new Properties();
    }

    public class Properties : Dictionary<string, Property>
    {
        public Property Item(object index) { return this[(string)index]; }
    }

    public class Property
    {
        public object Value { get; set; }
    }

    public class ProjectItem
    {
        internal string FileName;

        public Project ContainingProject { get; internal set; }

        /// <summary>
        /// Ignores the index and always returns the one stored name, unlike Visual Studio, which
        /// returns the file at that index.
        /// </summary>
        public string get_FileNames(short index) { return FileName; }
    }

    public class SelectedItem
    {
        public ProjectItem ProjectItem { get; internal set; }
        public Project Project { get; internal set; }
    }

    public class SelectedItems : List<SelectedItem>
    {
        public SelectedItem Item(object index) { return this[(int)index - 1]; }
    }

    public class ItemOperations
    {
        /// <summary>The document that OpenFile opened last, until the host has shown it.</summary>
        public Document Opened;

        /// <summary>
        /// Only records the document: nothing is opened in an editor, and ViewKind is ignored.
        /// </summary>
        public Window OpenFile(string FileName, string ViewKind = null)
        {
            if (!File.Exists(FileName)) throw new FileNotFoundException("File not found", FileName);
            Opened = new Document { FullName = FileName };
            return new Window { Document = Opened };
        }
    }

    public class Document
    {
        public string FullName { get; internal set; }
        public object Selection { get; } = new TextSelection();
    }

    public class TextSelection
    {
        public int Line = 1;
        public int Offset = 1;

        /// <summary>
        /// Select and Extend are ignored, so the caret only moves and no text is ever selected.
        /// </summary>
        public void GotoLine(int Line, bool Select = false) { MoveToLineAndOffset(Line, 1, Select); }

        public void MoveToLineAndOffset(int Line, int Offset, bool Extend = false)
        {
            this.Line = Line;
            this.Offset = Offset;
        }
    }

    public class Window
    {
        public bool Visible { get; set; }
        public object Object { get; internal set; }
        public Document Document { get; internal set; }

        /// <summary>
        /// Only hides the window, which stays in Windows; SaveChanges is ignored, unlike Visual
        /// Studio, which closes the window.
        /// </summary>
        public void Close(vsSaveChanges SaveChanges = vsSaveChanges.vsSaveChangesNo) { Visible = false; }
    }

    public class Windows
    {
        private readonly Dictionary<string, Window> windows = new Dictionary<string, Window>();

        /// <summary>The browser of the tool window created last, for the host to click in and show.</summary>
        internal SHDocVw.WebBrowser Browser;

        internal Windows(_DTE dte)
        {
            windows[Constants.vsWindowKindCommandWindow] = new Window { Object = new CommandWindow(dte) };
        }

        public Window Item(object index) { return windows[(string)index]; }

        /// <summary>Only the browser control ("Shell.Explorer.2") is hosted: DocObj gets the browser.</summary>
        public Window CreateToolWindow(AddIn AddInInst, string ProgID, string Caption, string GuidPosition, ref object DocObj)
        {
            DocObj = Browser = new SHDocVw.WebBrowser();
            return windows[GuidPosition] = new Window { Object = DocObj };
        }
    }

    public class CommandWindow
    {
        private readonly _DTE dte;

        internal CommandWindow(_DTE dte) { this.dte = dte; }

        public TextDocument TextDocument { get; } = new TextDocument();

        /// <summary>Shows the command after the prompt and, with Execute, runs it: the name is the first word, the rest its arguments.</summary>
        public void SendInput(string Command, bool Execute)
        {
            TextDocument.Text.Append(Command);
            if (!Execute) return;
            TextDocument.Text.Append("\n>");
            string line = Command.Trim();
            int sp = line.IndexOf(' ');
            if (sp < 0) dte.ExecuteCommand(line);
            else dte.ExecuteCommand(line.Substring(0, sp), line.Substring(sp + 1));
        }
    }

    public class TextDocument
    {
        internal readonly StringBuilder Text = new StringBuilder(">");

        public TextPoint StartPoint { get { return new EditPoint(this, 0); } }
        public TextPoint EndPoint { get { return new EditPoint(this, -1); } }
    }

    public class TextPoint
    {
        internal readonly TextDocument Parent;
        private readonly int offset;

        internal TextPoint(TextDocument parent, int offset)
        {
            Parent = parent;
            this.offset = offset;
        }

        /// <summary>The place in the text; -1 stands for its end.</summary>
        internal int Offset { get { return offset < 0 ? Parent.Text.Length : offset; } }

        public EditPoint CreateEditPoint() { return new EditPoint(Parent, offset); }
    }

    public class EditPoint : TextPoint
    {
        internal EditPoint(TextDocument parent, int offset) : base(parent, offset) { }

        public string GetText(object PointOrCount)
        {
            return Parent.Text.ToString(Offset, ((TextPoint)PointOrCount).Offset - Offset);
        }
    }
}

namespace EnvDTE80
{
    public class DTE2 : EnvDTE._DTE { }
}
