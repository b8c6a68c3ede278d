// Stand-in for Silverlight's System.Windows.Browser: the hosting page's address, query string and script window.
using System;
using System.Collections.Generic;

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlDocument Document { get; } = new HtmlDocument();
        public static HtmlWindow Window { get; } = new HtmlWindow();
    }

    public class HtmlDocument
    {
        public Uri DocumentUri { get; internal set; }
        public IDictionary<string, string> QueryString { get; internal set; } = new Dictionary<string, string>();
    }

    public class HtmlWindow
    {
        // The page's console shows what the script does; here that is standard error.
        public object Eval(string code)
        {
            Console.Error.WriteLine("page: " + code);
            return null;
        }
    }
}
