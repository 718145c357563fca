/*
 * Runs WebViewHost end to end through named pipes: each test waits for "ready", sends JSON
 * commands and takes event and result lines in the order they arrive. It covers the startup
 * announcements and tracing, navigation and load outcomes, script evaluation in numbered frames,
 * screenshots, a second window sharing the browser profile, and the error reply of a failed
 * command. Results carry their values as JSON text, so strings come back quoted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

public class WebViewHostTests
{
    [Fact]
    public void StartsAnnouncesItsWindowAndBrowserThenTracesCommands()
    {
        using (var program = Program.WebViewHost("start", "ELRIBEX_WEBVIEW_TRACE=1"))
        {
            // The window event carries a positive native window id.
            Assert.True(Convert.ToInt64(program.Event("window", "start")["value"]) > 0);
            var ready = program.Event("ready", "start");
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", (string)ready["version"]);
            Assert.Contains("Chrome/", (string)ready["userAgent"]);
            program.Command("start", new { op = "stop" });
            // Tracing reports a command first as "received" and later as "dispatch", each naming
            // the op in value2.
            Assert.Equal("stop", program.Wait(e => (string)e["event"] == "trace" && (string)e["value"] == "received")["value2"]);
            // Takes whichever trace line comes next, so a "dispatch" line must still follow it.
            program.Event("trace");
            Assert.Equal("stop", program.Wait(e => (string)e["event"] == "trace" && (string)e["value"] == "dispatch")["value2"]);
        }
        // With a wrong argument count the host exits without printing any line.
        using (var program = new Program("WebViewHost", "only-one-argument"))
        {
            Assert.True(program.Exits());
            Assert.Empty(program.Lines);
        }
    }

    [Fact]
    public void BrowsesAndReportsEachLoad()
    {
        // "/slow" answers only after five seconds, which leaves time to stop it.
        using (var pages = new Pages(new Dictionary<string, string> { { "/a", "<p>a</p>" }, { "/b", "<p>b</p>" }, { "/slow", "late" } }))
        using (var program = Program.WebViewHost("browse"))
        {
            program.Event("ready");
            program.Command("browse", new { op = "navigate", url = pages.Root + "a" });
            // The URL event comes before the page's "loaded" event.
            Assert.Equal(pages.Root + "a", program.Event("url")["value"]);
            Assert.Equal(true, program.Event("loaded")["success"]);
            program.Command("browse", new { op = "navigate", url = pages.Root + "b" });
            Assert.Equal(pages.Root + "b", program.Event("url")["value"]);
            program.Event("loaded");
            program.Command("browse", new { op = "back" });
            Assert.Equal(pages.Root + "a", program.Event("url")["value"]);
            program.Event("loaded");
            program.Command("browse", new { op = "reload" });
            Assert.Equal(true, program.Event("loaded")["success"]);
            program.Command("browse", new { op = "html", html = "<p id=x>written</p>" });
            // HTML written directly is loaded as a data URL.
            Assert.StartsWith("data:text/html", (string)program.Event("url")["value"]);
            program.Event("loaded");
            program.Command("browse", new { id = 1, op = "eval", script = "document.getElementById('x').textContent" });
            Assert.Equal("\"written\"", program.Result(1)["value"]);

            program.Command("browse", new { op = "navigate", url = pages.Root + "slow" });
            // The pause lets the slow navigation start before it is stopped.
            Thread.Sleep(1000);
            program.Command("browse", new { op = "stop" });
            var stopped = program.Event("loaded");
            Assert.Equal(false, stopped["success"]);
            // A stopped load reports failure with the reason "OperationCanceled".
            Assert.Equal("OperationCanceled", stopped["error"]);

            program.Command("browse", new { op = "navigate", url = "chrome://crash" });
            // Navigating to the crash URL kills the renderer, and the host reports that in an
            // error event.
            Assert.Equal("浏览器进程异常：RenderProcessExited", program.Event("error")["value"]);
        }
    }

    [Fact]
    public void RunsScriptsInTheMainFrameAndNumberedFrames()
    {
        using (var program = Program.WebViewHost("scripts"))
        {
            program.Event("ready");
            program.Command("scripts", new { op = "html", html = "<iframe srcdoc=\"<i>one</i><iframe srcdoc='<b>two</b>'></iframe>\"></iframe>" });
            program.Event("loaded");
            program.Command("scripts", new { id = 1, op = "eval", script = "({sum: 1 + 2, frames: window.frames.length})" });
            // Only the outer iframe counts in the main window's frames; the nested one belongs to
            // it.
            Assert.Equal("{\"sum\":3,\"frames\":1}", program.Result(1)["value"]);
            // The outer frame is number 1 and the nested one is number 2, as result 4 confirms.
            program.Command("scripts", new { id = 2, op = "eval", script = "document.body.firstChild.textContent", frame = 1 });
            Assert.Equal("\"one\"", program.Result(2)["value"]);
            program.Command("scripts", new { id = 3, op = "eval", script = "document.body.textContent", frame = 2 });
            Assert.Equal("\"two\"", program.Result(3)["value"]);
            program.Command("scripts", new { id = 4, op = "frames", script = "document.body.firstChild.tagName" });
            // The frames op runs the script in each frame and lists id and value pairs. Each value
            // is itself JSON text, hence the double escaping.
            Assert.Equal("[{\"id\":1,\"value\":\"\\\"I\\\"\"},{\"id\":2,\"value\":\"\\\"B\\\"\"}]", program.Result(4)["value"]);

            // A new page destroys the old frames; their numbers are not used again.
            program.Command("scripts", new { op = "html", html = "<iframe srcdoc='<u>three</u>'></iframe>" });
            program.Event("loaded");
            program.Command("scripts", new { id = 5, op = "frames", script = "document.body.textContent" });
            // The new page's only frame gets number 3.
            Assert.Equal("[{\"id\":3,\"value\":\"\\\"three\\\"\"}]", program.Result(5)["value"]);
        }
    }

    [Fact]
    public void ScreenshotIsAPngOfThePage()
    {
        using (var program = Program.WebViewHost("shot"))
        {
            program.Event("ready");
            program.Command("shot", new { op = "html", html = "<body style='background:#f00'>" });
            program.Event("loaded");
            program.Command("shot", new { id = 1, op = "screenshot" });
            // The result value is a JSON string of base64, so it is deserialized before decoding.
            var png = Convert.FromBase64String(Program.Json.Deserialize<string>((string)program.Result(1)["value"]));
            // The first four bytes of the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            using (var image = new System.Drawing.Bitmap(new System.IO.MemoryStream(png)))
                Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 0).ToArgb(), image.GetPixel(10, 10).ToArgb());
        }
    }

    [Fact]
    public void WindowsSharePipesEndAndPopupsFollowTheirScheme()
    {
        using (var pages = new Pages(new Dictionary<string, string> { { "/a", "<p>a</p>" }, { "/popup", "popup" } }))
        using (var program = Program.WebViewHost("first"))
        {
            program.Event("ready");
            program.Command("first", new { op = "navigate", url = pages.Root + "a" });
            program.Event("loaded");
            // About:blank pages already open are counted first, so the check below measures only
            // the one opened by script.
            int blank = program.Pages().Count(url => url == "about:blank");
            // Opens one HTTP popup, one about:blank and one mailto link. The final 1 gives the
            // eval a value to return.
            program.Command("first", new { id = 1, op = "eval", script = "localStorage.setItem('shared', 'yes'); window.open('" + pages.Root + "popup'); window.open('about:blank'); window.open('mailto:x@example.com'); 1" });
            program.Result(1);
            // A second window on the same host gets its own pipe, and its events carry "second" as
            // their channel.
            program.Command("first", new { op = "new_window", pipe = "second", background = true });
            program.Event("window", "second");
            program.Event("ready", "second");
            program.Command("second", new { op = "navigate", url = pages.Root + "a" });
            program.Event("loaded", "second");
            program.Command("second", new { id = 2, op = "eval", script = "localStorage.getItem('shared')" });
            // Storage written by the first window is visible in the second, so both use one
            // browser profile.
            Assert.Equal("\"yes\"", program.Result(2)["value"]);
            var open = program.Pages();
            Assert.Contains(pages.Root + "popup", open);
            // The about:blank popup adds exactly one page, and the mailto link opens none.
            Assert.Equal(blank + 1, open.Count(url => url == "about:blank"));
            Assert.DoesNotContain(open, url => url.StartsWith("mailto:"));

            program.Command("second", new { op = "visibility", visible = true });
            program.Command("second", new { op = "close" });
            Thread.Sleep(2000);
            // Closing the second window leaves the host running while the first pipe is still
            // open.
            Assert.False(program.Process.HasExited);
            program.EndPipe("first");
            // Ending the last open pipe makes the host exit.
            Assert.True(program.Exits());
        }
    }

    [Fact]
    public void AFailingCommandAnswersNullWithTheError()
    {
        using (var program = Program.WebViewHost("fail"))
        {
            program.Event("ready");
            // Frame 99 was never numbered, so the eval fails with a KeyNotFoundException.
            program.Command("fail", new { id = 7, op = "eval", script = "1", frame = 99 });
            var result = program.Result(7);
            // A failed command still answers its id, with the value "null" and the error text.
            Assert.Equal("null", result["value"]);
            Assert.Contains("KeyNotFoundException", (string)result["error"]);
            program.Command("fail", new { id = 8, op = "eval", script = "throw new Error('x')" });
            // A script that throws is not a failed command: its result has no error field.
            Assert.False(program.Result(8).ContainsKey("error"));
        }
    }
}
