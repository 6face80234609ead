// Stand-in for the apps' real installers, which can't be had here. The site stand-in serves it as
// "<registry key>_<version>.exe". Run so, it registers that app under the Uninstall key as a real
// setup does, with an install folder that it creates and an uninstall command that runs it again
// with /uninstall, which removes the key.
using System;
using System.IO;
using Microsoft.Win32;

static class Setup {
    static int Main(string[] args) {
        string self = typeof(Setup).Assembly.Location;
        // The launcher names its download after the URL's path, where the braces of a key are escaped.
        string name = Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(self));
        int cut = name.LastIndexOf('_');
        string app = name.Substring(0, cut), key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + app;
        if (args.Length > 0 && args[0] == "/uninstall") { Registry.LocalMachine.DeleteSubKeyTree(key, false); return 0; }
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LearningToolsApps", app);
        Directory.CreateDirectory(dir);
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key)) {
            k.SetValue("DisplayVersion", name.Substring(cut + 1));
            k.SetValue("InstallLocation", dir);
            k.SetValue("UninstallString", "\"" + self + "\" /uninstall");
        }
        return 0;
    }
}
