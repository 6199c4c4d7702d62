// Stands in for Visual Studio itself: loads the add-in that a .AddIn file names, opens a project
// folder as its solution and takes typed lines as the user's selections, menus, clicks and commands.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using Extensibility;
using Microsoft.VisualStudio.CommandBars;

namespace DevEnv
{
    public class Host
    {
        public readonly DTE2 DTE = new DTE2();
        private readonly AddIn addIn = new AddIn();
        private readonly Project project = new Project();
        private readonly string folder;
        private readonly TextWriter output;
        private bool loaded;

        private IDTExtensibility2 Extension { get { return (IDTExtensibility2)addIn.Object; } }

        public Host(string addInFile, string projectFolder, TextWriter output)
        {
            this.output = output;
            XDocument registration = XDocument.Load(addInFile);
            Func<string, string> value = tag => registration.Descendants().First(e => e.Name.LocalName == tag).Value;
            Assembly assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(addInFile)), value("Assembly")));
            addIn.ProgID = value("FullClassName");
            addIn.Object = assembly.CreateInstance(addIn.ProgID);

            Array custom = new object[0];
            Extension.OnConnection(DTE, ext_ConnectMode.ext_cm_Startup, addIn, ref custom);
            Extension.OnAddInsUpdate(ref custom);
            Extension.OnStartupComplete(ref custom);
            loaded = true;

            // The project and solution files are only named here and need not exist on disk,
            // whereas Visual Studio opens a solution only from an existing .sln file.
            folder = Path.GetFullPath(projectFolder).TrimEnd(Path.DirectorySeparatorChar);
            string name = Path.GetFileName(folder);
            project.FullName = Path.Combine(folder, name + ".csproj");
            project.Properties["FullPath"] = new Property { Value = folder + Path.DirectorySeparatorChar };
            DTE.ActiveSolutionProjects = new[] { project };
            DTE.Solution.FullName = Path.Combine(folder, name + ".sln");
            DTE.Events.SolutionEvents.RaiseOpened();
        }

        /// <summary>One typed line; then shows the tool window's page when it changed and a document that was opened.</summary>
        public void Line(string line)
        {
            try
            {
                if (line.StartsWith("select")) Select(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1));
                else if (line.StartsWith("menu ")) PrintMenu(((CommandBars)DTE.CommandBars)[line.Substring(5)], "");
                else if (line == "unload") Unload();
                else if (line.StartsWith("dte:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("about:"))
                {
                    object none = null;
                    DTE.Windows.Browser.Navigate(line, ref none, ref none, ref none, ref none);
                }
                else ((CommandWindow)DTE.Windows.Item(Constants.vsWindowKindCommandWindow).Object).SendInput(line, true);
            }
            catch (Exception ex)
            {
                output.WriteLine("error: " + ex.Message);
            }

            mshtml.HTMLDocumentClass page = DTE.Windows.Browser == null ? null : (mshtml.HTMLDocumentClass)DTE.Windows.Browser.Document;
            if (page != null && page.Changed)
            {
                output.WriteLine(page.Html);
                page.Changed = false;
            }
            Document opened = DTE.ItemOperations.Opened;
            if (opened != null)
            {
                TextSelection caret = (TextSelection)opened.Selection;
                output.WriteLine("opened {0} at line {1}, column {2}", opened.FullName, caret.Line, caret.Offset);
                DTE.ItemOperations.Opened = null;
            }
        }

        /// <summary>The end of input: the solution closes and Visual Studio shuts down.</summary>
        public void Close()
        {
            if (!loaded) return;
            // Only QueryCloseSolution is raised here; Visual Studio also raises BeforeClosing and
            // AfterClosing as the solution closes.
            DTE.Events.SolutionEvents.RaiseQueryCloseSolution();
            Array custom = new object[0];
            Extension.OnBeginShutdown(ref custom);
            Extension.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            loaded = false;
        }

        /// <summary>The user unloads the add-in, as in the Add-in Manager.</summary>
        private void Unload()
        {
            Array custom = new object[0];
            Extension.OnDisconnection(ext_DisconnectMode.ext_dm_UserClosed, ref custom);
            loaded = false;
        }

        /// <summary>The project folder itself selects the project; any other path is an item of it.</summary>
        private void Select(System.Collections.Generic.IEnumerable<string> paths)
        {
            DTE.SelectedItems.Clear();
            foreach (string path in paths)
            {
                string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
                if (full == folder) DTE.SelectedItems.Add(new SelectedItem { Project = project });
                else DTE.SelectedItems.Add(new SelectedItem { ProjectItem = new ProjectItem { FileName = full, ContainingProject = project } });
            }
        }

        private void PrintMenu(CommandBar bar, string indent)
        {
            foreach (CommandBarControl control in bar.Controls)
            {
                output.WriteLine(indent + control.Caption);
                if (control is CommandBarPopup) PrintMenu(((CommandBarPopup)control).CommandBar, indent + "  ");
            }
        }
    }

    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: devenv.exe <file.AddIn> <project-folder>");
                return 2;
            }
            Host host = new Host(args[0], args[1], Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null) host.Line(line);
            host.Close();
            return 0;
        }
    }
}
