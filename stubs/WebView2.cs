// Stand-in for the WebView2 runtime (Edge's renderer), which exists on
// Windows only: the members DrareVan calls, under the package's names. A
// navigation to a filtered URI is answered through WebResourceRequested, and
// the control shows the text of the document, tags and scripts dropped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2Environment {
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) { return "0.0.0.0 stand-in"; }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers) {
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, Headers = Headers };
        }
    }

    public class CoreWebView2WebResourceResponse {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public string Headers { get; set; }
    }

    public class CoreWebView2WebResourceRequest { public string Uri { get; set; } }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        public CoreWebView2WebResourceRequest Request { get; set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2 {
        readonly List<Regex> filters = new List<Regex>();
        readonly Action<string> show;
        internal CoreWebView2(Action<string> show) { this.show = show; Environment = new CoreWebView2Environment(); }
        public CoreWebView2Environment Environment { get; private set; }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));
        }

        /// <summary>
        /// Unlike the real control, which navigates asynchronously and renders the page, this stub
        /// raises WebResourceRequested synchronously inside Navigate and shows only the page's
        /// text.
        /// </summary>
        public void Navigate(string uri) {
            var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            if (WebResourceRequested != null && filters.Exists(f => f.IsMatch(uri))) WebResourceRequested(this, e);
            if (e.Response == null || e.Response.Content == null) { show(""); return; }
            var html = new StreamReader(e.Response.Content).ReadToEnd();
            html = Regex.Replace(html, @"<(script|style)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            show(WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<[^>]*>", ""), @"\s*\n\s*", "\n").Trim()));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        readonly Label page = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        public WebView2() { Controls.Add(page); }
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored here, and the returned task has already completed;
        /// the real control uses the given environment when it starts the browser process.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(t => page.Text = t);
            return Task.FromResult(0);
        }
    }
}
