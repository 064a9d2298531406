// Stand-in for the Microsoft Edge WebView2 runtime's Core API, for systems that have no WebView2
// runtime. It renders nothing and runs no script: the open document's side of the web messages is
// this process's standard input and output, one JSON message a line. Only the types and members
// that the workbench uses are here, under the WebView2 package's names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2
    {
        static readonly TextWriter Output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        readonly Action<Action> post;
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string document;
        Thread reader;

        // post runs an action on the UI thread of the control that hosts this view.
        internal CoreWebView2(Action<Action> post)
        {
            this.post = post;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        // Frames, new windows and permissions come only from script, which this stand-in never runs.
#pragma warning disable 67
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore 67
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = folderPath;
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (Output) Output.WriteLine(webMessageAsJson);
        }

        /// <summary>
        /// Opens the document at uri from its mapped folder, unless a NavigationStarting handler
        /// cancels it; returns false then. From the first document on, each line of standard input
        /// is a message that the open document posts.
        /// </summary>
        internal bool Navigate(Uri uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri.ToString());
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) return false;
            string folder;
            if (!folders.TryGetValue(uri.Host, out folder)) throw new InvalidOperationException("No folder is mapped to " + uri.Host);
            string file = Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')));
            if (!File.Exists(file)) throw new FileNotFoundException("The document was not found: " + uri, file);
            document = uri.ToString();
            if (reader == null)
            {
                reader = new Thread(Read) { IsBackground = true };
                reader.Start();
            }
            return true;
        }

        void Read()
        {
            using (var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)))
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    string json = line;
                    post(() => { if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(document, json)); });
                }
            }
        }
    }
}
