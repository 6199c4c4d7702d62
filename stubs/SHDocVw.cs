// Stands in for Internet Explorer's browser control (SHDocVw) and its document (mshtml) inside a
// Visual Studio tool window; neither can run here. The document only keeps the HTML written to it.
using System.Text;

namespace SHDocVw
{
    public delegate void DWebBrowserEvents2_BeforeNavigate2EventHandler(object pDisp, ref object URL, ref object Flags,
        ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel);

    public class WebBrowser
    {
        public event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;

        public object Document { get; } = new mshtml.HTMLDocumentClass();

        public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
        {
            object url = URL;
            bool cancel = false;
            if (BeforeNavigate2 != null) BeforeNavigate2(this, ref url, ref Flags, ref TargetFrameName, ref PostData, ref Headers, ref cancel);
        }
    }
}

namespace mshtml
{
    public interface IHTMLDocument2
    {
        void write(params object[] psarray);
        void close();
    }

    public interface IHTMLDocument3
    {
        IHTMLElement documentElement { get; }
    }

    public interface IHTMLElement { }

    public interface IHTMLElement2
    {
        int scrollTop { get; set; }
    }

    public class HTMLDocumentClass : IHTMLDocument2, IHTMLDocument3, IHTMLElement, IHTMLElement2
    {
        private readonly StringBuilder page = new StringBuilder();
        private bool closed;

        /// <summary>Set by each write; the host clears it once it has shown the page.</summary>
        public bool Changed;

        public string Html { get { return page.ToString(); } }

        public void write(params object[] psarray)
        {
            if (closed) page.Length = 0;
            closed = false;
            foreach (object s in psarray) page.Append(s);
            Changed = true;
        }

        public void close() { closed = true; }

        public IHTMLElement documentElement { get { return this; } }

        public int scrollTop { get; set; }
    }
}
