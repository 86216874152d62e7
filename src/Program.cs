/*
 * Starts the setup or uninstall window after a chain of checks. The checks cover the build's own
 * signature state, the parsed and validated arguments, removability for an uninstall, and an
 * installed WebView2 runtime. Any failed check returns 3. A named mutex allows one window per
 * session: a later launch brings the open window forward and returns 1. Otherwise SetupForm runs
 * under an ApplicationContext, and Main returns the form's exit code.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace DrareVan {
    internal static class Program {
        static SetupForm form; static System.Threading.Mutex one;
        /// <summary>
        /// The field is cleared before disposing, so a repeated call finds null and does nothing;
        /// errors from Dispose are swallowed.
        /// </summary>
        public static void Free() { var m = one; one = null; try { if (m != null) m.Dispose(); } catch {} }
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr FindWindow(string cls, string title);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);

        [System.STAThread]
        static int Main(string[] argv) {
            // Unhandled exceptions reach the domain handler, which ends the
            // process with the form's exit code.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            // The exit code is 3 when the failure comes before the form is built, and the form's
            // own code after that.
            AppDomain.CurrentDomain.UnhandledException += delegate { SetupForm.PendingBack(); Environment.Exit(form == null ? 3 : form.ExitCode); };

            // Clear every WEBVIEW2_ variable before the window exists, so
            // nothing from the environment steers the embedded runtime.
            foreach (System.Collections.DictionaryEntry e in Environment.GetEnvironmentVariables()) {
                var k = Convert.ToString(e.Key);
                if (k.StartsWith("WEBVIEW2_", StringComparison.OrdinalIgnoreCase)) Environment.SetEnvironmentVariable(k, null);
            }

            if (!Trust.Sound) return 3;
            var a = Args.Parse(argv); if (a == null) return 3;
            // An uninstall pass also needs SetupForm.Removable to accept the parsed arguments.
            if (a.Uninstall && !SetupForm.Removable(a)) return 3;

            // It must exist to host; otherwise we let the bootstrapper's own refusal show.
            string rt = null;
            try { rt = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch { }
            if (string.IsNullOrEmpty(rt)) return 3;

            bool first;
            // The handle stays in `one` while this window lives, so later launches in the same
            // session see first as false.
            one = new System.Threading.Mutex(false, @"Local\ai.garvivia.desktop.setup-window", out first);
            if (!first) {
                // Bring the window that is already open forward.
                var h = FindWindow(null, "DrareVan"); if (h == IntPtr.Zero) h = FindWindow(null, "Garvivia Uninstall");
                // Command 9 restores a minimized window before it is brought to the foreground.
                if (h != IntPtr.Zero && IsWindowVisible(h)) { ShowWindow(h, 9); SetForegroundWindow(h); }
                Free(); return 1;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            form = new SetupForm(a);
            var ctx = new ApplicationContext();
            // Closing the form ends the message loop that Application.Run(ctx) starts, so Main can
            // return the exit code.
            form.FormClosed += delegate { ctx.ExitThread(); };
            form.Begin();
            Application.Run(ctx);
            return form.ExitCode;
        }
    }
}
