using System;
using System.IO;
using System.Web;
using System.Xml;
using System.Xml.Xsl;

namespace WebReports8 {
	/// <summary>
	/// Transforms an XML file (second argument) with an XSLT (first argument). With a third argument
	/// "html" the result is shown as the page, else its source is shown.
	/// </summary>
public class ReportXSLT:Report {

	public override int Arguments {
		get { return 2; }
	}

	/// <summary>
	/// Points the error at its place, for the "Goto Error" link of the error page.
	/// </summary>
	private static void Locate(Exception ex,string aFile,int line,int pos) {
		ex.HelpLink="dte:file?file="+HttpUtility.UrlEncode(aFile)+"&line="+line+"&pos="+pos;
	}

	public override void Render(EnvDTE._DTE applicationObject,StringWriter output,params string[] args) {
		string xslt=args[0];
		string xml=args[1];
		bool html=args.Length > 2 && args[2].ToLower() == "html";

		XslCompiledTransform transform=new XslCompiledTransform();
		StringWriter result=new StringWriter();
		try {
			// Mono loses the place of an XSLT that is not well-formed, so it is read as XML first.
			using (XmlReader reader=XmlReader.Create(xslt)) while (reader.Read()) { }
			transform.Load(xslt);
		} catch (XsltException ex) {
			Locate(ex,xslt,ex.LineNumber,ex.LinePosition);
			throw;
		} catch (XmlException ex) {
			Locate(ex,xslt,ex.LineNumber,ex.LinePosition);
			throw;
		}
		try {
			transform.Transform(xml,null,result);
		} catch (XmlException ex) {
			Locate(ex,xml,ex.LineNumber,ex.LinePosition);
			throw;
		}

		string link="<a href='dte:transform?xslt="+HttpUtility.UrlEncode(xslt)+"&xml="+HttpUtility.UrlEncode(xml)+"&html="+(html ? "false'>show the source" : "true'>show as page")+"</a>";
		if (html) {
			output.Write(link);
			output.Write(result.ToString());
		} else {
			output.WriteLine("<html><body style='FONT-FAMILY: Arial,Verdana; FONT-SIZE: 9pt;'>"+link);
			output.WriteLine("<pre>"+HttpUtility.HtmlEncode(result.ToString())+"</pre></body></html>");
		}
	}
}

}
