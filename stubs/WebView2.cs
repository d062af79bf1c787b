// Stand-in for the Edge WebView2 runtime, compiled instead of the Microsoft.Web.WebView2 package when
// the build is not on Windows. It is no browser: it fetches each address over HTTP, raises the
// navigation events the host listens to, and shows the address and the document's text. It runs no
// script, so no page messages, popups, permission requests or window.close ever arrive.
#pragma warning disable 67, 649
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox page = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };

        public WebView2() { Controls.Add(page); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment, text => page.Text = text);
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown, Timeout, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect,
        HostNameNotResolved, ServerUnreachable, OperationCanceled,
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        /// <summary>
        /// Always gives this fixed text in the stub. WebView2 gives the installed runtime's version
        /// and throws WebView2RuntimeNotFoundException when no runtime is installed, which this
        /// stub never does.
        /// </summary>
        public static string GetAvailableBrowserVersionString() { return "stand-in (no browser engine)"; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// All three settings start false in this stub, while WebView2 starts each of them true.
        /// </summary>
        public bool IsWebMessageEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2Deferral
    {
        public void Complete() { }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public ulong NavigationId { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        public bool IsNewDocument { get; internal set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public ulong NavigationId { get; internal set; }
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        internal string WebMessage;
        public string TryGetWebMessageAsString() { return WebMessage; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(); }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        private static long lastId;
        private readonly Action<string> show;
        private CancellationTokenSource inFlight;

        internal CoreWebView2(CoreWebView2Environment environment, Action<string> show)
        {
            Environment = environment;
            this.show = show;
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<object> WindowCloseRequested;

        public void Navigate(string uri)
        {
            Stop();
            inFlight = new CancellationTokenSource();
            Load(uri, (ulong)Interlocked.Increment(ref lastId), inFlight.Token);
        }

        public void Stop()
        {
            if (inFlight != null) inFlight.Cancel();
        }

        /// <summary>
        /// Runs nothing and always yields the JSON text null. WebView2 runs the script in the page
        /// and yields its result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }

        /// <summary>
        /// Registers nothing and yields an empty id. WebView2 yields an id naming the added script.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { return Task.FromResult(""); }

        /// <summary>
        /// Drops the message, while WebView2 delivers it to the page's message listeners.
        /// </summary>
        public void PostWebMessageAsString(string webMessageAsString) { }

        private async void Load(string uri, ulong id, CancellationToken cancel)
        {
            // Events come later on the caller's (UI) thread, as a browser raises them.
            await Task.Yield();
            var status = CoreWebView2WebErrorStatus.Unknown;
            var code = 0;
            try
            {
                while (true)
                {
                    var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, NavigationId = id };
                    if (NavigationStarting != null) NavigationStarting(this, starting);
                    if (starting.Cancel || cancel.IsCancellationRequested) { status = CoreWebView2WebErrorStatus.OperationCanceled; break; }
                    if (uri == "about:blank") { Show(uri, ""); code = 200; break; }
                    using (var response = await client.GetAsync(uri, cancel))
                    {
                        code = (int)response.StatusCode;
                        if (response.Headers.Location != null && code >= 300 && code < 400)
                        {
                            uri = new Uri(new Uri(uri), response.Headers.Location).AbsoluteUri;
                            continue;
                        }
                        var text = await response.Content.ReadAsStringAsync();
                        if (cancel.IsCancellationRequested) { status = CoreWebView2WebErrorStatus.OperationCanceled; break; }
                        Show(uri, text);
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                status = cancel.IsCancellationRequested ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.Timeout;
            }
            catch (HttpRequestException error)
            {
                var network = error.InnerException as WebException;
                var failure = network == null ? WebExceptionStatus.UnknownError : network.Status;
                status = failure == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect
                    : failure == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved
                    : failure == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout
                    : CoreWebView2WebErrorStatus.Unknown;
            }
            var success = code >= 200 && code < 300 && status == CoreWebView2WebErrorStatus.Unknown;
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs {
                NavigationId = id, IsSuccess = success, HttpStatusCode = code, WebErrorStatus = status,
            });
        }

        private void Show(string uri, string text)
        {
            Source = uri;
            if (SourceChanged != null) SourceChanged(this, new CoreWebView2SourceChangedEventArgs { IsNewDocument = true });
            show(uri + "\r\n\r\n" + text);
        }
    }
}
