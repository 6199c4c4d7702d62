using System;
using EnvDTE;
using SHDocVw;

namespace WebReports8
{
    public partial class Connect
    {
        private const string TOOLWINDOWGUID = "{6A0E3C52-3F1B-4E1D-9C47-2B8D5E7A1F30}";

        /// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnStartupComplete(ref Array custom)
        {
            if (isConnected)
                CreateToolWindow();
        }

        /// <summary>Creates the tool window with the browser once, and hooks the browser's and the solution's events.</summary>
        private void CreateToolWindow()
        {
            if (windowToolWindow != null) return;

            object docObj = null;
            windowToolWindow = applicationObject.Windows.CreateToolWindow(addInInstance, "Shell.Explorer.2", WEBTOOLSMENU, TOOLWINDOWGUID, ref docObj);
            Browser = (SHDocVw.WebBrowser)docObj;
            Browser.Navigate("about:blank", ref nullObj, ref nullObj, ref nullObj, ref nullObj);
            Browser.BeforeNavigate2 += new DWebBrowserEvents2_BeforeNavigate2EventHandler(BrowserBeforeNavigate2);

            solutionEvents = applicationObject.Events.SolutionEvents;
            hOpened = new _dispSolutionEvents_OpenedEventHandler(SolutionEvents_Opened);
            solutionEvents.Opened += hOpened;
            hQueryCloseSolution = new _dispSolutionEvents_QueryCloseSolutionEventHandler(SolutionEvents_QueryCloseSolution);
            solutionEvents.QueryCloseSolution += hQueryCloseSolution;
        }
    }
}
