/*
 * Runs the launcher as a separate process through Help.Run and checks what it prints and its exit
 * code. The listing test needs only a registry entry. The online test serves a hand-written
 * manifest with Site.Serve on a free port, drives --list --online and --download-test against it,
 * and finishes with one more run after the listener is disposed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace LearningTools {
    public class CommandLineTests {
        /// <summary>
        /// Returns the first output line that starts with the app's name followed by a space; First
        /// throws when there is no such line, which fails the test.
        /// </summary>
        static string Line(string output, string name) { return output.Split('\n').First(l => l.StartsWith(name + " ")); }

        [Fact]
        public void List_prints_the_registered_version() {
            Help.Register(RegistryHive.LocalMachine, "HandNotes", "3.1");
            try {
                // Nothing in this test serves this address, yet the listing is still expected to
                // succeed with exit code 0.
                int code; string output = Help.Run("http://127.0.0.1:9", out code, "--list");
                Assert.Equal(0, code);
                Assert.Contains("installed=3.1 ", Line(output, "HandNotes"));
                Assert.Contains("installed=- ", Line(output, "CaptureDesk"));
            } finally { Help.Remove(RegistryHive.LocalMachine, "HandNotes"); }
        }

        [Fact]
        public void Online_modes_read_the_site_of_the_setting() {
            byte[] file = Encoding.UTF8.GetBytes("installer bytes");
            string hash = Site.Sha256(file);
            // Both apps share one file. Upper publishes its true hash in upper case and is
            // expected to MATCH, while Other publishes the hash of a single zero byte, which
            // differs.
            var files = new Dictionary<string, byte[]> { { "/files/setup.exe", file }, { "/downloads/learning-tools-apps.json", Encoding.UTF8.GetBytes(
                "{\"apps\":[{\"id\":\"upper\",\"name\":\"Upper\",\"version\":\"4.5\",\"url\":\"/files/setup.exe\",\"sha256\":\"" + hash.ToUpperInvariant() + "\"}," +
                "{\"id\":\"other\",\"name\":\"Other\",\"version\":\"1.2\",\"url\":\"/files/setup.exe\",\"sha256\":\"" + Site.Sha256(new byte[1]) + "\"}]}") } };
            int port = Help.FreePort(), code;
            string site = "http://127.0.0.1:" + port;
            using (Site.Serve(port, files)) {
                string output = Help.Run(site, out code, "--list --online");
                Assert.Contains("latest=4.5 ", Line(output, "Upper"));
                Assert.Contains("latest=1.2 ", Line(output, "Other"));

                Assert.Contains(hash + ", published " + hash.ToUpperInvariant() + ": MATCH", Help.Run(site, out code, "--download-test upper"));
                Assert.Equal(0, code);
                Assert.Contains(": MISMATCH", Help.Run(site, out code, "--download-test other"));
                Assert.Equal(1, code);
                Assert.Contains("no such app: nope", Help.Run(site, out code, "--download-test nope"));
                Assert.Equal(2, code);
            }
            // Leaving the using block disposes the listener, so the same command now has no site
            // to reach, prints an error and exits with 3.
            Assert.StartsWith("ERROR: ", Help.Run(site, out code, "--download-test upper"));
            Assert.Equal(3, code);
        }
    }
}
