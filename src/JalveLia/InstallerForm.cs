/*
 * A Windows Forms window that lets the user pick a game folder and then install, update or remove
 * a packaged set of addon folders. The constructor lays out the controls and wires their events.
 * It fills the path box from the passed-in selection, or else from FindForever. Every path change
 * runs UpdateStatus, which resolves the folder through InstallerEngine.ResolveForever, enables the
 * buttons and reports installed versions and conflicts. InstallAsync probes write access, may
 * relaunch the program elevated, then runs InstallerEngine.Install or Remove on a worker thread.
 * The running flag is the shared state: while it is set, status refreshes are skipped and the
 * window will not close.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace JalveLia {
  internal sealed class InstallerForm : Form {
    private readonly PackageArchive package;
    /// <summary>
    /// Executable path handed to Process.Start when the form relaunches itself elevated after write
    /// access is denied.
    /// </summary>
    private readonly string self;
    private readonly TextBox target = new TextBox();
    private readonly TextBox status = new TextBox();
    private readonly Button browse = new Button();
    private readonly Button install = new Button();
    private readonly Button remove = new Button();
    private readonly Button close = new Button();
    private readonly ProgressBar progress = new ProgressBar();
    /// <summary>
    /// True from the moment InstallAsync locks the controls until its finally block; UpdateStatus
    /// returns early and FormClosing cancels while it is set.
    /// </summary>
    private bool running;

    public InstallerForm(PackageArchive package, string self, string selected) {
      this.package = package;
      this.self = self;
      Text = package.Manifest.Title + " Setup";
      Font = new Font("Segoe UI", 10F);
      ClientSize = new Size(670, 480);
      MinimumSize = new Size(620, 480);
      StartPosition = FormStartPosition.CenterScreen;
      AutoScaleMode = AutoScaleMode.Dpi;

      Label title = new Label {
        Text = package.Manifest.Title, Font = new Font("Segoe UI", 18F, FontStyle.Bold),
        AutoEllipsis = true, Location = new Point(24, 20), Size = new Size(622, 40),
        Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
      };
      Label version = new Label {
        Text = "Version " + package.Manifest.Version + "  ·  WoW Forever",
        Location = new Point(26, 66), Size = new Size(618, 25),
        Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
      };
      Label contains = new Label {
        Text = "Includes: " + string.Join(", ", package.Manifest.Folders),
        AutoEllipsis = true, Location = new Point(26, 99), Size = new Size(618, 44),
        Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
      };
      Label pathLabel = new Label {
        Text = "World of Warcraft folder", Location = new Point(26, 151), Size = new Size(400, 23)
      };
      target.SetBounds(26, 180, 505, 30);
      target.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      browse.Text = "Browse…"; browse.SetBounds(542, 178, 102, 33);
      browse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      status.SetBounds(26, 229, 618, 135);
      status.Multiline = true; status.ReadOnly = true; status.BorderStyle = BorderStyle.None;
      status.BackColor = SystemColors.Control; status.ScrollBars = ScrollBars.Vertical;
      status.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      progress.SetBounds(26, 379, 618, 8);
      progress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      progress.Style = ProgressBarStyle.Marquee; progress.Visible = false;
      install.Text = "Install / Update"; install.SetBounds(355, 410, 168, 40);
      install.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      remove.Text = "Remove addon"; remove.SetBounds(26, 410, 150, 40);
      remove.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
      close.Text = "Close"; close.SetBounds(536, 410, 108, 40);
      close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

      Controls.AddRange(new Control[] { title, version, contains, pathLabel, target, browse, status, progress, install, remove, close });
      AcceptButton = install; CancelButton = close;
      browse.Click += delegate {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
          dialog.Description = "Choose World of Warcraft, _forever_, or Interface\\AddOns.";
          // A typed path that does not exist gives an empty SelectedPath, so the dialog opens at
          // its default location instead.
          dialog.SelectedPath = Directory.Exists(target.Text) ? target.Text : "";
          dialog.ShowNewFolderButton = false;
          if (dialog.ShowDialog(this) == DialogResult.OK) target.Text = dialog.SelectedPath;
        }
      };
      target.TextChanged += delegate { UpdateStatus(); };
      close.Click += delegate { Close(); };
      // Refusing to close while running keeps the window alive until the worker task ends and the
      // finally block clears the flag.
      FormClosing += delegate(Object sender, FormClosingEventArgs e) {
        if (running) e.Cancel = true;
      };
      // Both buttons share InstallAsync; the flag alone chooses Remove over Install.
      install.Click += async delegate { await InstallAsync(false); };
      remove.Click += async delegate { await InstallAsync(true); };
      // Setting Text raises TextChanged and so UpdateStatus, but the text may stay empty and raise
      // no event, so UpdateStatus is also called explicitly below.
      target.Text = selected ?? FindForever() ?? "";
      UpdateStatus();
    }

    private void UpdateStatus() {
      if (running) return;
      // A null result means the path did not resolve, which leaves both buttons disabled. Remove
      // is enabled only when Folders[0], the folder named in the remove prompt and its messages,
      // is present in AddOns.
      string forever = InstallerEngine.ResolveForever(target.Text);
      install.Enabled = forever != null;
      remove.Enabled = forever != null && Directory.Exists(Path.Combine(forever, "Interface", "AddOns", package.Manifest.Folders[0]));
      if (forever == null) {
        status.Text = "Choose your World of Warcraft folder to continue. Setup installs only into _forever_\\Interface\\AddOns.";
        return;
      }
      System.Collections.Generic.List<string> installed = new System.Collections.Generic.List<string>();
      foreach (string folder in package.Manifest.Folders) {
        string addon = Path.Combine(forever, "Interface", "AddOns", folder);
        if (Directory.Exists(addon)) {
          string version = "unknown version";
          // If the version cannot be read, the folder is still listed with "unknown version" and
          // one bad folder does not stop the status from being built.
          try { version = PackageSafety.ReadVersion(addon, folder); } catch { }
          installed.Add(folder + " " + version);
        }
      }
      // A null Conflicts list counts as empty; conflicting folders are only reported here and
      // never touched.
      string[] conflicts = (package.Manifest.Conflicts ?? new string[0])
        .Where(folder => Directory.Exists(Path.Combine(forever, "Interface", "AddOns", folder))).ToArray();
      status.Text = (installed.Count == 0 ? "Ready to install." : "Installed: " + string.Join(", ", installed) + ".")
        + "\r\n\r\nExisting bundled folders will be backed up and replaced. Your saved settings and other addons stay in place."
        + (conflicts.Length == 0 ? "" : "\r\n\r\nAlso detected: " + string.Join(", ", conflicts)
        + ". Disable conflicting copies in the game's AddOns list; setup will not remove them.");
    }

    private async System.Threading.Tasks.Task InstallAsync(bool removing = false) {
      string forever = InstallerEngine.ResolveForever(target.Text);
      // Returns silently when the path does not resolve, so nothing below runs without a resolved
      // folder.
      if (forever == null) return;
      if (removing && MessageBox.Show(this, "Remove " + package.Manifest.Folders[0]
        + " from this WoW installation?\n\nA backup is saved first. Companion addons, shared dependencies,"
        + " and your saved settings stay in place.", "Remove addon",
        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      // These checks run on the UI thread before any control is locked. A link in the folder chain
      // or a failed write probe on Interface or AddOns throws, and nothing is changed.
      try {
        PackageSafety.RejectLinks(forever);
        string interfaceFolder = Path.Combine(forever, "Interface");
        string addons = Path.Combine(interfaceFolder, "AddOns");
        PackageSafety.RejectLinks(addons);
        CheckWrite(interfaceFolder); CheckWrite(addons);
      } catch (UnauthorizedAccessException) {
        // An administrator who is still denied gets an error and nothing more. Otherwise the
        // program restarts itself with the runas verb and --target set to the resolved folder, and
        // this window closes. If starting fails, for example because the elevation prompt is
        // declined, the exception text is shown instead.
        bool administrator = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        if (administrator) { MessageBox.Show(this, "Windows does not allow setup to write to that folder.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(self, "--target \"" + forever + "\"") { UseShellExecute = true, Verb = "runas" }); Close(); }
        catch (Exception ex) { status.Text = "Administrator permission was not granted. Nothing was installed.\r\n" + ex.Message; }
        return;
      } catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

      // All inputs are locked before the await, so no second operation can start and the path
      // cannot change mid-run.
      running = true; install.Enabled = false; remove.Enabled = false; browse.Enabled = false; target.Enabled = false; close.Enabled = false; progress.Visible = true;
      status.Text = removing ? "Backing up and removing the addon…" : "Checking and installing the addon files…";
      try {
        // The work runs on the thread pool so the window stays responsive. The await resumes on
        // the UI thread, so the status updates below touch controls from their own thread.
        InstallResult result = await System.Threading.Tasks.Task.Run(() => removing
          ? InstallerEngine.Remove(package, forever) : InstallerEngine.Install(package, forever));
        status.Text = (removing
          ? "Removed " + package.Manifest.Folders[0] + ". Companion addons and your saved settings remain.\r\n\r\nType /reload in WoW."
          : "Installed " + package.Manifest.Title + " " + package.Manifest.Version + ".\r\n\r\nIn WoW, type /reload and check your AddOns list.")
          + (string.IsNullOrEmpty(result.BackupPath) ? "" : "\r\n\r\nPrevious files: " + result.BackupPath);
        // After a success both action buttons are hidden and only Close, relabelled Done, remains.
        install.Visible = false; remove.Visible = false; close.Text = "Done";
      } catch (Exception ex) {
        // On failure the error text replaces the status and UpdateStatus is not rerun. Remove is
        // rechecked because the failed step may have changed whether Folders[0] exists, and the
        // finally block still clears running and restores Close.
        status.Text = ex.Message; install.Enabled = true;
        remove.Enabled = Directory.Exists(Path.Combine(forever, "Interface", "AddOns", package.Manifest.Folders[0]));
        browse.Enabled = true; target.Enabled = true;
      } finally { running = false; close.Enabled = true; progress.Visible = false; }
    }

    private static void CheckWrite(string directory) {
      // The write probe creates a uniquely named file with CreateNew, so no existing file is
      // overwritten. It writes one byte and relies on DeleteOnClose to remove the file on dispose.
      // A denial surfaces as UnauthorizedAccessException for InstallAsync to catch.
      string test = Path.Combine(directory, ".talvebex-write-test-" + Guid.NewGuid().ToString("N"));
      using (FileStream ignored = new FileStream(test, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) ignored.WriteByte(0);
    }

    /// <summary>
    /// Builds an ordered candidate list and returns the first entry that ResolveForever accepts, or
    /// null. The order is the program's own directory, then InstallPath and GamePath values from
    /// the game's registry key and its subkeys, then fixed guesses on each drive.
    /// </summary>
    private static string FindForever() {
      System.Collections.Generic.List<string> candidates = new System.Collections.Generic.List<string>();
      candidates.Add(AppDomain.CurrentDomain.BaseDirectory);
      // Both registry views are read because the 64-bit and 32-bit keys can differ. A
      // SecurityException on one view is swallowed so the other view is still tried.
      foreach (Microsoft.Win32.RegistryView view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 }) {
        try {
          using (Microsoft.Win32.RegistryKey hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
          using (Microsoft.Win32.RegistryKey root = hive.OpenSubKey(@"SOFTWARE\Blizzard Entertainment\World of Warcraft")) {
            if (root == null) continue;
            candidates.Add(root.GetValue("InstallPath") as string);
            candidates.Add(root.GetValue("GamePath") as string);
            foreach (string product in root.GetSubKeyNames())
              using (Microsoft.Win32.RegistryKey key = root.OpenSubKey(product)) {
                if (key == null) continue;
                candidates.Add(key.GetValue("InstallPath") as string);
                candidates.Add(key.GetValue("GamePath") as string);
              }
          }
        } catch (System.Security.SecurityException) { }
      }
      foreach (DriveInfo drive in DriveInfo.GetDrives()) {
        // Only fixed drives that report ready are probed with the seven folder suffixes below.
        if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
        foreach (string suffix in new[] { "Program Files (x86)\\World of Warcraft", "Program Files\\World of Warcraft",
          "World of Warcraft", "Games\\World of Warcraft", "Battle.net\\World of Warcraft",
          "Blizzard\\World of Warcraft", "Games\\Blizzard\\World of Warcraft" })
          candidates.Add(Path.Combine(drive.RootDirectory.FullName, suffix));
      }
      // The first accepted candidate wins. If the program sits inside a valid install and the
      // registry also names another one, the program's own folder is returned.
      foreach (string candidate in candidates) {
        string forever = InstallerEngine.ResolveForever(candidate);
        if (forever != null) return forever;
      }
      return null;
    }
  }
}
