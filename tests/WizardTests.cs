/*
 * Exercises the setup wizard form and some of Program's static helpers by driving the form through
 * reflection. A static constructor puts the install root and setup log under a fresh temp folder
 * and puts stubs/ first on PATH, and each test instance deletes the install root. Every wizard
 * runs in Application.Run on one shared STA thread, and the Run helper marshals each field read,
 * method call and click onto that thread with form.Invoke. Finish waits for the result page,
 * closes the form, then reads ExitCode.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WizardTests {
    private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// The wizard is a non-public nested type, so tests reach its fields and methods only through
    /// reflection with the Members flags.
    /// </summary>
    private static readonly Type Wizard = typeof(Program).GetNestedType("SetupWizard", BindingFlags.NonPublic);
    /// <summary>
    /// A new GUID per process keeps runs from sharing leftovers. The folder is never deleted here.
    /// </summary>
    private static readonly string Data = Path.Combine(Path.GetTempPath(), "Talretra-Tests-" + Guid.NewGuid().ToString("N"));
    private static readonly string Root = Path.Combine(Data, "Talretra");

    [DllImport("libc")] private static extern int symlink(string target, string link);

    // As the start command does: the install root and setup log under a temp XDG_DATA_HOME,
    // stubs/ first on PATH, and a working folder holding the \\?\ link to /.
    static WizardTests() {
        string repo = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo);
        Directory.CreateDirectory(Data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // The next line makes Data the current directory, so a relative path that begins with this
        // odd file name resolves through the link to the filesystem root.
        symlink("/", Path.Combine(Data, @"\\?\"));
        Directory.SetCurrentDirectory(Data);
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts without an install root.
    /// Parallelization is off, so no other test is using it.
    /// </summary>
    public WizardTests() {
        // Only Root is removed. Data, the working directory and its link stay for the whole run.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }

    // Under Mono, a wizard run on a second thread never got past its first await, so every wizard
    // runs on this one STA thread, one after another.
    private static readonly BlockingCollection<Action> Ui = StartUi();

    private static BlockingCollection<Action> StartUi() {
        var jobs = new BlockingCollection<Action>();
        // The single consumer runs jobs strictly in order, and a job that sits in Application.Run
        // blocks the next one until its form closes. IsBackground lets the test process exit while
        // the thread waits on the empty queue.
        var thread = new Thread(() => { foreach (Action job in jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
        // The apartment state has to be set before Start, or the call throws.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return jobs;
    }

    /// <summary>Runs the wizard as Main does, in Application.Run on the UI thread.</summary>
    private sealed class Run {
        private readonly Form form;
        private readonly ManualResetEventSlim closed = new ManualResetEventSlim();

        internal Run() {
            Program.ConfigurePathHandling();
            var shown = new ManualResetEventSlim();
            Form created = null;
            // created is written on the UI thread and read only after shown is set, so the event
            // also orders the two threads.
            Ui.Add(() => { created = (Form)Activator.CreateInstance(Wizard, true); created.Shown += delegate { shown.Set(); }; Application.Run(created); closed.Set(); });
            // Shown fires once the message loop is running and the handle exists, which
            // form.Invoke needs. A wizard still blocking the queue makes this wait time out.
            Assert.True(shown.Wait(TimeSpan.FromSeconds(30)));
            form = created;
        }

        /// <summary>
        /// Exceptions from the wizard method come back wrapped in TargetInvocationException.
        /// </summary>
        internal object Call(string method, params object[] args) { return form.Invoke(new Func<object>(() => Wizard.GetMethod(method, Members).Invoke(form, args))); }
        internal T Get<T>(string field) { return (T)form.Invoke(new Func<object>(() => Wizard.GetField(field, Members).GetValue(form))); }
        internal void Set(string field, object value) { form.Invoke(new Action(() => Wizard.GetField(field, Members).SetValue(form, value))); }
        internal void Next() { Call("NextClicked", null, EventArgs.Empty); }
        /// <summary>
        /// Throws InvalidOperationException when no button in the tree has exactly this text.
        /// </summary>
        internal void Click(string text) { form.Invoke(new Action(() => Buttons(form).First(b => b.Text == text).PerformClick())); }
        /// <summary>
        /// Get runs its own Invoke, which runs in place because this lambda is already on the UI
        /// thread.
        /// </summary>
        internal void Uncheck(string field) { form.Invoke(new Action(() => Get<CheckBox>(field).Checked = false)); }
        internal string Result { get; private set; }

        /// <summary>Waits for the result page, keeps its title, closes the wizard and returns its ExitCode.</summary>
        internal int Finish() {
            // Polls at most 600 × 100 ms, which is 60 seconds, for page 4.
            for (int i = 0; i < 600 && Get<int>("page") != 4; i++) Thread.Sleep(100);
            Assert.Equal(4, Get<int>("page"));
            Result = (string)form.Invoke(new Func<object>(() => Get<Label>("title").Text));
            form.Invoke(new Action(form.Close));
            Assert.True(closed.Wait(TimeSpan.FromSeconds(30)));
            // Read after closing, without Invoke, because the closed form no longer has a handle.
            return (int)Wizard.GetProperty("ExitCode", Members).GetValue(form);
        }

        private static Button[] Buttons(Control parent) {
            // Depth-first in Controls order. A Button's own children are not searched.
            return parent.Controls.Cast<Control>().SelectMany(c => c is Button ? new[] { (Button)c } : Buttons(c)).ToArray();
        }
    }

    /// <summary>
    /// Stands in for an earlier install: the root folder plus a licence file with the given text.
    /// </summary>
    private static void Installed(string licence) {
        Directory.CreateDirectory(Root);
        File.WriteAllText(Path.Combine(Root, "licence.dat"), licence);
    }

    [Fact]
    public void InstallRunsThePayloadScriptAndLogsIt() {
        var run = new Run();
        run.Next(); run.Next(); run.Next();
        // Read before Finish, because later reads need Invoke on a form that Finish has closed.
        string log = run.Get<string>("logPath");
        Assert.Equal(0, run.Finish());
        Assert.Equal("Talretra is installed", run.Result);
        Assert.True(File.Exists(Path.Combine(Root, "install-talretra-windows-payload.ps1")));
        Assert.True(File.Exists(Path.Combine(Root, "uninstall-talretra-windows-payload.ps1")));
        Assert.True(File.Exists(Path.Combine(Root, "recovery-agent.enabled")));
        Assert.Contains("Installer process exit code: 0", File.ReadAllText(log));
    }

    [Fact]
    public void RepairKeepsTheLicenceAndHonoursTheRecoveryChoice() {
        Installed("licence key");
        File.WriteAllText(Path.Combine(Root, "recovery-agent.enabled"), "enabled");
        var run = new Run();
        run.Click("Repair");
        // The marker file exists beforehand, so its absence afterwards shows the unchecked box was
        // applied.
        run.Uncheck("recoveryAgent");
        run.Next(); run.Next();
        Assert.Equal(0, run.Finish());
        Assert.Equal("licence key", File.ReadAllText(Path.Combine(Root, "licence.dat")));
        Assert.True(File.Exists(Path.Combine(Root, "install-talretra-windows-payload.ps1")));
        Assert.False(File.Exists(Path.Combine(Root, "recovery-agent.enabled")));
    }

    [Fact]
    public void RemoveDeletesTheInstallRoot() {
        Installed("licence key");
        var run = new Run();
        // The Yes answer of the modal confirm dialog.
        run.Set("removing", true);
        // Jumps straight to page 3 instead of pressing the button that would open the dialog.
        run.Call("ShowPage", 3);
        Assert.Equal(0, run.Finish());
        Assert.Equal("Talretra has been removed", run.Result);
        Assert.False(Directory.Exists(Root));
    }

    [Fact]
    public void FailureWithoutReplaceKeepsTheInstallationAndTempFiles() {
        Installed("licence key");
        var run = new Run();
        run.Click("Repair");
        run.Next();
        run.Uncheck("replace");
        run.Next();
        // Read before Finish for the same reason as logPath. The folder is expected to still exist
        // after the failure.
        string staging = run.Get<string>("staging");
        Assert.Equal(1, run.Finish());
        Assert.Equal("Installation failed", run.Result);
        Assert.True(Directory.Exists(staging));
        Assert.Equal("licence key", File.ReadAllText(Path.Combine(Root, "licence.dat")));
        Assert.False(File.Exists(Path.Combine(Root, "install-talretra-windows-payload.ps1")));
    }

    [Fact]
    public void RequiredSpaceAddsTheArchiveTwiceTheExpandedSizeAndTheMargin() {
        const long MiB = 1024 * 1024;
        // 100 MiB archive plus 2 × 300 MiB gives 700 MiB, so the expected 1212 MiB leaves 512 MiB
        // on top.
        Assert.Equal(1212 * MiB, Program.RequiredSpace(100 * MiB, 300 * MiB));
        Assert.Throws<ArgumentOutOfRangeException>(() => Program.RequiredSpace(-1, 0));
        // long.MaxValue / 2 + 1 doubled is larger than long.MaxValue.
        Assert.Throws<OverflowException>(() => Program.RequiredSpace(0, long.MaxValue / 2 + 1));
        // EnsureSpace takes (available, required). Equal values pass, and the message shows 1536
        // MiB as 1.50 GB required.
        Program.EnsureSpace(1212 * MiB, 1212 * MiB);
        var refusal = Assert.Throws<IOException>(() => Program.EnsureSpace(1024 * MiB, 1536 * MiB));
        Assert.Equal("Not enough free disk space. Required: 1.50 GB; available: 1.00 GB. Free disk space and try again. Your existing installation has not been changed.", refusal.Message);
    }

    [Fact]
    public void ExtractArchiveRefusesClimbingAndDoubledEntries() {
        Assert.Throws<IOException>(() => Extract("../outside.txt"));
        Assert.False(File.Exists(Path.Combine(Data, "outside.txt")));
        // Two entries with the same name in one archive.
        Assert.Throws<IOException>(() => Extract("Talretra/a.txt", "Talretra/a.txt"));
    }

    private static void Extract(params string[] names) {
        string folder = Path.Combine(Data, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string archive = Path.Combine(folder, "payload.zip");
        // Disposing the ZipArchive writes the archive's directory, so extraction runs only after
        // this block.
        using (var zip = new ZipArchive(File.Create(archive), ZipArchiveMode.Create)) {
            // Each entry's content is its own name.
            foreach (string name in names) using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(name);
        }
        Program.ExtractArchive(archive, Path.Combine(folder, "payload"));
    }

    [Fact]
    public void MicrophoneStatusReadsDenyFromAnyConsentValue() {
        const string key = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged";
        var status = Wizard.GetMethod("MicrophoneAccessStatus", Members);
        // Assumes Value is not set under the key yet.
        Assert.StartsWith("Check Microphone access", (string)status.Invoke(null, null));
        using (var consent = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key)) {
            consent.SetValue("Value", "Deny");
            // The finally removes Value so later runs start from the same state. The key itself is
            // left in place.
            try { Assert.StartsWith("Microphone access is disabled.", (string)status.Invoke(null, null)); }
            finally { consent.DeleteValue("Value"); }
        }
    }
}
