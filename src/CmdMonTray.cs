/*
 * A Windows Forms tray application that controls a Windows service named "CmdMon" and opens the
 * CSV log that service writes. The constructor builds the context menu and notify icon, starts a
 * timer that polls the service status, and can show a first-run balloon. The menu handlers stop or
 * start the service, open the log or its folder, show an About box, or exit. The form hides itself
 * once shown, so the tray icon is the only visible interface. The timer and the toggle handler
 * both update the toggle item's label and the icon's tooltip.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

public class CmdMonTray : Form {
    NotifyIcon   trayIcon;
    ContextMenuStrip trayMenu;
    /// <summary>
    /// One controller is shared by every handler, and its Status stays cached until Refresh is
    /// called.
    /// </summary>
    ServiceController svc;
    ToolStripMenuItem toggleItem;
    string logPath;

    private static readonly string AppVersion = "1.3.5";

    public CmdMonTray() {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // The path is the common application data folder, then a CmdMon subfolder, then the file
        // name. ViewLog, OpenLogFolder and ShowAbout all read it.
        logPath = Path.Combine(appData, "CmdMon", "cmd_history.csv");
        svc = new ServiceController("CmdMon");

        // Build context menu
        trayMenu = new ContextMenuStrip();
        // The starting label assumes the service is running. The UpdateStatus call at the end of
        // the constructor corrects it.
        toggleItem = new ToolStripMenuItem("Disable Monitoring");
        toggleItem.Click += new EventHandler(ToggleMonitoring);
        trayMenu.Items.Add(toggleItem);
        trayMenu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem viewLog = new ToolStripMenuItem("View Log");
        viewLog.Click += new EventHandler(ViewLog);
        trayMenu.Items.Add(viewLog);
        ToolStripMenuItem openFolder = new ToolStripMenuItem("Open Log Folder");
        openFolder.Click += new EventHandler(OpenLogFolder);
        trayMenu.Items.Add(openFolder);
        trayMenu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem aboutItem = new ToolStripMenuItem("About CmdMon");
        aboutItem.Click += new EventHandler(ShowAbout);
        trayMenu.Items.Add(aboutItem);
        ToolStripMenuItem exitItem = new ToolStripMenuItem("Exit");
        exitItem.Click += new EventHandler(OnExit);
        trayMenu.Items.Add(exitItem);

        // Create tray icon
        trayIcon = new NotifyIcon();
        trayIcon.Text = "CmdMon v" + AppVersion + " - Monitoring";
        trayIcon.Icon = CreateIcon();
        trayIcon.ContextMenuStrip = trayMenu;
        trayIcon.Visible = true;
        // Double-clicking the icon runs the same handler as the View Log item.
        trayIcon.DoubleClick += new EventHandler(ViewLog);

        // Status timer
        Timer t = new Timer();
        // With a 5000 ms interval, a service started or stopped elsewhere shows up in the tray
        // within about five seconds.
        t.Interval = 5000;
        t.Tick += new EventHandler(UpdateStatus);
        t.Start();
        // The labels are set right away, so they match the service before the first tick.
        UpdateStatus(null, null);

        // First-run welcome notification, shown when started with --firstrun
        string[] args = Environment.GetCommandLineArgs();
        // The argument array also holds the executable path. IndexOf looks for an exact,
        // case-sensitive match anywhere in it.
        if (Array.IndexOf(args, "--firstrun") >= 0) {
            ShowFirstRunNotification();
        }
    }

    void ShowFirstRunNotification() {
        string balloonTitle;
        string balloonText;

        try {
            // Refresh is needed because the controller would otherwise report a stale cached
            // status.
            svc.Refresh();
            if (svc.Status == ServiceControllerStatus.Running) {
                balloonTitle = "CmdMon";
                balloonText  = "CmdMon is running and monitoring is active. Right-click the C> icon to control it or view the log.";
            } else if (svc.Status == ServiceControllerStatus.StartPending) {
                balloonTitle = "CmdMon";
                balloonText  = "CmdMon is starting... monitoring will be active in a moment.";
            } else {
                balloonTitle = "CmdMon - Not logging yet";
                balloonText  = "Monitoring begins when the CmdMon service runs \u2014 automatically on your next reboot \u2014 " +
                               "or right-click this icon and choose \"Enable Monitoring\" to start now.";
            }
        } catch {
            balloonTitle = "CmdMon";
            balloonText  = "The CmdMon service was not found. Re-run install.bat as Administrator.";
        }
        trayIcon.BalloonTipTitle = balloonTitle;
        trayIcon.BalloonTipText  = balloonText;
        trayIcon.ShowBalloonTip(8000);
    }

    Icon CreateIcon() {
        using (Bitmap bmp = new Bitmap(16, 16)) {
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.Clear(Color.Transparent);
                using (SolidBrush brush = new SolidBrush(Color.Lime)) {
                    using (Font font = new Font("Consolas", 8, FontStyle.Bold)) {
                        g.DrawString("C>", font, brush, 0, 0);
                    }
                }
            }
            // The icon is taken from the bitmap's handle before the using block disposes the
            // bitmap.
            return Icon.FromHandle(bmp.GetHicon());
        }
    }

    void ToggleMonitoring(object sender, EventArgs e) {
        try {
            // Status is not refreshed here, so it can be up to one timer interval old. The labels
            // change as soon as Stop or Start returns, without waiting for the service to reach
            // that state. The next tick reconciles them.
            if (svc.Status == ServiceControllerStatus.Running) {
                svc.Stop();
                toggleItem.Text = "Enable Monitoring";
                trayIcon.Text = "CmdMon v" + AppVersion + " - Stopped";
            } else {
                svc.Start();
                toggleItem.Text = "Disable Monitoring";
                trayIcon.Text = "CmdMon v" + AppVersion + " - Monitoring";
            }
        } catch (Exception ex) {
            // If Stop or Start throws, for example because the service is missing or access is
            // denied, the labels stay as they were.
            MessageBox.Show("Error: " + ex.Message, "CmdMon",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void ViewLog(object sender, EventArgs e) {
        try {
            // Without this check, Notepad would open on a file that does not exist. This branch
            // shows a message instead.
            if (File.Exists(logPath)) {
                Process.Start("notepad.exe", logPath);
            } else {
                MessageBox.Show("Log file not found yet.", "CmdMon",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        } catch (Exception ex) {
            MessageBox.Show("Could not open log: " + ex.Message, "CmdMon",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void OpenLogFolder(object sender, EventArgs e) {
        try {
            string dir = Path.GetDirectoryName(logPath);
            // If the folder does not exist, nothing happens. Any error from Explorer is swallowed.
            if (Directory.Exists(dir)) Process.Start("explorer.exe", dir);
        } catch { }
    }

    void ShowAbout(object sender, EventArgs e) {
        string msg = "CmdMon v" + AppVersion + "\r\n" +
                     "Command Line Monitor\r\n\r\n" +
                     "Monitors cmd.exe and powershell.exe process creation\r\n" +
                     "and logs them to a CSV file with timestamps.\r\n\r\n" +
                     "Log: " + logPath + "\r\n\r\n" +
                     "Freeware \u2014 use it, share it, donate if you find it useful.\r\n" +
                     "https://software.example/cmdmon";
        MessageBox.Show(msg, "About CmdMon v" + AppVersion,
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    void UpdateStatus(object sender, EventArgs e) {
        try {
            svc.Refresh();
            if (svc.Status == ServiceControllerStatus.Running) {
                toggleItem.Text = "Disable Monitoring";
                trayIcon.Text = "CmdMon v" + AppVersion + " - Monitoring";
            } else {
                toggleItem.Text = "Enable Monitoring";
                trayIcon.Text = "CmdMon v" + AppVersion + " - Stopped";
            }
        } catch {
            // When the service cannot be queried, the item offers Enable and the tooltip says the
            // service is unavailable.
            toggleItem.Text = "Enable Monitoring";
            trayIcon.Text = "CmdMon v" + AppVersion + " - Service Unavailable";
        }
    }

    void OnExit(object sender, EventArgs e) {
        // Hiding the icon before exiting takes it out of the notification area at once rather than
        // leaving a stale icon.
        trayIcon.Visible = false;
        Application.Exit();
    }

    protected override void OnShown(EventArgs e) {
        // Application.Run shows this form, so the form hides itself after its first show. Turning
        // off ShowInTaskbar also removes its taskbar button.
        ShowInTaskbar = false;
        Visible = false;
        base.OnShown(e);
    }

    [STAThread]
    public static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The message loop runs until OnExit calls Application.Exit.
        Application.Run(new CmdMonTray());
    }
}
