/*
 * Starts Program in Host mode as a child process and drives it through JSON command objects with
 * an id, which it answers by that id. It also emits event lines such as ready, navigation,
 * network, zoom and fatal, which the tests wait for by kind. The tests check window embedding and
 * placement through X11 helpers, and navigation against local Pages servers. They also cover
 * script execution, zoom and snapshots, session restore, popups, and how the host exits on close
 * or end of input. Each host is disposed by its using block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class HostTests
{
    /// <summary>
    /// Arguments are the parent window handle in decimal, the literal $folder and the proxy
    /// setting. IntPtr.Zero gives a parent of 0.
    /// </summary>
    static Program Host(IntPtr parent, string proxy = "direct")
    {
        return new Program("Host", parent.ToInt64() + " $folder " + proxy);
    }

    /// <summary>
    /// Fails with the host's own error text when the answer carries an error; otherwise returns the
    /// result value.
    /// </summary>
    static object Answer(Program host, int id)
    {
        var answer = host.Result(id);
        Assert.False(answer.ContainsKey("error"), answer.ContainsKey("error") ? (string)answer["error"] : "");
        return answer["result"];
    }

    /// <summary>
    /// Lines without a kind give "", so predicates comparing kinds never throw on them.
    /// </summary>
    static string Kind(Dictionary<string, object> line)
    {
        return line.ContainsKey("kind") ? (string)line["kind"] : "";
    }

    /// <summary>
    /// busy true marks the start of a navigation and busy false its end, which also carries url and
    /// error.
    /// </summary>
    static Dictionary<string, object> Navigation(Program host, bool busy)
    {
        return host.Wait(e => Kind(e) == "navigation" && (bool)e["busy"] == busy);
    }

    [Fact]
    public void EmbedsInItsParentPlacesItselfAndFocusesTheWorkspace()
    {
        var parent = X11.Window(IntPtr.Zero);
        using (var host = Host(parent))
        {
            var ready = host.Wait(e => Kind(e) == "ready");
            Assert.Equal(parent.ToInt64(), Convert.ToInt64(ready["parent"]));
            Assert.Matches(@"^\d+\.", (string)ready["browser"]);
            var window = Assert.Single(X11.Children(parent));
            host.Command(new { id = 1, action = "workspace-focus" });
            // Before any bounds command the host answers that the workspace input window is not
            // ready yet.
            Assert.Equal("工作台输入窗口尚未就绪", host.Result(1)["error"]);

            host.Command(new { id = 2, action = "bounds", x = 10, y = 20, width = 300, height = 200, visible = true });
            Assert.Equal(true, Answer(host, 2));
            X11.XSync(X11.Display, false);
            // Geometry is x, y, width, height and a mapped flag. XSync flushes pending requests
            // first so the move is visible to the query.
            Assert.Equal(new[] { 10, 20, 300, 200, 1 }, X11.Geometry(window));
            host.Command(new { id = 3, action = "bounds", x = 10, y = 20, width = 0, height = 200, visible = false });
            Answer(host, 3);
            // A zero width comes back as 1, and visible false unmaps the window.
            Assert.Equal(new[] { 10, 20, 1, 200, 0 }, X11.Geometry(window));

            // The renderer's child window under the parent is the workspace, and after the focus
            // command it also holds input focus.
            var workspace = X11.Window(parent, "Chrome_RenderWidgetHostHWND");
            host.Command(new { id = 4, action = "workspace-focus" });
            var focused = (Dictionary<string, object>)Answer(host, 4);
            Assert.Equal(workspace.ToInt64(), Convert.ToInt64(focused["workspace"]));
            Assert.Equal(workspace.ToInt64(), Convert.ToInt64(focused["focus"]));
        }
        // A parent handle that cannot be embedded into produces a fatal line, and then the process
        // exits.
        using (var host = Host(new IntPtr(0x7ffffff0)))
        {
            Assert.Equal("无法将 WebView2 嵌入主窗口", host.Wait(e => Kind(e) == "fatal")["message"]);
            Assert.True(host.Exits());
        }
    }

    [Fact]
    public void NavigatesWebPagesAndReportsNetworkEvents()
    {
        using (var pages = new Pages(new Dictionary<string, string> { { "/a", "<p>a</p>" }, { "/b", "<p>b</p>" } }))
        using (var host = Host(IntPtr.Zero))
        {
            host.Wait(e => Kind(e) == "ready");
            host.Command(new { id = 1, action = "navigate", url = pages.Root + "a" });
            Answer(host, 1);
            Assert.Equal(pages.Root + "a", Navigation(host, true)["url"]);
            var loaded = Navigation(host, false);
            Assert.Equal(pages.Root + "a", loaded["url"]);
            Assert.Null(loaded["error"]);
            // Network events are forwarded with the CDP event name and its parameters, here the
            // request for page a.
            var request = host.Wait(e => Kind(e) == "network" && (string)e["eventName"] == "Network.requestWillBeSent");
            Assert.Equal(pages.Root + "a", ((Dictionary<string, object>)((Dictionary<string, object>)request["parameters"])["request"])["url"]);
            host.Wait(e => Kind(e) == "network" && (string)e["eventName"] == "Network.requestWillBeSentExtraInfo");

            host.Command(new { id = 2, action = "navigate", url = pages.Root + "b" });
            Assert.Equal(pages.Root + "b", Navigation(host, false)["url"]);
            host.Command(new { id = 3, action = "back" });
            Assert.Equal(pages.Root + "a", Navigation(host, false)["url"]);
            host.Command(new { id = 4, action = "forward" });
            Assert.Equal(pages.Root + "b", Navigation(host, false)["url"]);
            host.Command(new { id = 5, action = "reload" });
            Assert.Null(Navigation(host, false)["error"]);

            // Binding port 0 picks a free port, and stopping the listener leaves nothing on it, so
            // navigating there fails with CannotConnect.
            var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            closed.Start();
            var port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            host.Command(new { id = 6, action = "navigate", url = "http://127.0.0.1:" + port + "/" });
            Assert.Equal("CannotConnect", Navigation(host, false)["error"]);
            // Only http and https are navigable, so a file URL is refused.
            host.Command(new { id = 7, action = "navigate", url = "file:///etc/hostname" });
            Assert.Equal("只支持 HTTP/HTTPS 网页", host.Result(7)["error"]);
        }
    }

    [Fact]
    public void ExecutesSnapshotsAndZooms()
    {
        using (var pages = new Pages(new Dictionary<string, string> { { "/a", "<script>var mark = 'page';</script>" } }))
        using (var host = Host(IntPtr.Zero))
        {
            host.Wait(e => Kind(e) == "ready");
            host.Command(new { id = 1, action = "navigate", url = pages.Root + "a" });
            Navigation(host, false);
            // The promise is awaited and its object comes back as a dictionary.
            host.Command(new { id = 2, action = "execute", expression = "Promise.resolve({mark, width: innerWidth})" });
            var page = (Dictionary<string, object>)Answer(host, 2);
            Assert.Equal("page", page["mark"]);
            // An isolated execution does not see the page's global mark.
            host.Command(new { id = 3, action = "execute", expression = "typeof mark", isolated = true });
            Assert.Equal("undefined", Answer(host, 3));
            host.Command(new { id = 4, action = "execute", expression = "nothing.here" });
            Assert.StartsWith("网页脚本执行失败：", (string)host.Result(4)["error"]);

            // The zoom event comes before the answer. With zoom 2 the page lays out at half the
            // width, so innerWidth halves.
            host.Command(new { id = 5, action = "zoom", factor = 2 });
            Assert.Equal(2, Convert.ToInt32(host.Wait(e => Kind(e) == "zoom")["value"]));
            Assert.Equal(2, Convert.ToInt32(Answer(host, 5)));
            host.Command(new { id = 6, action = "execute", expression = "innerWidth" });
            Assert.Equal(Convert.ToInt32(page["width"]) / 2, Convert.ToInt32(Answer(host, 6)));
            // 3.5 is above the allowed 25% to 300% range, so it is refused.
            host.Command(new { id = 7, action = "zoom", factor = 3.5 });
            Assert.Equal("缩放范围为25%到300%", host.Result(7)["error"]);

            host.Command(new { id = 8, action = "snapshot" });
            // The answer is a PNG data URL, and the decoded image is 800 pixels wide.
            var png = Convert.FromBase64String(((string)Answer(host, 8)).Substring("data:image/png;base64,".Length));
            using (var image = new System.Drawing.Bitmap(new System.IO.MemoryStream(png)))
                Assert.Equal(800, image.Width);
        }
    }

    [Fact]
    public void RestoresSessionStorageAndOpensPopupsInTheLoginWindow()
    {
        using (var pages = new Pages(new Dictionary<string, string> { { "/a", "<p>a</p>" }, { "/login", "<p>login</p>" } }))
        using (var host = Host(IntPtr.Zero))
        {
            host.Wait(e => Kind(e) == "ready");
            // The second restore replaces the first, so sessionStorage holds only token.
            host.Command(new { id = 0, action = "session-restore", origin = pages.Root.TrimEnd('/'), entries = new[] { new[] { "stale", "t0" } } });
            Answer(host, 0);
            host.Command(new { id = 1, action = "session-restore", origin = pages.Root.TrimEnd('/'), entries = new[] { new[] { "token", "t1" } } });
            Answer(host, 1);
            host.Command(new { id = 2, action = "navigate", url = pages.Root + "a" });
            Navigation(host, false);
            host.Command(new { id = 3, action = "execute", expression = "JSON.stringify(sessionStorage)" });
            Assert.Equal("{\"token\":\"t1\"}", Answer(host, 3));
            // A non-http origin is refused as an invalid session origin.
            host.Command(new { id = 4, action = "session-restore", origin = "ftp://x", entries = new object[0] });
            Assert.Equal("无效会话来源", host.Result(4)["error"]);

            // The number of blank pages is counted before the popups open. The sleep gives the
            // popup time to appear in the page list. The login URL opens while the blank count
            // stays the same, and the mailto popup is never opened.
            int blank = host.Pages().Count(url => url == "about:blank");
            host.Command(new { id = 5, action = "execute", expression = "window.open('" + pages.Root + "login'); window.open('mailto:x@example.com'); 1" });
            Answer(host, 5);
            System.Threading.Thread.Sleep(3000);
            var open = host.Pages();
            Assert.Contains(pages.Root + "login", open);
            // The login window's own page gave way to the popup.
            Assert.Equal(blank, open.Count(url => url == "about:blank"));
            Assert.DoesNotContain(open, url => url.StartsWith("mailto:"));
        }
    }

    [Fact]
    public void AnswersUnknownActionsAndEndsWithCloseOrInput()
    {
        using (var host = Host(IntPtr.Zero))
        {
            host.Wait(e => Kind(e) == "ready");
            // An unknown action gets an invalid-action error instead of ending the host.
            host.Command(new { id = 1, action = "dance" });
            Assert.Equal("无效操作", host.Result(1)["error"]);
            host.Command(new { id = 2, action = "close" });
            Assert.True(host.Exits());
        }
        using (var host = Host(IntPtr.Zero))
        {
            host.Wait(e => Kind(e) == "ready");
            // Closing standard input ends the host just as a close command does.
            host.Process.StandardInput.Close();
            Assert.True(host.Exits());
        }
    }
}
