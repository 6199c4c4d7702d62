using System;
using System.IO;
using System.Web;
using System.Collections.Generic;

namespace WebReports8 {
	/// <summary>
	/// Named options, regardless of case, kept in a plain text file beside the solution file.
	/// With the arguments "name value" the report sets that option before it lists them all.
	/// </summary>
public class Options:Report {

	private static SortedDictionary<string,string> options=Defaults();

	private static SortedDictionary<string,string> Defaults() {
		SortedDictionary<string,string> defaults=new SortedDictionary<string,string>(StringComparer.OrdinalIgnoreCase);
		defaults["svnmode"]="false";
		defaults["baseversionfolder"]=string.Empty;
		return defaults;
	}

	public static bool GetBoolOption(string name) {
		return string.Equals(GetTextOption(name),"true",StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Null for an option that is not defined.
	/// </summary>
	public static string GetTextOption(string name) {
		string value;
		return options.TryGetValue(name,out value) ? value : null;
	}

	/// <summary>
	/// Defines the option and stores the value; an empty value keeps the one stored already.
	/// </summary>
	public static void DefineTextOption(string name,string value) {
		if (value.Length > 0 || !options.ContainsKey(name)) options[name]=value;
	}

	/// <summary>
	/// "name.sln" keeps its options in "name.webreports"; null when no solution is open.
	/// </summary>
	private static string OptionsFile(EnvDTE._DTE applicationObject) {
		string solution=applicationObject.Solution.FullName;
		if (solution.Length == 0) return null;
		return Path.ChangeExtension(solution,".webreports");
	}

	public static void LoadOptions(EnvDTE._DTE applicationObject) {
		string file=OptionsFile(applicationObject);
		if (file == null) return;

		options=Defaults();
		if (!File.Exists(file)) return;
		foreach (string line in File.ReadAllLines(file)) {
			int eq=line.IndexOf('=');
			if (eq > 0) options[line.Substring(0,eq)]=line.Substring(eq+1);
		}
	}

	public static void SaveOptions(EnvDTE._DTE applicationObject) {
		string file=OptionsFile(applicationObject);
		if (file == null) return;

		List<string> lines=new List<string>();
		foreach (KeyValuePair<string,string> option in options) lines.Add(option.Key+"="+option.Value);
		File.WriteAllLines(file,lines);
	}

	public override void Render(EnvDTE._DTE applicationObject,StringWriter output,params string[] args) {
		if (args.Length > 1) options[args[0]]=args[1];

		output.WriteLine("<html><body style='FONT-FAMILY: Arial,Verdana; FONT-SIZE: 9pt;'>");
		output.WriteLine("<h3>Options</h3><table border='1'><tr><th>Option</th><th>Value</th></tr>");
		foreach (KeyValuePair<string,string> option in options)
			output.WriteLine("<tr><td>"+HttpUtility.HtmlEncode(option.Key)+"</td><td>"+HttpUtility.HtmlEncode(option.Value)+"</td></tr>");
		output.WriteLine("</table></body></html>");
	}
}

}
