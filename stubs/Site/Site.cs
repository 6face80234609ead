// Stand-in for the download site, which can't be reached from here. Started with a port, it serves
// on 127.0.0.1 the manifest at /downloads/learning-tools-apps.json for the apps of
// Catalog.Builtin(), each with the installer stand-in (Setup.exe) as its download, one of them
// inside a zip, and a newer launcher entry.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace LearningTools {
    public static class Site {
        public const string Version = "2.0.0", ZipApp = "studioconverter";

        static void Main(string[] args) {
            Serve(int.Parse(args[0]), Files());
            Console.WriteLine("Serving the stand-in site at http://127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// The files by URL path. The sha256 and size of each download are computed from its bytes.
        /// </summary>
        public static Dictionary<string, byte[]> Files() {
            byte[] setup = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(Site).Assembly.Location), "Setup.exe"));
            var files = new Dictionary<string, byte[]>();
            var apps = new List<object> { new Dictionary<string, object> { { "id", "launcher" }, { "name", "Learning Tools Launcher" }, { "version", "1.1.0" } } };
            foreach (AppInfo a in Catalog.Builtin()) {
                // The installer stand-in learns its app's key and version from its file name.
                string exe = a.RegKeys[0] + "_" + Version + ".exe", url = "/downloads/" + exe;
                byte[] data = setup;
                if (a.Id == ZipApp) {
                    url = "/downloads/" + a.Id + "-" + Version + ".zip";
                    var zip = new MemoryStream();
                    using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true)) using (Stream s = z.CreateEntry(exe).Open()) s.Write(setup, 0, setup.Length);
                    data = zip.ToArray();
                }
                files[url] = data;
                apps.Add(new Dictionary<string, object> {
                    { "id", a.Id }, { "name", a.Name }, { "description", a.Description }, { "version", Version },
                    { "type", a.Id == ZipApp ? "zipinstaller" : "installer" }, { "url", url }, { "sha256", Sha256(data) }, { "size", data.Length },
                    { "page", a.Page }, { "web", a.Id == "handnotes" ? "/journal_tools/handnotes-web/" : null }, { "installer", a.Id == ZipApp ? exe : null },
                    { "regkeys", a.RegKeys }, { "shortcuts", a.Shortcuts } });
            }
            files["/downloads/learning-tools-apps.json"] = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "apps", apps } }));
            return files;
        }

        public static string Sha256(byte[] data) { using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Serves the files, which a test may change between requests, until the listener is stopped.
        /// </summary>
        public static HttpListener Serve(int port, Dictionary<string, byte[]> files) {
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            new Thread(() => {
                while (l.IsListening) {
                    try {
                        HttpListenerContext c = l.GetContext();
                        byte[] body;
                        files.TryGetValue(Uri.UnescapeDataString(c.Request.Url.AbsolutePath), out body);
                        c.Response.StatusCode = body == null ? 404 : 200;
                        if (body != null) { c.Response.ContentLength64 = body.Length; c.Response.OutputStream.Write(body, 0, body.Length); }
                        c.Response.Close();
                    } catch { }
                }
            }) { IsBackground = true }.Start();
            return l;
        }
    }
}
