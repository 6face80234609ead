using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace LearningTools {
    public class WindowTests : InProcess {
        /// <summary>
        /// The field names must match MainForm's private fields; if a field is renamed, GetField
        /// returns null and the lookup fails with a NullReferenceException.
        /// </summary>
        static T Get<T>(MainForm f, string field) { return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f); }
        static ListViewItem Item(MainForm f, string name) { return Get<ListView>(f, "list").Items.Cast<ListViewItem>().First(i => i.Text == name); }
        /// <summary>
        /// Joins the row's cells with "|". For example, a row reads HandNotes|1.0.0|2.0.0|Update
        /// available|Program Files.
        /// </summary>
        static string Row(MainForm f, string name) { return string.Join("|", Item(f, name).SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)); }
        static string Status(MainForm f) { return Get<Label>(f, "status").Text; }

        /// <summary>Shows the window as Main does, runs the script once it is shown, then closes it.</summary>
        static void Show(Func<MainForm, Task> script) {
            var form = new MainForm(); Exception failed = null;
            // The form is closed even when the script throws, so Application.Run returns and the
            // failure can be rethrown.
            form.Shown += async (s, e) => { try { await script(form); } catch (Exception ex) { failed = ex; } form.Close(); };
            Application.Run(form);
            // ExceptionDispatchInfo rethrows the failure with the script's own stack trace kept.
            if (failed != null) ExceptionDispatchInfo.Capture(failed).Throw();
        }

        /// <summary>
        /// Clicks a button, answers the confirmation it asks with OK, and waits until the work is done.
        /// Returns the captions of the dialogs answered.
        /// </summary>
        static async Task<List<string>> Click(MainForm f, string button) {
            var asked = new List<string>();
            var timer = new Timer { Interval = 100 };
            // A WinForms Timer ticks on the UI thread, which stays free while the click's work is
            // awaited. Every open form other than the main one is treated as a dialog: its caption
            // is recorded and it is closed with OK.
            timer.Tick += (s, e) => { foreach (Form d in Application.OpenForms.Cast<Form>().Where(x => x != f).ToList()) { asked.Add(d.Text); d.DialogResult = DialogResult.OK; } };
            timer.Start();
            Get<Button>(f, button).PerformClick();
            // Waits for the busy flag to clear in 50 ms steps, up to 600 of them, about 30
            // seconds; if the flag is already false here, the loop ends at once.
            for (int i = 0; i < 600 && Get<bool>(f, "busy"); i++) await Task.Delay(50);
            timer.Stop();
            return asked;
        }

        [Fact]
        public void Window_lists_the_builtin_apps_and_saves_its_screenshot() {
            string png = Path.Combine(Path.GetTempPath(), "learning-tools-window.png");
            File.Delete(png);
            Help.Register(RegistryHive.LocalMachine, "HandNotes", "3.1", "/opt/HandNotes/uninstall.exe");
            try {
                // Nothing in this test closes the form, so it relies on the form closing itself
                // once ScreenshotPath is set; Application.Run returns only then.
                var form = new MainForm { ScreenshotPath = png };
                var rows = new List<string>(); bool open = false;
                form.FormClosing += (s, e) => {
                    // The rows are read in FormClosing, while the controls still hold their
                    // contents.
                    rows.AddRange(Get<ListView>(form, "list").Items.Cast<ListViewItem>().Select(i => Row(form, i.Text)));
                    open = Get<Label>(form, "detailTitle").Text == "HandNotes" && Get<Button>(form, "btnOpen").Enabled && Get<Button>(form, "btnUninstall").Enabled;
                };
                Application.Run(form);
                Assert.Equal(8, rows.Count);
                // Before Check, the latest column reads "press Check". HandNotes is registered
                // machine-wide, so its location reads Program Files.
                Assert.Equal("HandNotes|3.1|press Check|Installed|Program Files", rows[0]);
                Assert.Equal("US and Idaho News Priority||press Check|Not installed|", rows[7]);
                Assert.True(open);
                Assert.True(new FileInfo(png).Length > 0);
            } finally { Help.Remove(RegistryHive.LocalMachine, "HandNotes"); }
        }

        [Fact]
        public void Check_for_updates_shows_the_latest_versions() {
            Help.Register(RegistryHive.LocalMachine, "HandNotes", "1.0.0");
            try {
                Show(async f => {
                    var asked = await Click(f, "btnCheck");
                    // Checking asks for no confirmation, so no dialog should have been answered.
                    Assert.Empty(asked);
                    Assert.Equal("HandNotes|1.0.0|2.0.0|Update available|Program Files", Row(f, "HandNotes"));
                    Assert.Equal("CaptureDesk||2.0.0|Not installed|", Row(f, "CaptureDesk"));
                    // The newer-launcher notice comes from the launcher entry in the site's
                    // manifest, version 1.1.0.
                    Assert.Contains("1 update is available.  A newer Learning Tools Launcher (1.1.0) is on the download page.", Status(f));
                    // A site that doesn't serve the manifest is reported.
                    byte[] manifest = Files["/downloads/learning-tools-apps.json"];
                    // Site.Serve looks up each request in this shared dictionary, so removing the
                    // manifest makes the next check get a 404. The manifest is put back in finally
                    // because other tests use the same files.
                    Files.Remove("/downloads/learning-tools-apps.json");
                    try { await Click(f, "btnCheck"); } finally { Files["/downloads/learning-tools-apps.json"] = manifest; }
                    Assert.StartsWith("Could not get the app list: ", Status(f));
                });
            } finally { Help.Remove(RegistryHive.LocalMachine, "HandNotes"); }
        }

        [Fact]
        public void Install_runs_a_checked_installer_and_detects_the_app() {
            string[] keys = { "{3F6B2C1E-8D4A-4B7E-9C21-CD1A7E5B2026}_is1", "{6F3B8C2E-5A41-4D7B-9E1C-2B7A3D9F4C11}_is1", "{6C1C2E0B-4C1E-4E43-9A57-5E2B0D6A7C11}_is1" };
            string tampered = "/downloads/" + keys[2] + "_" + Site.Version + ".exe";
            byte[] good = Files[tampered];
            try {
                Show(async f => {
                    await Click(f, "btnCheck");
                    foreach (string name in new[] { "CaptureDesk", "StudioConverter" }) {
                        Item(f, name).Selected = true;
                        // Each install asks exactly one confirmation, captioned "Install" plus the
                        // app's name. StudioConverter's download is the zip; CaptureDesk's is the
                        // bare installer.
                        Assert.Equal(new[] { "Install " + name }, await Click(f, "btnInstall"));
                        Assert.Equal(name + " 2.0.0 is installed.", Status(f));
                        Assert.Equal(name + "|2.0.0|2.0.0|Up to date|Program Files", Row(f, name));
                    }
                    // A download that doesn't match its published SHA-256 is not run.
                    File.Delete(Path.Combine(Launcher.WorkDir(), Uri.EscapeDataString(Path.GetFileName(tampered))));
                    // The replacement has the same length as the good file, so only the SHA-256
                    // published from the good bytes disagrees.
                    Files[tampered] = new byte[good.Length];
                    Item(f, "MetaClean").Selected = true;
                    await Click(f, "btnInstall");
                    Assert.Equal("MetaClean: the download does not match its published SHA-256, so it was not run. Try again later.", Status(f));
                    // The installer was not run, so it never registered its key.
                    Assert.False(Help.Registered(keys[2]));
                });
            } finally {
                Files[tampered] = good;
                foreach (string k in keys) Help.Remove(RegistryHive.LocalMachine, k);
            }
        }

        [Fact]
        public void Update_all_installs_the_updates_and_Uninstall_runs_the_registered_uninstaller() {
            Help.Register(RegistryHive.LocalMachine, "HandNotes", "1.0.0");
            try {
                Show(async f => {
                    await Click(f, "btnCheck");
                    // Update all asks one confirmation and installs HandNotes, the only installed
                    // app with an update; afterwards nothing is left to update and the button is
                    // disabled.
                    Assert.Equal(new[] { "Update all" }, await Click(f, "btnUpdateAll"));
                    Assert.Equal("HandNotes 2.0.0 is installed.", Status(f));
                    Assert.False(Get<Button>(f, "btnUpdateAll").Enabled);

                    Item(f, "HandNotes").Selected = true;
                    Assert.Equal(new[] { "Uninstall HandNotes" }, await Click(f, "btnUninstall"));
                    Assert.StartsWith("Started the HandNotes uninstaller.", Status(f));
                    for (int i = 0; i < 200 && Help.Registered("HandNotes"); i++) await Task.Delay(50);
                    // Calls the form's protected OnActivated as if the window had been activated
                    // again, which the test expects to detect the apps anew.
                    typeof(Form).GetMethod("OnActivated", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { EventArgs.Empty });
                    Assert.Equal("HandNotes||2.0.0|Not installed|", Row(f, "HandNotes"));
                });
            } finally { Help.Remove(RegistryHive.LocalMachine, "HandNotes"); }
        }
    }
}
