// Stand-in for the product's own setup and uninstall helpers, which the
// window runs: --mode install|uninstall --dir D --key K --size N --version V.
// Install creates D and writes D/installed; uninstall deletes D.
using System;
using System.Collections.Generic;
using System.IO;

static class Helper {
    static int Main(string[] a) {
        var v = new Dictionary<string, string>();
        for (int i = 0; i + 1 < a.Length; i += 2) v[a[i]] = a[i + 1];
        try {
            string dir = v["--dir"];
            if (v["--mode"] == "uninstall") Directory.Delete(dir, true);
            else {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "installed"), "key=" + v["--key"] + "\nversion=" + v["--version"] + "\nsize=" + v["--size"] + "\n");
            }
            return 0;
        }
        catch (Exception e) { Console.Error.WriteLine(e.Message); return 2; }
    }
}
