/*
 * Starts the built DrareVan.exe under mono as a separate process, with install or uninstall
 * options that point both helpers at Helper.exe, and checks its exit code and what the helper left
 * in a temporary directory made for each test. Install builds a full, valid option list and lets
 * one test drop or replace a single option. One test reaches the running window through Xlib
 * calls, so it needs an X display and libX11.so.6.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace DrareVan.Tests {
    // Each pass starts the built window as users do, `mono bin/DrareVan.exe`:
    // in this signed host's own process Trust rightly refuses.
    public sealed class PassTests : IDisposable {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Helper = Path.Combine(Bin, "Helper.exe");
        static readonly string Ui = Path.Combine(Bin, "../ui");
        /// <summary>
        /// xUnit makes a new instance for each fact, so each test gets its own fresh directory,
        /// which Dispose deletes with everything in it.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string D { get { return Path.Combine(tmp, "D"); } }

        public PassTests() { Directory.CreateDirectory(tmp); }
        public void Dispose() { Directory.Delete(tmp, true); }

        static Process Start(string[] args) {
            var line = "\"" + Path.Combine(Bin, "DrareVan.exe") + "\"";
            // Each argument is wrapped in double quotes, so paths that contain spaces stay one
            // argument.
            foreach (var s in args) line += " \"" + s + "\"";
            return Process.Start(new ProcessStartInfo("mono", line) { UseShellExecute = false });
        }
        static int Run(params string[] args) {
            // A run that has not ended within 60 seconds fails with "no end" instead of blocking
            // the test run.
            using (var p = Start(args)) { Assert.True(p.WaitForExit(60000), "no end"); return p.ExitCode; }
        }
        // The install pass, with option `name` given `value`, or left out when that is null.
        string[] Install(string name = null, string value = null) {
            // Pairs of option and value. A matching name is replaced by value, or dropped when
            // value is null: Install("--key") gives "--mode install" followed by every pair except
            // "--key K-1".
            var all = new[] { "--ui", Ui, "--setup", Helper, "--un", Helper, "--dir", D, "--key", "K-1", "--size", "42", "--version", "2.5" };
            var r = new List<string> { "--mode", "install" };
            for (int i = 0; i < all.Length; i += 2) {
                if (all[i] != name) r.AddRange(new[] { all[i], all[i + 1] });
                else if (value != null) r.AddRange(new[] { name, value });
            }
            return r.ToArray();
        }

        [Fact]
        public void InstallRunsTheSetupHelperWithThePassValues() {
            Assert.Equal(0, Run(Install()));
            // This is the text Helper.exe writes from --key, --version and --size, in that order,
            // so it shows that each value reached the helper.
            Assert.Equal("key=K-1\nversion=2.5\nsize=42\n", File.ReadAllText(Path.Combine(D, "installed")));
        }

        [Fact]
        public void UninstallRunsTheUninstallHelperWithoutKey() {
            Directory.CreateDirectory(D);
            // An uninstall holds only the --un file, so --setup can name a file that does not
            // exist, and --key can be left out.
            Assert.Equal(0, Run("--mode", "uninstall", "--ui", Ui, "--setup", "none", "--un", Helper, "--dir", D));
            Assert.False(Directory.Exists(D));
        }

        [Fact]
        public void RefusalsEndWith3() {
            // Each run changes one thing in an otherwise valid install: a --ui folder with no
            // screens, a missing --dir or --key, a --setup file with another extension or one that
            // does not exist, and an uninstall with no --setup.
            Assert.Equal(3, Run(Install("--ui", tmp)));
            Assert.Equal(3, Run(Install("--dir")));
            Assert.Equal(3, Run(Install("--key")));
            Assert.Equal(3, Run(Install("--setup", Path.ChangeExtension(Helper, ".pdb"))));
            Assert.Equal(3, Run(Install("--setup", Path.Combine(tmp, "none.exe"))));
            Assert.Equal(3, Run("--mode", "uninstall", "--ui", Ui, "--un", Helper, "--dir", D));
            // No refused run reached a helper, so D was never created.
            Assert.False(Directory.Exists(D));
        }

        [Fact]
        public void AFailingHelpersCodeComesBack() {
            File.WriteAllText(Path.Combine(tmp, "file"), "");
            // "file" is a plain file, so the helper cannot create file/D and returns 2 from its
            // catch block, and DrareVan ends with that same code.
            Assert.Equal(2, Run(Install("--dir", Path.Combine(tmp, "file/D"))));
        }

        [Fact]
        public void AHelperThatCannotStartEndsWith3() {
            // The file has a .exe name but is not a program, so it cannot be started, and the run
            // ends with 3, the same code as a refusal.
            File.WriteAllText(Path.Combine(tmp, "bad.exe"), "not a program");
            Assert.Equal(3, Run(Install("--setup", Path.Combine(tmp, "bad.exe"))));
        }

        [Fact]
        public void TheWindowStaysWhileThePassRuns() {
            var slow = Path.Combine(tmp, "slow.exe");
            // A shell script that sleeps 4 seconds and then exits with 5, made executable below.
            File.WriteAllText(slow, "#!/bin/sh\nsleep 4\nexit 5\n");
            Process.Start("chmod", "+x " + slow).WaitForExit();
            using (var p = Start(Install("--setup", slow))) {
                var x = XOpenDisplay(IntPtr.Zero);
                var w = IntPtr.Zero;
                // Polls for up to 10 seconds (100 tries, 100 ms apart) for a top-level window
                // titled "DrareVan", the title SetupForm sets in install mode.
                for (int i = 0; i < 100 && w == IntPtr.Zero; i++) { Thread.Sleep(100); w = Window(x, XDefaultRootWindow(x), "DrareVan"); }
                Assert.NotEqual(IntPtr.Zero, w);
                // 33 is the X protocol's ClientMessage event type. A WM_PROTOCOLS message carrying
                // WM_DELETE_WINDOW asks the window to close, as a window manager's close button
                // does, and OnFormClosing cancels that while the helper runs.
                var e = new ClientMessage { type = 33, window = w, message_type = XInternAtom(x, "WM_PROTOCOLS", false), format = 32, l0 = XInternAtom(x, "WM_DELETE_WINDOW", false) };
                XSendEvent(x, w, false, IntPtr.Zero, ref e); XFlush(x);
                Assert.True(p.WaitForExit(60000));
                // An exit code of 5 shows that the process waited for the slow helper and returned
                // its code, instead of closing early with 3.
                Assert.Equal(5, p.ExitCode);
            }
        }

        // The window named `name` among the children of `w`.
        static IntPtr Window(IntPtr x, IntPtr w, string name) {
            IntPtr root, parent, kids, s; uint n;
            // Only the direct children of w are searched; kids is an array of n window handles.
            XQueryTree(x, w, out root, out parent, out kids, out n);
            for (int i = 0; i < n; i++) {
                var k = Marshal.ReadIntPtr(kids, i * IntPtr.Size);
                // XFetchName returns nonzero only when the window has a name set.
                if (XFetchName(x, k, out s) != 0 && Marshal.PtrToStringAnsi(s) == name) return k;
            }
            return IntPtr.Zero;
        }
        [StructLayout(LayoutKind.Sequential, Size = 192)] // an XEvent's size
        struct ClientMessage {
            /// <summary>
            /// The fields follow XClientMessageEvent up to the first long of its data. The padding
            /// of the sequential layout matches the C struct's alignment.
            /// </summary>
            public int type; public IntPtr serial; public int sendEvent; public IntPtr display, window, message_type;
            public int format; public IntPtr l0;
        }
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr x);
        [DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr x, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr kids, out uint n);
        [DllImport("libX11.so.6")] static extern int XFetchName(IntPtr x, IntPtr w, out IntPtr name);
        [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr x, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr x, IntPtr w, bool propagate, IntPtr mask, ref ClientMessage e);
        [DllImport("libX11.so.6")] static extern int XFlush(IntPtr x);
    }
}
