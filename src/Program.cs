/*
 * Runs a Windows Forms setup wizard that unpacks a zip payload embedded in the executable into a
 * fresh temp folder, then runs a PowerShell install or uninstall script from it and streams the
 * script's output into a log box and a log file. ShowPage rebuilds the content area from the page
 * number (0 welcome or manage, 1 recovery, 2 options, 3 running, 4 result) and from the started,
 * finished, succeeded and removing flags. Entering page 3 starts BeginInstall once. Extraction
 * checks free disk space and rejects entries that would land outside the target folder. The
 * script's exit code sets succeeded, which picks the result page and the 0 or 1 that Main returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class Program {
    /// <summary>
    /// Manifest resource name read by ExtractPayload; if it is absent the extraction throws
    /// InvalidOperationException and the wizard ends on the failure page.
    /// </summary>
    private const string PayloadResource = "Talretra.Payload.zip";
    private const bool DriverTestSigned = false;

    [STAThread]
    private static int Main() {
        // The switches are set before any System.IO call reads them, so the extended-length paths
        // built by ExtendedPath are accepted.
        ConfigurePathHandling();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (var wizard = new SetupWizard()) {
            Application.Run(wizard);
            // Read after Run returns, that is after the form has closed, so it reflects the final
            // state of succeeded.
            return wizard.ExitCode;
        }
    }

    /// <summary>
    /// Turns off legacy path normalization and the long-path block on .NET Framework, so that paths
    /// with the \\?\ prefix and paths longer than MAX_PATH are not rejected.
    /// </summary>
    internal static void ConfigurePathHandling() {
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
    }

    /// <summary>
    /// Controls are created once in the constructor and re-parented by ShowPage on each page
    /// change, so checkbox values persist when the user goes Back and Next.
    /// </summary>
    private sealed class SetupWizard : Form {
        private readonly Panel content;
        private readonly Button back, next, cancel;
        private readonly Label step;
        private readonly CheckBox replace, testDriver, recoveryAgent;
        private readonly Label recoveryStatus;
        private readonly ProgressBar progress;
        private readonly TextBox log;
        private readonly Label title;
        private readonly Label message;
        private readonly string staging, logPath;
        private Process installer;
        private int page;
        /// <summary>
        /// started is set once BeginInstall runs and finished once the script exits or setup fails;
        /// together they drive button states and whether the form may close.
        /// </summary>
        private bool started, finished, succeeded, removing;
        private string failureDetails;
        internal int ExitCode { get { return succeeded ? 0 : 1; } }

        internal SetupWizard() {
            Text = "Talretra Setup";
            Icon = SystemIcons.Application;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(900, 640);
            BackColor = Color.FromArgb(7, 17, 24);
            ForeColor = Color.FromArgb(235, 244, 248);
            Font = new Font("Segoe UI", 10F);
            // A new GUID ("N" format, 32 hex digits) per run keeps each run's files apart; the
            // folder is deleted on close only after success, so a failed run leaves it in place
            // for diagnosis.
            staging = Path.Combine(Path.GetTempPath(), "Talretra-Setup-" + Guid.NewGuid().ToString("N"));
            // Timestamped to the second; the Logs folder is created in BeginInstall and again in
            // AppendLog if it is missing.
            logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talretra-Setup", "Logs", "setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");

            title = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 58,
                Font = new Font("Segoe UI", 18F, FontStyle.Bold), Text = "Install Talretra", Padding = new Padding(22, 16, 0, 0) };
            step = new Label { AutoSize = false, Dock = DockStyle.Bottom, Height = 26, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(22, 0, 0, 0) };
            content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 8, 22, 8) };
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(12, 8, 12, 8) };
            cancel = new Button { Text = "Cancel", Width = 88, Dock = DockStyle.Right }; next = new Button { Text = "Next", Width = 88, Dock = DockStyle.Right }; back = new Button { Text = "Back", Width = 88, Dock = DockStyle.Right, Enabled = false };
            // Cancel goes through OnFormClosing, which refuses to close while the script is
            // running.
            cancel.Click += delegate { Close(); }; next.Click += NextClicked; back.Click += BackClicked;
            buttons.Controls.Add(cancel); buttons.Controls.Add(next); buttons.Controls.Add(back);
            Controls.Add(content); Controls.Add(title); Controls.Add(step); Controls.Add(buttons);

            // Defaults to checked when the install folder already exists.
            replace = new CheckBox { Text = "Replace an existing Talretra installation", AutoSize = true, Checked = Directory.Exists(InstallRoot()) };
            testDriver = new CheckBox { Text = "Install the test-signed audio driver (Windows test-signing must be enabled)", AutoSize = true, Checked = true };
            recoveryAgent = new CheckBox { Text = "Enable the independent remote recovery agent", AutoSize = true, Checked = true };
            // Fixed width and height because it sits inside a top-down FlowLayoutPanel, where it
            // cannot size itself from docking.
            recoveryStatus = new Label { AutoSize = false, Width = 810, Height = 100, ForeColor = Color.Silver, Padding = new Padding(0, 10, 0, 0) };
            // Marquee style because the script reports no percentage; the bar is only shown on
            // page 3.
            progress = new ProgressBar { Dock = DockStyle.Top, Height = 20, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Visible = false };
            log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White, Font = new Font("Consolas", 9F) };
            message = new Label { AutoSize = false, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F), Padding = new Padding(0, 8, 0, 0) };
            ShowPage(0);
        }

        /// <summary>
        /// Whether this folder exists decides between the fresh-install welcome and the
        /// Repair/Remove page, and the default of the replace checkbox.
        /// </summary>
        private static string InstallRoot() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talretra"); }
        /// <summary>
        /// Reads the machine, user and non-packaged-app consent values for the microphone. Any
        /// value equal to "Deny" (case-insensitive) returns the disabled message. Null values (key
        /// or value missing) count as not denied. Since "Allow" is never confirmed, the fallback is
        /// a neutral reminder. Any exception, such as a registry access error, returns the "could
        /// not be checked" text.
        /// </summary>
        private static string MicrophoneAccessStatus() {
            try {
                var values = new[] {
                    Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\microphone", "Value", null) as string,
                    Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\microphone", "Value", null) as string,
                    Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\microphone\\NonPackaged", "Value", null) as string
                };
                foreach (string value in values) {
                    if (string.Equals(value, "Deny", StringComparison.OrdinalIgnoreCase)) {
                        return "Microphone access is disabled. Enable Microphone access and Let desktop apps access your microphone in Windows Settings.";
                    }
                }
                return "Check Microphone access and Let desktop apps access your microphone in Windows Settings before using audio inputs.";
            } catch { return "Microphone permission could not be checked. Please review Windows microphone privacy settings."; }
        }

        /// <summary>
        /// Built only on the success page after an install; "Check again" calls
        /// MicrophoneAccessStatus again and replaces the label text with the fresh result.
        /// </summary>
        private Control MicrophonePermissionPanel() {
            var panel = new FlowLayoutPanel {
                Dock = DockStyle.Bottom, Height = 154, FlowDirection = FlowDirection.TopDown, WrapContents = false
            };
            var status = new Label {
                AutoSize = false, Width = 650, Height = 100,
                Text = "Talretra needs microphone permission for live audio and its virtual audio inputs, even when no physical microphone is used.\r\n\r\n" + MicrophoneAccessStatus()
            };
            var open = new Button { Text = "Open microphone settings", AutoSize = true };
            open.Click += delegate {
                // ms-settings: URIs open only through the shell, hence UseShellExecute; if that
                // fails, the settings path is shown in a message box instead.
                try { Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true }); }
                catch { MessageBox.Show(this, "Open Windows Settings > Privacy & security > Microphone.", "Microphone access", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };
            var check = new Button { Text = "Check again", AutoSize = true };
            check.Click += delegate { status.Text = "Talretra needs microphone permission for live audio and its virtual audio inputs.\r\n\r\n" + MicrophoneAccessStatus(); };
            var row = new FlowLayoutPanel { Width = 650, Height = 40 }; row.Controls.Add(open); row.Controls.Add(check);
            panel.Controls.Add(status); panel.Controls.Add(row);
            return panel;
        }

        /// <summary>
        /// Clears and refills the content panel on each call, so every page's local controls are
        /// new, while the shared fields keep their state.
        /// </summary>
        private void ShowPage(int value) {
            page = value; content.Controls.Clear();
            // Once started, Next and Back stay disabled. Cancel is also disabled after finished,
            // so page 4 can only be left through Next, which reads "Close".
            back.Enabled = page > 0 && !started; cancel.Enabled = !started && !finished; next.Enabled = !started;
            // Page 2 reads "Install" because Next from there moves to page 3, which starts the
            // script.
            next.Text = page == 0 ? "Next" : page == 1 ? "Next" : page == 2 ? "Install" : page == 3 ? "Installing" : "Close";
            step.Text = page == 0 ? "Welcome" : page == 1 ? "Remote recovery" : page == 2 ? "Installation options" : page == 3 ? (removing ? "Removing" : "Installing") : "Completed";
            if (page == 0) {
                title.Text = "Install Talretra";
                var welcome = new Label { AutoSize = false, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11F),
                    Text = "This wizard installs the Talretra runtime, audio engine, player and recovery components.\r\n\r\nThe installer verifies the embedded payload, installs the runtime and performs a local health check before it reports success.",
                    Padding = new Padding(0, 12, 0, 0) };
                content.Controls.Add(welcome);
                // With an existing install, Next is disabled so the user must pick Repair, Remove
                // or Exit. Repair forces replace on and continues to page 1. Remove skips pages 1
                // and 2 and goes straight to page 3 once the user confirms; the dialog defaults to
                // No.
                if (Directory.Exists(InstallRoot())) {
                    title.Text = "Manage Talretra";
                    welcome.Text = "Talretra is already installed.\r\n\r\nRepair replaces application files and preserves your licence, settings and data.\r\n\r\nRemove deletes Talretra and its local licence, settings and data.";
                    var management = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55 };
                    var repair = new Button { Text = "Repair", Width = 130, Height = 40 }; repair.Click += delegate { removing = false; replace.Checked = true; ShowPage(1); };
                    var uninstall = new Button { Text = "Remove", Width = 130, Height = 40 }; uninstall.Click += delegate {
                        var answer = MessageBox.Show(this, "Remove Talretra completely? Local licence, settings, databases and logs will be deleted. This cannot be undone.", "Remove Talretra", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                        if (answer == DialogResult.Yes) { removing = true; ShowPage(3); }
                    };
                    var exit = new Button { Text = "Exit", Width = 130, Height = 40 }; exit.Click += delegate { Close(); };
                    management.Controls.Add(repair); management.Controls.Add(uninstall); management.Controls.Add(exit);
                    content.Controls.Add(management); next.Enabled = false;
                }
            } else if (page == 1) {
                title.Text = "Remote recovery permissions";
                var recoveryPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 180, FlowDirection = FlowDirection.TopDown, WrapContents = false };
                recoveryPanel.Controls.Add(recoveryAgent);
                recoveryPanel.Controls.Add(new Label { AutoSize = true, Height = 12 });
                // Text is reset on each visit because recoveryStatus is a shared label.
                recoveryStatus.Text = "The installer includes the components required for remote recovery. It will request Administrator permission for the Talretra service and private-LAN firewall rule.";
                recoveryPanel.Controls.Add(recoveryStatus);
                content.Controls.Add(recoveryPanel);
                content.Controls.Add(new Label { AutoSize = false, Dock = DockStyle.Bottom, Height = 100, ForeColor = Color.Silver,
                    Text = "Remote recovery is independent from the audio process. You may disable its scheduled agent here; this does not disable the Talretra audio service.", Padding = new Padding(0, 10, 0, 0) });
            } else if (page == 2) {
                title.Text = "Installation options";
                var optionsPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 150, FlowDirection = FlowDirection.TopDown, WrapContents = false };
                optionsPanel.Controls.Add(replace);
                optionsPanel.Controls.Add(new Label { AutoSize = true, Height = 12 });
                optionsPanel.Controls.Add(new Label { AutoSize = true, Text = "Microsoft-signed Talretra audio driver" });
                content.Controls.Add(optionsPanel);
                content.Controls.Add(new Label { AutoSize = false, Dock = DockStyle.Bottom, Height = 120, ForeColor = Color.Silver,
                    Text = "Administrator permission is required. Existing application state and licence data are preserved by the payload installer during a replacement.", Padding = new Padding(0, 10, 0, 0) });
            } else if (page == 3) {
                // The title follows removing, which only the Remove button sets to true.
                title.Text = removing ? "Removing Talretra" : "Installing Talretra";
                progress.Visible = true;
                var heroImage = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
                // Image.FromStream needs its stream for the image's lifetime, so the image is
                // copied into a new Bitmap before the stream is disposed. A missing resource gives
                // a null stream and no picture.
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Talretra.InstallerHero.png"))
                using (var bitmap = stream == null ? null : Image.FromStream(stream)) if (bitmap != null) heroImage.Image = new Bitmap(bitmap);
                var installingPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
                installingPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); installingPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26)); installingPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
                // Re-docked to Fill inside its table cell, replacing the Top docking set in the
                // constructor.
                installingPanel.Controls.Add(heroImage, 0, 0); progress.Dock = DockStyle.Fill; installingPanel.Controls.Add(progress, 0, 1);
                installingPanel.Controls.Add(new Label { Dock = DockStyle.Fill, Text = removing ? "Removing Talretra. Please wait..." : "Installing and checking Talretra. Please wait...", TextAlign = ContentAlignment.MiddleLeft }, 0, 2);
                content.Controls.Add(installingPanel);
                // The started guard keeps the script from running twice if page 3 is shown again.
                if (!started) BeginInstall();
            } else {
                // Any page value other than 0 to 3 is the result page; it is reached through
                // ShowPage(4) from the exit and error paths.
                title.Text = succeeded ? (removing ? "Talretra has been removed" : "Talretra is installed") : (removing ? "Removal failed" : "Installation failed");
                message.Text = succeeded
                    ? (removing ? "Talretra and its local data have been removed. Restart Windows if the audio driver requests it." : "The runtime was installed and passed its local health check. You can now open the Talretra interface.")
                    : "Installation could not be completed. Open the diagnostic log for details or contact support@setup-help.example.";
                // failureDetails is set only by BeginInstall's catch, so exceptions show their
                // message here. A non-zero script exit leaves it null, and the generic text stays.
                if (!succeeded && !string.IsNullOrEmpty(failureDetails)) {
                    message.Text = failureDetails;
                }
                message.ForeColor = succeeded ? Color.LightGreen : Color.LightCoral;
                content.Controls.Add(message);
                // The microphone panel is offered only after a successful install, not after a
                // removal.
                if (succeeded && !removing) {
                    content.Controls.Add(MicrophonePermissionPanel());
                }
                if (!succeeded) {
                    message.Dock = DockStyle.Top; message.Height = 100;
                    var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 110 };
                    var openLog = new Button { Text = "Open diagnostic log", AutoSize = true };
                    // The log is opened with its associated program through the shell; if that
                    // fails, the path is shown so the user can find it.
                    openLog.Click += delegate { try { Process.Start(new ProcessStartInfo(logPath) { UseShellExecute = true }); } catch { MessageBox.Show(this, logPath, "Diagnostic log"); } };
                    var email = new Button { Text = "Email support", AutoSize = true };
                    email.Click += delegate {
                        string body = "Talretra installation failed. Please describe what happened." + "\r\n\r\n" + "Attach the diagnostic log from:" + "\r\n" + logPath;
                        // Subject and body are percent-escaped so the line breaks and spaces
                        // survive inside the mailto URI.
                        try { Process.Start(new ProcessStartInfo("mailto:support@setup-help.example?subject=" + Uri.EscapeDataString("Talretra installation support") + "&body=" + Uri.EscapeDataString(body)) { UseShellExecute = true }); }
                        catch { MessageBox.Show(this, "Send your description and diagnostic log to support@setup-help.example." + "\r\n" + logPath, "Contact support"); }
                    };
                    actions.Controls.Add(openLog); actions.Controls.Add(email);
                    actions.Controls.Add(new Label { AutoSize = true, Text = "Your email opens for review. Attach the log before sending." });
                    content.Controls.Add(actions);
                    // Records where the log and the leftover staging folder are, both on screen
                    // and in the log file.
                    AppendLog("\r\nDiagnostic log: " + logPath + "\r\nTemporary files: " + staging + "\r\n");
                }
                // NextClicked calls Close from this page, and OnFormClosing allows it because
                // finished is now true.
                next.Text = "Close"; next.Enabled = true; cancel.Enabled = false;
            }
            StyleButtons(this);
        }

        /// <summary>
        /// Walks the whole control tree recursively. It runs after each page build so newly created
        /// buttons get the flat dark style; buttons styled earlier just receive the same values
        /// again.
        /// </summary>
        private static void StyleButtons(Control parent) {
            foreach (Control child in parent.Controls) {
                Button button = child as Button;
                if (button != null) {
                    button.FlatStyle = FlatStyle.Flat;
                    button.BackColor = Color.FromArgb(18, 39, 51);
                    button.ForeColor = Color.FromArgb(235, 244, 248);
                    button.FlatAppearance.BorderColor = Color.FromArgb(48, 86, 103);
                    button.Margin = new Padding(0, 0, 12, 8);
                    button.Padding = new Padding(6, 0, 6, 0);
                }
                StyleButtons(child);
            }
        }

        /// <summary>
        /// Moves forward one page from pages 0 to 2; on any later page the click closes the form.
        /// </summary>
        private void NextClicked(object sender, EventArgs args) {
            if (page == 0) ShowPage(1);
            else if (page == 1) ShowPage(2);
            else if (page == 2) ShowPage(3);
            else Close();
        }

        /// <summary>
        /// Back only moves between pages 0, 1 and 2; it is disabled on the other pages anyway.
        /// </summary>
        private void BackClicked(object sender, EventArgs args) {
            if (page == 1) ShowPage(0);
            else if (page == 2) ShowPage(1);
        }

        /// <summary>
        /// async void, so every failure must be caught here. Extraction runs on the thread pool to
        /// keep the window responsive, and the code after the await resumes on the UI thread.
        /// </summary>
        private async void BeginInstall() {
            started = true; next.Enabled = false; back.Enabled = false;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                AppendLog("Talretra Setup started " + DateTime.Now.ToString("O") + "\r\n");
                string root = await Task.Run(() => ExtractPayload(staging));
                // The removing flag picks the uninstall or install script inside the extracted
                // payload folder.
                string script = Path.Combine(root, "Talretra", removing ? "uninstall-talretra-windows-payload.ps1" : "install-talretra-windows-payload.ps1");
                if (!File.Exists(script)) throw new FileNotFoundException("Talretra payload installer is missing.", script);
                // Example: a repair with the recovery agent unchecked builds -NoLogo -NoProfile
                // -ExecutionPolicy Bypass -File "<script>" -ReplaceExisting -SkipRecoveryAgent; a
                // removal adds only -RemoveDriver.
                var arguments = new StringBuilder("-NoLogo -NoProfile -ExecutionPolicy Bypass -File " + Quote(script));
                if (removing) arguments.Append(" -RemoveDriver");
                if (!removing && replace.Checked) arguments.Append(" -ReplaceExisting");
                if (!removing && !recoveryAgent.Checked) arguments.Append(" -SkipRecoveryAgent");
                var startInfo = new ProcessStartInfo("powershell.exe", arguments.ToString()) {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = root };
                // EnableRaisingEvents is required for Exited to fire. Output is redirected without
                // a window, so the script's lines reach OutputReceived instead of a console.
                installer = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
                installer.OutputDataReceived += OutputReceived; installer.ErrorDataReceived += OutputReceived;
                installer.Exited += InstallerExited;
                // BeginOutputReadLine and BeginErrorReadLine are only valid after Start. Both
                // streams feed the same handler, so stderr lines are mixed into the log unmarked.
                installer.Start(); installer.BeginOutputReadLine(); installer.BeginErrorReadLine();
                AppendLog("Starting elevated Talretra installation...\r\n");
            } catch (Exception e) { failureDetails = e.Message; AppendLog("ERROR: " + e + "\r\n"); succeeded = false; finished = true; BeginInvoke(new Action(delegate { ShowPage(4); })); }
        }

        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes any inner quote; for example,
        /// C:\a b becomes "C:\a b".
        /// </summary>
        private static string Quote(string value) { return "\"" + value.Replace("\"", "\\\"") + "\""; }

        /// <summary>
        /// Data is null when a stream ends. Null and empty lines are skipped, so blank lines from
        /// the script do not reach the log.
        /// </summary>
        private void OutputReceived(object sender, DataReceivedEventArgs args) { if (!string.IsNullOrEmpty(args.Data)) AppendLog(args.Data + Environment.NewLine); }

        /// <summary>
        /// Can be called from the process's reader threads. It drops text once the form is
        /// disposed, re-queues itself onto the UI thread when needed, and then writes to both the
        /// text box and the log file.
        /// </summary>
        private void AppendLog(string text) {
            if (IsDisposed) {
                return;
            }
            if (InvokeRequired) { BeginInvoke(new Action(delegate { AppendLog(text); })); return; }
            log.AppendText(text); log.SelectionStart = log.TextLength; log.ScrollToCaret();
            try {
                string directory = Path.GetDirectoryName(logPath);
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                // File errors are swallowed so that a log that cannot be written never stops or
                // fails the installation.
                File.AppendAllText(logPath, text, Encoding.UTF8);
            } catch { }
        }

        /// <summary>
        /// Raised on a thread-pool thread. The parameterless WaitForExit also waits for the
        /// redirected output to drain, so the script's last lines are logged before the exit code.
        /// </summary>
        private void InstallerExited(object sender, EventArgs args) {
            try { installer.WaitForExit(); } catch { }
            int code = installer == null ? 1 : installer.ExitCode; AppendLog("\r\nInstaller process exit code: " + code + "\r\n");
            // Only exit code 0 counts as success; the flags are set here, and the page change is
            // marshalled to the UI thread.
            succeeded = code == 0; finished = true;
            BeginInvoke(new Action(delegate { ShowPage(4); }));
        }

        /// <summary>
        /// Blocks every close, including the title bar button, between BeginInstall starting and
        /// the script finishing or setup failing.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (started && !finished) {
                MessageBox.Show(this, "Please wait until the installation finishes. The installer is running a transactional update and cannot be closed safely right now.", "Talretra Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                e.Cancel = true; return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Kills a still-running script if the form closes anyway. Staging is deleted only after
        /// success, using the extended path because the payload tree may exceed MAX_PATH.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) {
            try { if (installer != null && !installer.HasExited) installer.Kill(); } catch { }
            if (succeeded) { try { if (Directory.Exists(ExtendedPath(staging))) Directory.Delete(ExtendedPath(staging), true); } catch { } }
            base.OnFormClosed(e);
        }
    }

    /// <summary>
    /// Sums the entry sizes with the archive opened leaveOpen so the same resource stream can be
    /// reused. It then checks free space on the staging drive, rewinds the stream that the
    /// inspection moved, and writes the zip to disk before unpacking it. On any failure the partial
    /// folder and zip are removed and the exception is rethrown.
    /// </summary>
    internal static string ExtractPayload(string staging) {
        string archive = Path.Combine(staging, "Talretra-Payload.zip");
        string root = Path.Combine(staging, "payload");
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResource)) {
            if (input == null) throw new InvalidOperationException("Embedded Talretra payload is missing.");
            long uncompressed = 0;
            using (ZipArchive inspect = new ZipArchive(input, ZipArchiveMode.Read, true)) {
                // checked makes a sum that overflows long throw OverflowException instead of
                // wrapping to a small or negative size.
                foreach (ZipArchiveEntry entry in inspect.Entries) uncompressed = checked(uncompressed + entry.Length);
            }
            long compressed = input.Length;
            // The drive is taken from the full staging path, so the space check covers the volume
            // that will actually receive the files.
            string driveRoot = Path.GetPathRoot(Path.GetFullPath(staging));
            DriveInfo drive = new DriveInfo(driveRoot);
            EnsureSpace(drive.AvailableFreeSpace, RequiredSpace(compressed, uncompressed));
            input.Position = 0;
            Directory.CreateDirectory(ExtendedPath(staging));
            try {
                using (FileStream output = File.Create(ExtendedPath(archive))) input.CopyTo(output);
                ExtractArchive(archive, root);
            } catch {
                try { if (Directory.Exists(ExtendedPath(root))) Directory.Delete(ExtendedPath(root), true); } catch { }
                try { File.Delete(ExtendedPath(archive)); } catch { }
                throw;
            }
        }
        return root;
    }

    internal static void ExtractArchive(string archive, string destination) {
        // The trailing separator keeps the prefix check from accepting a sibling folder; for
        // example, ...\payload2\x does not start with ...\payload\.
        string target = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (ZipArchive zip = ZipFile.OpenRead(ExtendedPath(archive))) {
            foreach (ZipArchiveEntry entry in zip.Entries) {
            string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            string output = Path.GetFullPath(Path.Combine(target, relative));
            // Rejects rooted names and names whose resolved path leaves the target; for example,
            // an entry "../x.ps1" resolves to the folder above and throws before anything is
            // written.
            if (Path.IsPathRooted(relative) || !output.StartsWith(target, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Unsafe payload path: " + entry.FullName);
            try {
                // Zip directory entries end with '/', which became '\' above; they create only a
                // folder.
                if (relative.EndsWith("\\", StringComparison.Ordinal)) Directory.CreateDirectory(ExtendedPath(output));
                else {
                    Directory.CreateDirectory(ExtendedPath(Path.GetDirectoryName(output)));
                    // CreateNew fails if the file already exists, so a duplicate entry name raises
                    // an IOException instead of overwriting. The catch below adds the entry name
                    // to that message.
                    using (Stream input = entry.Open()) using (FileStream stream = new FileStream(ExtendedPath(output), FileMode.CreateNew, FileAccess.Write)) input.CopyTo(stream);
                }
            } catch (IOException e) { throw new IOException("Cannot unpack " + entry.FullName + ": " + e.Message, e); }
            }
        }
    }

    /// <summary>
    /// Needs the zip size, twice the expanded size and a fixed 512 MB margin. For example, 100 MB
    /// compressed with 300 MB expanded needs 100 + 600 + 512 = 1212 MB. Negative input throws, and
    /// overflow throws OverflowException.
    /// </summary>
    internal static long RequiredSpace(long compressed, long expanded) {
        if (compressed < 0 || expanded < 0) throw new ArgumentOutOfRangeException();
        return checked(compressed + (expanded * 2) + 512L * 1024 * 1024);
    }

    /// <summary>
    /// Reports both figures in GB with two decimals; 1212 MB required shows as 1.18 GB.
    /// </summary>
    internal static void EnsureSpace(long available, long required) {
        if (available < required) {
            throw new IOException(string.Format("Not enough free disk space. Required: {0:F2} GB; available: {1:F2} GB. Free disk space and try again. Your existing installation has not been changed.",
                required / 1024.0 / 1024.0 / 1024.0, available / 1024.0 / 1024.0 / 1024.0));
        }
    }

    /// <summary>
    /// Returns prefixed paths as they are. Otherwise GetFullPath first resolves relative parts and
    /// ".." segments, because \\?\ paths skip that normalization. For example, C:\t\x becomes
    /// \\?\C:\t\x, and \\srv\share\x becomes \\?\UNC\srv\share\x.
    /// </summary>
    internal static string ExtendedPath(string path) {
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path;
        string full = Path.GetFullPath(path);
        return full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + full.Substring(2) : @"\\?\" + full;
    }
}
