using System;
using System.Collections.Generic;
using System.IO;

namespace DrareVan {
    // Command line parsing for the setup window.
    //
    //   DrareVan.exe --mode install   --ui U --setup S --un UN --dir D \
    //                   --key K --size N [--version V]
    //   DrareVan.exe --mode uninstall --ui U --setup S --un UN --dir D
    //
    // The same executable drives both passes; `mode` steers it.
    internal sealed class Args {
        public bool Uninstall;
        public string Ui;
        public string Setup;
        public string Un;
        public string Dir;
        public string Version = "1.0.2";
        public string Key;
        public long Size;
        public Dictionary<string, byte[]> Screens;

        public static Args Parse(string[] a) {
            Args r = new Args();
            for (int i = 0; i < a.Length; i++) {
                string k = a[i];
                // A flag given last has no value, so v is null and that field ends up null; the
                // checks below reject the required ones.
                string v = i + 1 < a.Length ? a[i + 1] : null;
                switch (k) {
                    // Any mode value other than "uninstall", including a missing one, selects the
                    // install pass.
                    case "--mode": r.Uninstall = v == "uninstall"; i++; break;
                    case "--ui": r.Ui = v; i++; break;
                    case "--setup": r.Setup = v; i++; break;
                    case "--un": r.Un = v; i++; break;
                    case "--dir": r.Dir = v; i++; break;
                    case "--version": r.Version = v; i++; break;
                    case "--key": r.Key = v; i++; break;
                    // TryParse sets n to 0 on failure, so a missing or unparsable size becomes 0.
                    case "--size": long n; long.TryParse(v, out n); r.Size = n; i++; break;
                }
            }
            if (string.IsNullOrEmpty(r.Ui) || !File.Exists(Path.Combine(r.Ui, "index.html"))) return null;
            // The key is required only for the install pass.
            if (string.IsNullOrEmpty(r.Dir) || (!r.Uninstall && string.IsNullOrEmpty(r.Key))) return null;
            // The helper the pass will run has to be our own signed build.
            string full;
            // A missing helper path becomes "", which GetFullPath rejects by throwing, so parsing
            // fails.
            try { string named = r.Uninstall ? r.Un : r.Setup; full = Path.GetFullPath(named ?? ""); } catch { return null; }
            if (!Trust.Ours(full)) return null;
            // Only the absolute path that passed the check is kept, so a later change of working
            // directory cannot redirect it.
            if (r.Uninstall) r.Un = full; else r.Setup = full;
            r.Screens = Trust.Screens(r.Ui);
            if (r.Screens == null) return null;
            return r;
        }
    }
}
