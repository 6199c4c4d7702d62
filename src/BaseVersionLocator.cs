/*
 * Finds the base version of a working file or folder, returning null when none exists on disk.
 * Each method first tries the Subversion layout when the "svnmode" option is on. If that gives
 * nothing, it mirrors the path under the "baseversionfolder" option, relative to the current
 * project folder. Options and the project folder are read again on every call.
 */
using System;
using System.Web;
using System.Windows.Forms;
using System.IO;

namespace WebReports8
{
	public class BaseVersionLocator
	{
        private const string svnDir = ".svn";
        private const string svnTextBaseDir = "text-base";
        private const string svnTextBaseExt = ".svn-base";

        public static string GetBaseFilename(string workingFileName)
        {
            string baseFilename = null;
            if (Options.GetBoolOption("svnmode"))
            {
                // svnmode: looking in current folder 
                baseFilename = Path.Combine(Path.GetDirectoryName(workingFileName), svnDir);
                baseFilename = Path.Combine(baseFilename, svnTextBaseDir);     
                // For example, C:\p\a.cs maps to C:\p\.svn\text-base\a.cs.svn-base.
                baseFilename = Path.Combine(baseFilename, Path.GetFileName(workingFileName) + svnTextBaseExt);
                if (!File.Exists(baseFilename))
                    baseFilename = null;
            }
            if (baseFilename == null)
            {
                // alternative check of baseVersionFolder option
                string baseVersionFolder = Options.GetTextOption("baseversionfolder");
                if (baseVersionFolder != null && baseVersionFolder.Length > 0)
                { 
                    string projectFolder = Report.CurrentProjectFolder(Connect.applicationObject);
                    // The prefix match ignores case, but Substring keeps the original casing of
                    // the rest of the path.
                    if (projectFolder != null && workingFileName.ToLower().StartsWith(projectFolder.ToLower()))
                    {
                        // For example, project C:\p\ and file C:\p\x\a.cs give x\a.cs under the
                        // base version folder.
                        baseFilename = Path.Combine(baseVersionFolder, workingFileName.Substring(projectFolder.Length));
                    }
                    // If the prefix check failed, baseFilename is still null here, and
                    // File.Exists(null) is false, so null is returned.
                    if (!File.Exists(baseFilename))
                        baseFilename = null;
                }
            }
            return baseFilename;
        }

        public static string GetBaseFoldername(string workingFolderName)
        {
            string baseFolderName = null;
            if (Options.GetBoolOption("svnmode"))
            {
                // svnmode: check if svn folder exist
                baseFolderName = workingFolderName;
                // In svn mode the working folder itself counts as the base folder, but only when
                // it has a .svn subfolder.
                if (!Directory.Exists(Path.Combine(workingFolderName, svnDir)))
                    baseFolderName = null;
            }
            if (baseFolderName == null)
            {
                // alternative check of baseVersionFolder option
                string baseVersionFolder = Options.GetTextOption("baseversionfolder");
                if (baseVersionFolder != null && baseVersionFolder.Length > 0)
                {
                    string projectFolder = Report.CurrentProjectFolder(Connect.applicationObject);
                    if (projectFolder != null && workingFolderName.ToLower().StartsWith(projectFolder.ToLower()))
                    {
                        baseFolderName = Path.Combine(baseVersionFolder, workingFolderName.Substring(projectFolder.Length));
                    }
                    // Directory.Exists(null) is false, so a folder outside the project yields
                    // null.
                    if (!Directory.Exists(baseFolderName))
                        baseFolderName = null;
                }
            }
            return baseFolderName;
        }
    }
}
