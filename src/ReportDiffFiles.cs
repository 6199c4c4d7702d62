using System;
using System.IO;
using System.Web;
using System.Collections.Generic;
using System.Collections.Specialized;
using DiffPlex;
using DiffPlex.Model;

namespace WebReports8 {
	/// <summary>
	/// The line differences of a new file (first argument) to an old one (second argument); with one
	/// file given, the old one is its base version.
	/// </summary>
public class ReportDiffFiles:Report {

	public override int Arguments {
		get { return 2; }
	}

	public override string AutoArgument(EnvDTE._DTE applicationObject,StringCollection cmdArgs) {
		if (cmdArgs.Count != 1) return null;
		return BaseVersionLocator.GetBaseFilename(cmdArgs[0]);
	}

	protected static DiffResult Diff(string newFile,string oldFile) {
		return Differ.Instance.CreateLineDiffs(string.Join("\n",File.ReadAllLines(oldFile)),string.Join("\n",File.ReadAllLines(newFile)),false);
	}

	protected static string FileLink(string aFile) {
		return "<a href='dte:file?file="+HttpUtility.UrlEncode(aFile)+"'>"+HttpUtility.HtmlEncode(aFile)+"</a>";
	}

	/// <summary>
	/// A link that copies the old version over the new one.
	/// </summary>
	protected static string CopyLink(string oldFile,string newFile,string text) {
		return "<a href='dte:copy?src="+HttpUtility.UrlEncode(oldFile)+"&dest="+HttpUtility.UrlEncode(newFile)+"'>"+text+"</a>";
	}

	public override void Render(EnvDTE._DTE applicationObject,StringWriter output,params string[] args) {
		string newFile=args[0];
		string oldFile=args[1];
		DiffResult diff=Diff(newFile,oldFile);

		output.WriteLine("<html><head><style>td.ins {background-color: #CCFFCC;} td.del {background-color: #FFCCCC;}</style></head>");
		output.WriteLine("<body style='FONT-FAMILY: Arial,Verdana; FONT-SIZE: 9pt;'><a href='dte:back'>back</a> <a href='dte:reload'>reload</a>");
		output.WriteLine("<h3>{0} compared to {1}</h3>",FileLink(newFile),FileLink(oldFile));
		output.WriteLine("<p>{0}</p><table>",CopyLink(oldFile,newFile,"copy the old version over the new one"));

		// a: line in the old file, b: line in the new file
		int a=0;
		int b=0;
		foreach (DiffBlock block in diff.DiffBlocks) {
			for (; b < block.InsertStartB; a++,b++) BackupFile.WriteDiffLine(output,b,a,null,diff.PiecesNew[b]);
			for (int i=0; i < block.DeleteCountA; i++,a++) BackupFile.WriteDiffLine(output,-1,a,"del",diff.PiecesOld[a]);
			for (int i=0; i < block.InsertCountB; i++,b++) BackupFile.WriteDiffLine(output,b,-1,"ins",diff.PiecesNew[b]);
		}
		for (; b < diff.PiecesNew.Count; a++,b++) BackupFile.WriteDiffLine(output,b,a,null,diff.PiecesNew[b]);

		output.WriteLine("</table></body></html>");
	}
}

	/// <summary>
	/// The same two files as a unified patch with three lines of context.
	/// </summary>
public class MakePatchFile:ReportDiffFiles {

	private const int CONTEXT=3;

	/// <summary>
	/// A hunk's range as diff -u writes it: a single line is just its number, and an empty range
	/// names the line before it.
	/// </summary>
	private static string Range(int start,int count) {
		if (count == 1) return (start+1).ToString();
		return (count == 0 ? start : start+1)+","+count;
	}

	public override void Render(EnvDTE._DTE applicationObject,StringWriter output,params string[] args) {
		string newFile=args[0];
		string oldFile=args[1];
		DiffResult diff=Diff(newFile,oldFile);
		IList<DiffBlock> blocks=diff.DiffBlocks;

		StringWriter patch=new StringWriter();
		patch.WriteLine("--- "+oldFile);
		patch.WriteLine("+++ "+newFile);

		for (int i=0; i < blocks.Count; ) {
			// blocks with no more than two contexts between them share a hunk
			int j=i;
			while (j+1 < blocks.Count && blocks[j+1].DeleteStartA-blocks[j].DeleteStartA-blocks[j].DeleteCountA <= 2*CONTEXT) j++;

			int a=Math.Max(0,blocks[i].DeleteStartA-CONTEXT);
			int b=blocks[i].InsertStartB-(blocks[i].DeleteStartA-a);
			int lastA=blocks[j].DeleteStartA+blocks[j].DeleteCountA;
			int endA=Math.Min(diff.PiecesOld.Count,lastA+CONTEXT);
			int endB=blocks[j].InsertStartB+blocks[j].InsertCountB+endA-lastA;
			patch.WriteLine("@@ -{0} +{1} @@",Range(a,endA-a),Range(b,endB-b));

			for (; i <= j; i++) {
				for (; a < blocks[i].DeleteStartA; a++) patch.WriteLine(" "+diff.PiecesOld[a]);
				for (int k=0; k < blocks[i].DeleteCountA; k++,a++) patch.WriteLine("-"+diff.PiecesOld[a]);
				for (int k=0; k < blocks[i].InsertCountB; k++) patch.WriteLine("+"+diff.PiecesNew[blocks[i].InsertStartB+k]);
			}
			for (; a < endA; a++) patch.WriteLine(" "+diff.PiecesOld[a]);
		}

		output.WriteLine("<html><body><a href='dte:back'>back</a> <a href='dte:reload'>reload</a>");
		output.Write("<pre>"+HttpUtility.HtmlEncode(patch.ToString())+"</pre>");
		output.WriteLine("</body></html>");
	}
}

}
