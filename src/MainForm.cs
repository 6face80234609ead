/*
 * Builds a Windows Forms window that lists the Learning Tools apps, shows each one's installed and
 * latest version, and installs, updates, opens or uninstalls them. Until Check for updates
 * succeeds, the list comes from a built-in catalog and only installed versions are known. A
 * successful check loads the online manifest, replaces the app list and sets a shared online flag
 * that stays true from then on. Long work goes through SetBusy, which disables the check and
 * install actions, shows the progress bar and stops the re-detection that runs when the window is
 * activated. Installs download to a partial file, compare the file against its SHA-256 when one is
 * published, run the installer, then re-detect what Windows lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LearningTools
{
    /// <summary>
    /// Main window: the latest versions of the Learning Tools apps, an Install/Update button for
    /// each, a web link to open each app, and an Uninstall button for installed ones.
    /// Installing, updating and uninstalling are confirmed first.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Shared palette for every panel, label, button and status colour.
        /// </summary>
        private static readonly Color Bg     = Color.FromArgb(239, 237, 231);
        private static readonly Color Panel  = Color.FromArgb(252, 251, 248);
        private static readonly Color Ink    = Color.FromArgb(17, 20, 24);
        private static readonly Color Muted  = Color.FromArgb(75, 82, 91);
        private static readonly Color Accent = Color.FromArgb(138, 90, 20);
        private static readonly Color Line   = Color.FromArgb(217, 209, 192);
        private static readonly Color Sel    = Color.FromArgb(239, 223, 192);
        private static readonly Color Ok     = Color.FromArgb( 43, 122, 59);
        private static readonly Color Warn   = Color.FromArgb(154, 100, 0);

        public string ScreenshotPath;   // when set, the window saves an image of itself once laid out
        public bool ScreenshotOnline;   // do the full online check before the shot

        /// <summary>
        /// Starts as the built-in catalog. A successful CheckOnline replaces it with the manifest
        /// entries, which is why selection is tracked by Id rather than by object.
        /// </summary>
        private List<AppInfo> apps = Catalog.Builtin();
        /// <summary>
        /// Set to true only by a successful CheckOnline and never set back, so a later failed check
        /// keeps the earlier results.
        /// </summary>
        private bool online;
        private ListView list;
        private Label status, detailTitle, detailText, headerSub;
        private ProgressBar bar;
        private Button btnCheck, btnInstall, btnUpdateAll, btnOpen, btnUninstall, btnWeb, btnPage;
        /// <summary>
        /// True while a check or install runs. The Activated handler and the button states both
        /// read it.
        /// </summary>
        private bool busy;
        private readonly Font statusFont = new Font("Segoe UI Semibold", 10f);   // one font for the Status column of every row
        private readonly Pen linePen = new Pen(Line);   // one pen for the panels' edge lines

        public MainForm()
        {
            Text = "Learning Tools Launcher 1.0.0";
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Bg; ForeColor = Ink; Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(1000, 640); MinimumSize = new Size(820, 520);
            StartPosition = FormStartPosition.CenterScreen;

            var header = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Panel, Padding = new Padding(22, 12, 22, 8) };
            var title = new Label { Text = "Learning Tools Launcher", Font = new Font("Georgia", 20f), ForeColor = Ink, AutoSize = true, Location = new Point(20, 10) };
            headerSub = new Label { Text = "Install, update and open the Learning Tools apps on this computer.", ForeColor = Muted, AutoSize = true, Location = new Point(23, 46) };
            header.Controls.Add(title); header.Controls.Add(headerSub);
            // Draws a one-pixel line at the header's bottom edge, separating it from the toolbar.
            header.Paint += (s, e) => e.Graphics.DrawLine(linePen, 0, header.Height - 1, header.Width, header.Height - 1);

            // action bar
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(18, 10, 18, 6), BackColor = Bg, WrapContents = false };
            btnCheck     = MakeButton("Check for updates", true);
            btnUpdateAll = MakeButton("Update all", false);
            toolbar.Controls.Add(btnCheck); toolbar.Controls.Add(btnUpdateAll);

            list = new ListView {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
                BorderStyle = BorderStyle.None, BackColor = Panel, ForeColor = Ink,
                Font = new Font("Segoe UI", 10.5f), HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            list.Columns.Add("App", 215);
            list.Columns.Add("Installed", 85);
            list.Columns.Add("Latest", 85);
            list.Columns.Add("Status", 135);
            list.Columns.Add("Installed in", 120);
            // A ListView makes each row as tall as its small images, so a 1-by-34 image list gives
            // 34-pixel rows without drawing any icons.
            list.SmallImageList = new ImageList { ImageSize = new Size(1, 34) };   // row height
            list.SelectedIndexChanged += (s, e) => ShowDetail();
            // Double-click is a shortcut for Open and does nothing for apps that are not
            // installed.
            list.DoubleClick += (s, e) => { var a = Selected(); if (a != null && a.IsInstalled) OpenApp(a); };

            var center = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 4, 10, 10), BackColor = Bg };
            center.Controls.Add(list);

            // details panel on the right
            var side = new Panel { Dock = DockStyle.Right, Width = 300, BackColor = Panel, Padding = new Padding(18, 16, 18, 16) };
            side.Paint += (s, e) => e.Graphics.DrawLine(linePen, 0, 0, 0, side.Height);
            detailTitle = new Label { Dock = DockStyle.Top, Height = 34, Font = new Font("Segoe UI Semibold", 13f), ForeColor = Accent, Text = "Pick an app" };
            detailText  = new Label { Dock = DockStyle.Top, Height = 150, ForeColor = Ink, Text =
                "Select an app in the list to install, update, open or uninstall it.\n\nPress Check for updates to get the latest versions from tools.example. Nothing is checked or downloaded until you press it." };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                                                BackColor = Panel, Padding = new Padding(0, 8, 0, 0) };
            btnInstall   = MakeButton("Install", true,  250);
            btnOpen      = MakeButton("Open", false, 250);
            btnUninstall = MakeButton("Uninstall", false, 250);
            btnWeb       = MakeButton("Open the web version", false, 250);
            btnPage      = MakeButton("Download page and help", false, 250);
            foreach (var u in new Button[] { btnInstall, btnOpen, btnUninstall, btnWeb, btnPage }) buttons.Controls.Add(u);
            // Docked controls are laid out from the last one added, so the title takes the top,
            // the text goes below it, and the button column fills what is left.
            side.Controls.Add(buttons); side.Controls.Add(detailText); side.Controls.Add(detailTitle);

            // status bar
            var foot = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Panel, Padding = new Padding(20, 6, 20, 6) };
            bar    = new ProgressBar { Dock = DockStyle.Top, Height = 8, Visible = false };
            status = new Label { Dock = DockStyle.Fill, ForeColor = Muted, Text = "Ready. Press Check for updates to see the latest versions.", TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            foot.Controls.Add(status); foot.Controls.Add(bar);

            // copyright notice
            var copyright = new Label
            {
                Dock = DockStyle.Bottom, Height = 16,
                ForeColor = Color.FromArgb(128, 132, 138), Font = new Font("Segoe UI", 7.5f),
                Text = "© " + DateTime.Now.Year + " Alex Sample / Sharing and reposting permitted if the document remains unaltered and attribution is retained. Commercial use requires written permission."
            };
            foot.Controls.Add(copyright);
            foot.Paint += (s, e) => e.Graphics.DrawLine(linePen, 0, 0, foot.Width, 0);

            // z-order: dock fill first, then the edges
            Controls.Add(center); Controls.Add(side); Controls.Add(toolbar); Controls.Add(foot); Controls.Add(header);

            // These handlers are async lambdas, so the window stays responsive while the awaited
            // work runs.
            btnCheck.Click     += async (s, e) => await CheckOnline();
            btnUpdateAll.Click += async (s, e) => await UpdateAll();
            btnInstall.Click   += async (s, e) => { var a = Selected(); if (a != null) await InstallOrUpdate(a); };
            btnOpen.Click      += (s, e) => { var a = Selected(); if (a != null) OpenApp(a); };
            btnUninstall.Click += (s, e) => { var a = Selected(); if (a != null) Uninstall(a); };
            btnWeb.Click       += (s, e) => { var a = Selected(); if (a != null && !String.IsNullOrEmpty(a.Web))  OpenUrl(a.Web); };
            btnPage.Click      += (s, e) => { var a = Selected(); if (a != null && !String.IsNullOrEmpty(a.Page)) OpenUrl(a.Page); };
            // In normal use this only fills the list. Nothing is checked online until the user
            // asks.
            Shown += async (s, e) => {
                RefreshList();   // fill the list now, so the screenshot below needs nothing else
                // With a screenshot path set, the window shows itself, saves an image of
                // itself there and closes.
                if (ScreenshotPath != null)
                {
                    if (ScreenshotOnline) { await CheckOnline(); }   // real versions in the image
                    // Selecting the first row makes the detail panel show an app instead of the
                    // empty prompt.
                    if (list.Items.Count > 0) list.Items[0].Selected = true;
                    await Task.Delay(400);   // let the desktop behind the window repaint, first
                    using (var shot = new Bitmap(Width, Height)) {
                        DrawToBitmap(shot, new Rectangle(0, 0, Width, Height));
                        shot.Save(ScreenshotPath);
                    }
                    // In screenshot mode the window closes after saving the image, so the run ends
                    // on its own.
                    Close();
                }
            };
            // Re-detects installs whenever the window regains focus, for example after an
            // uninstaller started from here finishes. It is skipped while busy so the list is not
            // rebuilt in the middle of an install.
            Activated += (s, e) => { if (!busy) RefreshInstalled(); };
        }

        /// <summary>
        /// Width 0 means the button sizes to its text, as the toolbar buttons do. A positive width
        /// gives the fixed 250-pixel side-panel buttons. Primary buttons get an accent fill with
        /// white text, and the others a panel fill with a line-coloured border.
        /// </summary>
        private Button MakeButton(string text, bool primary, int width = 0)
        {
            var b = new Button
            {
                Text = text, AutoSize = width == 0, Height = 36, FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand, Margin = new Padding(0, 0, 10, 8), Padding = new Padding(10, 0, 10, 0)
            };
            if (width > 0) b.Width = width;
            b.FlatAppearance.BorderColor = primary ? Accent : Line;
            b.BackColor = primary ? Accent : Panel; b.ForeColor = primary ? Color.White : Ink;
            b.Font = new Font("Segoe UI Semibold", 9.75f);
            return b;
        }

        private AppInfo Selected()
        {
            // Every row's Tag holds its AppInfo, set in RefreshList. It is null when nothing is
            // selected.
            return list.SelectedItems.Count == 0 ? null : (AppInfo)list.SelectedItems[0].Tag;
        }

        // --- listing ---------------------------------------------------------

        /// <summary>Detect installs and redraw the list.</summary>
        private void RefreshInstalled()
        {
            // Updates each app's installed state before the list is redrawn.
            foreach (var a in apps) Launcher.Detect(a);
            RefreshList();
        }

        private void RefreshList()
        {
            // The items are rebuilt from scratch, so the selection is kept by Id and restored
            // below. This still works after CheckOnline has swapped in new AppInfo objects.
            string keep = Selected() == null ? null : Selected().Id;
            list.BeginUpdate(); list.Items.Clear();
            foreach (var a in apps)
            {
                Launcher.Detect(a);
                string st;
                // Before a check, installed apps show just "Installed", because no latest version
                // is known to compare against.
                if (!a.IsInstalled)  st = online ? "Not installed" : "Not installed";
                else if (!online)    st = "Installed";
                else                 st = a.HasUpdate ? "Update available" : "Up to date";

                // The column order here must match the columns added in the constructor.
                // SubItems[3] below is the Status column.
                var item = new ListViewItem(new string[] {
                    a.Name,
                    a.InstalledVersion ?? "",
                    a.Version ?? (online ? "" : "press Check"),
                    st,
                    a.InstalledIn ?? ""
                });
                item.Tag = a;
                item.UseItemStyleForSubItems = false;
                // Status colour: warning colour when an update exists, green when installed and
                // checked online, and muted otherwise (not installed, or not yet checked).
                item.SubItems[3].ForeColor = a.HasUpdate ? Warn : (a.IsInstalled && online ? Ok : Muted);
                item.SubItems[3].Font = statusFont;
                list.Items.Add(item);
                if (a.Id == keep) item.Selected = true;
            }
            list.EndUpdate();
            // Update all needs a completed check, at least one pending update and no running job.
            // SetBusy uses the same rule.
            btnUpdateAll.Enabled = online && apps.Any(x => x.HasUpdate) && !busy;
            ShowDetail();
        }

        /// <summary>
        /// Rebuilds the detail text and sets every side button's enabled state from the selected
        /// app, busy and online. SetBusy and RefreshList call it so the buttons never lag behind
        /// those flags.
        /// </summary>
        private void ShowDetail()
        {
            var a = Selected();
            if (a == null)
            {
                detailTitle.Text = "Pick an app";
                foreach (Button b in new[] { btnInstall, btnOpen, btnUninstall, btnWeb, btnPage }) b.Enabled = false;
                return;
            }
            detailTitle.Text = a.Name;
            var lines = new List<string>();
            // The empty string adds a blank line between the description and the version lines
            // when joined with newlines.
            lines.Add(a.Description ?? ""); lines.Add("");
            lines.Add(a.IsInstalled ? ("Installed: version " + a.InstalledVersion + " (" + a.InstalledIn + ")")
                                    : "Not installed on this computer.");
            lines.Add(online ? ("Latest: version " + (a.Version ?? "?")) : "Latest: press Check for updates.");
            // The install-location text "your user folder" marks an older per-user copy, so a note
            // explains where a new install goes.
            if (a.IsInstalled && a.InstalledIn == "your user folder")
                lines.Add("\nThis is an older per-user copy. Installing puts the current version into Program Files.");
            // Bytes are shown as mebibytes with one decimal. For example, a Size of 52428800 gives
            // 52428800 / 1048576 = 50.0, shown as "Download: 50.0 MB".
            if (online && a.Size > 0) lines.Add("Download: " + (a.Size / 1048576.0).ToString("0.0") + " MB");
            detailText.Text = String.Join("\n", lines);

            // The label shows the outcome: "Install" when missing, "Update to" plus the version
            // when newer, and "Reinstall" when already current.
            btnInstall.Text   = !a.IsInstalled ? "Install" : (a.HasUpdate ? ("Update to " + a.Version) : "Reinstall");
            // Installing needs a completed check and a download Url, so before the first check the
            // button stays disabled.
            btnInstall.Enabled = !busy && online && !String.IsNullOrEmpty(a.Url);
            btnOpen.Enabled    = !busy && a.IsInstalled;
            btnUninstall.Enabled = !busy && a.IsInstalled && !String.IsNullOrEmpty(a.UninstallString);
            btnWeb.Enabled     = !String.IsNullOrEmpty(a.Web);
            // Offline the button stays visible, disabled if there is no link. After a check it is
            // hidden for apps without a web version.
            btnWeb.Visible     = !String.IsNullOrEmpty(a.Web) || !online;
            btnPage.Enabled    = !String.IsNullOrEmpty(a.Page);
        }

        // --- work that shouldn't freeze the window ------------------------------

        private void SetBusy(bool b, string msg)
        {
            busy = b;
            // The AppStarting cursor shows that work is running without blocking clicks on the
            // rest of the window.
            Cursor = b ? Cursors.AppStarting : Cursors.Default;
            btnCheck.Enabled = !b;
            bar.Visible = b;
            if (msg != null) status.Text = msg;
            // Resets the bar to empty so the next download starts from zero.
            if (!b) { bar.Value = 0; }
            ShowDetail();
            btnUpdateAll.Enabled = !b && online && apps.Any(x => x.HasUpdate);
        }

        /// <summary>
        /// Downloads and parses the manifest off the UI thread, then swaps in the new app list and
        /// reports how many updates exist. Errors only change the status text, and the finally
        /// block always clears the busy state.
        /// </summary>
        private async Task CheckOnline()
        {
            SetBusy(true, "Getting the app list from tools.example ...");
            // There is no progress to report while fetching the manifest, so the bar just
            // animates.
            bar.Style = ProgressBarStyle.Marquee;
            try
            {
                string raw = await Task.Run(() => Launcher.DownloadString(Launcher.ManifestUrl));
                var m = Launcher.ParseManifest(raw);
                // The launcher's own entry rides along in the list; it is not an app to install
                apps = m.Where(x => x.Id != "launcher").ToList();
                online = true;
                RefreshList();
                // Is there a newer launcher to get?
                var self = m.FirstOrDefault(x => x.Id == "launcher");
                // Counted after RefreshList, which has already re-detected each app. For example,
                // 1 gives "1 update is available." and 3 gives "3 updates are available."
                int newer = apps.Count(x => x.HasUpdate);
                status.Text = "Checked " + DateTime.Now.ToString("h:mm tt") + ". " +
                    (newer == 0 ? "Everything installed is up to date." : newer + (newer == 1 ? " update is" : " updates are") + " available.") +
                    (self != null && Launcher.Compare(self.Version, Launcher.MyVersion) > 0 ? "  A newer Learning Tools Launcher (" + self.Version + ") is on the download page." : "");
            }
            catch (Exception ex)
            {
                status.Text = "Could not get the app list: " + ex.Message + " Check the internet connection and try again.";
            }
            finally { bar.Style = ProgressBarStyle.Continuous; SetBusy(false, null); }
        }

        private async Task UpdateAll()
        {
            // A snapshot taken before any install, because each install re-detects apps and
            // changes HasUpdate.
            var todo = apps.Where(x => x.HasUpdate).ToList(); if (todo.Count == 0) return;
            if (MessageBox.Show(this, "Update " + todo.Count + " app" + (todo.Count == 1 ? "" : "s") + ":\n\n" +
                String.Join("\n", todo.Select(x => x.Name + "  " + x.InstalledVersion + " to " + x.Version)) +
                "\n\nWindows asks for permission for each installer.",
                "Update all", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            // One confirmation covers the whole batch, so each install runs without its own
            // prompt. A false result (a refusal, an error or a failed installer) ends the loop and
            // leaves the later apps alone.
            foreach (var a in todo) { if (!await InstallOrUpdate(a, false)) break; }   // stop at the first no or error
        }

        /// <summary>Download the app's installer and run it. Returns false if it stopped early.</summary>
        private async Task<bool> InstallOrUpdate(AppInfo a, bool ask = true)
        {
            // The same three-way choice as the Install button label, so the dialog matches what
            // the user clicked.
            string verb = !a.IsInstalled ? "Install" : (a.HasUpdate ? "Update" : "Reinstall");
            if (ask && MessageBox.Show(this, verb + " " + a.Name + " " + a.Version + "?\n\n" +
                "It installs into Program Files with a Desktop icon and a Start menu icon. " +
                "Windows asks for permission, and SmartScreen may warn because the installer is not code-signed " +
                "(choose More info, then Run anyway).\n\nYour settings and data are kept.",
                verb + " " + a.Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return false;

            SetBusy(true, "Downloading " + a.Name + " " + a.Version + " ...");
            try
            {
                // Manifest URLs may be relative. For example, "/files/app.exe" becomes Site plus
                // "/files/app.exe".
                string url  = a.Url.StartsWith("http") ? a.Url : (Launcher.Site + a.Url);
                // The local name is the last segment of the URL path. AbsolutePath leaves out any
                // query string.
                string file = Path.Combine(Launcher.WorkDir(), Path.GetFileName(new Uri(url).AbsolutePath));

                // Reuse an identical copy already downloaded?
                if (!(File.Exists(file) && !String.IsNullOrEmpty(a.Sha256) && Launcher.Sha256Of(file) == a.Sha256.ToLowerInvariant()))
                {
                    // The download goes to a ".part" file first, so a broken transfer never leaves
                    // a partial file under the final name.
                    string part = file + ".part";
                    // The progress callback may run on the worker thread, so BeginInvoke posts
                    // each update to the UI thread.
                    await Task.Run(() => Launcher.Fetch(url, part, pct => BeginInvoke((Action)(() => {
                        // Clamps the reported percentage to the bar's range. For example, 105
                        // shows as 100 and -1 as 0.
                        bar.Value = Math.Max(0, Math.Min(100, pct));
                        status.Text = "Downloading " + a.Name + " ... " + pct + "%";
                    }))));
                    // File.Move fails if the target exists, so an older copy is overwritten with
                    // File.Replace instead.
                    if (File.Exists(file)) File.Replace(part, file, null); else File.Move(part, file);
                }

                status.Text = "Checking the download ...";
                if (!String.IsNullOrEmpty(a.Sha256))
                {
                    // The finished file, whether reused or new, is hashed again before it runs.
                    // The published hash is lowercased first, so a match needs a lowercase digest
                    // string.
                    string got = await Task.Run(() => Launcher.Sha256Of(file));
                    if (got != a.Sha256.ToLowerInvariant())
                        throw new Exception("the download does not match its published SHA-256, so it was not run. Try again later.");
                }

                status.Text = "Running the " + a.Name + " installer. Click Yes when Windows asks for permission ...";
                // An installer gives no progress, so the bar animates until the process exits.
                bar.Style = ProgressBarStyle.Marquee;
                // Runs on a worker thread because RunInstaller blocks in WaitForExit.
                int code = await Task.Run(() => RunInstaller(a, file));
                bar.Style = ProgressBarStyle.Continuous;

                RefreshInstalled();
                // A nonzero exit code counts as failure only if the re-detected state still shows
                // the app missing or still behind. A reinstall, or an install that did land,
                // reports success whatever the code.
                if (code != 0 && (!a.IsInstalled || a.HasUpdate))
                { status.Text = a.Name + ": the installer stopped (code " + code + "). Nothing was removed."; return false; }
                status.Text = a.IsInstalled ? (a.Name + " " + a.InstalledVersion + " is installed.")
                                            : (a.Name + ": the installer finished, but Windows does not list the app yet.");
                return true;
            }
            catch (Exception ex) { status.Text = a.Name + ": " + ex.Message; return false; }
            finally { bar.Style = ProgressBarStyle.Continuous; SetBusy(false, null); }
        }

        /// <summary>
        /// Blocks until the installer process exits and returns its exit code. Zip packages are
        /// unpacked first, and their named installer file runs from the extracted folder.
        /// </summary>
        private static int RunInstaller(AppInfo a, string file)
        {
            if (a.Type == "zipinstaller")
            {
                // A timestamped folder name gives each run a fresh folder. ExtractToDirectory
                // throws when a file it would write already exists.
                string dir = Path.Combine(Launcher.WorkDir(), a.Id + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                System.IO.Compression.ZipFile.ExtractToDirectory(file, dir);
                // Installer names a file inside the archive. If it is null, the path is the folder
                // itself, which then fails the File.Exists test.
                string bat = Path.Combine(dir, a.Installer ?? "");
                if (!File.Exists(bat)) throw new Exception("the installer was not found inside the download.");
                // The working directory is set to the installer's own folder so it can find its
                // files by relative path.
                using (var p = Process.Start(new ProcessStartInfo(bat) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(bat) }))
                { p.WaitForExit(); return p.ExitCode; }
            }
            else
            {
                using (var p = Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }))
                { p.WaitForExit(); return p.ExitCode; }
            }
        }

        // --- open / uninstall / web ------------------------------------------

        private void OpenApp(AppInfo a)
        {
            // Prefers the app's shortcut. If there is none, the install folder opens through the
            // shell, which shows it in Explorer.
            var lnk = Launcher.FindShortcut(a);
            try
            {
                if (lnk != null)                                Process.Start(new ProcessStartInfo(lnk) { UseShellExecute = true });
                else if (!String.IsNullOrEmpty(a.InstallLocation) && Directory.Exists(a.InstallLocation))
                                                                Process.Start(new ProcessStartInfo(a.InstallLocation) { UseShellExecute = true });
                else                                            throw new Exception("no Start menu shortcut or install folder was found.");
                status.Text = "Opened " + a.Name + ".";
            }
            catch (Exception ex) { status.Text = "Could not open " + a.Name + ": " + ex.Message; }
        }

        /// <summary>
        /// Asks first, then starts the uninstall command stored for the app, without waiting for it
        /// to finish. The list catches up through the Activated re-detection.
        /// </summary>
        private void Uninstall(AppInfo a)
        {
            if (MessageBox.Show(this, "Uninstall " + a.Name + " " + a.InstalledVersion + "?\n\n" +
                "This starts the app's own uninstaller. Your settings and data folders are kept unless that uninstaller asks and you choose otherwise.",
                "Uninstall " + a.Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            try
            {
                string exe, args;
                // The stored uninstall string is one command line and is split here into the
                // program and its arguments.
                Launcher.SplitCommand(a.UninstallString, out exe, out args);
                // The using block releases the process handle at once, because the launcher does
                // not wait for the uninstaller.
                using (Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true })) { }
                status.Text = "Started the " + a.Name + " uninstaller. The list updates when you come back to this window.";
            }
            catch (Exception ex) { status.Text = "Could not start the uninstaller: " + ex.Message; }
        }

        private void OpenUrl(string u)
        {
            // Relative links get the site prefix, in the same way as download URLs.
            try { Process.Start(new ProcessStartInfo(u.StartsWith("http") ? u : (Launcher.Site + u)) { UseShellExecute = true }); }
            catch { }
        }
    }
}
