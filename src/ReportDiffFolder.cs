/*
 * Compares two folders one level deep and writes the result as an HTML table with one row per
 * name. Render first gathers every subfolder and file name into one sorted map and then sorts each
 * name into a state. A folder's state depends only on whether it exists on each side. A file is
 * compared byte by byte with its old version. The links use the dte: scheme, and ReportDiffFiles
 * supplies the copy link, so a click can compare, diff or copy the pair.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace WebReports8 {
	/// <summary>
	/// The files and subfolders of a new folder (first argument) compared to an old one (second
	/// argument), one level deep. When both are the same folder (svnmode), a file's old version is
	/// its base version.
	/// </summary>
public class ReportDiffFolder:ReportDiffFiles {

	public override bool FolderParameter {
		get { return true; }
	}

	/// <summary>
	/// Only when exactly one argument was given is the second one derived, as the base folder of
	/// the first; for any other count nothing is supplied.
	/// </summary>
	public override string AutoArgument(EnvDTE._DTE applicationObject,StringCollection cmdArgs) {
		if (cmdArgs.Count != 1) return null;
		return BaseVersionLocator.GetBaseFoldername(cmdArgs[0]);
	}

	private static string FolderLink(string aFolder) {
		return "<a href='dte:folder?folder="+HttpUtility.UrlEncode(aFolder)+"'>"+HttpUtility.HtmlEncode(aFolder)+"</a>";
	}

	private static string PairLink(string command,string newName,string oldName,string text) {
		return "<a href='dte:"+command+"?new="+HttpUtility.UrlEncode(newName)+"&old="+HttpUtility.UrlEncode(oldName)+"'>"+text+"</a>";
	}

	/// <summary>
	/// Folders map to true and files to false. Files are added after folders, so a name that is
	/// both ends up as a file. A name found in both folders appears only once.
	/// </summary>
	private static void AddNames(SortedDictionary<string,bool> names,string aFolder) {
		foreach (string aDir in Directory.GetDirectories(aFolder))
			if (Path.GetFileName(aDir) != ".svn") names[Path.GetFileName(aDir)]=true;
		foreach (string aFile in Directory.GetFiles(aFolder))
			names[Path.GetFileName(aFile)]=false;
	}

	public override void Render(EnvDTE._DTE applicationObject,StringWriter output,params string[] args) {
		string newFolder=args[0];
		string oldFolder=args[1];
		// Full paths are compared without a trailing separator, so "C:\a\" and "C:\a" count as one
		// folder. The comparison is case-sensitive, so "C:\A" and "C:\a" do not. For one folder
		// only the new side is listed.
		bool sameFolder=Path.GetFullPath(newFolder).TrimEnd(Path.DirectorySeparatorChar) == Path.GetFullPath(oldFolder).TrimEnd(Path.DirectorySeparatorChar);

		// name: true for a folder
		SortedDictionary<string,bool> names=new SortedDictionary<string,bool>();
		AddNames(names,newFolder);
		if (!sameFolder) AddNames(names,oldFolder);

		output.WriteLine("<html><body style='FONT-FAMILY: Arial,Verdana; FONT-SIZE: 9pt;'><a href='dte:back'>back</a> <a href='dte:reload'>reload</a>");
		output.WriteLine("<h3>{0} compared to {1}</h3>",FolderLink(newFolder),FolderLink(oldFolder));
		output.WriteLine("<table><tr><th>Name</th><th>State</th><th></th></tr>");

		foreach (KeyValuePair<string,bool> name in names) {
			string newName=Path.Combine(newFolder,name.Key);
			string oldName=Path.Combine(oldFolder,name.Key);
			string state;
			string links=string.Empty;

			if (name.Value) {
				// Folders are judged only by existing; comparing their contents is left to the
				// compare link, which opens this report again one level down.
				if (!Directory.Exists(newName)) state="only in the old folder";
				else if (!Directory.Exists(oldName)) state="only in the new folder";
				else {
					state="folder in both";
					links=PairLink("difffolder",newName,oldName,"compare");
				}
			} else {
				// In svnmode the old file is the base version, which may be null. A null or
				// missing old file gives "only in the new folder".
				if (sameFolder) oldName=BaseVersionLocator.GetBaseFilename(newName);

				if (oldName == null || !File.Exists(oldName)) state="only in the new folder";
				else if (!File.Exists(newName)) {
					state="only in the old folder";
					links=CopyLink(oldName,newName,"copy");
				} else if (File.ReadAllBytes(newName).SequenceEqual(File.ReadAllBytes(oldName))) state="equal";
				else {
					state="changed";
					links=PairLink("diff",newName,oldName,"diff")+" "+CopyLink(oldName,newName,"copy");
				}
			}
			output.WriteLine("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>",HttpUtility.HtmlEncode(name.Key),state,links);
		}
		output.WriteLine("</table></body></html>");
	}
}

}
