// Stand-in for WebView2's Windows Forms control off Windows (see Core.cs): the control paints
// nothing; its page lives in a headless Chromium target of the environment.
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private double zoom = 1;

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Getter only here; WebView2's own Source property also has a setter, which navigates.
        /// </summary>
        public Uri Source
        {
            get
            {
                Uri uri;
                return CoreWebView2 != null && Uri.TryCreate(CoreWebView2.Source, UriKind.Absolute, out uri)
                    ? uri : new Uri("about:blank");
            }
        }

        public bool CanGoBack { get { return CoreWebView2 != null && CoreWebView2.CanGo(-1); } }
        public bool CanGoForward { get { return CoreWebView2 != null && CoreWebView2.CanGo(1); } }

        public event EventHandler<EventArgs> ZoomFactorChanged;

        // Browser zoom: the page is laid out as if the window were 1/zoom as large.
        public double ZoomFactor
        {
            get { return zoom; }
            set
            {
                if (value == zoom) return;
                zoom = value;
                if (CoreWebView2 != null) CoreWebView2.Zoom(value);
                if (ZoomFactorChanged != null) ZoomFactorChanged(this, EventArgs.Empty);
            }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            if (environment == null) environment = await CoreWebView2Environment.CreateAsync();
            var target = await environment.Call("Target.createTarget", "{\"url\":\"about:blank\"}", null);
            var view = new CoreWebView2(environment, this);
            await view.Attach((string)target["targetId"]);
            // A ZoomFactor set before this point stays in the field and is never sent to the new
            // view, whereas WebView2 applies a zoom set before initialization once initialization
            // finishes.
            CoreWebView2 = view;
        }

        public void NavigateToString(string html)
        {
            CoreWebView2.Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html)));
        }

        public void GoBack() { CoreWebView2.Go(-1); }
        public void GoForward() { CoreWebView2.Go(1); }
        public void Reload() { CoreWebView2.Reload(); }
        public void Stop() { CoreWebView2.Stop(); }

        public Task<string> ExecuteScriptAsync(string script)
        {
            return CoreWebView2.Evaluate(script, null);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
