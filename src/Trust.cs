using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace DrareVan {
    // Before a helper runs it has to be proven to be our own signed code.
    //
    // Proof, then run. A file's signature is checked against the open handle
    // itself, and the one held the check passed on is the one the pass runs
    // from.
    //
    // The generic policy only.
    internal static class Trust {
        [DllImport("wintrust.dll")] static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref Request data);
        static readonly Guid GenericVerify = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        const uint NoUi = 2, NoRevocationCheck = 0, ChoiceFile = 1, StateVerify = 1, StateClose = 2;

        struct FileRef {
            public uint cb;
            [MarshalAs(UnmanagedType.LPWStr)] public string path;
            public IntPtr handle;   // set to the open handle before the verify
            public IntPtr subject;
        }
        struct Request {
            public uint cb;
            public IntPtr policy;
            public IntPtr sip;
            public uint ui, revocation, choice;
            public IntPtr file;
            public uint state;
            public IntPtr stateData;
            public IntPtr url;
            public uint flags, context;
            public IntPtr settings;
        }

        // Whether the running image carries a certificate table: the size of
        // the security data directory in its loaded PE header. A header that
        // cannot be read counts as signed.
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern IntPtr GetModuleHandle(string name);
        /// <summary>
        /// GetModuleHandle(null) is this executable's own loaded image, and the result is fixed
        /// once per process.
        /// </summary>
        public static readonly bool Signed = CertTable(GetModuleHandle(null));
        static bool CertTable(IntPtr b) {
            try {
                // Offset 60 holds the offset of the PE header.
                int p = Marshal.ReadInt32(b, 60);
                // Without the PE signature the image counts as signed, which keeps the signer
                // checks on.
                if (Marshal.ReadInt32(b, p) != 0x4550) return true;
                int o = p + 24;
                // The magic 0x20B marks PE32+, whose data directories begin 112 bytes into the
                // optional header (96 for PE32). For example, with p = 0x80 on PE32+, the
                // directories start at 0x108 and the size is read at 0x12C.
                int d = o + (Marshal.ReadInt16(b, o) == 0x20B ? 112 : 96);
                // The certificate table is directory entry 4 at 8 bytes per entry, and its size is
                // the entry's second field.
                return Marshal.ReadInt32(b, d + 32 + 4) != 0;
            }
            catch { return true; }
        }
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern uint GetModuleFileName(IntPtr module, StringBuilder buf, uint size);
        static string OwnSigner() {
            var buf = new StringBuilder(32768);
            uint n = GetModuleFileName(IntPtr.Zero, buf, (uint)buf.Capacity);
            // A result equal to the capacity means the path was truncated.
            if (n == 0 || n >= buf.Capacity) return null;
            var s = Signer(buf.ToString(0, (int)n));
            return s != null && Brarador.IsMatch(s) ? s : null;
        }
        // Our own signer, pinned.
        static readonly Regex Brarador = new Regex(@"(^|,\s*)(O|CN)=Brarador LLC(,|$)");

        /// <summary>
        /// An unsigned build skips every signature check.
        /// </summary>
        public static bool Sound { get { return !Signed || Self != null; } }
        /// <summary>
        /// Static fields initialize in textual order, and Self needs Signed and Brarador already
        /// set, so it must stay below both.
        /// </summary>
        static readonly string Self = Signed ? OwnSigner() : null;

        static string Signer(string file) {
            // This only reads the embedded signer certificate. The chain is checked by Verified.
            try { using (var x = new X509Certificate2(X509Certificate.CreateFromSignedFile(file))) return x.Subject; }
            catch { return null; }
        }

        [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern uint GetFinalPathNameByHandle(SafeFileHandle h, StringBuilder buf, uint size, uint flags);

        const uint NormalizedDosPath = 0;

        // The path the open handle resolves to, without the \\?\ prefix.
        static string FinalPath(FileStream s) {
            var buf = new StringBuilder(32768);
            uint n = GetFinalPathNameByHandle(s.SafeFileHandle, buf, (uint)buf.Capacity, NormalizedDosPath);
            if (n == 0 || n >= buf.Capacity) return null;
            var f = buf.ToString(0, (int)n);
            // A UNC result \\?\UNC\server\share becomes \\server\share.
            if (f.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) f = @"\\" + f.Substring(8);
            else if (f.StartsWith(@"\\?\", StringComparison.Ordinal)) f = f.Substring(4);
            // Paths of 260 characters or more are refused.
            return f.Length < 260 ? f : null;
        }
        static bool Verified(string file, IntPtr handle) {
            // The object is handed over already open, so the call reads the
            // same bytes the held stream maps instead of opening the path.
            var fi = new FileRef { cb = (uint)Marshal.SizeOf(typeof(FileRef)), path = file, handle = handle };
            var fn = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileRef)));
            try {
                // The block is freshly allocated, so there is nothing old to free.
                // DestroyStructure in finally releases the marshalled path.
                Marshal.StructureToPtr(fi, fn, false);
                var w = new Request { cb = (uint)Marshal.SizeOf(typeof(Request)), ui = NoUi, revocation = NoRevocationCheck, choice = ChoiceFile, file = fn, state = StateVerify };
                var g = GenericVerify; int r = WinVerifyTrust(IntPtr.Zero, ref g, ref w);
                // The close call frees state from the verify call and runs whatever the result
                // was.
                w.state = StateClose;
                WinVerifyTrust(IntPtr.Zero, ref g, ref w);
                return r == 0;
            }
            catch { return false; }
            finally { Marshal.DestroyStructure(fn, typeof(FileRef)); Marshal.FreeHGlobal(fn); }
        }

        public sealed class Held : IDisposable {
            readonly FileStream s; public readonly string At;
            public Held(FileStream s, string at) { this.s = s; At = at; }
            public void Dispose() { s.Dispose(); }
        }
        // The file held open, its signature checked against the open handle,
        // and the one certificate it resolves to named: `null` holds nothing.
        // `At` is the path the held handle resolves to.
        public static Held Hold(string file) {
            FileStream s = null;
            try {
                // FileShare.Read denies writers while this stream stays open.
                s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                var at = FinalPath(s);
                // The subject comparison runs before the costlier WinVerifyTrust call, and each
                // check is skipped once an earlier one fails.
                if (at != null && at.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && (!Signed || (Self != null && Signer(at) == Self && Verified(at, s.SafeFileHandle.DangerousGetHandle())))) return new Held(s, at);
            }
            catch { }
            // Every refusal or exception closes the stream.
            if (s != null) s.Dispose();
            return null;
        }
        /// <summary>
        /// The handle is released before this returns.
        /// </summary>
        public static bool Ours(string file) { using (var h = Hold(file)) return h != null; }

        // The bytes of every file under `ui`, keyed by their path relative to
        // it. A signed build checks them against the digest recorded for this
        // build's UI; `null` is the one refusal.
        const string UiDigest = "3114770800c54faaee1be697a6ef2392f8ce130a49e55ccd0ce6208e4d6177c4";
        public static Dictionary<string, byte[]> Screens(string ui) {
            try {
                // Trimming lets Substring skip exactly one separator when forming relative keys.
                var root = Path.GetFullPath(ui).TrimEnd('\\');
                // Ordinal sorting makes the digest independent of the order the files are listed
                // in.
                var served = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
                foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) served[f.Substring(root.Length + 1).Replace('\\', '/')] = File.ReadAllBytes(f);
                if (Signed) {
                    using (var h = SHA256.Create()) {
                        foreach (var e in served) {
                            // Each file is preceded by its key and byte length, as in
                            // "index.html\n1234\n", so file boundaries are fixed by the hashed
                            // input.
                            var n = Encoding.UTF8.GetBytes(e.Key + "\n" + e.Value.Length + "\n");
                            h.TransformBlock(n, 0, n.Length, null, 0); h.TransformBlock(e.Value, 0, e.Value.Length, null, 0);
                        }
                        h.TransformFinalBlock(new byte[0], 0, 0);
                        if (BitConverter.ToString(h.Hash).Replace("-", "").ToLowerInvariant() != UiDigest) return null;
                    }
                }
                // Unsigned builds serve the files without a digest check.
                return new Dictionary<string, byte[]>(served, StringComparer.Ordinal);
            }
            catch { return null; }
        }
    }
}
