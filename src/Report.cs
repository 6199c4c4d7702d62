/*
 * Builds HTML report pages for a Visual Studio add-in through the DTE automation object. Each
 * Report subclass declares how many arguments it takes and writes HTML into a StringWriter,
 * usually by filling an HTML template embedded in the assembly. BackupFile copies one file into a
 * backup folder, rebuilding the file's path below the project folder, drive root or network share,
 * and reports where the copy went. ReportOldest walks a folder tree, keeps a bounded set of files
 * by last write time and lists them with open and backup links. ReportNewest flips that ordering
 * to keep the most recent files.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Specialized;
using EnvDTE;
using EnvDTE80;
using Window=EnvDTE.Window;

namespace WebReports8 {
	/// <summary>
	/// Actions performed when the DTE is open
	/// </summary>
public abstract class Report {
	
	/// <summary>
	/// Joined to the requested path with a dot, so "WebReports.BackupFile.htm" opens the manifest
	/// resource "WebReports8.WebReports.BackupFile.htm".
	/// </summary>
	private const string RESSOURCEPREFIX="WebReports8";

	public virtual int Arguments {
		get { return 0; }
	}

	public virtual bool HasHTMLOutput {
		get { return true; }
	}

	public virtual bool FolderParameter {
		get { return false; }
	}

	public virtual string DefaultArgument(EnvDTE._DTE applicationObject) {
		return null;
	}

	public virtual string AutoArgument(EnvDTE._DTE applicationObject,StringCollection cmdArgs) {
		return null;
	}

	public virtual void RenderStyle(EnvDTE._DTE applicationObject,StringWriter output) {
	}

	public virtual void Render(EnvDTE._DTE applicationObject,StringWriter output,params string[] args) {
		output.WriteLine("<h1>Welcome</h1>");
	}

	protected string ExtractHtmlResource(string path) {
		// Identifies the assembly (this assembly)
	    Assembly assembly = Assembly.GetExecutingAssembly();
		// uses the Stream Reader object with the GetManifestResourceStream() method
		StreamReader aSR=new StreamReader(assembly.GetManifestResourceStream(RESSOURCEPREFIX+"."+path));
		string txt=aSR.ReadToEnd();
		aSR.Close();

		return txt;
	}

	/// <summary>
	/// Returns the FullPath of the first active solution project, lowercased and ending in a
	/// separator, or null when no project is active; "C:\Src\App" becomes "c:\src\app\".
	/// </summary>
	public static string CurrentProjectFolder(_DTE applicationObject) {
		Array activeSolutionProjectsArray=(Array)applicationObject.ActiveSolutionProjects;
		string folder=null;

		if (activeSolutionProjectsArray.Length > 0) {
			Project aProject=(Project)activeSolutionProjectsArray.GetValue(0);
			Properties pros=aProject.Properties;
			folder=(string)pros.Item("FullPath").Value;

			folder=folder.ToLower();

			if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString())) folder+=Path.DirectorySeparatorChar;
		}
		return folder;
	}

}

public class BackupFile:Report {
	public BackupFile() {
		Options.DefineTextOption("BackupFolder",string.Empty);
	}

	private const string MyPreferredRoot=@"C:\temp\";

	public override int Arguments {
		get { return 1; }
	}

	/// <summary>
	/// Writes one table row: the number cell shows nr1+1, or (nr2+1) in brackets when nr1 is
	/// negative, so nr1=-1, nr2=4 gives "(5)"; typ, if given, is the class of both cells.
	/// </summary>
	internal static void WriteDiffLine(StringWriter output,int nr1,int nr2,string typ,string aText) {
		string td;
		if (typ == null) td="<td>"; else td="<td class='"+typ+"'>";

		output.Write("<tr class='code'>");
		if (nr1 >= 0) output.Write(td+(nr1+1)); else output.Write(td+"("+(nr2+1)+")");
		output.Write("</td>");
		output.Write(td+System.Web.HttpUtility.HtmlEncode(aText)+"</td></tr>\n");
	}

	public override void Render(EnvDTE._DTE applicationObject,StringWriter output,params string[] args) {
		string requestedFileName;
		string targetFileName;

		// args[0] is the file to back up and the optional args[1] overrides the saved backup
		// folder; the name is lowercased so it can match the lowercased project folder.
		if (args.Length < 1) throw new ArgumentException("Select a files to backup.");
		requestedFileName=args[0].ToLower();

		string backupRoot=null;

		targetFileName=null;

		if (args.Length > 1) {
			backupRoot=args[1];
		} else {
			backupRoot=Options.GetTextOption("BackupFolder");
		}

		// With no root from the arguments or the option, the user picks one in a folder dialog
		// starting at MyPreferredRoot; cancelling aborts with an exception.
		if (backupRoot.Length == 0) {
			System.Windows.Forms.FolderBrowserDialog fbd=new System.Windows.Forms.FolderBrowserDialog();
			fbd.Description="Select a folder to store the backup files..";
			fbd.SelectedPath=MyPreferredRoot;
			if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK) backupRoot=fbd.SelectedPath;
			else throw new ArgumentException("No Backup folder was selected.");
		}

		if (backupRoot == null) throw new ArgumentException("A backup root folder is required.","Backup Root Folder");
		// Target paths below are built by plain concatenation, so the root must end in a
		// folder separator.
		if (!backupRoot.EndsWith(Path.DirectorySeparatorChar.ToString())) backupRoot+=Path.DirectorySeparatorChar;

		// Store backupRoot in persistent options
		Options.DefineTextOption("BackupFolder",backupRoot);

		// project folder
		string projectFolder=Report.CurrentProjectFolder(applicationObject);

		// Mirrors the source path under the root: with project "c:\src\app\" and root "d:\bak\",
		// "c:\src\app\forms\main.cs" goes to "d:\bak\forms\main.cs"; otherwise "c:\" is dropped,
		// and "\\host\share\dir\a.cs" loses host and share, giving "d:\bak\dir\a.cs".
		if (projectFolder != null && requestedFileName.StartsWith(projectFolder)) {
			targetFileName=backupRoot+requestedFileName.Substring(projectFolder.Length);
		} else if (requestedFileName.Substring(1,2) == @":\") {
			targetFileName=backupRoot+requestedFileName.Substring(3);
		} else if (requestedFileName.StartsWith(@"\\")) {
			// remove the computer
			string relativeName=requestedFileName.Substring(requestedFileName.IndexOf(@"\",2)+1);
			// remove the share
			relativeName=relativeName.Substring(relativeName.IndexOf(@"\")+1);
			targetFileName=backupRoot+relativeName;
		} else {
			throw new ArgumentException("This is not a filename: "+requestedFileName,"FileName");
		}

		if (!new FileInfo(requestedFileName).Exists) throw new ArgumentException("The file does not exist: "+requestedFileName,"FileName");

		// Creates the mirrored folder chain first, since File.Copy needs the target folder to
		// exist; the copy overwrites an earlier backup.
		DirectoryInfo path=new FileInfo(targetFileName).Directory;
		if (!path.Exists) path.Create();

		ShellLib.ShellFileOperation.DeleteFile(targetFileName);
		File.Copy(requestedFileName,targetFileName,true);

		System.Diagnostics.Debug.WriteLine("Backup file "+requestedFileName+" to "+targetFileName,"WebReports.BackupFile");

		// The template's [FILENAME], [TARGETFILENAME] and [BACKUPROOT] placeholders are replaced
		// with HTML-encoded values.
		string html=ExtractHtmlResource("WebReports.BackupFile.htm");
		html=html.Replace("[FILENAME]",System.Web.HttpUtility.HtmlEncode(requestedFileName));
		html=html.Replace("[TARGETFILENAME]",System.Web.HttpUtility.HtmlEncode(targetFileName));
		html=html.Replace("[BACKUPROOT]",System.Web.HttpUtility.HtmlEncode(backupRoot));
		output.Write(html);

	}

}

/// <summary>
/// Collects at most topParam files in the parallel arrays fNames and fDates; firstToDrop tracks the
/// kept entry that Compare ranks highest, which a better file replaces once the arrays are full.
/// </summary>
public class ReportOldest:Report,System.Collections.IComparer {

	private string[] fNames;
	private DateTime[] fDates;

	/// <summary>
	/// Field initializers run before this body, so both arrays get topParam (50) slots.
	/// </summary>
	public ReportOldest() {
		found=0;
		firstToDrop=DateTime.MaxValue;
		fNames=new string[topParam];
		fDates=new DateTime[topParam];
	}

	private int topParam=50;
	private DateTime since=DateTime.MinValue;
	private int found=0;
	// The kept date that is dropped first: the newest one here, the oldest one in ReportNewest.
	private DateTime firstToDrop=DateTime.MaxValue;

	/// <summary>
	/// Orders the kept dates so that the date to drop first sorts last.
	/// </summary>
	public virtual int Compare(object x,object y) {
		return ((DateTime)x).CompareTo(y);
	}

	public override int Arguments {
		get { return 1; }
	}

	public override bool FolderParameter {
		get { return true; }
	}

	public override string DefaultArgument(EnvDTE._DTE applicationObject) {
		return CurrentProjectFolder(applicationObject);
	}

	public override void Render(EnvDTE._DTE applicationObject,StringWriter output,params string[] args) {
		string aFolder=args[0];

		Walk(aFolder);

		// Sorts the kept entries by ascending date, and the loop below prints them newest first;
		// the template is split at its [RESULT] marker, whose 8 characters are skipped.
		Array.Sort(fDates,fNames,0,found);

		string html=ExtractHtmlResource("WebReports."+GetType().Name+".htm");

		output.Write(html.Substring(0,html.IndexOf("[RESULT]")));

		for (int i=found-1; i >= 0; i--) {
			output.Write("<tr><td nowrap><a href='DTE:file?file="+System.Web.HttpUtility.UrlEncode(fNames[i])+"'>"+System.Web.HttpUtility.HtmlEncode(fNames[i])+"</a></td>");
			output.Write("<td>"+fDates[i]+"</td>");
			output.WriteLine("<td><a href='dte:backup?file="+System.Web.HttpUtility.UrlEncode(fNames[i])+"'>backup</a></td></tr>");
		}
		output.Write(html.Substring(html.IndexOf("[RESULT]")+8));
	}

	protected void Walk(string aFolder) {
		string[] dirs=Directory.GetDirectories(aFolder);
		for (int i=0; i < dirs.Length; i++) {
			string aDir=dirs[i];
			int pos=aDir.LastIndexOf(Path.DirectorySeparatorChar);

			// Subfolders whose name starts with an underscore, such as "c:\site\_private", are not
			// searched.
			if (pos+1 < aDir.Length && aDir[pos+1] != '_') Walk(aDir);
		}

		string[] fs=Directory.GetFiles(aFolder);

		for (int i=0; i < fs.Length; i++) {
			Found(fs[i]);
		}

	}

	protected virtual void Found(string aFile) {
		DateTime aDate=File.GetLastWriteTime(aFile);

		if (aDate < since) {
		} else if (found == 0) {
			firstToDrop=aDate;
			fNames[found]=aFile;
			fDates[found]=aDate;
			found++;
		} else if (found < topParam) {
			if (Compare(aDate,firstToDrop) > 0) firstToDrop=aDate;
			fNames[found]=aFile;
			fDates[found]=aDate;
			found++;
		} else if (Compare(aDate,firstToDrop) < 0) {
			// Sorting with this class as comparer moves the entry to drop to the last slot, where
			// the new file overwrites it; firstToDrop then becomes the higher of the new date and
			// the next-highest kept date at topParam-2.
			Array.Sort(fDates,fNames,0,found,this);
			fDates[topParam-1]=aDate;
			fNames[topParam-1]=aFile;
			firstToDrop=aDate;
			if (Compare(fDates[topParam-2],firstToDrop) > 0) firstToDrop=fDates[topParam-2];
		}
	}
}

/// <summary>
/// Keeps the most recently written files: the oldest kept date is dropped first.
/// </summary>
public class ReportNewest:ReportOldest {
	public override int Compare(object x,object y) {
		return ((DateTime)y).CompareTo(x);
	}
}

}
