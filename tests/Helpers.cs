using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LearningTools {
    static class Help {
        public const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        public static void Register(RegistryHive hive, string key, string version, string uninstall = null) {
            using (RegistryKey b = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (RegistryKey k = b.CreateSubKey(Uninstall + key)) {
                k.SetValue("DisplayVersion", version);
                k.SetValue("InstallLocation", "/opt/" + key);
                if (uninstall != null) k.SetValue("UninstallString", uninstall);
            }
        }
        public static void Remove(RegistryHive hive, string key) { using (RegistryKey b = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64)) b.DeleteSubKeyTree(Uninstall + key, false); }
        public static bool Registered(string key) { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Uninstall + key)) return k != null; }

        public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

        /// <summary>Runs the launcher as a user runs it, pointed at the site, and returns what it printed.</summary>
        public static string Run(string site, out int code, string args) {
            var i = new ProcessStartInfo("mono", "\"" + Path.Combine(Path.GetDirectoryName(typeof(Help).Assembly.Location), "LearningTools.exe") + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            i.EnvironmentVariables["LEARNING_TOOLS_SITE"] = site;
            using (Process p = Process.Start(i)) { string output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); code = p.ExitCode; return output; }
        }
    }

    /// <summary>
    /// The base of the tests that run the launcher in this process. It points the launcher at the
    /// stand-in site before the first of them touches Launcher, whose site is read once.
    /// </summary>
    public abstract class InProcess {
        internal static readonly Dictionary<string, byte[]> Files = Site.Files();
        internal static readonly string SiteUrl = "http://127.0.0.1:" + Help.FreePort();
        static InProcess() {
            Site.Serve(new Uri(SiteUrl).Port, Files);
            Environment.SetEnvironmentVariable("LEARNING_TOOLS_SITE", SiteUrl);
        }
        protected InProcess() { Assert.Equal(SiteUrl, Launcher.Site); }
    }
}
