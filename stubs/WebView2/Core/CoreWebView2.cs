// Stand-in for the WebView2 SDK's Microsoft.Web.WebView2.Core, with only the members that the
// launcher uses: the Edge runtime behind the real SDK does not run under Mono. It plays a browser
// plainly and runs no script. Navigate really fetches the address over HTTP(S) off the UI thread;
// what a page does is offered under "The page's side" below, each call raising its event on the UI
// thread as WebView2 does and finishing once a deferral, if one was taken, is completed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2ScriptDialogKind { Alert, Confirm, Prompt, Beforeunload }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2PrintDialogKind { Browser, System }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// BrowserVersionString and GetAvailableBrowserVersionString give this fixed text whatever
        /// folder is passed. WebView2 reports the version of the installed runtime instead.
        /// </summary>
        const string Version = "stand-in";
        public string BrowserVersionString { get { return Version; } }
        /// <summary>
        /// Does nothing in this stub, while WebView2 loads its loader DLL from this folder.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder) { return Version; }

        /// <summary>
        /// Only creates the user data folder and ignores browserExecutableFolder. Unlike WebView2,
        /// no browser process is started.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// Every setting here starts false and changes nothing about behaviour. In WebView2 all of
    /// these start true and take effect.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
    }

    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Completed = new TaskCompletionSource<bool>();
        public void Complete() { Completed.TrySetResult(true); }
    }

    /// <summary>Not in WebView2: the stand-in's base for event args whose handler may defer.</summary>
    public abstract class CoreWebView2DeferrableEventArgs : EventArgs
    {
        CoreWebView2Deferral deferral;
        public CoreWebView2Deferral GetDeferral() { return deferral = deferral ?? new CoreWebView2Deferral(); }
        internal Task Finished { get { return deferral == null ? Task.FromResult(true) : deferral.Completed.Task; } }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2ScriptDialogOpeningEventArgs : CoreWebView2DeferrableEventArgs
    {
        internal bool Accepted;
        public string Uri { get; internal set; }
        public CoreWebView2ScriptDialogKind Kind { get; internal set; }
        public string Message { get; internal set; }
        public string DefaultText { get; internal set; }
        public string ResultText { get; set; }
        public void Accept() { Accepted = true; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : CoreWebView2DeferrableEventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : CoreWebView2DeferrableEventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message;
        public string Source { get; internal set; }
        public string TryGetWebMessageAsString() { return Message; }
    }

    public class CoreWebView2DownloadStartingEventArgs : CoreWebView2DeferrableEventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        readonly SynchronizationContext ui;
        internal CoreWebView2DownloadOperation(SynchronizationContext ui) { this.ui = ui; }
        public long BytesReceived { get; private set; }
        public ulong? TotalBytesToReceive { get; private set; }
        public CoreWebView2DownloadState State { get; private set; }
        public event EventHandler<object> BytesReceivedChanged;
        public event EventHandler<object> StateChanged;

        /// <summary>Really fetches the address into path, raising the events on the UI thread.</summary>
        internal async Task Fetch(string uri, string path)
        {
            CoreWebView2DownloadState end = CoreWebView2DownloadState.Completed;
            try
            {
                using (WebResponse response = await WebRequest.Create(uri).GetResponseAsync())
                using (Stream input = response.GetResponseStream())
                using (Stream output = File.Create(path))
                {
                    byte[] buffer = new byte[65536];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read);
                        await CoreWebView2.OnUi(ui, delegate
                        {
                            if (response.ContentLength >= 0) TotalBytesToReceive = (ulong)response.ContentLength;
                            BytesReceived += read;
                            if (BytesReceivedChanged != null) BytesReceivedChanged(this, null);
                        });
                    }
                }
            }
            catch (Exception) { end = CoreWebView2DownloadState.Interrupted; }
            await CoreWebView2.OnUi(ui, delegate
            {
                State = end;
                if (StateChanged != null) StateChanged(this, null);
            });
        }
    }

    public class CoreWebView2
    {
        readonly SynchronizationContext ui;
        readonly List<string> postedMessages = new List<string>();
        readonly List<CoreWebView2PrintDialogKind> printRequests = new List<CoreWebView2PrintDialogKind>();

        internal CoreWebView2(SynchronizationContext ui)
        {
            this.ui = ui;
            Settings = new CoreWebView2Settings();
            Source = "about:blank";
            DocumentTitle = "";
        }

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs> ScriptDialogOpening;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<object> WindowCloseRequested;

        public void Navigate(string uri) { _ = Load(uri, false); }
        /// <summary>
        /// The JSON is only recorded for PostedMessages. It is not checked or delivered to any
        /// page, unlike WebView2.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) { lock (postedMessages) postedMessages.Add(webMessageAsJson); }
        /// <summary>
        /// Only recorded for PrintRequests, and no print dialog opens, unlike WebView2.
        /// </summary>
        public void ShowPrintUI(CoreWebView2PrintDialogKind printDialogKind) { lock (printRequests) printRequests.Add(printDialogKind); }

        // The page's side: what a page does, for whoever drives the stand-in.

        /// <summary>What the program sent to the page with PostWebMessageAsJson, in order.</summary>
        public string[] PostedMessages { get { lock (postedMessages) return postedMessages.ToArray(); } }
        /// <summary>Each ShowPrintUI call, in order.</summary>
        public CoreWebView2PrintDialogKind[] PrintRequests { get { lock (printRequests) return printRequests.ToArray(); } }

        /// <summary>The user follows a link, or a script navigates when userInitiated is false.</summary>
        public Task<CoreWebView2NavigationStartingEventArgs> FollowLink(string uri, bool userInitiated = true) { return Load(uri, userInitiated); }

        /// <summary>alert, confirm, prompt or beforeunload from the page, or from a frame at frameUri:
        /// the text the page gets back, null when rejected.</summary>
        public async Task<string> ShowScriptDialog(CoreWebView2ScriptDialogKind kind, string message, string defaultText, string frameUri = null)
        {
            // ScriptDialogOpening is raised whatever AreDefaultScriptDialogsEnabled holds.
            // WebView2 raises it only when that setting is false and otherwise shows its own
            // dialog.
            var args = await Raise(() => ScriptDialogOpening, new CoreWebView2ScriptDialogOpeningEventArgs { Uri = frameUri ?? Source, Kind = kind, Message = message, DefaultText = defaultText, ResultText = "" });
            return args.Accepted ? args.ResultText : null;
        }

        /// <summary>A permission request from the page, or from a frame at frameUri.</summary>
        public Task<CoreWebView2PermissionRequestedEventArgs> RequestPermission(CoreWebView2PermissionKind kind, bool userInitiated, string frameUri = null)
        {
            return Raise(() => PermissionRequested, new CoreWebView2PermissionRequestedEventArgs { Uri = frameUri ?? Source, PermissionKind = kind, IsUserInitiated = userInitiated, SavesInProfile = true });
        }

        /// <summary>window.open: the new window, if a handler sets one, then loads the address.</summary>
        public async Task<CoreWebView2NewWindowRequestedEventArgs> OpenWindow(string uri, bool userInitiated)
        {
            var args = await Raise(() => NewWindowRequested, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri, IsUserInitiated = userInitiated });
            if (args.NewWindow != null) await args.NewWindow.Load(uri, false);
            return args;
        }

        /// <summary>window.close.</summary>
        public Task CloseWindow() { return Raise(() => WindowCloseRequested, new object()); }

        /// <summary>chrome.webview.postMessage of a string.</summary>
        public Task PostMessage(string message)
        {
            return Raise(() => WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, Message = message });
        }

        /// <summary>A download of the address; finishes once it is cancelled, completed or interrupted.</summary>
        public async Task<CoreWebView2DownloadStartingEventArgs> Download(string uri)
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", Path.GetFileName(new Uri(uri).LocalPath));
            var args = await Raise(() => DownloadStarting, new CoreWebView2DownloadStartingEventArgs { DownloadOperation = new CoreWebView2DownloadOperation(ui), ResultFilePath = file });
            if (!args.Cancel) await Task.Run(() => args.DownloadOperation.Fetch(uri, args.ResultFilePath));
            return args;
        }

        async Task<CoreWebView2NavigationStartingEventArgs> Load(string uri, bool userInitiated)
        {
            var starting = await Raise(() => NavigationStarting, new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = userInitiated });
            if (starting.Cancel) return starting;
            string page = null;
            if (uri != "about:blank")
            {
                try { page = await Task.Run(() => Fetch(uri)); }
                catch (Exception) { }
            }
            await Raise(() => NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = page != null || uri == "about:blank" }, delegate
            {
                Source = uri;
                // DocumentTitle is the first title tag matched in the fetched text, HTML-decoded.
                // A failed fetch or about:blank leaves it empty, rather than reading it from a
                // rendered document.
                Match title = Regex.Match(page ?? "", "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                DocumentTitle = WebUtility.HtmlDecode(title.Groups[1].Value.Trim());
            });
            return starting;
        }

        static string Fetch(string uri)
        {
            // GetResponse throws for an answer outside 2xx, so a returned page is a success.
            using (WebResponse response = WebRequest.Create(uri).GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        async Task<T> Raise<T>(Func<EventHandler<T>> handler, T args, Action before = null) where T : class
        {
            await OnUi(ui, delegate
            {
                if (before != null) before();
                EventHandler<T> raised = handler();
                if (raised != null) raised(this, args);
            });
            var deferrable = args as CoreWebView2DeferrableEventArgs;
            if (deferrable != null) await deferrable.Finished;
            return args;
        }

        internal static Task OnUi(SynchronizationContext ui, Action action)
        {
            var done = new TaskCompletionSource<bool>();
            ui.Post(delegate
            {
                try { action(); done.SetResult(true); }
                catch (Exception failure) { done.SetException(failure); }
            }, null);
            return done.Task;
        }
    }
}
