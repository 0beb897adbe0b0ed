using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the real tray under Mono: stubs/ServiceController.cs stands in for the service manager.
public class CmdMonTrayTests : IDisposable {
    /// <summary>
    /// Used for reflection on CmdMonTray's non-public members and on the private msgbox_text field
    /// of open forms.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    const string LogPath = "/usr/share/CmdMon/cmd_history.csv";
    static readonly string ServiceFile = Path.Combine(Path.GetTempPath(), "services", "CmdMon");
    /// <summary>
    /// Each tray from NewTray is kept here so that Dispose can dispose its icon.
    /// </summary>
    List<CmdMonTray> trays = new List<CmdMonTray>();

    CmdMonTray NewTray() {
        CmdMonTray tray = new CmdMonTray();
        trays.Add(tray);
        return tray;
    }

    // Icons left to their finalizers would close their balloons after the display is gone.
    public void Dispose() {
        foreach (CmdMonTray tray in trays) Icon(tray).Dispose();
    }

    static void SetService(string state) {
        Directory.CreateDirectory(Path.GetDirectoryName(ServiceFile));
        if (state == null) File.Delete(ServiceFile); else File.WriteAllText(ServiceFile, state);
    }

    static NotifyIcon Icon(CmdMonTray tray) {
        return (NotifyIcon)typeof(CmdMonTray).GetField("trayIcon", Private).GetValue(tray);
    }

    static void Call(CmdMonTray tray, string method, params object[] args) {
        typeof(CmdMonTray).GetMethod(method, Private).Invoke(tray, args);
    }

    // Clicks a menu item; returns the text of the message box that it shows (closed at once), or null.
    static string Click(CmdMonTray tray, string item) {
        string text = null;
        // The tick only fires while a message loop runs, such as the loop of a modal box opened by
        // PerformClick. If the item opens no box, the click returns, the timer is disposed and
        // text stays null.
        Timer t = new Timer();
        t.Interval = 100;
        t.Tick += delegate {
            // The list is copied with ToArray because closing a form changes
            // Application.OpenForms.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) {
                FieldInfo box = f.GetType().GetField("msgbox_text", Private);
                if (box != null) { text = (string)box.GetValue(f); f.Close(); }
            }
        };
        t.Start();
        // First throws if no menu item has exactly this text.
        Icon(tray).ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
        t.Dispose();
        return text;
    }

    // Runs the tray's message loop; each tick calls step and clicks Exit once it returns true.
    // Returns false when Exit has not ended the loop within 15 seconds (the form is then closed).
    static bool Run(CmdMonTray tray, Func<bool> step) {
        DateTime deadline = DateTime.Now.AddSeconds(15);
        Timer t = new Timer();
        t.Interval = 100;
        t.Tick += delegate {
            // Closing the form ends Application.Run, and the return value is then false because
            // the deadline has passed.
            if (DateTime.Now > deadline) tray.Close();
            else if (step()) Click(tray, "Exit");
        };
        t.Start();
        Application.Run(tray);
        t.Dispose();
        return DateTime.Now < deadline;
    }

    [Theory]
    [InlineData("Running", "- Monitoring", "Disable Monitoring")]
    [InlineData("Stopped", "- Stopped", "Enable Monitoring")]
    [InlineData(null, "- Service Unavailable", "Enable Monitoring")]
    public void StartShowsServiceState(string state, string tip, string toggle) {
        SetService(state);
        CmdMonTray tray = NewTray();
        Assert.EndsWith(tip, Icon(tray).Text);
        Assert.Equal(toggle, Icon(tray).ContextMenuStrip.Items[0].Text);
    }

    [Fact]
    public void StartsHiddenAndExits() {
        SetService("Running");
        CmdMonTray tray = NewTray();
        bool? visible = null;
        // The step returns true on the first tick, so Exit is clicked at once and visible records
        // the form's state while the loop runs.
        Assert.True(Run(tray, delegate { visible = tray.Visible; return true; }));
        Assert.False(visible);
        Assert.False(Icon(tray).Visible);
    }

    [Fact]
    public void StatusFollowsOutsideChange() {
        SetService("Running");
        CmdMonTray tray = NewTray();
        SetService("Stopped");
        // The state changes after construction, so only a status the tray reads while running
        // passes. Otherwise the 15-second deadline makes Run return false.
        Assert.True(Run(tray, delegate { return Icon(tray).Text.EndsWith("- Stopped"); }));
        Assert.EndsWith("- Stopped", Icon(tray).Text);
    }

    [Fact]
    public void ToggleStopsAndStartsService() {
        SetService("Running");
        CmdMonTray tray = NewTray();
        // Null here means the click showed no message box.
        Assert.Null(Click(tray, "Disable Monitoring"));
        Assert.Equal("Stopped", File.ReadAllText(ServiceFile));
        Assert.EndsWith("- Stopped", Icon(tray).Text);
        // UpdateStatus is called directly, with null for both of its arguments, before the next
        // click.
        Call(tray, "UpdateStatus", null, null);
        Click(tray, "Enable Monitoring");
        Assert.Equal("Running", File.ReadAllText(ServiceFile));
        Assert.EndsWith("- Monitoring", Icon(tray).Text);

        SetService(null);
        Assert.StartsWith("Error: ", Click(tray, "Disable Monitoring"));
    }

    [Fact]
    public void FirstRunBalloonFitsService() {
        CmdMonTray tray = NewTray();
        // Each row holds the service state (null deletes the file), the expected balloon title and
        // the expected start of the balloon text.
        foreach (string[] c in new[] {
                new[] { "Running", "CmdMon", "CmdMon is running" },
                new[] { "StartPending", "CmdMon", "CmdMon is starting" },
                new[] { "Stopped", "CmdMon - Not logging yet", "Monitoring begins" },
                new[] { null, "CmdMon", "The CmdMon service was not found" } }) {
            SetService(c[0]);
            Call(tray, "ShowFirstRunNotification");
            Assert.Equal(c[1], Icon(tray).BalloonTipTitle);
            Assert.StartsWith(c[2], Icon(tray).BalloonTipText);
        }
    }

    [Fact]
    public void AboutShowsVersionAndLog() {
        string text = Click(NewTray(), "About CmdMon");
        Assert.StartsWith("CmdMon v1.3.5", text);
        Assert.Contains("Log: " + LogPath, text);
    }

    // Waits for the recording stand-in put first on PATH to say what it was started with.
    static string Started(string dir, string program) {
        string rec = Path.Combine(dir, program + ".arg");
        // Polls up to 100 times at 100 ms, giving the started program about 10 seconds.
        for (int i = 0; i < 100 && !File.Exists(rec); i++) System.Threading.Thread.Sleep(100);
        return File.Exists(rec) ? File.ReadAllText(rec).Trim() : null;
    }

    [Fact]
    public void ViewLogAndOpenFolderStartTheirPrograms() {
        string dir = Path.Combine(Path.GetTempPath(), "cmdmon-recorders");
        Directory.CreateDirectory(dir);
        foreach (string program in new[] { "notepad.exe", "explorer.exe" }) {
            string script = Path.Combine(dir, program);
            File.Delete(script + ".arg");
            // The script writes its first argument to a .tmp file and then moves it to .arg, so
            // Started never reads a half-written record. The record lands beside the script
            // because $0 is the script's path.
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.arg\"\n");
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
        }
        string path = Environment.GetEnvironmentVariable("PATH");
        // Putting dir first makes these scripts win over any real programs of the same names when
        // the tray starts them.
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
        try {
            CmdMonTray tray = NewTray();
            File.Delete(LogPath);
            Assert.Equal("Log file not found yet.", Click(tray, "View Log"));
            File.WriteAllText(LogPath, "time,process\n");
            Assert.Null(Click(tray, "View Log"));
            Assert.Equal(LogPath, Started(dir, "notepad.exe"));
            Click(tray, "Open Log Folder");
            Assert.Equal(Path.GetDirectoryName(LogPath), Started(dir, "explorer.exe"));
        } finally {
            // PATH and the log are restored even when an assertion fails, so later tests start
            // from the same state.
            Environment.SetEnvironmentVariable("PATH", path);
            File.Delete(LogPath);
        }
    }
}
