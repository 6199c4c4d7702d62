/*
 * Hooks a set of file-report, diff and folder commands into the Visual Studio IDE as an add-in and
 * shows their HTML output in a web browser inside a tool window. OnConnection creates two popups
 * on the Tools menu and registers the commands there and on solution-explorer context menus, and
 * OnDisconnection removes them again. Exec picks a Report worker by full command name and collects
 * its arguments from the command text, options, the selection and dialogs. It echoes the command
 * through the Command Window when needed, then writes the rendered HTML into the browser document.
 * BrowserBeforeNavigate2 turns clicks on dte: links in that output back into IDE actions and
 * commands. CommandStack, LastCommand and BrowserScrollTop are shared by Exec and the link handler
 * to support back, reload and keeping the scroll position.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Specialized;

using Extensibility;
using EnvDTE;
using EnvDTE80;
using SHDocVw;
using mshtml;

using Microsoft.VisualStudio.CommandBars;

namespace WebReports8 
{
    public partial class Connect : Extensibility.IDTExtensibility2, EnvDTE.IDTCommandTarget
    {
        /// <summary>
        /// Holds null in a variable because Exec takes varOut by ref; the dte:diff and
        /// dte:difffolder links pass it when they call Exec directly.
        /// </summary>
        object nullObj=null;
        /// <summary>
        /// Missing.Value fills the optional COM parameters of CommandBarControls.Add and
        /// CommandBarControl.Delete.
        /// </summary>
        object oMissing = Missing.Value;
        /// <summary>
        /// Lower-cased text of the last command run or echoed: a full command name followed by
        /// quoted arguments. Exec compares new command text with it, ignoring case and quote
        /// characters, to decide whether to send the text through the Command Window first. The
        /// back, reload and copy links set it before re-executing, so the repeat runs straight
        /// away.
        /// </summary>
        string LastCommand=String.Empty;
        /// <summary>
        /// History of command texts behind the back and reload links. Exec pushes LastCommand
        /// unless it already is the top entry, dte:back drops the top and reruns the entry below
        /// it, and dte:reload and dte:copy rerun the top.
        /// </summary>
        StringCollection CommandStack = new StringCollection();

        #region CommandSetName
        /// <summary>
        /// Name of the optional separate command bar, also used as the caption of the error message
        /// boxes in Exec.
        /// </summary>
        public const string COMMANDBARNAME = "WebReports";
        /// <summary>
        /// Prefix of every full command name. QueryStatus and Exec compare the names the IDE passes
        /// with this prefix, a dot and one of the *_NAME constants, e.g. WebReports8.Connect.Diff;
        /// the dte:diff and dte:difffolder links spell such names out in full.
        /// </summary>
        public const string COMMANDNAMESPACE = "WebReports8.Connect";
        /// <summary>
        /// Captions of the two popups created on the Tools menu; OnDisconnection looks the popups
        /// up by the same captions to delete them.
        /// </summary>
        private const string DIFFMENU = "Diff Tools";
        private const string WEBTOOLSMENU = "Web Reports";

        /// <summary>
        /// Each *_NAME is the short command name registered with the IDE, and each *_CAPTION is its
        /// button text. OnDisconnection removes context-menu buttons by caption, so a caption is
        /// also the key used for cleanup.
        /// </summary>
        private const string EXPLORE_NAME = "Explore";
        private const string EXPLORE_CAPTION = "Open Folder";
        private const string FILEDIFF_NAME = "Diff";
        private const string FILEDIFF_CAPTION = "File Differences";
        private const string FOLDERDIFF_NAME = "DiffFolder";
        private const string FOLDERDIFF_CAPTION = "Folder Differences";
        private const string MAKEPATCH_NAME = "MakePatch";
        private const string MAKEPATCH_CAPTION = "Make Patch";
        private const string XSLT_NAME = "XsltTransform";
        private const string XSLT_CAPTION = "Xslt Transformation";
        private const string BACKUP_NAME = "Backup";
        private const string BACKUP_CAPTION = "Backup";
        private const string OPTION_NAME = "Option";
        private const string OPTION_CAPTION = "Option";
        private const string OLDEST_NAME = "Oldest";
        private const string OLDEST_CAPTION = "Oldest files";
        private const string NEWEST_NAME = "Newest";
        private const string NEWEST_CAPTION = "Recently changed files";
        private const string FILEBYTYPE_NAME = "FileByType";
        private const string FILEBYTYPE_CAPTION = "File Types";
        #endregion

        #region CommandCoreMembers

        /// <summary>
        /// Host IDE object, set in OnConnection and cleared in OnDisconnection; Exec runs nothing
        /// while it is null. Being static, it is shared by every Connect instance.
        /// </summary>
        public static DTE2 applicationObject;

        /// <summary>
        /// Add-in instance handed in by the host, passed to CommandHelper.AddCommand when the
        /// commands are registered.
        /// </summary>
        private AddIn addInInstance;
        /// <summary>
        /// Stays false here, so OnConnection creates no separate command bar, diffBar is null in
        /// every AddCommand call, and OnDisconnection skips removing the bar.
        /// </summary>
        private bool registerCommandBar = false;
        /// <summary>
        /// Set once registration has run. It stops OnConnection from registering twice and keeps
        /// OnDisconnection from removing commands that were never added.
        /// </summary>
        private bool isConnected = false;

        #endregion


        #region IDTExtensibility2 Members

        /// <summary>
        /// Solution event source and its two handlers; OnBeginShutdown detaches each handler only
        /// when it is non-null and then clears all three fields.
        /// </summary>
        private SolutionEvents solutionEvents;
        private _dispSolutionEvents_OpenedEventHandler hOpened;
        private _dispSolutionEvents_QueryCloseSolutionEventHandler hQueryCloseSolution;
        /// <summary>
        /// Tool window hosting the browser; Exec makes it visible for HTML reports, and
        /// OnBeginShutdown hides and closes it.
        /// </summary>
        private Window windowToolWindow;
        /// <summary>
        /// Folder of the add-in assembly, substituted for every [ROOT] placeholder in report HTML
        /// before the report is shown.
        /// </summary>
        private string rootPath;
        /// <summary>
        /// Browser inside the tool window; Exec runs nothing until it is set, and each HTML report
        /// is written into its Document.
        /// </summary>
        private SHDocVw.WebBrowser Browser = null;
        /// <summary>
        /// Scroll offset saved by the back, reload and copy links before a rerun. Exec applies it
        /// after writing the next report and resets it to 0, so later reports open at the top.
        /// </summary>
        private int BrowserScrollTop = 0;

        /// <summary>
        /// Only works out the assembly folder and clears the solution event fields; command
        /// registration waits for OnConnection.
        /// </summary>
        public Connect()
        {
            rootPath=Assembly.GetExecutingAssembly().Location;
            // Cuts the path at the last directory separator, so a Location of
            // C:\Tools\WebReports8.dll gives C:\Tools.
            rootPath = rootPath.Substring(0, rootPath.LastIndexOf(Path.DirectorySeparatorChar));

            hOpened = null;
            hQueryCloseSolution = null;
            solutionEvents = null;
        }

        /// <summary>
        /// Keeps the host and the add-in instance, then on startup or after startup adds two popups
        /// to the Tools menu and registers the commands on them and on context menus.
        /// </summary>
        public void OnConnection(object application, Extensibility.ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            applicationObject = (DTE2)application;
            addInInstance = (AddIn)addInInst;
            Debug.Write(connectMode.ToString() + "\n","OnConnection");

            // In UI setup mode only the host and add-in references are kept; nothing is
            // registered.
            if (connectMode==ext_ConnectMode.ext_cm_UISetup) return;

            // Registration happens only on startup or after startup, and isConnected blocks a
            // second pass.
            if (!isConnected && (connectMode == ext_ConnectMode.ext_cm_Startup || connectMode == ext_ConnectMode.ext_cm_AfterStartup))
            {
                try 
                {
                    // The Tools menu is looked up by name. If this or any later step throws, the
                    // catch logs it and the commands after that point are not registered.
                    CommandBar ToolsCommandBar = ((CommandBars)applicationObject.CommandBars)["Tools"];
                    CommandBar diffBar=null;
                    CommandBar webBar=null;
                    CommandBar itemBar=null;

                    // Reached only when registerCommandBar is true; otherwise diffBar stays null
                    // for every AddCommand call below.
                    if (registerCommandBar)
                        diffBar = CommandHelper.AddCommandBar(applicationObject, COMMANDBARNAME);

                    // Place the command on the tools menu.
                    CommandBarPopup dpop=(CommandBarPopup)ToolsCommandBar.Controls.Add(  MsoControlType.msoControlPopup, oMissing, oMissing, 1,oMissing);
                    // The popup at position 1 gets the DIFFMENU caption, and its command bar goes
                    // into webBar, which receives the file-diff, patch, folder-diff and XSLT
                    // commands below.
                    dpop.Caption = DIFFMENU;
                    webBar = dpop.CommandBar;

                     // The popup at position 2 gets the WEBTOOLSMENU caption; its command bar goes
                     // into itemBar, which receives the file-type, oldest and newest listings.
                     dpop = (CommandBarPopup)ToolsCommandBar.Controls.Add(  MsoControlType.msoControlPopup, oMissing, oMissing, 2,oMissing);
                    dpop.Caption=WEBTOOLSMENU;
                    itemBar = dpop.CommandBar;

                    // Solution-explorer context menus are fetched by their IDE names so that some
                    // commands can also be placed there.
                    CommandBars cbs = ((CommandBars)applicationObject.CommandBars);
                    CommandBar itemContextMenu=cbs["Item"];
                    CommandBar webitemContextMenu = cbs["Web Item"];
                    CommandBar crossProjectContextMenu = cbs["Cross Project Multi Item"];

                    CommandBar folderContextMenu = cbs["Folder"];
                    CommandBar webfolderContextMenu = cbs["Web Folder"];

                    CommandBar projectContextMenu = cbs["Project"];
                    CommandBar projectnodeContextMenu = cbs["Project Node"];


                    // These three listing commands get no context-menu buttons here; they appear
                    // in the WEBTOOLSMENU popup and, when registerCommandBar is set, in the
                    // separate bar.
                    CommandHelper.AddCommand(applicationObject, addInInstance, FILEBYTYPE_NAME, 2, FILEBYTYPE_CAPTION, "Lists all used file types of the current project.","",diffBar, itemBar);
                    CommandHelper.AddCommand(applicationObject, addInInstance,OLDEST_NAME, 2, OLDEST_CAPTION, "List the oldest 50 files.","", diffBar, itemBar);
                    CommandHelper.AddCommand(applicationObject, addInInstance, NEWEST_NAME, 2, NEWEST_CAPTION, "List the 50 recently changed files.","", diffBar, itemBar);


                    Command cmd;
                    // AddCommand returns the created Command, and AddControl puts another button
                    // for it on a context menu at the given position.
                    cmd = CommandHelper.AddCommand(applicationObject, addInInstance, FILEDIFF_NAME, 3, FILEDIFF_CAPTION, "Report the file differences.", "",diffBar, webBar);
                    cmd.AddControl(itemContextMenu, 3);
                    cmd.AddControl(webitemContextMenu, 3);
                    // File differences is also offered when several items across projects are
                    // selected.
                    cmd.AddControl(crossProjectContextMenu, 1);

                    cmd=CommandHelper.AddCommand(applicationObject, addInInstance, MAKEPATCH_NAME, 7, MAKEPATCH_CAPTION, "Report the file differences in unified patch format.","",diffBar, webBar);
                    cmd.AddControl(itemContextMenu, 4);
                    cmd.AddControl(webitemContextMenu, 4);

                    // Folder differences is offered on the folder and web folder context menus.
                    cmd = CommandHelper.AddCommand(applicationObject, addInInstance, FOLDERDIFF_NAME, 8, FOLDERDIFF_CAPTION, "Report the differences of 2 folders.", "",diffBar, webBar);
                    cmd.AddControl(folderContextMenu, 2);
                    cmd.AddControl(webfolderContextMenu, 2);

                    // Explore gets no Tools popup entry; it sits on folder, web item and project
                    // context menus, and Exec runs it directly without a Report worker.
                    cmd = CommandHelper.AddCommand(applicationObject, addInInstance, EXPLORE_NAME, 4, EXPLORE_CAPTION, "Open this folder in the standard windows Explorer.", "");
                    cmd.AddControl(folderContextMenu, 3);
                    cmd.AddControl(webfolderContextMenu, 3);
                    cmd.AddControl(webitemContextMenu, 3);
                    cmd.AddControl(projectContextMenu, 10);
                    cmd.AddControl(projectnodeContextMenu, 11);

                    cmd = CommandHelper.AddCommand(applicationObject, addInInstance, XSLT_NAME, 5, XSLT_CAPTION, "Transform a file using this xslt.","", diffBar, webBar);
                    cmd.AddControl(itemContextMenu,5);
                    cmd.AddControl(webitemContextMenu,5);

                    // Backup gets buttons on the item and web item context menus only.
                    cmd = CommandHelper.AddCommand(applicationObject, addInInstance, BACKUP_NAME, 6, BACKUP_CAPTION, "Copy this file over to the backup folder.","");
                    cmd.AddControl(itemContextMenu,6);
                    cmd.AddControl(webitemContextMenu,6);

                    // Option gets no menu button here; it runs by its full command name.
                    cmd = CommandHelper.AddCommand(applicationObject, addInInstance, OPTION_NAME, 6, OPTION_CAPTION, "Report or Set Options.","");
                }
                catch(Exception ex)
                {
                        // Failures are only written to the debug output; the user sees no message.
                        Debug.WriteLine(ex.Message, "OnConnection Exception");
                }
                finally
                {

                }

                // Set even when the catch stopped registration early, so a later OnConnection does
                // not try again.
                isConnected = true;

            }
        }
        
        /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
        /// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref Array custom)
        {
            Debug.Write(disconnectMode.ToString() + "\n","OnDisconnection");

            // Commands and buttons are removed only when the user unloads the add-in or the host
            // shuts down, and only if OnConnection ran its registration.
            if( isConnected && (disconnectMode==ext_DisconnectMode.ext_dm_UserClosed || disconnectMode==ext_DisconnectMode.ext_dm_HostShutdown))
            {
                try
                {
                    // Each command is removed by its full name, the same prefix-and-name form that
                    // QueryStatus and Exec use.
                    CommandHelper.RemoveCommand(applicationObject,COMMANDNAMESPACE + "." + EXPLORE_NAME);
                    CommandHelper.RemoveCommand(applicationObject,COMMANDNAMESPACE + "." + BACKUP_NAME);
                    CommandHelper.RemoveCommand(applicationObject,COMMANDNAMESPACE + "." + OPTION_NAME);
                    CommandHelper.RemoveCommand(applicationObject,COMMANDNAMESPACE + "." + FILEDIFF_NAME);
                    CommandHelper.RemoveCommand(applicationObject,COMMANDNAMESPACE + "." + MAKEPATCH_NAME);
                    CommandHelper.RemoveCommand(applicationObject,COMMANDNAMESPACE + "." + FOLDERDIFF_NAME);
                    CommandHelper.RemoveCommand(applicationObject,COMMANDNAMESPACE + "." + XSLT_NAME);
                    CommandHelper.RemoveCommand(applicationObject,COMMANDNAMESPACE + "." + FILEBYTYPE_NAME);
                    CommandHelper.RemoveCommand(applicationObject,COMMANDNAMESPACE + "." + OLDEST_NAME);
                    CommandHelper.RemoveCommand(applicationObject,COMMANDNAMESPACE + "." + NEWEST_NAME);
                    
                    // Context-menu buttons are removed by menu name and caption.
                    CommandHelper.RemoveCommandControl(applicationObject,"Item", FILEDIFF_CAPTION);
                    CommandHelper.RemoveCommandControl(applicationObject,"Item", MAKEPATCH_CAPTION);
                    CommandHelper.RemoveCommandControl(applicationObject,"Item", XSLT_CAPTION);
                    CommandHelper.RemoveCommandControl(applicationObject,"Item", BACKUP_CAPTION);
                    CommandHelper.RemoveCommandControl(applicationObject,"Folder", FOLDERDIFF_CAPTION);
                    CommandHelper.RemoveCommandControl(applicationObject,"Folder", EXPLORE_CAPTION);
                    CommandHelper.RemoveCommandControl(applicationObject, "Project", EXPLORE_CAPTION);
                    CommandHelper.RemoveCommandControl(applicationObject, "Project Node", EXPLORE_CAPTION);

                    // The Tools popups are found by caption and deleted. If any removal throws,
                    // the catch skips the rest, leaving applicationObject set and isConnected
                    // true.
                    CommandBar ToolsCommandBar = ((CommandBars)applicationObject.CommandBars)["Tools"];
                    ToolsCommandBar.Controls[DIFFMENU].Delete(oMissing);
                    ToolsCommandBar.Controls[WEBTOOLSMENU].Delete(oMissing);
                    if (registerCommandBar) 
                        applicationObject.Commands.RemoveCommandBar(((CommandBars)applicationObject.CommandBars)[COMMANDBARNAME]);

                    // Clearing the host makes Exec do nothing from here on, and isConnected false
                    // lets a later connection register again.
                    applicationObject = null;
                    isConnected = false;
                }
                catch(Exception ex)
                {
                        Debug.WriteLine(ex.Message, "OnDisconnection Exception");
                }
                finally
                {

                }
            }
        }
        
        /// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />		
        public void OnAddInsUpdate(ref Array custom)
        {
             Debug.WriteLine("called.", "OnAddInsUpdate");
            // Recreates the tool window when the add-in list changes while connected.
            if (isConnected)
                CreateToolWindow();
        }
        
        void SolutionEvents_Opened()
        {
            // Loads the stored options as soon as a solution has been opened.
            Options.LoadOptions(applicationObject);
        }

        void SolutionEvents_QueryCloseSolution(ref bool fCancel)
        {
            // Saves the options before the solution closes; fCancel is set to false, so this
            // handler does not block closing.
            Options.SaveOptions(applicationObject);
            fCancel = false;
        }

        /// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnBeginShutdown(ref Array custom)
        {
            // Hides and closes the tool window without saving, then detaches the solution event
            // handlers; the null checks skip handlers that were never attached.
            windowToolWindow.Visible = false;
            windowToolWindow.Close(vsSaveChanges.vsSaveChangesNo);

            if (hOpened != null) solutionEvents.Opened-=hOpened;
            if (hQueryCloseSolution != null) solutionEvents.QueryCloseSolution -= hQueryCloseSolution;
            hOpened = null;
            hQueryCloseSolution = null;
            solutionEvents = null;
        }
        
        #endregion

        #region IDTCommandTarget Members

		// Obtain Results 
		public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
		{
			// Status is set only when no name or status text is requested; for text requests, or
			// for names not matched below, status is left as the host passed it.
			if(neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
			{
				// Each of the ten commands is reported as supported and enabled whatever the
				// current selection.
				if(commandName == COMMANDNAMESPACE + "." + FILEBYTYPE_NAME)
				{
					status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
					return; 
				}
				if(commandName == COMMANDNAMESPACE + "." + OLDEST_NAME)
				{
					status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
					return; 
				}
				if(commandName == COMMANDNAMESPACE + "." + NEWEST_NAME)
				{
					status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
					return; 
				}
				if(commandName == COMMANDNAMESPACE + "." + FILEDIFF_NAME)
				{
					status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
					return; 
				}
				if(commandName == COMMANDNAMESPACE + "." + MAKEPATCH_NAME)
				{
					status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
					return; 
				}
				if(commandName == COMMANDNAMESPACE + "." + XSLT_NAME)
				{
					status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
					return; 
				}
				if(commandName == COMMANDNAMESPACE + "." + FOLDERDIFF_NAME)
				{
					status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
					return; 
				}
				if(commandName == COMMANDNAMESPACE + "." + EXPLORE_NAME)
				{
					status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
					return; 
				}
				if(commandName == COMMANDNAMESPACE + "." + BACKUP_NAME)
				{
					status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
					return; 
				}
				if(commandName == COMMANDNAMESPACE + "." + OPTION_NAME)
				{
					status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
					return; 
				}
			}
		}

		// Execute Command 
		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
		{
			// handled becomes true only at the end of a DoDefault call with host and browser
			// present; the early returns below, such as a cancelled dialog or an echoed command,
			// leave it false.
			handled = false;
			StringBuilder buf = null;
			StringWriter sw = null;
			Report worker = null;
            // argCount is how many arguments the chosen worker needs, and argv later receives the
            // collected arguments.
            int argCount=0;
            string[] argv = null;
            int argc = 0;
			if(executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
			{
				// Nothing runs until both the host and the browser are available.
				if((applicationObject != null) && (Browser != null))
				{
					Debug.Write(commandName + "\n", "Exec");

                        try
                        {

                            // The full command name picks a Report subclass. Explore is handled
                            // inline and leaves worker null, and an unknown name also leaves it
                            // null; in both cases nothing more happens apart from handled being
                            // set.
                            if (commandName == COMMANDNAMESPACE + "." + FILEBYTYPE_NAME)
                            {
                                worker = new ReportFileTypes();
                            }
                            else
                                if (commandName == COMMANDNAMESPACE + "." + NEWEST_NAME)
                                {
                                    worker = new ReportNewest();
                                }
                                else
                                    if (commandName == COMMANDNAMESPACE + "." + OLDEST_NAME)
                                    {
                                        worker = new ReportOldest();
                                    }
                                    else
                                        if (commandName == COMMANDNAMESPACE + "." + FILEDIFF_NAME)
                                        {
                                            worker = new ReportDiffFiles();
                                        }
                                        else
                                            if (commandName == COMMANDNAMESPACE + "." + MAKEPATCH_NAME)
                                            {
                                                worker = new MakePatchFile();
                                            }
                                            else
                                                if (commandName == COMMANDNAMESPACE + "." + FOLDERDIFF_NAME)
                                                {
                                                    worker = new ReportDiffFolder();
                                                }
                                                else
                                                    if (commandName == COMMANDNAMESPACE + "." + XSLT_NAME)
                                                    {
                                                        worker = new ReportXSLT();
                                                    }
                                                    else
                                                        if (commandName == COMMANDNAMESPACE + "." + EXPLORE_NAME)
                                                        {
                                                            // Uses the first selected item: a project item gives
                                                            // its first file name, otherwise the selected
                                                            // project's file path is cut back to its folder.
                                                            ProjectItem Item = applicationObject.SelectedItems.Item(1).ProjectItem;
                                                            string folderName;

                                                            if (Item != null)
                                                            {
                                                                folderName = Item.get_FileNames(0);
                                                            }
                                                            else
                                                            {
                                                                Project Proj = applicationObject.SelectedItems.Item(1).Project;
                                                                folderName = Proj.FullName;
                                                                // For example C:\Src\App\App.csproj becomes
                                                                // C:\Src\App.
                                                                folderName = folderName.Substring(0, folderName.LastIndexOf(Path.DirectorySeparatorChar));

                                                            }

                                                            openExplorer(folderName);

                                                        }
                                                        else
                                                            if (commandName == COMMANDNAMESPACE + "." + BACKUP_NAME)
                                                            {
                                                                worker = new BackupFile();
                                                            }
                                                            else
                                                                if (commandName == COMMANDNAMESPACE + "." + OPTION_NAME)
                                                                {
                                                                    worker = new Options();
                                                                }

                            if (worker != null)
                            {
                                argCount = worker.Arguments;


                                // Arguments are collected in a fixed order, each later source used
                                // only while fewer than argCount are present: words from varIn,
                                // the worker's default, the first and second selected items, the
                                // worker's automatic argument, then dialogs.
                                StringCollection list = new StringCollection();

                                // parse options in 'varIn':

                                if (varIn != null)
                                {
                                    // Splits varIn into words: a single-quoted run, a
                                    // double-quoted run or any run of non-spaces, each followed by
                                    // optional whitespace. For 'my file.cs' other.cs the matches
                                    // are 'my file.cs' and other.cs.
                                    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match((string)varIn, @"(('[^']*')|(""[^""]*"")|([^ ]+))\s*");
                                    while (m.Success)
                                    {
                                        string tmp = m.Groups[1].Value;
                                        // A word starting with a quote loses its first and last
                                        // character, so 'my file.cs' becomes my file.cs; quoting
                                        // is how a path with spaces stays one argument.
                                        if (tmp[0] == '\'' || tmp[0] == '"') tmp = tmp.Substring(1, tmp.Length - 2);
                                        list.Add(tmp);
                                        m = m.NextMatch();
                                    }
                                }

                                // if more paramters are needed, take the default parameter from the Options:
                                if (list.Count < argCount)
                                {
                                    // DefaultArgument adds at most one argument, and a null or
                                    // empty result adds none.
                                    String tmp = worker.DefaultArgument(applicationObject);

                                    if (tmp != null && tmp.Length > 0) list.Add(tmp);
                                }

                                // if this command needs more parameters and a file is selected
                                // take this parameter from the selected items:
                                if (list.Count < argCount && applicationObject.SelectedItems.Count > 0)
                                {
                                    // File name of the first selected item; GetSelFileName returns
                                    // null when it is not a project item, and then nothing is
                                    // added.
                                    SelectedItem i = applicationObject.SelectedItems.Item(1);
                                    String tmp = GetSelFileName(i);

                                    if (tmp != null) list.Add(tmp);
                                }

                                // With two or more selected items, the second can supply another
                                // argument, e.g. two selected files fill a two-argument worker
                                // that got nothing else.
                                if (list.Count < argCount && applicationObject.SelectedItems.Count > 1)
                                {
                                    SelectedItem i = applicationObject.SelectedItems.Item(2);
                                    String tmp = GetSelFileName(i);

                                    if (tmp != null) list.Add(tmp);
                                }

                                if (list.Count < argCount)
                                {
                                    // AutoArgument sees the arguments collected so far and may add
                                    // one more.
                                    String tmp = worker.AutoArgument(applicationObject, list);

                                    if (tmp != null && tmp.Length > 0) list.Add(tmp);
                                }

                                // Any arguments still missing are asked for one at a time, with
                                // folder dialogs when the worker takes folders and file dialogs
                                // otherwise.
                                if (worker.FolderParameter)
                                {
                                    while (list.Count < argCount)
                                    {
                                        System.Windows.Forms.FolderBrowserDialog folder = new System.Windows.Forms.FolderBrowserDialog();

                                        // Numbering starts at the next free slot, so with one
                                        // argument present the text reads Select the 2. folder
                                        // parameter.
                                        folder.Description = String.Format("Select the {0}. folder parameter", list.Count + 1);

                                        if (argc > 0) folder.SelectedPath = argv[0];

                                        // Cancelling returns at once: no report runs, nothing is
                                        // echoed and handled stays false.
                                        if (folder.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                                            list.Add(folder.SelectedPath);
                                        else
                                            return;
                                    }
                                }
                                else
                                {
                                    while (list.Count < argCount)
                                    {
                                        System.Windows.Forms.OpenFileDialog file = new System.Windows.Forms.OpenFileDialog();


                                        if (argc > 0) file.InitialDirectory = argv[0];

                                        file.Filter = "All Files (*.*)|*.*";
                                        // RestoreDirectory puts the process's current directory
                                        // back after the dialog closes.
                                        file.RestoreDirectory = true;
                                        file.Title = String.Format("Select the {0}. file", list.Count + 1);

                                        if (file.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                                            list.Add(file.FileName);
                                        else
                                            return;

                                    }
                                }

                                // copy the string collection to an array

                                argv = new string[list.Count];
                                list.CopyTo(argv, 0);

                                // compose here parameter list as passed to the command processor

                                string edVars = commandName;
                                // Rebuilds the command line with every argument in single quotes,
                                // e.g. WebReports8.Connect.Diff 'a.cs' 'b.cs', the form that the
                                // varIn parsing above accepts.
                                foreach (string var in argv)
                                    edVars += " '" + var + "'";


                                // get the command window of VisualStudio .NET

                                Window window = applicationObject.Windows.Item(Constants.vsWindowKindCommandWindow);
                                // The whole Command Window text is read so that its last command
                                // line can be compared with edVars.
                                CommandWindow commandWindow = (CommandWindow)window.Object;
                                TextDocument textDoc = commandWindow.TextDocument;
                                string details = textDoc.StartPoint.CreateEditPoint().GetText(textDoc.EndPoint);

                                // remove carriage returns

                                details = details.Replace("\r", "");

                                // take the last command line shown in the command window:
                                string[] lines = details.Split('\n');
                                // When the text ends with a bare > prompt, the line before it is
                                // taken, otherwise the last line. Leading > characters are
                                // stripped, so >WebReports8.Connect.Diff 'a' 'b' gives the command
                                // text alone.
                                if (lines.Length > 1 && lines[lines.Length - 1] == ">")
                                    details = lines[lines.Length - 2].TrimStart('>');
                                else if (lines.Length > 0)
                                    details = lines[lines.Length - 1].TrimStart('>');
                                else
                                    details = String.Empty;

                                // The comparison ignores case and both quote characters. A match
                                // means the command was just entered in the Command Window, so it
                                // is recorded and run.
                                if (edVars.ToLower().Replace("'", String.Empty).Replace("\"", String.Empty) == details.ToLower().Replace("'", String.Empty).Replace("\"", String.Empty))
                                {
                                    LastCommand = edVars.ToLower();
                                }
                                else if (edVars.ToLower().Replace("'", String.Empty).Replace("\"", String.Empty) != LastCommand.ToLower().Replace("'", String.Empty).Replace("\"", String.Empty))
                                {
                                    // pass the command through the command window, so it is shown there:
                                    LastCommand = edVars.ToLower();
                                    // Text that matches neither the window nor LastCommand is sent
                                    // into the Command Window and executed there, which calls Exec
                                    // again; on that call the window's last line equals edVars, so
                                    // the report runs then. When edVars equals LastCommand, as
                                    // with reruns from the back, reload and copy links, neither
                                    // branch is taken and it runs straight away.
                                    commandWindow.SendInput(edVars, true);
                                    return;
                                }

                                // only html output needs the output window:
                                if (worker.HasHTMLOutput)
                                {
                                    // ensure WebReports window is visible:
                                    windowToolWindow.Visible = true;
                                }

                                // create string buffer and wrapper:
                                buf = new StringBuilder();
                                // Reports write into buf through sw; buf is read only after sw is
                                // closed below.
                                sw = new StringWriter(buf);

                                // Consecutive runs of the same command add only one stack entry,
                                // so reloading does not grow the history.
                                if (CommandStack.Count == 0 || CommandStack[CommandStack.Count - 1] != LastCommand)
                                    CommandStack.Add(LastCommand);

                                if (!worker.HasHTMLOutput)
                                {
                                    try
                                    {
                                        // Workers without HTML output get a null writer and report
                                        // failures in a message box.
                                        worker.Render(applicationObject, null, argv);
                                    }
                                    catch (Exception ex)
                                    {
                                        System.Windows.Forms.MessageBox.Show(ex.Message, COMMANDBARNAME);
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // For HTML workers a failure appends a short HTML page to
                                        // the same buffer, after anything already written, with
                                        // the exception type as heading and a Goto Error link when
                                        // HelpLink is set.
                                        worker.Render(applicationObject, sw, argv);
                                    }
                                    catch (Exception ex)
                                    {
                                        // print error msg into html report

                                        sw.WriteLine("<html><body style='FONT-FAMILY: Arial,Verdana; FONT-SIZE: 9pt;'>");
                                        sw.WriteLine("<h3>{0} occured</h3>", ex.GetType().Name);
                                        sw.WriteLine("<p>{0}", ex.Message);
                                        if (ex.HelpLink != null)
                                            sw.WriteLine("<br><br><a href='{0}'>Goto Error</a>", ex.HelpLink);
                                        sw.WriteLine("</p>");
                                        sw.WriteLine("</body></html>");
                                    }
                                }
                            }
                        }
                        catch (ArgumentException AEx)
                        {
                            // Failures while choosing the worker or collecting arguments are shown
                            // in a message box; handled is still set afterwards.
                            System.Windows.Forms.MessageBox.Show(AEx.Message, COMMANDBARNAME);
                        }
                        catch (Exception ex)
                        {
                            System.Windows.Forms.MessageBox.Show(ex.Message, COMMANDBARNAME);
                        }

                        // close stream wrapper, so we can use the buffer now:
                        if (sw != null)
                    {
                        // sw is non-null only after a worker has been reached, so Explore and
                        // unknown names skip the browser update.
                        sw.Close();
                        sw = null;

                        // substitute the [ROOT] placeholder with the actual root path

                        buf.Replace("[ROOT]", rootPath);

                        // fill web browser output in tool window, use interface of web browser
                        IHTMLDocument2 oDOM = (IHTMLDocument2)Browser.Document;
                        oDOM.write("");
                        oDOM.close();
                        // The complete report, with [ROOT] already replaced by rootPath, is
                        // written into the browser's document in one call.
                        oDOM.write(buf.ToString());
                        oDOM.close();

                        // scroll:
                        if (BrowserScrollTop > 0)
                        {
                            // A scroll position saved by a back, reload or copy link is applied to
                            // the new document once and then cleared.
                            IHTMLElement2 body = (IHTMLElement2)((IHTMLDocument3)Browser.Document).documentElement;
                            body.scrollTop = BrowserScrollTop;
                            BrowserScrollTop = 0;
                        }
                    }
					
					// ensure next command in VisualStudio's Command Window does not come via this function here:
					handled = true;
				}
			}
		}

            /// <summary>
            /// Returns the file name of a selected project item, or null when the selection is null
            /// or not a project item. Items of a project whose Kind equals the GUID below use
            /// file-name index 1; all others use index 0.
            /// </summary>
            private string GetSelFileName(SelectedItem sel)
            {
                string res=null;

                if (sel != null && sel.ProjectItem != null)
                {
                    if (sel.ProjectItem.ContainingProject.Kind == "{66A2671D-8FB5-11D2-AA7E-00C04F688DDE}")
                        res = sel.ProjectItem.get_FileNames(1);
                    else
                        res = sel.ProjectItem.get_FileNames(0);
                }

                return res;
            }


        // receave requests from javascript buttons

        private void BrowserBeforeNavigate2(object pDisp,        // IDispatch 
                                            ref object URL,      // data obj
                                            ref object Flags,    // flags
                                            ref object Name,     // empty
                                            ref object PostData, // postdata (string)
                                            ref object Headers,  // headers  (string)
                                            ref bool Cancel)     // cancel navigation
        {
            // the posible headers that could be passed can be found at MSDN

            if (URL != null)
            {
                // The whole URL is lower-cased, so the command, the argument names and the
                // argument values, file paths included, all arrive in lower case.
                String s = URL.ToString().ToLower();

                Debug.Write(s + "\n", "OnBeforeNav");

                if (s.ToLower().StartsWith("res://"))
                {
                    Debug.Write("OUPS!!!!\n", "OnBeforeNav"); // generell error message 
                    s = "dte:reload"; Cancel = true;
                }

                // the error page reloads the current command, as about:blank does
                {

                    // about:blank is treated as a reload as well.
                    if (s.ToLower() == "about:blank") s = "dte:reload";

                    // URLs without the dte: scheme are not cancelled; the message box shows the
                    // URL and navigation goes ahead.
                    if (!s.ToLower().StartsWith("dte:"))
                    {
                        // other non dte url's take default action
                        System.Windows.Forms.MessageBox.Show("catch:<" + s + ">", "OnBeforeNavigate2");
                    }
                    else
                    {
                        // cancel navigation
                        Cancel = true;

                        // scan for commands:

                        StringDictionary linkArgs = new StringDictionary();
                        string strCmd;

                        int ix = s.IndexOf('?');

                        if (ix < 0)
                        {
                            strCmd = s;
                        }
                        else
                        {
                            strCmd = s.Substring(0, ix);

                            foreach (string ss in s.Substring(ix + 1).Split('&'))
                            {
                                string[] kv = ss.Split('=');
                                // Values are URL-decoded, and a key without = maps to null.
                                // StringDictionary.Add throws on a repeated key, and a missing key
                                // reads back as null, which the checks below rely on.
                                linkArgs.Add(kv[0].ToLower(), kv.Length > 1 ? HttpUtility.UrlDecode(kv[1]) : null);
                            }
                        }

                        if (strCmd == "dte:file") // open file
                        {
                            // Opens the file given by file. A line value moves the caret to that
                            // line, and line plus pos moves to that line and character offset.
                            // Int32.Parse throws on a non-numeric value, which leaves this
                            // handler.
                            Window wd = applicationObject.ItemOperations.OpenFile(linkArgs["file"], null);

                            if (linkArgs["line"] != null)
                            {
                                TextSelection sel = (TextSelection)wd.Document.Selection;

                                Int32 linepos = Int32.Parse(linkArgs["line"]);

                                if (linkArgs["pos"] == null)
                                {
                                    sel.GotoLine(linepos, false);
                                }
                                else
                                {
                                    Int32 offset = Int32.Parse(linkArgs["pos"]);

                                    sel.MoveToLineAndOffset(linepos, offset, false);
                                }
                            }
                            return;
                        }

                        if (strCmd == "dte:folder") // open folder
                        {
                            // Opens the folder value through the shell.
                            this.openExplorer(linkArgs["folder"]);
                            return;
                        }

                        // Back drops the newest stack entry and reruns the one below it; with
                        // fewer than two entries nothing is run.
                        if (strCmd == "dte:back") // goto previous command
                        {
                            // save current browser scrolling position

                            IHTMLElement2 body = (IHTMLElement2) ((IHTMLDocument3) Browser.Document).documentElement;
                            // The scroll offset is saved here and restored once the rerun has
                            // written its report.
                            BrowserScrollTop = body.scrollTop;

                            // look for previous command:
                            Int32 Count = CommandStack.Count;
                            if (Count > 1)
                            {
                                // With entries [A, B, C], LastCommand becomes B and C is removed;
                                // setting LastCommand first makes Exec run B without echoing it.
                                LastCommand = CommandStack[Count - 2];
                                CommandStack.RemoveAt(Count - 1);

                                // The text is split at the first space into the command name and
                                // its quoted arguments, which ExecuteCommand takes separately; a
                                // text with no space has no arguments.
                                Int32 sp = LastCommand.IndexOf(' ');

                                if (sp > 0)
                                {
                                    applicationObject.ExecuteCommand(LastCommand.Substring(0,sp),LastCommand.Substring(sp+1));
                                }
                                else
                                {
                                    applicationObject.ExecuteCommand(LastCommand,String.Empty);
                                }

                            }
                            return;
                        }

                        if (strCmd == "dte:reload") // reload current command
                        {
                            // save current browser scrolling position

                            IHTMLElement2 body = (IHTMLElement2)((IHTMLDocument3)Browser.Document).documentElement;
                            BrowserScrollTop = body.scrollTop;

                            // look for previous command:
                            Int32 Count = CommandStack.Count;
                            // Reload reruns the top entry without removing it.
                            if (Count >= 1)
                            {
                                LastCommand = CommandStack[Count - 1];

                                Int32 sp = LastCommand.IndexOf(' ');

                                if (sp > 0)
                                {
                                    applicationObject.ExecuteCommand(LastCommand.Substring(0, sp), LastCommand.Substring(sp + 1));
                                }
                                else
                                {
                                    applicationObject.ExecuteCommand(LastCommand, String.Empty);
                                }
                            }

                            return;
                        }

                        // Starts a file comparison by calling Exec directly, with the new file
                        // first and the old file second as quoted arguments.
                        if (strCmd == "dte:diff") // call session FileDiffs
                        {
                            string oldfile = linkArgs["old"];
                            string newfile = linkArgs["new"];

                            object Vars = "'" + newfile + "' '" + oldfile + "'";
                            bool Handled = false;
                            // Exec may echo this into the Command Window and return, in which case
                            // the comparison runs on the echoed call.
                            Exec("WebReports8.Connect.Diff", vsCommandExecOption.vsCommandExecOptionDoDefault, ref Vars, ref nullObj, ref Handled);

                            return;
                        }

                        // Same as dte:diff, but compares two folders.
                        if (strCmd == "dte:difffolder") // call session FolderDiffs
                        {
                            string oldfile = linkArgs["old"];
                            string newfile = linkArgs["new"];

                            object Vars = "'" + newfile + "' '" + oldfile + "'";
                            bool Handled = false;
                            Exec("WebReports8.Connect.DiffFolder", vsCommandExecOption.vsCommandExecOptionDoDefault, ref Vars, ref nullObj, ref Handled);

                            return;
                        }

                        if (strCmd == "dte:transform") // call xslt transformation
                        {
                            string xml = linkArgs["xml"];
                            string xslt = linkArgs["xslt"];
                            string html = linkArgs["html"];

                            // Builds quoted xslt and xml arguments followed by html unless an html
                            // value other than true is given. With no html key the text is
                            // 'x.xslt' 'a.xml' html, while html=false leaves the third word empty.
                            string URI = string.Format("'{0}' '{1}' {2}", xslt, xml, html != null && html.ToLower() != "true" ? string.Empty : "html");

                            applicationObject.ExecuteCommand("WebReports8.Connect.XsltTransform", URI);
                            return;
                        }

                        // Copy replaces dest with src, then reruns the current command so the
                        // report shows the result, keeping the scroll position.
                        if (strCmd == "dte:copy") // copy file
                        {
                            // save current browser scrolling position

                            IHTMLElement2 body = (IHTMLElement2)((IHTMLDocument3)Browser.Document).documentElement;
                            BrowserScrollTop = body.scrollTop;

                            string source = linkArgs["src"];
                            string dest = linkArgs["dest"];

                            // delete recent file, respect windows shell's recycle bin behaviour:
                            ShellLib.ShellFileOperation.DeleteFile(dest);

                            // The true flag lets the copy overwrite dest if a file of that name
                            // still exists.
                            File.Copy(source, dest, true);

                            // reload current command output:
                            Int32 Count = CommandStack.Count;
                            // Reruns the top entry of CommandStack, the same way dte:reload does.
                            if (Count >= 1)
                            {
                                LastCommand = CommandStack[Count - 1];

                                Int32 sp = LastCommand.IndexOf(' ');

                                if (sp > 0)
                                {
                                    applicationObject.ExecuteCommand(LastCommand.Substring(0, sp), LastCommand.Substring(sp + 1));
                                }
                                else
                                {
                                    applicationObject.ExecuteCommand(LastCommand, String.Empty);
                                }
                            }
                            return;
                        }

                        if (strCmd == "dte:backup") // Backup File
                        {
                            // run backup command as macro: different project context versions must
                            // be considered: project folder or ordinary folder / website path
                            applicationObject.ExecuteCommand("WebReports8.Connect.Backup", "'" + linkArgs["file"] + "'");
                            return;
                        }

                        // not coded navigation from html output, yet:
                        System.Windows.Forms.MessageBox.Show("catch:<" + s + ">", "OnBeforeNavigate2");
                    }
                }
            }
        }

        /// <summary>
        /// Starts the given path through the shell, and ErrorDialog makes Windows show an error
        /// dialog if the path cannot be opened.
        /// </summary>
        private void openExplorer(String folderName)
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();

            p.StartInfo.FileName = folderName;
            p.StartInfo.UseShellExecute = true;
            p.StartInfo.ErrorDialog = true;

            p.Start();
        }

		#endregion

	}

}
