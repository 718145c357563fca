// Stand-in for WebView2's Microsoft.Web.WebView2.Core off Windows, where Microsoft's runtime does not
// exist: only the members that src/ calls, handed on to Debian's Chromium over the Chrome DevTools
// Protocol. The environment starts one headless Chromium and speaks to it through one WebSocket;
// each control is a page target of it. Events are raised on the control's UI thread. It is no
// renderer of its own.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    /// <summary>
    /// Only the two kinds raised here are defined; WebView2 also reports kinds such as an
    /// unresponsive render process and failed frame or utility processes.
    /// </summary>
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0, Timeout = 7, ConnectionAborted = 9, ConnectionReset = 10, CannotConnect = 12,
        HostNameNotResolved = 13, OperationCanceled = 14
    }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
        /// <summary>
        /// Kept but never read: Chromium is given no such setting, whereas WebView2 uses this flag
        /// to decide whether other processes may share the user data folder.
        /// </summary>
        public bool ExclusiveUserDataFolderAccess { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly Process browser = new Process();
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly object sendLock = new object();
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> calls =
            new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        internal readonly ConcurrentDictionary<string, CoreWebView2> Views = new ConcurrentDictionary<string, CoreWebView2>();
        private int lastCall;

        public string BrowserVersionString { get; private set; }
        internal string UserAgent { get; private set; }

        /// <summary>
        /// Here browserExecutableFolder must hold a program named chromium, where WebView2 expects
        /// a fixed-version runtime folder. A single headless Chromium is started in place of the
        /// runtime, and creation fails if it does not report its DevTools address within 30
        /// seconds.
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            var environment = new CoreWebView2Environment();
            await environment.Start(browserExecutableFolder, userDataFolder, options ?? new CoreWebView2EnvironmentOptions());
            return environment;
        }

        private async Task Start(string folder, string data, CoreWebView2EnvironmentOptions options)
        {
            data = Path.GetFullPath(data ?? Application.ExecutablePath + ".WebView2");
            Directory.CreateDirectory(data);
            // Chromium ends with this process, however it ends: a shell waits for the end of the input
            // that this process holds open, then stops it.
            browser.StartInfo = new ProcessStartInfo("/bin/sh", "-c '\"$0\" \"$@\" & read line; kill $!' "
                + (folder == null ? "chromium" : Path.Combine(folder, "chromium"))
                + " --headless --remote-debugging-port=0 --user-data-dir=\"" + data + "\""
                + (Environment.UserName == "root" ? " --no-sandbox" : "")
                + " --disable-background-networking --disable-component-update --disable-sync --no-first-run --disable-gpu"
                // One renderer for all frames of a page, no back-forward cache (a restored page fires no load),
                // popups for NewWindowRequested to decide, and the window size that zoom scales.
                + " --disable-site-isolation-trials --disable-features=BackForwardCache --disable-popup-blocking --window-size=800,600 "
                + options.AdditionalBrowserArguments + " "
                + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") + " about:blank")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            browser.ErrorDataReceived += (s, e) =>
            {
                var match = Regex.Match(e.Data ?? "", @"DevTools listening on (ws://\S+)");
                if (match.Success) listening.TrySetResult(match.Groups[1].Value);
                if (e.Data == null) listening.TrySetException(new InvalidOperationException("Chromium exited before it listened"));
            };
            browser.OutputDataReceived += (s, e) => { };
            browser.Start();
            browser.BeginErrorReadLine();
            browser.BeginOutputReadLine();
            if (await Task.WhenAny(listening.Task, Task.Delay(30000)) != listening.Task)
                throw new TimeoutException("Chromium did not start");
            socket.Options.Proxy = null;
            await socket.ConnectAsync(new Uri(await listening.Task), CancellationToken.None);
            new Thread(Receive) { IsBackground = true }.Start();
            var version = await Call("Browser.getVersion", "{}", null);
            BrowserVersionString = ((string)version["product"]).Split('/')[1];
            UserAgent = (string)version["userAgent"];
            await Call("Target.setDiscoverTargets", "{\"discover\":true}", null);
        }

        // Sends one DevTools command; parameters are JSON text, passed on as they are.
        internal Task<Dictionary<string, object>> Call(string method, string parameters, string session)
        {
            int id = Interlocked.Increment(ref lastCall);
            var call = calls[id] = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            var message = Encoding.UTF8.GetBytes("{\"id\":" + id + ",\"method\":" + Json.Serialize(method)
                + (session == null ? "" : ",\"sessionId\":" + Json.Serialize(session)) + ",\"params\":" + parameters + "}");
            try
            {
                lock (sendLock)
                    socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Text, true, CancellationToken.None)
                        .GetAwaiter().GetResult();
            }
            catch (Exception error)
            {
                calls.TryRemove(id, out call);
                call.TrySetException(error);
            }
            return call.Task;
        }

        private void Receive()
        {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var part = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    var value = (Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    Dispatch(value);
                }
            }
            catch (Exception) { }
            foreach (var call in calls.Values) call.TrySetException(new InvalidOperationException("The browser process exited"));
            foreach (var view in Views.Values) view.Post("Browser.exited", null);
        }

        private void Dispatch(Dictionary<string, object> value)
        {
            object id, session;
            TaskCompletionSource<Dictionary<string, object>> call;
            if (value.TryGetValue("id", out id))
            {
                if (!calls.TryRemove(Convert.ToInt32(id), out call)) return;
                if (value.ContainsKey("error"))
                    call.TrySetException(new InvalidOperationException((string)Field(value, "error")["message"]));
                else call.TrySetResult(Field(value, "result"));
                return;
            }
            var method = (string)value["method"];
            var parameters = Field(value, "params");
            CoreWebView2 view;
            if (value.TryGetValue("sessionId", out session))
            {
                if (Views.TryGetValue((string)session, out view)) view.Receive(method, parameters);
            }
            else if (method == "Target.targetCreated")
            {
                // A popup: a new page whose opener is one of the views.
                var info = Field(parameters, "targetInfo");
                foreach (var opener in Views.Values)
                    if (info.ContainsKey("openerId") && (string)info["openerId"] == opener.TargetId)
                        opener.Post("Target.popup", info);
            }
        }

        internal static Dictionary<string, object> Field(Dictionary<string, object> value, string key)
        {
            object field;
            return value != null && value.TryGetValue(key, out field) ? field as Dictionary<string, object> : null;
        }
    }

    public class CoreWebView2
    {
        private static readonly JavaScriptSerializer Json = CoreWebView2Environment.Json;
        private readonly CoreWebView2Environment environment;
        private readonly Control control;
        private readonly Dictionary<string, CoreWebView2Frame> frames = new Dictionary<string, CoreWebView2Frame>();
        private readonly Dictionary<string, int> contexts = new Dictionary<string, int>();
        private readonly HashSet<string> documents = new HashSet<string>();
        private readonly Dictionary<string, TaskCompletionSource<bool>> bodies = new Dictionary<string, TaskCompletionSource<bool>>();
        private readonly Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver> receivers =
            new Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver>();
        private string session;
        private ulong navigation;
        private CoreWebView2WebErrorStatus? failure;
        private int historyIndex;
        private object[] history = new object[0];
        private string popupUrl, popupTarget;

        internal string TargetId { get; private set; }
        internal string Source { get; private set; }

        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2CookieManager CookieManager { get; private set; }

        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2FrameCreatedEventArgs> FrameCreated;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;

        internal CoreWebView2(CoreWebView2Environment environment, Control control)
        {
            this.environment = environment;
            this.control = control;
            Settings = new CoreWebView2Settings { UserAgent = environment.UserAgent };
            CookieManager = new CoreWebView2CookieManager(this);
        }

        internal async Task Attach(string target)
        {
            var attached = await environment.Call("Target.attachToTarget", Json.Serialize(new { targetId = target, flatten = true }), null);
            TargetId = target;
            session = (string)attached["sessionId"];
            environment.Views[session] = this;
            foreach (var domain in new[] { "Page", "Runtime", "Network" }) await Call(domain + ".enable", "{}");
            // Main-frame documents wait for NavigationStarting, which may cancel them.
            await Call("Fetch.enable", "{\"patterns\":[{\"resourceType\":\"Document\"}]}");
            var tree = await Call("Page.getFrameTree", "{}");
            Source = (string)CoreWebView2Environment.Field(CoreWebView2Environment.Field(tree, "frameTree"), "frame")["url"];
        }

        // A popup's page moves into this view, whose own page is closed.
        internal async Task Adopt(string target)
        {
            string old = TargetId;
            CoreWebView2 gone;
            environment.Views.TryRemove(session, out gone);
            frames.Clear();
            contexts.Clear();
            await Attach(target);
            CloseTarget(old);
        }

        internal void Close()
        {
            CoreWebView2 gone;
            environment.Views.TryRemove(session, out gone);
            CloseTarget(TargetId);
        }

        internal Task<Dictionary<string, object>> Call(string method, string parameters)
        {
            return environment.Call(method, parameters, session);
        }

        // A command whose answer nobody waits for.
        private void Fire(string method, object parameters)
        {
            environment.Call(method, Json.Serialize(parameters), session).ContinueWith(t => t.Exception);
        }

        private void CloseTarget(string target)
        {
            environment.Call("Target.closeTarget", Json.Serialize(new { targetId = target }), null).ContinueWith(t => t.Exception);
        }

        // Runs on the socket's thread: events go to the control's thread, in order.
        internal void Receive(string method, Dictionary<string, object> parameters)
        {
            if (method == "Fetch.requestPaused" && (string)parameters["frameId"] != TargetId) Continue(parameters);
            else Post(method, parameters);
        }

        private void Continue(Dictionary<string, object> paused)
        {
            Fire("Fetch.continueRequest", new { requestId = paused["requestId"] });
        }

        internal void Post(string method, Dictionary<string, object> parameters)
        {
            try { control.BeginInvoke((Action)(() => Handle(method, parameters))); }
            catch (Exception)
            {
                if (method == "Fetch.requestPaused") Continue(parameters);
            }
        }

        private void Handle(string method, Dictionary<string, object> p)
        {
            CoreWebView2DevToolsProtocolEventReceiver receiver;
            if (receivers.TryGetValue(method, out receiver)) receiver.Raise(Json.Serialize(p));
            var frame = CoreWebView2Environment.Field(p, "frame");
            switch (method)
            {
            case "Fetch.requestPaused":
                var url = (string)CoreWebView2Environment.Field(p, "request")["url"];
                if (Starting(url)) Continue(p);
                else Fire("Fetch.failRequest", new { requestId = p["requestId"], errorReason = "Aborted" });
                break;
            case "Page.frameNavigated":
                // An error page keeps the address that failed.
                if (!frame.ContainsKey("parentId"))
                    Navigated(frame.ContainsKey("unreachableUrl") ? (string)frame["unreachableUrl"]
                        : (string)frame["url"] + (frame.ContainsKey("urlFragment") ? frame["urlFragment"] : ""));
                break;
            case "Page.navigatedWithinDocument":
                if ((string)p["frameId"] == TargetId) Navigated((string)p["url"]);
                break;
            case "Page.loadEventFired":
                // Completed once the history is read, so CanGoBack already counts this page.
                var status = failure;
                failure = null;
                ReadHistory().ContinueWith(t => Completed(status == null, status ?? CoreWebView2WebErrorStatus.Unknown),
                    TaskScheduler.FromCurrentSynchronizationContext());
                break;
            case "Page.frameAttached":
                var child = frames[(string)p["frameId"]] = new CoreWebView2Frame(this, (string)p["frameId"]);
                CoreWebView2Frame parent;
                var created = new CoreWebView2FrameCreatedEventArgs { Frame = child };
                if (frames.TryGetValue((string)p["parentFrameId"], out parent)) parent.RaiseFrameCreated(created);
                else if (FrameCreated != null) FrameCreated(this, created);
                break;
            case "Page.frameDetached":
                CoreWebView2Frame detached;
                if (frames.TryGetValue((string)p["frameId"], out detached) && frames.Remove(detached.Id)) detached.RaiseDestroyed();
                break;
            case "Page.windowOpen":
                popupUrl = (string)p["url"];
                Popup();
                break;
            case "Target.popup":
                popupTarget = (string)p["targetId"];
                Popup();
                break;
            case "Runtime.executionContextCreated":
                var context = CoreWebView2Environment.Field(p, "context");
                var data = CoreWebView2Environment.Field(context, "auxData");
                if (data != null && data.ContainsKey("frameId") && true.Equals(data["isDefault"]))
                    contexts[(string)data["frameId"]] = Convert.ToInt32(context["id"]);
                break;
            case "Runtime.executionContextDestroyed":
                foreach (var pair in contexts.Where(c => c.Value == Convert.ToInt32(p["executionContextId"])).ToList())
                    contexts.Remove(pair.Key);
                break;
            case "Runtime.executionContextsCleared":
                contexts.Clear();
                break;
            case "Network.requestWillBeSent":
                if ((string)p["type"] == "Document" && p.ContainsKey("frameId") && (string)p["frameId"] == TargetId)
                    documents.Add((string)p["requestId"]);
                break;
            case "Network.responseReceived":
                var body = bodies[(string)p["requestId"]] = new TaskCompletionSource<bool>();
                var response = CoreWebView2Environment.Field(p, "response");
                if (WebResourceResponseReceived != null)
                    WebResourceResponseReceived(this, new CoreWebView2WebResourceResponseReceivedEventArgs
                    {
                        Request = new CoreWebView2WebResourceRequest { Uri = (string)response["url"] },
                        Response = new CoreWebView2WebResourceResponseView(this, (string)p["requestId"],
                            Convert.ToInt32(response["status"]), body.Task)
                    });
                break;
            case "Network.loadingFinished":
            case "Network.loadingFailed":
                TaskCompletionSource<bool> done;
                if (bodies.TryGetValue((string)p["requestId"], out done) && bodies.Remove((string)p["requestId"]))
                    done.TrySetResult(method == "Network.loadingFinished");
                if (method == "Network.loadingFailed" && documents.Remove((string)p["requestId"]))
                {
                    // A failed document shows an error page whose load completes the navigation;
                    // a cancelled one completes it at once.
                    var error = Status((string)p["errorText"]);
                    if (error == CoreWebView2WebErrorStatus.OperationCanceled) Completed(false, error);
                    else failure = error;
                }
                break;
            case "Inspector.targetCrashed":
                Failed(CoreWebView2ProcessFailedKind.RenderProcessExited);
                break;
            case "Browser.exited":
                Failed(CoreWebView2ProcessFailedKind.BrowserProcessExited);
                break;
            }
        }

        /// <summary>
        /// Chromium errors other than these six come out as Unknown, where WebView2 reports more
        /// distinct statuses, such as certificate errors.
        /// </summary>
        private static CoreWebView2WebErrorStatus Status(string error)
        {
            switch (error)
            {
            case "net::ERR_ABORTED": return CoreWebView2WebErrorStatus.OperationCanceled;
            case "net::ERR_NAME_NOT_RESOLVED": return CoreWebView2WebErrorStatus.HostNameNotResolved;
            case "net::ERR_CONNECTION_REFUSED": return CoreWebView2WebErrorStatus.CannotConnect;
            case "net::ERR_CONNECTION_RESET": return CoreWebView2WebErrorStatus.ConnectionReset;
            case "net::ERR_CONNECTION_CLOSED": return CoreWebView2WebErrorStatus.ConnectionAborted;
            case "net::ERR_TIMED_OUT": return CoreWebView2WebErrorStatus.Timeout;
            default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        private bool Starting(string url)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = url, NavigationId = ++navigation };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            return !starting.Cancel;
        }

        private void Completed(bool success, CoreWebView2WebErrorStatus status)
        {
            if (NavigationCompleted != null)
                NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs
                {
                    IsSuccess = success, WebErrorStatus = status, NavigationId = navigation
                });
        }

        private void Failed(CoreWebView2ProcessFailedKind kind)
        {
            if (ProcessFailed != null) ProcessFailed(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = kind });
        }

        private void Navigated(string url)
        {
            if (url != Source)
            {
                Source = url;
                if (SourceChanged != null) SourceChanged(this, new CoreWebView2SourceChangedEventArgs());
            }
            // A navigation within the document changes the history without a load.
            _ = ReadHistory();
        }

        private async Task ReadHistory()
        {
            try
            {
                var entries = await Call("Page.getNavigationHistory", "{}");
                history = (object[])entries["entries"];
                historyIndex = Convert.ToInt32(entries["currentIndex"]);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A popup that no handler adopts or marks handled stays open as a headless page with no
        /// window, whereas WebView2 shows such a popup in a window of its own.
        /// </summary>
        private async void Popup()
        {
            if (popupUrl == null || popupTarget == null) return;
            var request = new CoreWebView2NewWindowRequestedEventArgs { Uri = popupUrl };
            string target = popupTarget;
            popupUrl = popupTarget = null;
            if (NewWindowRequested != null) NewWindowRequested(this, request);
            if (request.Deferral != null) await request.Deferral.Done.Task;
            if (request.NewWindow != null) await request.NewWindow.Adopt(target);
            else if (request.Handled) CloseTarget(target);
        }

        internal bool CanGo(int step)
        {
            return historyIndex + step >= 0 && historyIndex + step < history.Length;
        }

        internal void Go(int step)
        {
            if (CanGo(step))
                Fire("Page.navigateToHistoryEntry", new { entryId = ((Dictionary<string, object>)history[historyIndex + step])["id"] });
        }

        internal void Reload() { Fire("Page.reload", new { }); }
        internal void Stop() { Fire("Page.stopLoading", new { }); }

        internal void Zoom(double factor)
        {
            if (factor == 1) Fire("Emulation.clearDeviceMetricsOverride", new { });
            else Fire("Emulation.setDeviceMetricsOverride", new
            {
                width = (int)Math.Round(800 / factor), height = (int)Math.Round(600 / factor), deviceScaleFactor = factor, mobile = false
            });
        }

        // http(s) documents meet NavigationStarting when Chromium requests them; other schemes here.
        public void Navigate(string uri)
        {
            if (uri.StartsWith("http:") || uri.StartsWith("https:") || Starting(uri))
                Fire("Page.navigate", new { url = uri });
        }

        // The script's value as JSON text; "null" for undefined, for what JSON cannot hold, or a throw.
        internal async Task<string> Evaluate(string script, string frame)
        {
            var parameters = new Dictionary<string, object> { { "expression", script }, { "returnByValue", true } };
            int context;
            if (frame != null)
            {
                if (!contexts.TryGetValue(frame, out context)) throw new InvalidOperationException("The frame has no script context");
                parameters["contextId"] = context;
            }
            var response = await Call("Runtime.evaluate", Json.Serialize(parameters));
            object value;
            return response.ContainsKey("exceptionDetails")
                || !CoreWebView2Environment.Field(response, "result").TryGetValue("value", out value) ? "null" : Json.Serialize(value);
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var shot = await Call("Page.captureScreenshot", Json.Serialize(new { format = imageFormat.ToString().ToLowerInvariant() }));
            var bytes = Convert.FromBase64String((string)shot["data"]);
            await imageStream.WriteAsync(bytes, 0, bytes.Length);
        }

        public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            return Json.Serialize(await Call(methodName, parametersAsJson));
        }

        public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName)
        {
            CoreWebView2DevToolsProtocolEventReceiver receiver;
            if (!receivers.TryGetValue(eventName, out receiver)) receivers[eventName] = receiver = new CoreWebView2DevToolsProtocolEventReceiver();
            return receiver;
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return (string)(await Call("Page.addScriptToEvaluateOnNewDocument", Json.Serialize(new { source = javaScript })))["identifier"];
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id)
        {
            Fire("Page.removeScriptToEvaluateOnNewDocument", new { identifier = id });
        }
    }

    /// <summary>
    /// Only UserAgent is filled, with Chromium's own string, and none of these four settings ever
    /// reaches the browser. Setting UserAgent does not change what pages see, as it would in
    /// WebView2, and the status bar, DevTools and zoom flags have no effect.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public string UserAgent { get; set; }
    }

    public class CoreWebView2Frame
    {
        private readonly CoreWebView2 view;
        internal readonly string Id;

        public event EventHandler<object> Destroyed;
        public event EventHandler<CoreWebView2FrameCreatedEventArgs> FrameCreated;

        internal CoreWebView2Frame(CoreWebView2 view, string id)
        {
            this.view = view;
            Id = id;
        }

        public Task<string> ExecuteScriptAsync(string javaScript) { return view.Evaluate(javaScript, Id); }

        internal void RaiseDestroyed() { if (Destroyed != null) Destroyed(this, null); }
        internal void RaiseFrameCreated(CoreWebView2FrameCreatedEventArgs created) { if (FrameCreated != null) FrameCreated(this, created); }
    }

    /// <summary>
    /// Only the name and value are read from Chromium; WebView2's cookie also carries the domain,
    /// path, expiry and flags.
    /// </summary>
    public class CoreWebView2Cookie
    {
        public string Name { get; internal set; }
        public string Value { get; internal set; }
    }

    public class CoreWebView2CookieManager
    {
        private readonly CoreWebView2 view;

        internal CoreWebView2CookieManager(CoreWebView2 view) { this.view = view; }

        public async Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            var response = await view.Call("Network.getCookies", uri == null ? "{}" : CoreWebView2Environment.Json.Serialize(new { urls = new[] { uri } }));
            return ((object[])response["cookies"]).Cast<Dictionary<string, object>>()
                .Select(c => new CoreWebView2Cookie { Name = (string)c["name"], Value = (string)c["value"] }).ToList();
        }
    }

    public class CoreWebView2DevToolsProtocolEventReceiver
    {
        public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> DevToolsProtocolEventReceived;

        internal void Raise(string parameters)
        {
            if (DevToolsProtocolEventReceived != null)
                DevToolsProtocolEventReceived(this, new CoreWebView2DevToolsProtocolEventReceivedEventArgs { ParameterObjectAsJson = parameters });
        }
    }

    public class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs
    {
        public string ParameterObjectAsJson { get; internal set; }
    }

    /// <summary>
    /// Carries no IsNewDocument, unlike WebView2's arguments; it is raised only when the main
    /// frame's address differs from the last one seen.
    /// </summary>
    public class CoreWebView2SourceChangedEventArgs : EventArgs { }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public ulong NavigationId { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
        public ulong NavigationId { get; internal set; }
    }

    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>();
        public void Complete() { Done.TrySetResult(true); }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(); }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2FrameCreatedEventArgs : EventArgs
    {
        public CoreWebView2Frame Frame { get; internal set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
    }

    /// <summary>
    /// Only the status code and the body are offered here; WebView2's response view also gives the
    /// headers and the reason phrase.
    /// </summary>
    public class CoreWebView2WebResourceResponseView
    {
        private readonly CoreWebView2 view;
        private readonly string request;
        private readonly Task<bool> finished;

        internal CoreWebView2WebResourceResponseView(CoreWebView2 view, string request, int status, Task<bool> finished)
        {
            this.view = view;
            this.request = request;
            this.finished = finished;
            StatusCode = status;
        }

        public int StatusCode { get; private set; }

        // The body once it has arrived; null when its loading failed.
        public async Task<Stream> GetContentAsync()
        {
            if (!await finished) return null;
            var body = await view.Call("Network.getResponseBody", CoreWebView2Environment.Json.Serialize(new { requestId = request }));
            var text = (string)body["body"];
            return new MemoryStream(true.Equals(body["base64Encoded"]) ? Convert.FromBase64String(text) : Encoding.UTF8.GetBytes(text));
        }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponseView Response { get; internal set; }
    }
}
