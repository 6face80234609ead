/*
 * Finds which of a set of desktop apps are installed on this Windows machine, compares them with a
 * download manifest and fetches their installers. Main either runs a console mode (--list,
 * optionally with --online, or --download-test with an app id) or opens the window. App records
 * come from the built-in catalog or from the JSON manifest read by ParseManifest. Detect then
 * fills in their installed fields from the uninstall registry keys, and HasUpdate compares the two
 * versions with Compare. Downloads go through Fetch into a per-user work folder and are checked
 * with Sha256Of.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LearningTools {
    /// <summary>
    /// One app record. The first group of fields comes from the manifest or the catalog.
    /// InstalledVersion, InstallLocation, UninstallString and InstalledIn are reset and filled by
    /// Detect, so they mean nothing until Detect has run.
    /// </summary>
    class AppInfo {
        public string Id, Name, Description, Version, Type, Url, Sha256, Page, Web, Installer;
        public long Size;
        public List<string> RegKeys = new List<string>();
        public List<string> Shortcuts = new List<string>();
        /// <summary>
        /// InstalledIn holds a user-facing label, "your user folder" or "Program Files", chosen by
        /// the hive the key was found in.
        /// </summary>
        public string InstalledVersion, InstallLocation, UninstallString, InstalledIn;
        public bool IsInstalled { get { return !string.IsNullOrEmpty(InstalledVersion); } }
        /// <summary>
        /// An update needs an installed app, a published Version and a newer published version. For
        /// example, Version "1.2.10" against installed "1.2.9" gives Compare 1, so this is true.
        /// Catalog entries carry no Version, so this is always false for them.
        /// </summary>
        public bool HasUpdate { get { return IsInstalled && !string.IsNullOrEmpty(Version) && Launcher.Compare(Version, InstalledVersion) > 0; } }
    }

    static class Launcher {
        public const string MyVersion = "1.0.0";
        // LEARNING_TOOLS_SITE points the launcher at another download site. Site is declared
        // first, because static fields are initialised in the order they are written.
        public static readonly string Site = Environment.GetEnvironmentVariable("LEARNING_TOOLS_SITE") ?? "https://quaratia.com";
        public static readonly string ManifestUrl = Site + "/downloads/learning-tools-apps.json";

        [STAThread]
        static int Main(string[] args) {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; // TLS 1.2 + 1.3 when Windows offers it
            try {
                // Exit codes for the console modes: 0 success or hash match, 1 hash mismatch, 2
                // unknown id, 3 any exception. The window path below is outside the try.
                if (args.Length > 0 && args[0] == "--list") return ListMode(args.Length > 1 && args[1] == "--online");
                if (args.Length > 1 && args[0] == "--download-test") return DownloadTest(args[1]);
            } catch (Exception ex) { Console.WriteLine("ERROR: " + ex.Message); return 3; }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm();
            // The screenshot path and online flag are only handed to the form here.
            if (args.Length > 1 && args[0] == "--screenshot") {
                form.ScreenshotPath = args[1];
                form.ScreenshotOnline = args.Length > 2 && args[2] == "--online";
            }
            Application.Run(form);
            return 0;
        }

        static int ListMode(bool online) {
            // Offline listing uses the built-in catalog, so the latest column shows "-" and update
            // is False for every app.
            List<AppInfo> apps = online ? ParseManifest(DownloadString(ManifestUrl)) : Catalog.Builtin();
            foreach (var a in apps) { Detect(a); Console.WriteLine("{0,-28} installed={1,-8} latest={2,-8} update={3} shortcut={4}", a.Name, a.InstalledVersion ?? "-", a.Version ?? "-", a.HasUpdate, FindShortcut(a) ?? "-"); }
            return 0;
        }
        static int DownloadTest(string id) {
            var manifest = ParseManifest(DownloadString(ManifestUrl));
            var a = manifest.FirstOrDefault(x => x.Id == id);
            if (a == null) { Console.WriteLine("no such app: " + id); return 2; }
            Console.WriteLine("manifest read, downloading " + a.Url);
            // Manifest URLs that do not start with "http" are treated as paths on Site.
            string url = a.Url.StartsWith("http") ? a.Url : Site + a.Url;
            string file = Path.Combine(WorkDir(), Path.GetFileName(new Uri(url).AbsolutePath));
            // The download goes to a ".part" file first, so a stopped download never sits under
            // the final name. File.Replace needs an existing target and File.Move fails on one,
            // hence the branch.
            Fetch(url, file + ".part", null);
            if (File.Exists(file)) File.Replace(file + ".part", file, null); else File.Move(file + ".part", file);
            string got = Sha256Of(file);
            // The comparison ignores case, so a published hash in upper-case hex matches too.
            bool match = got.Equals(a.Sha256, StringComparison.OrdinalIgnoreCase);
            Console.WriteLine("{0} {1} bytes, sha256 {2}, published {3}: {4}", Path.GetFileName(file), new FileInfo(file).Length, got, a.Sha256, match ? "MATCH" : "MISMATCH");
            return match ? 0 : 1;
        }

        /// <summary>
        /// Compares dotted versions number by number, padding the shorter one with zeros. For
        /// example, "2.0" and "2" are equal, and "1.10" is greater than "1.9" because 10 &gt; 9.
        /// </summary>
        public static int Compare(string a, string b) {
            int[] x = Parts(a), y = Parts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
                int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        }
        /// <summary>
        /// Splits on '.', '-' and space and keeps only the leading digits of each piece. A piece
        /// without them counts as 0, so "1.0-beta" gives [1,0,0], "10a" gives 10, and null gives
        /// [0].
        /// </summary>
        static int[] Parts(string v) { return (v ?? "").Split('.', '-', ' ').Select(p => { int n; return int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out n) ? n : 0; }).ToArray(); }

        public static string DownloadString(string url) {
            // The ticks query parameter and the no-cache header both keep caches from serving a
            // stale manifest.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks);
            r.UserAgent = "LearningToolsLauncher/" + MyVersion;
            r.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            r.Timeout = 30000; r.ReadWriteTimeout = 30000;
            using (WebResponse w = r.GetResponse())
            using (StreamReader s = new StreamReader(w.GetResponseStream(), Encoding.UTF8)) return s.ReadToEnd();
        }

        /// <summary>
        /// progress may be null. It is given whole percents and is called only when the percent
        /// changes, so there are at most 101 calls.
        /// </summary>
        public static void Fetch(string url, string dest, Action<int> progress) {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = "LearningToolsLauncher/" + MyVersion;
            r.Timeout = 30000; r.ReadWriteTimeout = 60000;
            using (WebResponse w = r.GetResponse())
            using (Stream input = w.GetResponseStream())
            using (FileStream output = File.Create(dest)) {
                long total = w.ContentLength, got = 0; int lastPct = -1; byte[] buf = new byte[81920]; int n;
                while ((n = input.Read(buf, 0, buf.Length)) > 0) {
                    output.Write(buf, 0, n); got += n;
                    // For example, 81920 of 200000 bytes gives 40. When the server sends no
                    // length, ContentLength is -1, so neither progress nor the length check below
                    // runs.
                    if (total > 0 && progress != null) { int pct = (int)(got * 100 / total); if (pct != lastPct) { lastPct = pct; progress(pct); } }
                }
                if (total > 0 && got != total) throw new Exception("the download stopped early (" + got + " of " + total + " bytes). Try again.");
            }
        }

        /// <summary>
        /// Expects a root object with an "apps" array. Missing or null keys become null fields. A
        /// size that is not a whole number leaves Size at 0.
        /// </summary>
        public static List<AppInfo> ParseManifest(string json) {
            var ser = new JavaScriptSerializer();
            var root = ser.Deserialize<Dictionary<string, object>>(json);
            var list = new List<AppInfo>();
            foreach (object o in (System.Collections.ArrayList)root["apps"]) {
                var d = (Dictionary<string, object>)o;
                Func<string, string> S = k => d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : null;
                var a = new AppInfo { Id = S("id"), Name = S("name"), Description = S("description"), Version = S("version"), Type = S("type"), Url = S("url"), Sha256 = S("sha256"), Page = S("page"), Web = S("web"), Installer = S("installer") };
                long sz; if (long.TryParse(S("size") ?? "0", out sz)) a.Size = sz;
                if (d.ContainsKey("regkeys")) foreach (object k in (System.Collections.ArrayList)d["regkeys"]) a.RegKeys.Add(Convert.ToString(k));
                if (d.ContainsKey("shortcuts")) foreach (object k in (System.Collections.ArrayList)d["shortcuts"]) a.Shortcuts.Add(Convert.ToString(k));
                list.Add(a);
            }
            return list;
        }

        public static void Detect(AppInfo a) {
            // Cleared first, so an app that is no longer found does not keep its old values.
            a.InstalledVersion = a.InstallLocation = a.UninstallString = a.InstalledIn = null;
            // Order of search: 64-bit machine-wide keys, then 32-bit machine-wide keys, then the
            // current user's keys. For each view, every key name is tried, and the first key with
            // a non-empty DisplayVersion wins.
            var views = new[] { new { Hive = RegistryHive.LocalMachine, View = RegistryView.Registry64 }, new { Hive = RegistryHive.LocalMachine, View = RegistryView.Registry32 }, new { Hive = RegistryHive.CurrentUser, View = RegistryView.Registry64 } };
            foreach (var v in views)
                foreach (string key in a.RegKeys)
                    try {
                        using (RegistryKey b = RegistryKey.OpenBaseKey(v.Hive, v.View))
                        using (RegistryKey k = b.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + key)) {
                            if (k == null) continue;
                            string ver = k.GetValue("DisplayVersion") as string;
                            if (string.IsNullOrEmpty(ver)) continue;
                            a.InstalledVersion = ver;
                            a.InstallLocation = k.GetValue("InstallLocation") as string;
                            // The quiet uninstall command is preferred when the key has one.
                            a.UninstallString = (k.GetValue("QuietUninstallString") as string) ?? (k.GetValue("UninstallString") as string);
                            a.InstalledIn = v.Hive == RegistryHive.CurrentUser ? "your user folder" : "Program Files";
                            return;
                        }
                    } catch { }
        }

        /// <summary>
        /// Each relative shortcut path is tried first under the all-users Start Menu programs
        /// folder and then under the current user's. The first existing file is returned, or null
        /// if none exists.
        /// </summary>
        public static string FindShortcut(AppInfo a) {
            string[] roots = { Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Environment.GetFolderPath(Environment.SpecialFolder.Programs) };
            foreach (string rel in a.Shortcuts)
                foreach (string root in roots) { string p = Path.Combine(root, rel); if (File.Exists(p)) return p; }
            return null;
        }

        /// <summary>
        /// Returns 64 lower-case hex digits without dashes.
        /// </summary>
        public static string Sha256Of(string path) { using (SHA256 s = SHA256.Create()) using (FileStream f = File.OpenRead(path)) return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Creates the folder on each call. This does nothing if the folder already exists.
        /// </summary>
        public static string WorkDir() { string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LearningToolsLauncher", "downloads"); Directory.CreateDirectory(d); return d; }

        public static void SplitCommand(string cmd, out string exe, out string args) {
            cmd = (cmd ?? "").Trim();
            if (cmd.StartsWith("\"")) { int e = cmd.IndexOf('"', 1); exe = cmd.Substring(1, e - 1); args = cmd.Substring(e + 1).Trim(); return; }
            int dot = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (dot > 0) { exe = cmd.Substring(0, dot + 4); args = cmd.Substring(dot + 4).Trim(); return; }
            exe = cmd; args = "";
        }
    }

    static class Catalog {
        /// <summary>
        /// Offline list of the known apps, with registry key names, Start Menu shortcut paths and
        /// site-relative pages, but no version, URL or hash. A builds each record from these
        /// arrays.
        /// </summary>
        public static List<AppInfo> Builtin() {
            Func<string, string, string, string[], string[], string, AppInfo> A = delegate(string id, string name, string desc, string[] keys, string[] links, string page) {
                return new AppInfo { Id = id, Name = name, Description = desc, RegKeys = keys.ToList(), Shortcuts = links.ToList(), Page = page };
            };
            var list = new List<AppInfo>();
            list.Add(A("handnotes", "HandNotes", "Handwriting, drawings, photos, voice and typed notes.", new[] { "HandNotes" }, new[] { @"HandNotes\HandNotes.lnk" }, "/journal_tools/handnotes-local/"));
            list.Add(A("capturedesk", "CaptureDesk", "Capture web pages, documents and media with AI summaries.", new[] { "{3F6B2C1E-8D4A-4B7E-9C21-CD1A7E5B2026}_is1" }, new[] { @"CaptureDesk\CaptureDesk.lnk" }, "/journal_tools/capturedesk-app/"));
            list.Add(A("metaclean", "MetaClean", "Remove hidden metadata from photos, audio, video and documents.", new[] { "{6C1C2E0B-4C1E-4E43-9A57-5E2B0D6A7C11}_is1" }, new[] { @"MetaClean\MetaClean.lnk" }, "/journal_tools/metaclean/"));
            list.Add(A("studioconverter", "StudioConverter", "Batch video compressor and audio and video converter.", new[] { "{6F3B8C2E-5A41-4D7B-9E1C-2B7A3D9F4C11}_is1" }, new[] { @"StudioConverter\StudioConverter.lnk" }, "/journal_tools/studioconverter/"));
            list.Add(A("ytdownloader", "YouTube Downloader", "Save videos and audio for research and reporting.", new[] { "{856BEE01-A65A-48E4-9C9C-AB135F4F6F4F}_is1" }, new[] { @"YouTube Downloader\YouTube Downloader.lnk" }, "/journal_tools/ytdownloader/"));
            list.Add(A("reelsaver", "Reel Saver for Facebook", "Save Facebook reels (Chrome or Edge extension).", new[] { "{9A4E2D71-5C3B-4F18-A6E2-7B1D0C5E2026}_is1" }, new[] { @"Reel Saver\Reel Saver - add to Chrome or Edge.lnk" }, "/journal_tools/reelsaver/"));
            list.Add(A("idahonews", "Idaho News", "Latest news for Idaho or any state. No key needed.", new[] { "{7B2C5A41-3D18-4F6B-9E0A-51C4D2A8B601}_is1" }, new[] { @"Idaho News.lnk" }, "/journal_tools/news-apps/"));
            list.Add(A("newspriority", "US and Idaho News Priority", "News ranked and grouped by AI, with your own key.", new[] { "{A94E7D12-6C35-4B8A-8F21-0D7E3B5C9A02}_is1" }, new[] { @"US and Idaho News Priority.lnk" }, "/journal_tools/news-apps/"));
            return list;
        }
    }
}
