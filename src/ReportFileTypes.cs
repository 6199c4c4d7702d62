/*
 * Counts the files below a folder by their lower-cased extension. It then writes a table, most
 * used first, followed by an SVG pie of the same numbers. Found adds each file it receives to
 * counts, and Render reads counts after Walk. Counts is never cleared, so rendering again on the
 * same object adds to the earlier totals.
 */
using System;
using System.IO;
using System.Web;
using System.Collections.Generic;

namespace WebReports8 {
	/// <summary>
	/// Counts the files of each extension below a folder, walked as ReportOldest walks it.
	/// </summary>
public class ReportFileTypes:ReportOldest {

	private const string NOEXTENSION="(no extension)";

	private Dictionary<string,int> counts=new Dictionary<string,int>();

	protected override void Found(string aFile) {
		string ext=Path.GetExtension(aFile).ToLower();
		if (ext.Length == 0) ext=NOEXTENSION;

		int count;
		// For a new extension TryGetValue leaves count at 0, so its first file stores 1.
		counts.TryGetValue(ext,out count);
		counts[ext]=count+1;
	}

	public override void Render(EnvDTE._DTE applicationObject,StringWriter output,params string[] args) {
		Walk(args[0]);

		// most used first
		List<KeyValuePair<string,int>> types=new List<KeyValuePair<string,int>>(counts);
		types.Sort(delegate(KeyValuePair<string,int> a,KeyValuePair<string,int> b) {
			// Higher counts come first, and ties go by ordinal name. For example, .txt 7, .cs 3
			// and .xml 3 sort as .txt, .cs, .xml.
			return a.Value != b.Value ? b.Value.CompareTo(a.Value) : string.CompareOrdinal(a.Key,b.Key);
		});

		double[] data=new double[types.Count];
		string[] legend=new string[types.Count];

		output.WriteLine("<html xmlns:svg='http://www.w3.org/2000/svg'><body style='FONT-FAMILY: Arial,Verdana; FONT-SIZE: 9pt;'>");
		output.WriteLine("<a href='dte:back'>back</a> <a href='dte:reload'>reload</a>");
		output.WriteLine("<h3>File types in {0}</h3>",HttpUtility.HtmlEncode(args[0]));
		output.WriteLine("<table><tr><th>Extension</th><th>Files</th></tr>");
		for (int i=0; i < types.Count; i++) {
			data[i]=types[i].Value;
			// The legend is HTML-encoded once, and the same text serves both the table row and the
			// pie.
			legend[i]=HttpUtility.HtmlEncode(types[i].Key);
			output.WriteLine("<tr><td>{0}</td><td>{1}</td></tr>",legend[i],data[i]);
		}
		output.WriteLine("</table>");
		output.Write(svgPie.RenderPie(data,legend));
		output.WriteLine("</body></html>");
	}
}

}
