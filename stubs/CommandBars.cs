// Stands in for Visual Studio's command bars (Microsoft.VisualStudio.CommandBars): menus are
// lists of captions that the host can print.
using System;
using System.Collections.Generic;

namespace Microsoft.VisualStudio.CommandBars
{
    public enum MsoControlType { msoControlPopup = 10 }

    public class CommandBars
    {
        private readonly Dictionary<string, CommandBar> bars = new Dictionary<string, CommandBar>(StringComparer.OrdinalIgnoreCase);

        public CommandBars()
        {
            foreach (string name in new[] { "Tools", "Item", "Web Item", "Cross Project Multi Item", "Folder", "Web Folder", "Project", "Project Node" })
                Add(name);
        }

        public CommandBar this[object index] { get { return bars[(string)index]; } }

        internal CommandBar Add(string name) { return bars[name] = new CommandBar(); }

        internal void Remove(CommandBar bar) { foreach (string name in new List<string>(bars.Keys)) if (bars[name] == bar) bars.Remove(name); }
    }

    public class CommandBar
    {
        public CommandBarControls Controls { get; } = new CommandBarControls();
    }

    public class CommandBarControls : List<CommandBarControl>
    {
        public CommandBarControl this[object index]
        {
            get
            {
                CommandBarControl control = Find(c => c.Caption == (string)index);
                if (control == null) throw new ArgumentException("No control " + index);
                return control;
            }
        }

        public CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary)
        {
            // Type, Id and Parameter are ignored, and a popup is always added, unlike Office
            // command bars, which add a control of the given type.
            return Insert(new CommandBarPopup(), Before is int ? (int)Before : Count + 1);
        }

        internal CommandBarControl Insert(CommandBarControl control, int before)
        {
            control.Parent = this;
            Insert(Math.Max(0, Math.Min(before - 1, Count)), control);
            return control;
        }
    }

    public class CommandBarControl
    {
        internal CommandBarControls Parent;

        public string Caption { get; set; }

        public void Delete(object Temporary) { Parent.Remove(this); }
    }

    public class CommandBarPopup : CommandBarControl
    {
        public CommandBar CommandBar { get; } = new CommandBar();
    }
}
