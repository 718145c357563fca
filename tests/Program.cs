/*
 * Starts a test program under mono as a child process and turns each line it prints on standard
 * output into a JSON object that tests wait for and take. The output callback runs on a reader
 * thread, and it shares the line list with Wait and Lines through one lock and Monitor pulses.
 * Commands go to WebViewHost through named pipes, one client per pipe name, or to other programs
 * through standard input. Pages serves fixed HTML on loopback for navigation tests, and X11
 * creates and inspects real windows on the display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The programs start their own browsers: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One of the programs, started as the README says (mono, under the test command's DISPLAY), with
// the JSON lines that it prints.
sealed class Program : IDisposable
{
    /// <summary>
    /// Raising MaxJsonLength to int.MaxValue lets long lines, such as a base64 screenshot,
    /// deserialize without hitting the serializer's default length limit.
    /// </summary>
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    public readonly Process Process = new Process();
    /// <summary>
    /// A fresh folder per instance replaces "$folder" in the arguments, and Pages later reads the
    /// browser's DevToolsActivePort file from it.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "webview-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Lines not yet taken, in arrival order, guarded by locking the list itself.
    /// </summary>
    private readonly List<Dictionary<string, object>> lines = new List<Dictionary<string, object>>();
    /// <summary>
    /// One writer per pipe name, opened on first use and reused. It has no lock, and the shown
    /// tests use it only from the test thread.
    /// </summary>
    private readonly Dictionary<string, StreamWriter> pipes = new Dictionary<string, StreamWriter>();

    public Program(string name, string arguments, params string[] environment)
    {
        // Maps the test's own output folder to the program's: a base directory
        // ".../tests/bin/Debug/" with name "WebViewHost" becomes ".../WebViewHost/bin/Debug/".
        // GetFileName then takes the last path segment as the exe name.
        var folder = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine(name, "bin"));
        Process.StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, Path.GetFileName(name) + ".exe") + "\" " + arguments.Replace("$folder", Folder))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        // Splits each entry at its first '=' only, so "A=b=c" sets A to "b=c".
        foreach (var pair in environment) Process.StartInfo.EnvironmentVariables[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
        Process.OutputDataReceived += (s, e) =>
        {
            // Null data marks the end of the output stream, not a line.
            if (e.Data == null) return;
            // PulseAll wakes every Wait blocked on the list so it can check the new line.
            lock (lines) { lines.Add((Dictionary<string, object>)Json.DeserializeObject(e.Data)); Monitor.PulseAll(lines); }
        };
        Process.Start();
        // Asynchronous reading can only begin after Start, and it feeds the callback above.
        Process.BeginOutputReadLine();
    }

    public static Program WebViewHost(string pipe, params string[] environment)
    {
        // WebViewHost takes the profile folder, then the name of its first pipe.
        return new Program("WebViewHost", "$folder " + pipe, environment);
    }

    // The first line not taken yet that matches; it is taken.
    public Dictionary<string, object> Wait(Func<Dictionary<string, object>, bool> match, int seconds = 30)
    {
        // The deadline is fixed once, so wakeups for lines that don't match don't extend it.
        var end = DateTime.Now.AddSeconds(seconds);
        lock (lines)
            while (true)
            {
                // Takes the earliest match and removes it, so two calls with the same predicate
                // return two successive lines, for example two "loaded" events.
                var line = lines.FirstOrDefault(match);
                if (line != null) { lines.Remove(line); return line; }
                // Monitor.Wait releases the lock until a pulse or until the remaining time runs
                // out, and it returns false on timeout. The earlier check keeps a negative
                // remaining time out of it. The exception lists every untaken line for diagnosis.
                if (DateTime.Now > end || !Monitor.Wait(lines, end - DateTime.Now))
                    throw new TimeoutException("no such line in " + Json.Serialize(lines));
            }
    }

    public Dictionary<string, object> Event(string name, string channel = null)
    {
        // With no channel, any line with that event name matches. With a channel, the line's
        // "channel" must equal it too.
        return Wait(e => (string)e["event"] == name && (channel == null || (string)e["channel"] == channel));
    }

    public Dictionary<string, object> Result(int id)
    {
        // Convert.ToInt32 accepts whatever numeric type the serializer produced. An event line
        // that reuses the id is skipped unless its event is "result".
        return Wait(e => e.ContainsKey("id") && Convert.ToInt32(e["id"]) == id && (!e.ContainsKey("event") || (string)e["event"] == "result"));
    }

    /// <summary>
    /// Returns a copy taken under the lock. Reading it takes no lines.
    /// </summary>
    public List<Dictionary<string, object>> Lines { get { lock (lines) return lines.ToList(); } }

    // WebViewHost: one JSON command a line on the window's pipe.
    public void Command(string pipe, object command)
    {
        StreamWriter writer;
        if (!pipes.TryGetValue(pipe, out writer))
        {
            var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out);
            // Waits up to ten seconds for the host to create the pipe, then throws.
            client.Connect(10000);
            // AutoFlush sends each command line as soon as it is written.
            pipes[pipe] = writer = new StreamWriter(client) { AutoFlush = true };
        }
        writer.WriteLine(Json.Serialize(command));
    }

    public void EndPipe(string pipe)
    {
        // Closing the client end lets the host see that pipe end. A name never used with Command
        // throws here.
        pipes[pipe].Dispose();
        pipes.Remove(pipe);
    }

    // Host: one JSON command a line on standard input.
    public void Command(object command)
    {
        Process.StandardInput.WriteLine(Json.Serialize(command));
        // Without the flush, the command could stay in the writer's buffer.
        Process.StandardInput.Flush();
    }

    // The browser of this program, seen through its DevTools port: the URLs of its pages.
    public List<string> Pages()
    {
        // The browser writes its DevTools port as the first line of this file in Folder.
        var port = File.ReadAllLines(Path.Combine(Folder, "DevToolsActivePort"))[0];
        // Proxy is null so the loopback request doesn't go through any system proxy.
        using (var client = new WebClient { Proxy = null })
            return ((object[])Json.DeserializeObject(client.DownloadString("http://127.0.0.1:" + port + "/json/list")))
                .Cast<Dictionary<string, object>>().Where(t => (string)t["type"] == "page").Select(t => (string)t["url"]).ToList();
    }

    public bool Exits(int seconds = 20)
    {
        // Returns false if the program is still running after the given seconds.
        return Process.WaitForExit(seconds * 1000);
    }

    public void Dispose()
    {
        // Errors are swallowed so disposal always goes on to end the process.
        foreach (var pipe in pipes.Values) try { pipe.Dispose(); } catch (Exception) { }
        // A program that already exited is not killed; the short wait then gives it time to
        // finish.
        try { if (!Process.HasExited) Process.Kill(); } catch (Exception) { }
        Process.WaitForExit(5000);
    }
}

// Pages on a loopback port: path -> HTML; "/slow" answers after five seconds.
sealed class Pages : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    public readonly string Root;

    public Pages(Dictionary<string, string> pages)
    {
        // A random port in [20000, 60000) for each server.
        var port = new Random().Next(20000, 60000);
        Root = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Root);
        listener.Start();
        // The accept loop runs on a background thread, and each request goes to the thread pool so
        // a "/slow" request doesn't hold up others.
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends the loop.
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    string html;
                    // Only "/slow" sleeps. It is then looked up like any other path.
                    if (context.Request.Url.AbsolutePath == "/slow") Thread.Sleep(5000);
                    // An unknown path gets 404 with the body "missing".
                    context.Response.StatusCode = pages.TryGetValue(context.Request.Url.AbsolutePath, out html) ? 200 : 404;
                    var bytes = System.Text.Encoding.UTF8.GetBytes(html ?? "missing");
                    context.Response.ContentType = "text/html; charset=utf-8";
                    // Write failures are ignored, as when the browser drops a request that was
                    // stopped.
                    try { context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close(); } catch (Exception) { }
                });
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() { listener.Close(); }
}

// A parent window of the test's own, on the test command's X display, through libX11.
static class X11
{
    [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
    [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr display);
    [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent, int x, int y, uint width, uint height, uint border, ulong borderColor, ulong background);
    [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern int XMapWindow(IntPtr display, IntPtr window);
    [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern int XChangeProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr type, int format, int mode, byte[] data, int count);
    [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
    [System.Runtime.InteropServices.DllImport("libX11.so.6")] public static extern int XSync(IntPtr display, bool discard);
    [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern int XGetWindowAttributes(IntPtr display, IntPtr window, int[] attributes);
    /// <summary>
    /// A zero name opens the display named by the DISPLAY variable. The connection is opened once
    /// and shared by every call.
    /// </summary>
    public static readonly IntPtr Display = XOpenDisplay(IntPtr.Zero);

    // A mapped window of this process (_NET_WM_PID), with a class name when one is given.
    public static IntPtr Window(IntPtr parent, string className = null)
    {
        // A zero parent means the root window. Each window is 640 by 480 at the parent's origin.
        var window = XCreateSimpleWindow(Display, parent == IntPtr.Zero ? XDefaultRootWindow(Display) : parent, 0, 0, 640, 480, 0, 0, 0);
        // Xlib passes format-32 property data as C longs, so the process id is written as one
        // 8-byte long.
        XChangeProperty(Display, window, XInternAtom(Display, "_NET_WM_PID", false), (IntPtr)6, 32, 0,
            BitConverter.GetBytes((long)Process.GetCurrentProcess().Id), 1);
        if (className != null)
        {
            // Two NUL-terminated copies of the name, in one property.
            var name = System.Text.Encoding.ASCII.GetBytes(className + "\0" + className + "\0");
            XChangeProperty(Display, window, (IntPtr)67, (IntPtr)31, 8, 0, name, name.Length);
        }
        XMapWindow(Display, window);
        // The sync makes the window exist on the server before its id is handed to another
        // process.
        XSync(Display, false);
        return window;
    }

    public static List<IntPtr> Children(IntPtr window)
    {
        IntPtr root, parent, children; int count;
        XQueryTree(Display, window, out root, out parent, out children, out count);
        // The children array holds count window ids, read at pointer stride.
        return Enumerable.Range(0, count).Select(i => System.Runtime.InteropServices.Marshal.ReadIntPtr(children, i * IntPtr.Size)).ToList();
    }

    // x, y, width, height and whether it is shown (map state IsViewable), from the 64-bit XWindowAttributes.
    public static int[] Geometry(IntPtr window)
    {
        // 64 ints leave room for the whole attributes struct; x, y, width and height are its first
        // four ints.
        var attributes = new int[64];
        XGetWindowAttributes(Display, window, attributes);
        return new[] { attributes[0], attributes[1], attributes[2], attributes[3], attributes[23] == 2 ? 1 : 0 };
    }
}
