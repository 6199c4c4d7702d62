using System;
using System.Reflection;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;

namespace WebReports8
{
    /// <summary>Registers the add-in's named commands and puts them on command bars.</summary>
    public class CommandHelper
    {
        public static CommandBar AddCommandBar(DTE2 applicationObject, string name)
        {
            return (CommandBar)applicationObject.Commands.AddCommandBar(name, vsCommandBarType.vsCommandBarTypeToolbar, null, 1);
        }

        /// <summary>Registers the named command, or takes it when it is registered already, and adds it at the end of each command bar given.</summary>
        public static Command AddCommand(DTE2 applicationObject, AddIn addIn, string name, int bitmap, string caption, string tooltip, string binding, params CommandBar[] bars)
        {
            Command cmd;
            try
            {
                cmd = applicationObject.Commands.Item(addIn.ProgID + "." + name, -1);
            }
            catch (ArgumentException)
            {
                object[] contextGUIDs = new object[] { };
                cmd = applicationObject.Commands.AddNamedCommand(addIn, name, caption, tooltip, true, bitmap, ref contextGUIDs,
                    (int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled);
            }

            foreach (CommandBar bar in bars)
                if (bar != null) cmd.AddControl(bar, bar.Controls.Count + 1);

            return cmd;
        }

        public static void RemoveCommand(DTE2 applicationObject, string fullName)
        {
            try
            {
                applicationObject.Commands.Item(fullName, -1).Delete();
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>Removes the entry with this caption from the named command bar, if it is still there.</summary>
        public static void RemoveCommandControl(DTE2 applicationObject, string barName, string caption)
        {
            try
            {
                ((CommandBars)applicationObject.CommandBars)[barName].Controls[caption].Delete(Missing.Value);
            }
            catch (ArgumentException)
            {
            }
        }
    }
}
