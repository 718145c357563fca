/*
 * Hosts a borderless WebView2 window that is driven over a line-based JSON protocol. Commands
 * arrive on a named pipe that belongs to the window, and every event or result goes to standard
 * output as one JSON line tagged with that pipe's name. Main creates the first window; its Shown
 * handler creates or reuses a browser environment, wires up browser events, and only then starts a
 * background thread that reads the pipe and hands each command to the UI thread. Category and
 * media lookups are gated by a target item id and a generation counter that the category_target
 * command sets. Closing the last open window ends the message loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Net;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class WebViewHost : Form
{
    /// <summary>
    /// The single browser control, docked to fill the form; every command and lookup in this window
    /// goes through it.
    /// </summary>
    private readonly WebView2 web = new WebView2();
    private readonly string data;
    /// <summary>
    /// The pipe name also serves as the channel tag, so output from several windows sharing one
    /// stdout can be told apart.
    /// </summary>
    private readonly string channel;
    private CoreWebView2Environment environment;
    private readonly NamedPipeServerStream commands;
    /// <summary>
    /// Child frames keyed by ids from frameId, starting at 1; id 0 is never stored because eval
    /// treats 0 as the main frame.
    /// </summary>
    private readonly Dictionary<int, CoreWebView2Frame> frames = new Dictionary<int, CoreWebView2Frame>();
    private int frameId;
    /// <summary>
    /// Item id that lookups must match; empty means no target, and ReadCategoryResponse then
    /// ignores every response.
    /// </summary>
    private string categoryTarget = "";
    /// <summary>
    /// Bumped on each category_target command; async work captures it before awaiting and discards
    /// its result if it changed meanwhile.
    /// </summary>
    private int categoryGeneration;

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern IntPtr GetStdHandle(int handle);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);

    private static JavaScriptSerializer Serializer()
    {
        // Raises the JSON length limit to 33554432 characters (32 × 1024 × 1024) so large
        // screenshots and script results still serialize.
        return new JavaScriptSerializer { MaxJsonLength = 33554432 };
    }

    /// <summary>
    /// Static, so writes from every window in the process and from the pipe-reader threads never
    /// interleave within one output line.
    /// </summary>
    private static readonly object outputLock = new object();

    private void Send(object value)
    {
        lock (outputLock)
        {
            // 每条事件自带通道标识。
            var eventValue = Serializer().Deserialize<Dictionary<string, object>>(Serializer().Serialize(value));
            // Overwrites any "channel" value the caller supplied.
            eventValue["channel"] = channel;
            Console.WriteLine(Serializer().Serialize(eventValue));
            // Flushes each line so the reading process sees every event immediately rather than
            // when a buffer fills.
            Console.Out.Flush();
        }
    }

    public WebViewHost(string folder, string pipeName, bool background,
        CoreWebView2Environment shared = null)
    {
        channel = pipeName;
        environment = shared;
        // Off Windows (Mono) the pipe is a Unix socket that takes no PipeSecurity.
        PipeSecurity security = null;
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
        security = new PipeSecurity();
        // Drops inherited rules, so the only entry left is the one added next: full control for
        // the current user.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
            PipeAccessRights.FullControl, AccessControlType.Allow));
        }
        // Inbound only, and at most one instance: a single client connection per window, which
        // ReadCommands waits for.
        commands = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
        data = folder;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        Width = 800;
        Height = 600;
        // Background windows stay fully transparent until a visibility command sets opacity to 1.
        if (background) Opacity = 0;
        web.Dock = DockStyle.Fill;
        Controls.Add(web);
        Shown += async (s, e) =>
        {
            // The native window handle is reported first, before browser initialisation, which can
            // still fail.
            Send(new { @event = "window", value = Handle.ToInt64() });
            try
            {
                if (environment == null)
                {
                    var options = new CoreWebView2EnvironmentOptions();
                    // profile 分片会分别携带自己的 LOCK；不能继续声明浏览器级独占。
                    options.ExclusiveUserDataFolderAccess = false;
                    environment = await CoreWebView2Environment.CreateAsync(null, data, options);
                }
                // Windows opened by new_window arrive here already holding the shared environment
                // and skip creating one.
                await web.EnsureCoreWebView2Async(environment);
                web.CoreWebView2.Settings.IsStatusBarEnabled = true;
                web.CoreWebView2.SourceChanged += (a, b) => Send(new { @event = "url", value = web.Source.ToString() });
                web.CoreWebView2.NavigationCompleted += (a, b) => Send(new
                {
                    @event = "loaded",
                    success = b.IsSuccess,
                    error = b.WebErrorStatus.ToString()
                });
                // Frames registered as they appear, so eval and frames can target them by id.
                web.CoreWebView2.NewWindowRequested += OpenSharedPopup;
                web.CoreWebView2.ProcessFailed += (a, b) => Send(new
                {
                    @event = "error",
                    value = "浏览器进程异常：" + b.ProcessFailedKind
                });
                web.CoreWebView2.FrameCreated += (a, b) => Register(b.Frame);
                web.CoreWebView2.WebResourceResponseReceived += ReadCategoryResponse;
                // The command reader starts only after CoreWebView2 exists, so no command can
                // reach an uninitialised browser; if initialisation throws, the pipe is never
                // served.
                var thread = new Thread(ReadCommands);
                thread.IsBackground = true;
                thread.Start();
                Send(new
                {
                    @event = "ready",
                    version = environment.BrowserVersionString,
                    userAgent = web.CoreWebView2.Settings.UserAgent
                });
            }
            catch (Exception error)
            {
                // The catch sends only an error event; the window stays open without a browser.
                Send(new { @event = "error", value = error.ToString() });
            }
        };
    }

    private void OpenSharedPopup(object sender, CoreWebView2NewWindowRequestedEventArgs request)
    {
        Uri target;
        bool http = Uri.TryCreate(request.Uri, UriKind.Absolute, out target)
            && (target.Scheme == "http" || target.Scheme == "https");
        // Handled set to true suppresses the popup; http, https and about:blank are left for
        // WebView2's default handling. Example: "mailto:a@b" fails the scheme test and is not
        // about:blank, so it is dropped.
        request.Handled = !http && request.Uri != "about:blank";
    }

    private void Register(CoreWebView2Frame frame)
    {
        // Ids only grow and are never reused, so a stale id from a destroyed frame cannot point at
        // a newer frame.
        int id = ++frameId;
        frames[id] = frame;
        frame.Destroyed += (s, e) => frames.Remove(id);
        // Nested frames raise their own FrameCreated, so registration recurses to cover every
        // depth.
        frame.FrameCreated += (s, e) => Register(e.Frame);
    }

    private async Task QueryCategory(bool description = false, bool video = false)
    {
        var itemId = CategoryEvidence.ItemId(web.Source.ToString());
        // An empty id or one that differs from the current target throws; Command catches it and
        // reports it as an error result for the request id.
        if (itemId == "" || itemId != categoryTarget)
            throw new InvalidOperationException("请先打开目标商品详情页");
        // Video takes priority over description; with neither flag the plain detail API is used.
        string api = video ? "mtop.taobao.pcdetail.data.get"
            : (description ? "mtop.taobao.detail.getdesc" : "mtop.taobao.detail.getdetail");
        string version = video ? "1.0" : (description ? "7.0" : "6.0");
        var endpoint = "https://h5api.m.taobao.com/h5/" + api + "/" + version + "/";
        string token = "";
        foreach (var cookie in await web.CoreWebView2.CookieManager.GetCookiesAsync(endpoint))
            if (cookie.Name == "_m_h5_tk") token = cookie.Value.Split('_')[0];
        if (token == "")
        {
            Send(new { @event = "category_status", value = "当前浏览器缺少详情接口登录令牌，请先在此窗口登录淘宝" });
            return;
        }
        var payload = video
            ? Serializer().Serialize(new
            {
                id = itemId,
                detail_v = "3.3.2",
                exParams = Serializer().Serialize(new
                {
                    id = itemId,
                    qq_pp = "id=" + itemId,
                    refpid = "https://item.taobao.com",
                    ut_sk = "/item.htm"
                })
            })
            : (description
                ? Serializer().Serialize(new { id = itemId, detail_v = "3.3.0", ignoreNestedData = "true" })
                : Serializer().Serialize(new { id = itemId }));
        // Milliseconds since the Unix epoch, as a decimal string; the same string goes into both
        // the signature and the query.
        var timestamp = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
        const string appKey = "APP_KEY_PLACEHOLDER";
        string sign;
        // The signature is the lowercase hex MD5 of token, timestamp, app key and JSON payload
        // joined by "&"; changing the payload after this point would invalidate it.
        using (var hash = System.Security.Cryptography.MD5.Create())
            sign = BitConverter.ToString(hash.ComputeHash(
                Encoding.UTF8.GetBytes(token + "&" + timestamp + "&" + appKey + "&" + payload)))
                .Replace("-", "").ToLowerInvariant();
        string url = endpoint + "?jsv=2.7.5&api=" + api + "&v=" + version
            + "&type=jsonp&dataType=jsonp&callback=mtopjsonp17&appKey=" + appKey
            + "&t=" + timestamp + "&sign=" + sign
            + "&data=" + Uri.EscapeDataString(payload);
        if (description)
            url += "&ttid=2022%40tmall_litepc_9.17.0&_bx-login=new&AntiFlood=true&AntiCreep=true&timeout=3000";
        if (video)
            url += "&ttid=2022%40taobao_litepc_9.20.0&isSec=0&ecode=0&AntiFlood=true&AntiCreep=true&H5Request=true";
        Send(new
        {
            @event = "category_status",
            value = description
                ? "正在读取当前商品详情图"
                : "正在单次查询 getdetail/6.0，等待当前商品类目响应"
        });
        // Description and video lookups are sent from this process; the plain detail lookup is
        // instead fetched inside the page and read back by ReadCategoryResponse.
        if (description || video)
        {
            // 商品详情资料也以终端主动查询为准。读取 WebView2 的登录 Cookie，
            // 请求时不接受重定向，20 秒无响应即停止，避免后台队列继续积压。
            var generation = categoryGeneration;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;
            request.Referer = web.Source.ToString();
            request.UserAgent = web.CoreWebView2.Settings.UserAgent;
            // Arguments are total capacity, per-domain limit and maximum cookie size.
            request.CookieContainer = new CookieContainer(1000, 300, 16384);
            foreach (var cookie in await web.CoreWebView2.CookieManager.GetCookiesAsync(endpoint))
                request.CookieContainer.Add(new Uri(endpoint), new Cookie(cookie.Name, cookie.Value, "/"));
            bool credentials = false;
            // Checks that the token cookie survived the copy into the container before any request
            // is sent.
            foreach (Cookie cookie in request.CookieContainer.GetCookies(new Uri(endpoint)))
                if (cookie.Name == "_m_h5_tk" && cookie.Value.Split('_')[0] == token) credentials = true;
            if (!credentials)
            {
                Send(new { @event = "category_status", value = "详情图请求尚未发出：登录令牌未完整传入后台请求" });
                return;
            }
            HttpWebResponse response = null;
            try
            {
                var responseTask = request.GetResponseAsync();
                // Races the response against a 20-second delay, on top of the request's own
                // timeouts.
                var finished = await Task.WhenAny(responseTask, Task.Delay(20000));
                if (finished != responseTask)
                {
                    request.Abort();
                    // Awaits the aborted task so that its exception is observed and ignored.
                    try { await responseTask; } catch { }
                    Send(new { @event = "category_status", value = "详情图请求超时，已停止；可稍后手动重试" });
                    return;
                }
                response = (HttpWebResponse)await responseTask;
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    // One character more than 2097152: a read that fills the whole buffer means
                    // the body exceeded that size. A body of exactly 2097152 characters still
                    // fits.
                    char[] buffer = new char[2097153];
                    int total = 0, read;
                    while (total < buffer.Length && (read = await reader.ReadAsync(buffer, total, buffer.Length - total)) > 0)
                        total += read;
                    // Only WebException is caught below, so this throw reaches Command and becomes
                    // an error result.
                    if (total == buffer.Length) throw new InvalidOperationException("详情图响应过大");
                    // Drops the result if category_target ran again or the page moved to another
                    // item while the request was out.
                    if (generation != categoryGeneration || CategoryEvidence.ItemId(web.Source.ToString()) != itemId)
                        return;
                    string text = new string(buffer, 0, total);
                    Dictionary<string, object> media = video
                        ? CategoryEvidence.Video(text, itemId)
                        : CategoryEvidence.Description(text, url, itemId);
                    if (media != null)
                        Send(new { @event = "media_evidence", value = media });
                    else
                    {
                        string structure = CategoryEvidence.Structure(text);
                        // These two return codes in the reported structure are treated as rate
                        // limiting or a verification demand; nothing further is attempted.
                        bool limited = structure.Contains("return_code=RGV") || structure.Contains("return_code=FAIL_SYS_USER_VALIDATE");
                        Send(new
                        {
                            @event = "category_status",
                            value = limited
                                ? "详情图请求受限；未确认可操作的验证入口，已停止。主图和规格图仍可保存。"
                                : "详情图后台请求未返回有效图片数据，已停止；不能据此判断商品没有详情图。",
                            value2 = structure
                        });
                    }
                }
            }
            catch (WebException error)
            {
                // An HTTP error carries its response, so the status code can be reported; a
                // timeout or connection failure reports 0.
                var failed = error.Response as HttpWebResponse;
                Send(new
                {
                    @event = "category_status",
                    value = "详情图后台请求失败",
                    status = failed == null ? 0 : (int)failed.StatusCode
                });
                if (failed != null) failed.Dispose();
            }
            return;
        }
        // Braces are doubled for string.Format; the URL is inserted as a JSON string literal so
        // quotes in it cannot break the script. The page's response is discarded here and observed
        // through WebResourceResponseReceived.
        const string requestScript = "void fetch({0},{{credentials:'include'}}).catch(()=>{{}});";
        await web.ExecuteScriptAsync(string.Format(requestScript, Serializer().Serialize(url)));
    }

    /// <summary>
    /// An async void event handler, so every failure must be caught inside it. Target and
    /// generation are captured before the first await.
    /// </summary>
    private async void ReadCategoryResponse(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        var target = categoryTarget;
        var generation = categoryGeneration;
        // Accepts either the target item's own page or, while that item is displayed, any response
        // that DetailResponse recognises.
        bool itemDocument = CategoryEvidence.ItemId(e.Request.Uri) == target && target != "";
        if (target == "" || !(itemDocument
            || (CategoryEvidence.ItemId(web.Source.ToString()) == target
                && CategoryEvidence.DetailResponse(e.Request.Uri)))) return;
        try
        {
            if (e.Response.StatusCode != 200)
            {
                Send(new
                {
                    @event = "category_status",
                    value = "商品数据请求未成功，HTTP " + e.Response.StatusCode,
                    value2 = new Uri(e.Request.Uri).GetLeftPart(UriPartial.Path)
                });
                return;
            }
            using (var stream = await e.Response.GetContentAsync())
            {
                // A missing body is ignored without any status event.
                if (stream == null) return;
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    char[] buffer = new char[2097153];
                    int total = 0, read;
                    while (total < buffer.Length && (read = await reader.ReadAsync(buffer, total, buffer.Length - total)) > 0)
                        total += read;
                    // Here an oversized body is dropped silently instead of raising an error.
                    if (total == buffer.Length) return;
                    string body = new string(buffer, 0, total);
                    var evidence = itemDocument
                        ? CategoryEvidence.ParseDocument(body, target)
                        : CategoryEvidence.Parse(body, target);
                    // Parsing has already happened, but nothing is sent if the target or page
                    // changed while the body was read.
                    if (generation != categoryGeneration || CategoryEvidence.ItemId(web.Source.ToString()) != target)
                        return;
                    // Description responses from the in-page path are matched by exact path and
                    // produce media evidence rather than category evidence.
                    if (new Uri(e.Request.Uri).AbsolutePath == "/h5/mtop.taobao.detail.getdesc/7.0/")
                    {
                        var media = CategoryEvidence.Description(body, e.Request.Uri, target);
                        if (media != null)
                            Send(new { @event = "media_evidence", value = media });
                        else
                            Send(new
                            {
                                @event = "category_status",
                                value = "详情图响应未通过商品匹配或返回验证提示",
                                value2 = CategoryEvidence.Structure(body)
                            });
                    }
                    else if (evidence != null)
                    {
                        // Records which endpoint supplied the category, without its query string.
                        evidence["source_path"] = new Uri(e.Request.Uri).GetLeftPart(UriPartial.Path);
                        Send(new { @event = "category_evidence", value = evidence });
                    }
                    else Send(new
                    {
                        @event = "category_status",
                        value = "详情响应已收到，未发现与当前商品匹配的明确类目字段",
                        value2 = new Uri(e.Request.Uri).GetLeftPart(UriPartial.Path),
                        value3 = itemDocument ? CategoryEvidence.DocumentStructure(body) : CategoryEvidence.Structure(body)
                    });
                }
            }
        }
        catch
        {
            // Reading or parsing failures collapse into a single status; no result is tied to a
            // command id.
            Send(new { @event = "category_status", value = "详情响应内容读取失败；未确认类目" });
        }
    }

    private void ReadCommands()
    {
        try
        {
            // Blocks this background thread until the one client connects.
            commands.WaitForConnection();
            var reader = new StreamReader(commands, new UTF8Encoding(false));
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // A leading byte-order mark is stripped because the reader's encoding does not
                // consume one.
                var c = Serializer().Deserialize<Dictionary<string, object>>(line.TrimStart('\uFEFF'));
                if (Environment.GetEnvironmentVariable("ELRIBEX_WEBVIEW_TRACE") == "1")
                    Send(new { @event = "trace", value = "received", value2 = c["op"] });
                // 只让 WinForms 拥有线程负责浏览器操作；读取线程不能直接等待 WebView2。
                BeginInvoke((Action)(async () => await Command(c)));
                if (Environment.GetEnvironmentVariable("ELRIBEX_WEBVIEW_TRACE") == "1")
                    Send(new { @event = "trace", value = "queued" });
            }
        }
        catch (Exception error)
        {
            // Malformed JSON or a broken pipe also end the loop, after which the window is closed
            // as for a normal disconnect.
            Send(new { @event = "error", value = "本地通信错误：" + error.Message });
        }
        // 终端连接结束时通知 WinForms 线程自行退出。不能在命令线程直接调用 Close。
        try { BeginInvoke((Action)Close); } catch (Exception) { }
    }

    private async Task Command(Dictionary<string, object> c)
    {
        // Commands without an id report results under id 0.
        int id = c.ContainsKey("id") ? Convert.ToInt32(c["id"]) : 0;
        try
        {
        string op = (string)c["op"];
        if (Environment.GetEnvironmentVariable("ELRIBEX_WEBVIEW_TRACE") == "1")
            Send(new { @event = "trace", value = "dispatch", value2 = op });
        // Unknown ops do nothing and send no reply. Only screenshot, eval, frames and failures
        // produce result events.
        switch (op)
        {
        case "description_query":
            await QueryCategory(true);
            break;
        case "video_query":
            await QueryCategory(false, true);
            break;
        case "navigate": web.CoreWebView2.Navigate((string)c["url"]); break;
        case "html": web.NavigateToString((string)c["html"]); break;
        case "back": if (web.CanGoBack) web.GoBack(); break;
        case "reload": web.Reload(); break;
        case "stop": web.Stop(); break;
        case "close": Close(); break;
        case "new_window":
            // 新窗口复用同一 WebView2 环境，避免第二个 User Data Folder 冲突。
            new WebViewHost(data, (string)c["pipe"],
                Convert.ToBoolean(c["background"]), environment).Show();
            break;
        case "visibility": Opacity = Convert.ToBoolean(c["visible"]) ? 1 : 0; break;
        case "category_target":
            categoryTarget = Convert.ToString(c["item_id"]);
            // Invalidates lookups and responses still in flight for the previous target.
            categoryGeneration++;
            break;
        case "category_query":
            await QueryCategory();
            break;
        case "screenshot":
            using (var stream = new MemoryStream())
            {
                await web.CoreWebView2.CapturePreviewAsync(
                    CoreWebView2CapturePreviewImageFormat.Png, stream);
                // The base64 text is serialized again so that value is JSON, like the script
                // results from eval.
                Send(new { @event = "result", id, value = Serializer().Serialize(Convert.ToBase64String(stream.ToArray())) });
            }
            break;
        case "eval":
            // frame 为 0 时保持原有主框架行为，否则使用 FrameCreated 保存的对象。
            int frame = c.ContainsKey("frame") ? Convert.ToInt32(c["frame"]) : 0;
            string value = frame == 0
                ? await web.ExecuteScriptAsync((string)c["script"])
                : await frames[frame].ExecuteScriptAsync((string)c["script"]);
            Send(new { @event = "result", id, value });
            break;
        case "frames":
            var values = new List<object>();
            // Iterates a copy because frames can be destroyed, and removed from the dictionary, on
            // this thread during each await.
            foreach (var pair in new List<KeyValuePair<int, CoreWebView2Frame>>(frames))
            {
                try
                {
                    values.Add(new { id = pair.Key,
                        value = await pair.Value.ExecuteScriptAsync((string)c["script"]) });
                }
                catch (Exception) { }
            }
            Send(new { @event = "result", id, value = Serializer().Serialize(values) });
            break;
        }
        }
        catch (Exception error)
        {
            // The value "null" keeps the result valid JSON when only the error text is meaningful.
            Send(new { @event = "result", id, value = "null", error = error.ToString() });
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        web.Dispose();
        // Disposing the pipe ends the reader thread's ReadLine, whose follow-up Close is then
        // ignored.
        commands.Dispose();
        base.OnFormClosed(e);
        // Application.Run in Main has no main form, so the loop ends only here, when the last
        // window closes.
        if (Application.OpenForms.Count == 0) Application.ExitThread();
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // Clears the inherit flag on the standard input, output and error handles so processes
        // started later do not inherit them.
        foreach (int handle in new[] { -10, -11, -12 })
            SetHandleInformation(GetStdHandle(handle), 1, 0);
        // 按 UTF-8 交换 JSON。
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        // Expects the data folder, the pipe name and an optional "background"; any other argument
        // count exits without output.
        if (args.Length < 2 || args.Length > 3) return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        new WebViewHost(args[0], args[1], args.Length > 2 && args[2] == "background").Show();
        Application.Run();
    }
}
