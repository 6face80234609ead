using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace LearningTools {
    public class RuleTests : InProcess {
        [Fact]
        public void Compare_pads_missing_parts_and_reads_leading_digits() {
            // Missing parts count as 0, so 1.2 equals 1.2.0, and parts compare as numbers, so 10
            // is greater than 9.
            Assert.Equal(0, Launcher.Compare("1.2", "1.2.0"));
            Assert.True(Launcher.Compare("1.10", "1.9") > 0);
            Assert.True(Launcher.Compare("1.9", "1.10") < 0);
            // A null version counts as 0. Each part reads only its leading digits, so "1-beta"
            // gives 1, and "v3" gives 0, as an empty string does.
            Assert.Equal(0, Launcher.Compare(null, "0"));
            Assert.Equal(0, Launcher.Compare("2.1-beta", "2.1.0"));
            Assert.Equal(0, Launcher.Compare("v3", ""));
        }

        [Fact]
        public void ParseManifest_leaves_missing_keys_null_and_a_bad_size_0() {
            // The first app's size is the string "big", which is expected to parse as 0. The
            // second app gives its name as an explicit null and has no shortcuts key, which should
            // come back as an empty list rather than null.
            var apps = Launcher.ParseManifest("{\"apps\":[{\"id\":\"a\",\"size\":\"big\",\"regkeys\":[\"K\"]},{\"id\":\"b\",\"name\":null,\"size\":12}]}");
            Assert.Equal(new[] { "a", "b" }, apps.Select(a => a.Id));
            Assert.Null(apps[0].Name); Assert.Null(apps[1].Name);
            Assert.Equal(0, apps[0].Size); Assert.Equal(12, apps[1].Size);
            Assert.Equal(new[] { "K" }, apps[0].RegKeys);
            Assert.Empty(apps[1].Shortcuts);
        }

        [Fact]
        public void Detect_prefers_the_machine_and_falls_back_to_the_user() {
            var a = new AppInfo { RegKeys = { "LearningToolsTestA", "LearningToolsTestB" } };
            Help.Register(RegistryHive.CurrentUser, "LearningToolsTestA", "1.0");
            Help.Register(RegistryHive.LocalMachine, "LearningToolsTestB", "2.0", "uninstall.exe");
            try {
                Launcher.Detect(a);
                // While both entries exist, the machine entry wins over the user entry.
                Assert.Equal("2.0", a.InstalledVersion); Assert.Equal("Program Files", a.InstalledIn); Assert.Equal("uninstall.exe", a.UninstallString);
                // Registering again with an empty DisplayVersion keeps the key, so a blank version
                // must count as not installed and detection falls back to the user entry.
                Help.Register(RegistryHive.LocalMachine, "LearningToolsTestB", "");
                Launcher.Detect(a);
                Assert.Equal("1.0", a.InstalledVersion); Assert.Equal("your user folder", a.InstalledIn); Assert.Equal("/opt/LearningToolsTestA", a.InstallLocation);
                Help.Remove(RegistryHive.CurrentUser, "LearningToolsTestA");
                Launcher.Detect(a);
                // Each Detect call is expected to clear what an earlier call found.
                Assert.False(a.IsInstalled); Assert.Null(a.InstalledIn); Assert.Null(a.InstallLocation);
            } finally { Help.Remove(RegistryHive.CurrentUser, "LearningToolsTestA"); Help.Remove(RegistryHive.LocalMachine, "LearningToolsTestB"); }
        }

        [Fact]
        public void SplitCommand_finds_the_executable() {
            string exe, args;
            // A quoted path may contain spaces; the quotes and the outer spaces are dropped.
            Launcher.SplitCommand(" \"C:\\Program Files\\A\\unins000.exe\" /SILENT ", out exe, out args);
            Assert.Equal(@"C:\Program Files\A\unins000.exe|/SILENT", exe + "|" + args);
            // Unquoted, the line splits after the upper-case .EXE rather than at the first space;
            // with no .exe at all, the whole line is the executable.
            Launcher.SplitCommand(@"C:\Program Files\A\unins.EXE /x /y", out exe, out args);
            Assert.Equal(@"C:\Program Files\A\unins.EXE|/x /y", exe + "|" + args);
            Launcher.SplitCommand("msiexec", out exe, out args);
            Assert.Equal("msiexec|", exe + "|" + args);
        }
    }
}
