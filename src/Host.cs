/*
 * Runs a borderless WebView2 browser as a child window of another process's window, controlled by
 * one JSON object per line on stdin and reporting back by JSON lines on stdout. Main starts the
 * form, and its Shown event runs Init. Init reparents the form into the handle given in args,
 * creates the browser with the given profile folder, and wires events that push zoom, network,
 * navigation, fatal and ready messages through Send. Once ready, Loop reads stdin on a pool thread
 * and marshals each line to the UI thread, where Command dispatches it and replies with the same
 * id. navigationId, requestContext and the session-restore fields are shared between those event
 * handlers and Command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class Host : Form
{
    private WebView2 web;
    private JavaScriptSerializer json;
    /// <summary>
    /// Guards stdout so each serialized message is written and flushed as one whole line, never
    /// interleaved with another.
    /// </summary>
    private object outputLock;
    private string profile;
    private string proxy;
    private IntPtr parent;
    /// <summary>
    /// Id of the latest navigation that passed NavigationStarting; completions carrying any other
    /// id are ignored.
    /// </summary>
    private ulong navigationId;
    /// <summary>
    /// hostVisible and the last* fields cache what was last applied, so "bounds" only touches the
    /// window on change; lastX starts at Int32.MinValue, which forces the first bounds call to
    /// position it.
    /// </summary>
    private bool hostVisible;
    private int lastX;
    private int lastY;
    private int lastWidth;
    private int lastHeight;
    /// <summary>
    /// Execution context of the isolated world used by "execute"; null until first needed and
    /// cleared at every navigation start, since it belongs to the old document.
    /// </summary>
    private int? requestContext;
    /// <summary>
    /// Id of the registered document-created script, kept until a navigation to
    /// sessionRestoreOrigin completes and then unregistered.
    /// </summary>
    private string sessionRestoreScript;
    private string sessionRestoreOrigin;
    protected override bool ShowWithoutActivation { get { return true; } }

    [DllImport("user32.dll")]
    private static extern IntPtr GetParent(IntPtr child);

    [DllImport("user32.dll")]
    private static extern IntPtr SetParent(IntPtr child, IntPtr parent);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr h, int index, int value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr h, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr h, int command);

    [DllImport("user32.dll")]
    private static extern IntPtr SetFocus(IntPtr h);

    [DllImport("user32.dll")]
    private static extern IntPtr GetFocus();

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr h);

    [DllImport("user32.dll")]
    private static extern bool IsChild(IntPtr parent, IntPtr child);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr h, out uint process);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr h, EnumWindow callback, IntPtr p);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr h, StringBuilder name, int count);

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    /// <summary>
    /// Returning false from the callback stops EnumChildWindows early.
    /// </summary>
    private delegate bool EnumWindow(IntPtr h, IntPtr p);

    /// <summary>
    /// Picks a Chromium render widget among the parent's descendants owned by the parent's own
    /// process, preferring the first visible one, else the first hidden one found, else
    /// IntPtr.Zero.
    /// </summary>
    private IntPtr WorkspaceInput()
    {
        uint owner; GetWindowThreadProcessId(parent, out owner);
        IntPtr target = IntPtr.Zero; IntPtr fallback = IntPtr.Zero;
        EnumChildWindows(parent, delegate(IntPtr h, IntPtr p)
        {
            uint process; GetWindowThreadProcessId(h, out process); var name = new StringBuilder(128); GetClassName(h, name, name.Capacity);
            bool render = process == owner && name.ToString() == "Chrome_RenderWidgetHostHWND";
            if (render) { if (IsWindowVisible(h)) { target = h; return false; } if (fallback == IntPtr.Zero) fallback = h; }
            return true;
        }, IntPtr.Zero);
        return target != IntPtr.Zero ? target : fallback;
    }

    /// <summary>
    /// Moves keyboard focus to the parent's render widget, but only when focus currently sits on
    /// this host or inside it.
    /// </summary>
    private void ReleasePageFocus()
    {
        IntPtr focus = GetFocus();
        if (focus == Handle || IsChild(Handle, focus))
        {
            IntPtr input = WorkspaceInput();
            if (input != IntPtr.Zero) SetFocus(input);
        }
    }

    private void Send(object value)
    {
        lock (outputLock)
        {
            Console.WriteLine(json.Serialize(value)); Console.Out.Flush();
        }
    }

    /// <summary>
    /// args must hold the parent handle as a 64-bit integer, the profile folder and the proxy mode;
    /// a short or unparsable list throws before any form exists. The form starts at 1x1 and fully
    /// transparent.
    /// </summary>
    private Host(string[] args)
    {
        web = new WebView2(); json = new JavaScriptSerializer { MaxJsonLength = 24 * 1024 * 1024 }; outputLock = new object(); lastX = Int32.MinValue;
        parent = new IntPtr(Int64.Parse(args[0])); profile = args[1]; proxy = args[2];
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; Width = 1; Height = 1; Controls.Add(web); web.Dock = DockStyle.Fill; Opacity = 0;
        // Any Init failure is reported as "fatal" and closes the form, which ends Application.Run.
        Shown += async delegate { try { await Init(); } catch (Exception exception) { Send(new { kind = "fatal", message = exception.Message }); Close(); } };
    }

    private async Task Init()
    {
        // WS_CHILD | WS_CLIPSIBLINGS | WS_CLIPCHILDREN
        SetWindowLong(Handle, -16, 0x46000000);
        // GWL_STYLE (-16) is changed to a child style before SetParent, so the form becomes an
        // embedded child rather than an owned top-level window.
        SetParent(Handle, parent);
        // A zero parent skips the check; otherwise a failed reparent aborts Init.
        if (parent != IntPtr.Zero && GetParent(Handle) != parent) throw new Exception("无法将 WebView2 嵌入主窗口");
        Opacity = 1;
        // SW_HIDE (0): the host stays hidden until a "bounds" command shows it.
        ShowWindow(Handle, 0);
        var options = new CoreWebView2EnvironmentOptions();
        // Only the value "direct" changes anything, by disabling the proxy; any other value leaves
        // the browser's default proxy handling.
        if (proxy == "direct") options.AdditionalBrowserArguments = "--no-proxy-server";
        // profile is the user data folder, so cookies and storage persist per profile.
        var env = await CoreWebView2Environment.CreateAsync(null, profile, options);
        await web.EnsureCoreWebView2Async(env);
        web.CoreWebView2.Settings.AreDevToolsEnabled = false;
        web.CoreWebView2.Settings.IsZoomControlEnabled = true;
        // Out-of-range zoom is pushed back into 0.25–3, the same range the "zoom" command accepts,
        // and is not reported in that call.
        web.ZoomFactorChanged += delegate
        {
            if (web.ZoomFactor < 0.25) { web.ZoomFactor = 0.25; return; }
            if (web.ZoomFactor > 3) { web.ZoomFactor = 3; return; }
            Send(new { kind = "zoom", value = web.ZoomFactor });
        };
        // Parameters are parsed back into objects so they nest in the outgoing JSON instead of
        // appearing as a string; these events only flow after Network.enable below.
        string[] events = { "Network.requestWillBeSent", "Network.requestWillBeSentExtraInfo" };
        foreach (string eventName in events)
            web.CoreWebView2.GetDevToolsProtocolEventReceiver(eventName).DevToolsProtocolEventReceived +=
                delegate(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs value)
                { Send(new { kind = "network", eventName = eventName, parameters = json.DeserializeObject(value.ParameterObjectAsJson) }); };
        await web.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
        web.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs value)
        {
            Uri uri;
            // Navigations to anything but http or https are cancelled without any message.
            if (!Uri.TryCreate(value.Uri, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http"))
            {
                value.Cancel = true; return;
            }
            requestContext = null; navigationId = value.NavigationId;
            Send(new { kind = "navigation", busy = true, url = value.Uri });
        };
        web.CoreWebView2.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs value)
        {
            if (value.NavigationId != navigationId) return;
            Uri loaded;
            if (sessionRestoreScript != null && Uri.TryCreate(web.Source.ToString(), UriKind.Absolute, out loaded) && loaded.GetLeftPart(UriPartial.Authority) == sessionRestoreOrigin)
            { web.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(sessionRestoreScript); sessionRestoreScript = null; }
            string status = value.WebErrorStatus.ToString();
            bool canceled = status == "OperationCanceled";
            // Cancelled and "Unknown" failures are sent without an error; "Unknown" carries a
            // detail note instead.
            bool unknownAfterVisibleLoad = !value.IsSuccess && status == "Unknown";
            Send(new { kind = "navigation", busy = false, url = web.Source.ToString(), error = value.IsSuccess || canceled || unknownAfterVisibleLoad ? null : status, detail = unknownAfterVisibleLoad ? "网页返回未分类导航状态；若页面正常显示，可继续使用" : null });
        };
        web.CoreWebView2.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs value)
            { Send(new { kind = "navigation", busy = false, url = web.Source.ToString(), error = "网页进程异常，请点击工作台刷新恢复：" + value.ProcessFailedKind }); };
        // Handled stops the default popup; non-http(s) popups are dropped entirely. Others open in
        // an owned form on the same environment, sharing the profile, and the deferral holds the
        // request until its CoreWebView2 exists to become NewWindow.
        web.CoreWebView2.NewWindowRequested += async delegate(object sender, CoreWebView2NewWindowRequestedEventArgs value)
        {
            value.Handled = true; Uri uri;
            if (!Uri.TryCreate(value.Uri, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http")) return;
            var deferral = value.GetDeferral();
            try
            {
                Form popup = new Form(); popup.Width = 1000; popup.Height = 760; popup.Text = "网页登录";
                WebView2 control = new WebView2(); control.Dock = DockStyle.Fill; popup.Controls.Add(control); popup.Show(this);
                await control.EnsureCoreWebView2Async(env); value.NewWindow = control.CoreWebView2;
            }
            finally { deferral.Complete(); }
        };
        // The reported parent is read back from the window itself; Loop starts only now, so no
        // command can reach an uninitialized CoreWebView2.
        Send(new { kind = "ready", browser = env.BrowserVersionString, parent = GetParent(Handle).ToInt64() }); Task.Run(new Action(Loop));
    }

    /// <summary>
    /// Replies echo id, which stays 0 if the line fails to parse before it is read; actions with no
    /// value reply true.
    /// </summary>
    private async Task Command(string line)
    {
        int id = 0; string action;
        try
        {
            var message = json.Deserialize<Dictionary<string, object>>(line);
            id = Convert.ToInt32(message["id"]); action = (string)message["action"]; object result = true;
            if (action == "bounds")
            {
                bool visible = Convert.ToBoolean(message["visible"]);
                bool resync = message.ContainsKey("resync") && Convert.ToBoolean(message["resync"]);
                int x = Convert.ToInt32(message["x"]), y = Convert.ToInt32(message["y"]);
                int width = Math.Max(1, Convert.ToInt32(message["width"])), height = Math.Max(1, Convert.ToInt32(message["height"]));
                // 0x0010 SWP_NOACTIVATE, 0x0004 SWP_NOZORDER
                if (!visible)
                {
                    ReleasePageFocus();
                    if (hostVisible) { ShowWindow(Handle, 0); hostVisible = false; }
                }
                // Repositions when forced by resync, when becoming visible, or when any bound
                // changed; a visible update omits SWP_NOZORDER, so IntPtr.Zero (HWND_TOP) raises
                // the host above its siblings.
                if (resync || (visible && !hostVisible) ||
                    x != lastX || y != lastY || width != lastWidth || height != lastHeight)
                {
                    SetWindowPos(Handle, IntPtr.Zero, x, y, width, height, (uint)(visible ? 0x0010 : 0x0010 | 0x0004));
                    lastX = x; lastY = y; lastWidth = width; lastHeight = height;
                }
                // 4 is SW_SHOWNOACTIVATE, so showing never steals activation from the parent.
                if (visible != hostVisible) { ShowWindow(Handle, visible ? 4 : 0); hostVisible = visible; }
            }
            else if (action == "workspace-focus")
            {
                IntPtr native = WorkspaceInput();
                if (native == IntPtr.Zero) throw new Exception("工作台输入窗口尚未就绪");
                // No move, no size, no z-order change, no activation, but SWP_SHOWWINDOW makes the
                // widget visible before it receives focus.
                SetWindowPos(native, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0010 | 0x0040);
                SetFocus(native);
                // Both handles are returned so the caller can check whether focus actually landed
                // on the widget.
                result = new { workspace = native.ToInt64(), focus = GetFocus().ToInt64() };
            }
            else if (action == "session-restore")
            {
                // A newer restore replaces one still waiting for its origin, whose script goes.
                if (sessionRestoreScript != null) { web.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(sessionRestoreScript); sessionRestoreScript = null; }
                sessionRestoreOrigin = (string)message["origin"];
                Uri root = new Uri(sessionRestoreOrigin);
                if (root.Scheme != "https" && root.Scheme != "http") throw new Exception("无效会话来源");
                // The data is embedded as a JSON literal; entries are [key, value] pairs written
                // to sessionStorage only in a top-level document whose origin equals the saved
                // one, with any error swallowed.
                string script = "(()=>{try{const saved=" + json.Serialize(new { origin = sessionRestoreOrigin, entries = message["entries"] }) + ";if(window.top===window&&location.origin===saved.origin)for(const item of saved.entries)sessionStorage.setItem(item[0],item[1]);}catch{}})()";
                sessionRestoreScript = await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
            }
            else if (action == "snapshot")
            {
                using (var stream = new MemoryStream())
                {
                    // Replies with the visible page as a PNG data URL.
                    await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
                    result = "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
                }
            }
            else if (action == "zoom")
            {
                double factor = Convert.ToDouble(message["factor"]);
                // NaN fails every comparison, so it needs its own check to be rejected.
                if (Double.IsNaN(factor) || factor < 0.25 || factor > 3) throw new Exception("缩放范围为25%到300%");
                web.ZoomFactor = factor; result = web.ZoomFactor;
            }
            else if (action == "execute")
            {
                // awaitPromise waits for a returned promise, and returnByValue returns the result
                // as JSON data instead of a remote object reference.
                var information = new Dictionary<string, object> { { "expression", (string)message["expression"] }, { "awaitPromise", true }, { "returnByValue", true } };
                if (message.ContainsKey("isolated") && Convert.ToBoolean(message["isolated"]))
                {
                    if (!requestContext.HasValue)
                    {
                        // The isolated world is created once per document in the main frame; if a
                        // navigation starts during these awaits, the new context would belong to
                        // the old page, so it is discarded and requestContext stays null.
                        ulong observedNavigation = navigationId;
                        string frames = await web.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.getFrameTree", "{}");
                        Dictionary<string, object> tree = json.Deserialize<Dictionary<string, object>>(frames);
                        Dictionary<string, object> root = (Dictionary<string, object>)((Dictionary<string, object>)tree["frameTree"])["frame"];
                        string world = await web.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.createIsolatedWorld", json.Serialize(new { frameId = root["id"], worldName = "melritro-background-requests" }));
                        Dictionary<string, object> created = json.Deserialize<Dictionary<string, object>>(world);
                        if (observedNavigation != navigationId) throw new Exception("网页正在跳转，本次请求已停止");
                        requestContext = Convert.ToInt32(created["executionContextId"]);
                    }
                    information["contextId"] = requestContext.Value;
                }
                string output = await web.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", json.Serialize(information));
                var response = json.Deserialize<Dictionary<string, object>>(output);
                // Script exceptions become an error reply carrying the serialized details.
                if (response.ContainsKey("exceptionDetails"))
                    throw new Exception("网页脚本执行失败：" + json.Serialize(response["exceptionDetails"]));
                var evaluated = (Dictionary<string, object>)response["result"];
                // A result with no "value", such as undefined, is returned as null.
                result = evaluated.ContainsKey("value") ? evaluated["value"] : null;
            }
            else if (action == "navigate")
            {
                // A malformed URL throws here and becomes an error reply.
                Uri uri = new Uri((string)message["url"]);
                if (uri.Scheme != "http" && uri.Scheme != "https") throw new Exception("只支持 HTTP/HTTPS 网页");
                web.CoreWebView2.Navigate(uri.AbsoluteUri);
            }
            else if (action == "reload") web.Reload();
            else if (action == "back") { if (web.CanGoBack) web.GoBack(); }
            else if (action == "forward") { if (web.CanGoForward) web.GoForward(); }
            else if (action == "close") Close();
            else throw new Exception("无效操作");
            Send(new { id = id, result = result });
        }
        catch (Exception exception) { Send(new { id = id, error = exception.Message }); }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // -4 requests per-monitor v2 DPI awareness; any failure, such as a missing entry point on
        // older Windows, is ignored.
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
        // UTF-8 without BOM, so the first JSON line written carries no byte-order mark.
        Console.InputEncoding = new UTF8Encoding(false); Console.OutputEncoding = new UTF8Encoding(false);
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Host(args));
    }

    /// <summary>
    /// End of stdin closes the form; a failing BeginInvoke, once the form is gone, stops reading.
    /// </summary>
    private void Loop()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Copies the line because the lambda would otherwise capture the loop variable, which
            // is overwritten by the next read.
            string command = line;
            try { BeginInvoke(new Action(async delegate { await Command(command); })); }
            catch { break; }
        }
        try { BeginInvoke(new Action(Close)); } catch { }
    }
}
