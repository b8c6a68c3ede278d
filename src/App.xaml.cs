/*
 * Reads the Silverlight start-up parameters into read-only properties that the pages later reach
 * through Application.Current, then shows MainPage. The target folder comes from the host's init
 * parameters first and falls back to the page query string. Username, Password, SecurityToken and
 * SecurityCookie come only from init parameters and stay null when absent. When no debugger is
 * attached, unhandled exceptions are marked handled and raised again as a JavaScript Error in the
 * hosting page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Browser;

namespace LorreRia
{
    public partial class App : Application
    {
        /// <summary>
        /// A null or whitespace value disables uploading in MainPage; otherwise Uploading appends
        /// file names to it to build each request URL.
        /// </summary>
        public string TargetFolder { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }
        public string SecurityToken { get; private set; }
        public string SecurityCookie { get; private set; }

        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;

            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            string targetFolder = null;
            // Init parameters win: the query string is read only when the host supplied no
            // TargetFolder at all.
            if (!e.InitParams.TryGetValue("TargetFolder", out targetFolder))
            {
                var query = HtmlPage.Document.QueryString;
                // Scheme, host and port must all match the hosting page, so a relative value such
                // as "uploads/" is dropped, and so is a folder on another host or port.
                Uri targetUri;
                // The query string may name a target folder on the hosting page's own server only.
                if (query.TryGetValue("TargetFolder", out targetFolder)
                    && !(Uri.TryCreate(targetFolder, UriKind.Absolute, out targetUri)
                        && Uri.Compare(targetUri, HtmlPage.Document.DocumentUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0))
                    targetFolder = null;
            }
            
            TargetFolder = targetFolder;

            string username = null;
            if (e.InitParams.TryGetValue("Username", out username))
                Username = username;
            string password = null;
            if (e.InitParams.TryGetValue("Password", out password))
                Password = password;
            string securityToken = null;
            if (e.InitParams.TryGetValue("SecurityToken", out securityToken))
                SecurityToken = securityToken;
            string securityCookie = null;
            if (e.InitParams.TryGetValue("SecurityCookie", out securityCookie))
                SecurityCookie = securityCookie;

            // Created last, because MainPage's constructor reads TargetFolder to decide whether to
            // enable its controls.
            this.RootVisual = new MainPage();
        }

        private void Application_Exit(object sender, EventArgs e)
        {

        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                // NOTE: This will allow the application to continue running after an exception has been thrown
                // but not handled. 
                e.Handled = true;
                // Reporting is queued on the dispatcher so it runs after this handler has
                // returned.
                Deployment.Current.Dispatcher.BeginInvoke(delegate { ReportErrorToDOM(e); });
            }
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Backslashes are doubled, double quotes become single quotes and every kind of
                // line break becomes \n, so the text can sit inside the double-quoted JavaScript
                // string built below.
                errorMsg = errorMsg.Replace("\\", "\\\\").Replace('"', '\'').Replace("\r\n", @"\n").Replace("\n", @"\n").Replace("\r", @"\n");

                // Any failure while evaluating the script is swallowed by the empty catch.
                System.Windows.Browser.HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
