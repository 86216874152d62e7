using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DrareVan {
    // The setup window. It shows the screens from the bytes Trust read, never
    // from disk, and runs the pass's helper from the file Trust holds.
    internal sealed class SetupForm : Form {
        const string Origin = "https://setup.invalid/";
        static Process pass;
        readonly Args a;
        volatile bool running;
        readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill };

        public SetupForm(Args a) {
            this.a = a;
            Text = a.Uninstall ? "Garvivia Uninstall" : "DrareVan";
            Controls.Add(view);
        }

        // The pass's exit code once it has ended; 3 until then.
        public int ExitCode { get { var p = pass; return p != null && p.HasExited ? p.ExitCode : 3; } }

        public async void Begin() {
            Show();
            await view.EnsureCoreWebView2Async();
            var web = view.CoreWebView2;
            web.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
            web.WebResourceRequested += (s, e) => {
                byte[] b; var path = Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath.TrimStart('/'));
                e.Response = a.Screens.TryGetValue(path, out b)
                    ? web.Environment.CreateWebResourceResponse(new MemoryStream(b), 200, "OK", "Content-Type: " + MimeMapping.GetMimeMapping(path))
                    : web.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
            };
            web.Navigate(Origin + "index.html");

            // The pass runs on a thread of its own, so that what it throws
            // reaches the domain handler on any runtime.
            running = true;
            new Thread(Run) { IsBackground = true }.Start();
        }

        void Run() {
            // The held file stays open until its helper has exited.
            using (var held = Trust.Hold(a.Uninstall ? a.Un : a.Setup)) {
                if (held != null) {
                    var args = string.Format("--mode {0} --dir \"{1}\" --key \"{2}\" --size {3} --version \"{4}\"", a.Uninstall ? "uninstall" : "install", a.Dir, a.Key, a.Size, a.Version);
                    pass = Process.Start(new ProcessStartInfo(held.At, args) { UseShellExecute = false });
                    pass.WaitForExit();
                }
            }
            running = false;
            BeginInvoke((Action)Close);
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (running) e.Cancel = true;
            base.OnFormClosing(e);
        }

        // A pass still running is waited for, so the process ends with its result.
        public static void PendingBack() { var p = pass; if (p != null) p.WaitForExit(); }

        public static bool Removable(Args a) { return Directory.Exists(a.Dir); }
    }
}
