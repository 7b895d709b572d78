/*
 * Entry point and borderless WinForms window for installing, updating and uninstalling the
 * toolkit. When the first argument is a recognised command, Main runs machine configuration,
 * online install or uninstall with no window, optionally writes the result text to the path in the
 * second argument, and returns the result's exit code; any other first argument opens
 * InstallerForm as its startup action. The form checks the installed and latest versions,
 * downloads a package on demand, then runs install or uninstall on BackgroundWorker threads whose
 * completion handlers update the UI. A shared actionBusy flag gates the buttons and closing, and
 * copied-file paths flow from the worker through a concurrent queue that a timer drains into the
 * terminal box.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args != null && args.Length > 0)
        {
            string command = args[0] ?? string.Empty;
            // The machine commands are matched case-sensitively and only in the double-dash form,
            // unlike install and uninstall below; a third argument, when present, is passed
            // through, otherwise null.
            if (command == "--machine-install" || command == "--machine-uninstall")
            {
                InstallerResult machineResult = PolystuffInstaller.ConfigureMachine(command == "--machine-install", args.Length > 2 ? args[2] : null);
                // args[1], if given, is the path that receives the result text; the exit code is
                // returned either way.
                WriteResultToFile(args, machineResult);
                return machineResult.ExitCode;
            }
            if (string.Equals(command, "--install", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "/install", StringComparison.OrdinalIgnoreCase))
            {
                InstallerResult result = PolystuffInstaller.InstallOnline();
                WriteResultToFile(args, result);
                return result.ExitCode;
            }
            if (string.Equals(command, "--uninstall", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "/uninstall", StringComparison.OrdinalIgnoreCase))
            {
                InstallerResult result = PolystuffInstaller.Uninstall(InstallerPaths.GetInstallerRoot());
                WriteResultToFile(args, result);
                return result.ExitCode;
            }
        }

        // Any other first argument, such as "--show-uninstall" or "--update", reaches the form as
        // its startup action; with no arguments the action is the empty string.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new InstallerForm(args.Length > 0 ? args[0] : ""));
        // The windowed path returns 0 whatever the outcome of the actions run inside it.
        return 0;
    }

    /// <summary>
    /// Writes only when a non-blank second argument exists, as UTF-8 without a byte order mark. IO
    /// and access errors are swallowed so the caller still gets the exit code; other exceptions
    /// propagate.
    /// </summary>
    private static void WriteResultToFile(string[] args, InstallerResult result)
    {
        if (args.Length <= 1 || string.IsNullOrWhiteSpace(args[1]))
        {
            return;
        }

        try
        {
            File.WriteAllText(args[1], result.Output, new System.Text.UTF8Encoding(false));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

internal sealed class InstallerForm : Form
{
    private const string UiFontName = "Segoe UI";
    private const int FormWidth = 460;
    private const string InstallText = "Install Polystuff Toolkit";

    private readonly FlatActionButton installButton;
    private readonly FlatActionButton uninstallButton;
    private readonly CloseIconButton closeButton;
    private readonly Panel headerPanel;
    private readonly Panel separatorLine;
    private readonly Label titleLabel;
    private readonly TerminalBox terminal;
    private readonly DriveDropDown driveDropDown;
    private readonly ThemeToggle themeToggle;
    private readonly ToolTip toolTip = new ToolTip();
    /// <summary>
    /// Filled from the worker thread through PolystuffInstaller.CopyLog and drained on the UI
    /// thread by copyFlush, which is why it is a concurrent queue.
    /// </summary>
    private readonly ConcurrentQueue<string> copiedFiles = new ConcurrentQueue<string>();
    /// <summary>
    /// This is the WinForms timer, so its Tick runs on the UI thread and may touch the terminal
    /// directly.
    /// </summary>
    private readonly Timer copyFlush = new Timer();
    private InstallerTheme theme;
    /// <summary>
    /// Set once the user clicks the toggle; from then on Windows theme changes are ignored for the
    /// rest of the session.
    /// </summary>
    private bool manualTheme;
    private GlowForm glowForm;
    /// <summary>
    /// Cached after a successful download so a later install reuses it; disposed when the form
    /// closes.
    /// </summary>
    private OnlinePackage onlinePackage;
    private bool actionBusy;
    /// <summary>
    /// Computed by UpdateActionButtons; SetBusy combines it with the busy flag.
    /// </summary>
    private bool installAllowed;
    /// <summary>
    /// Null when neither the registered nor the default root holds an installation.
    /// </summary>
    private string installedRoot;
    private Version installedVersion;
    private Version latestVersion;
    /// <summary>
    /// Target root for a fresh install; kept across refreshes so a drive choice survives until an
    /// uninstall resets it.
    /// </summary>
    private string locationRoot;
    private readonly string startupAction;

    public InstallerForm(string action = "")
    {
        startupAction = action;
        theme = InstallerTheme.ForWindows();
        Text = Brand.Br("Polystuff Installer");
        // The layout below assumes this 460 x 350 client area; with Padding 1 the header spans 458
        // pixels inside a one-pixel border.
        ClientSize = new Size(FormWidth, 350);
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        Font = new Font(UiFontName, 10F, FontStyle.Regular, GraphicsUnit.Point);
        Padding = new Padding(1);
        // The form paints its own background and rounded border, so user painting and double
        // buffering are enabled.
        SetStyle(ControlStyles.UserPaint |
            ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer, true);
        Icon appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        if (appIcon != null)
        {
            Icon = appIcon;
        }

        headerPanel = new Panel();
        headerPanel.Location = new Point(1, 1);
        headerPanel.Size = new Size(ClientSize.Width - 2, 40);
        headerPanel.MouseDown += DragWindow;
        titleLabel = new Label();
        titleLabel.Text = Brand.Br("Polystuff Installer");
        titleLabel.AutoSize = false;
        titleLabel.Location = new Point(12, 9);
        titleLabel.Size = new Size(290, 22);
        titleLabel.BackColor = Color.Transparent;
        titleLabel.Font = new Font(UiFontName, 10.5F, FontStyle.Bold, GraphicsUnit.Point);
        titleLabel.UseCompatibleTextRendering = false;
        titleLabel.MouseDown += DragWindow;

        closeButton = new CloseIconButton();
        closeButton.Size = new Size(24, 24);
        // Right-aligned in the header: 458 - 24 - 10 = 424.
        closeButton.Location = new Point(headerPanel.Width - closeButton.Width - 10, 8);
        closeButton.Click += delegate { Close(); };

        themeToggle = new ThemeToggle();
        themeToggle.Size = new Size(48, 24);
        // Placed left of the close button: 424 - 48 - 10 = 366.
        themeToggle.Location = new Point(closeButton.Left - themeToggle.Width - 10, 8);
        themeToggle.Toggled += delegate
        {
            manualTheme = true;
            ApplyTheme(themeToggle.LightMode ? InstallerTheme.Light : InstallerTheme.Dark);
        };
        toolTip.SetToolTip(themeToggle, "Light / Dark theme");

        separatorLine = new Panel();
        separatorLine.Location = new Point(10, 42);
        separatorLine.Size = new Size(ClientSize.Width - 20, 1);

        installButton = new FlatActionButton();
        installButton.Text = InstallText;
        installButton.Size = new Size(320, 42);
        installButton.Location = new Point(10, 56);
        installButton.Click += delegate
        {
            // The label is decided at click time, so it reads "Update" whenever any version is
            // installed.
            BeginInstallerAction(true, installedVersion != null ? "Update" : "Install");
        };
        uninstallButton = new FlatActionButton();
        uninstallButton.Text = "Uninstall";
        uninstallButton.Size = new Size(114, 42);
        uninstallButton.Location = new Point(336, 56);
        uninstallButton.Click += delegate { BeginInstallerAction(false, "Uninstall"); };
        terminal = new TerminalBox();
        terminal.Location = new Point(10, 108);
        terminal.Size = new Size(440, 190);
        terminal.AccessibleName = "Installer output";
        // The drive list is read once, when the form is built.
        driveDropDown = new DriveDropDown(InstallerPaths.GetInstallDrives());
        driveDropDown.Location = new Point(10, 308);
        driveDropDown.Size = new Size(440, 32);
        driveDropDown.DriveSelected += delegate { SelectDrive(driveDropDown.SelectedDrive); };
        // Copy lines are batched every 120 ms instead of being written one by one from the worker.
        copyFlush.Interval = 120;
        copyFlush.Tick += delegate { FlushCopiedFiles(); };

        headerPanel.Controls.Add(titleLabel);
        headerPanel.Controls.Add(themeToggle);
        headerPanel.Controls.Add(closeButton);
        Controls.Add(headerPanel);
        Controls.Add(separatorLine);
        Controls.Add(installButton);
        Controls.Add(uninstallButton);
        Controls.Add(terminal);
        Controls.Add(driveDropDown);
        // RefreshInstallation runs after all controls exist because it sets the drop-down and the
        // button states.
        RefreshInstallation();
        ApplyTheme(theme);
        // This is a static event; OnFormClosed removes the handler so the form is not kept alive
        // or called after closing.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    /// <summary>
    /// Pushes the theme's colours into every child; setting LightMode keeps the toggle in step when
    /// the theme came from Windows rather than from a click.
    /// </summary>
    private void ApplyTheme(InstallerTheme next)
    {
        theme = next;
        BackColor = theme.Background;
        ForeColor = theme.Text;
        headerPanel.BackColor = theme.Background;
        titleLabel.ForeColor = theme.Text;
        separatorLine.BackColor = theme.Border;
        closeButton.ApplyTheme(theme);
        installButton.ApplyTheme(theme);
        uninstallButton.ApplyTheme(theme);
        driveDropDown.ApplyTheme(theme);
        themeToggle.LightMode = theme.IsLight;
        themeToggle.ApplyTheme(theme);
        Invalidate(true);
    }

    /// <summary>
    /// The handler can run off the UI thread, so work is marshalled with BeginInvoke, which needs a
    /// created handle.
    /// </summary>
    private void OnUserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        if (manualTheme || IsDisposed || !IsHandleCreated)
        {
            return;
        }

        BeginInvoke(new MethodInvoker(delegate
        {
            InstallerTheme updated = InstallerTheme.ForWindows();
            // manualTheme is checked again because the user may have clicked the toggle between
            // queueing and running this delegate.
            if (!manualTheme && updated != theme)
            {
                ApplyTheme(updated);
            }
        }));
    }

    /// <summary>
    /// The registered root is preferred over the default root. locationRoot follows an existing
    /// install; otherwise an earlier choice is kept, and only a null one falls back to SelectedRoot
    /// or the default.
    /// </summary>
    private void RefreshInstallation()
    {
        string registeredRoot = InstallerPaths.GetRegisteredPolystuffRoot();
        string defaultRoot = InstallerPaths.GetDefaultPolystuffRoot();
        installedRoot = InstallerPaths.IsInstalledAt(registeredRoot)
            ? registeredRoot
            : InstallerPaths.IsInstalledAt(defaultRoot) ? defaultRoot : null;
        installedVersion = InstallerPaths.GetInstalledVersion(installedRoot);
        if (installedRoot != null)
        {
            locationRoot = installedRoot;
        }
        else if (locationRoot == null)
        {
            locationRoot = InstallerPaths.SelectedRoot ?? defaultRoot;
        }

        driveDropDown.SelectedDrive = Path.GetPathRoot(locationRoot);
        UpdateActionButtons();
    }

    /// <summary>
    /// Not installed allows Install; installed with unknown latest version (check failed or not
    /// run) allows Update; installed older than latest allows Update; equal or newer disables the
    /// button. Example: 1.2.0 vs 1.3.0 enables Update, 1.3.0 vs 1.3.0 disables it.
    /// </summary>
    private void UpdateActionButtons()
    {
        if (installedVersion == null)
        {
            installButton.Text = InstallText;
            installAllowed = true;
        }
        else if (latestVersion == null)
        {
            installButton.Text = "Update";
            installAllowed = true;
        }
        else if (installedVersion < latestVersion)
        {
            installButton.Text = "Update";
            installAllowed = true;
        }
        else
        {
            installButton.Text = InstallText;
            installAllowed = false;
        }

        // Started to show uninstall with something installed, only Uninstall is offered.
        if (startupAction == "--show-uninstall" && installedVersion != null)
        {
            installAllowed = false;
        }

        installButton.Enabled = !actionBusy && installAllowed;
        uninstallButton.Enabled = !actionBusy;
        // The drive cannot be changed while an installation exists; the tooltip explains why.
        driveDropDown.Enabled = !actionBusy && installedRoot == null;
        toolTip.SetToolTip(driveDropDown, installedRoot != null
            ? Brand.Br("Polystuff is installed on this drive. Uninstall it to install on another drive.")
            : "Install Location");
    }

    /// <summary>
    /// Empty selections are ignored. A rejected drive puts the drop-down back on the current
    /// location's drive and leaves locationRoot unchanged.
    /// </summary>
    private void SelectDrive(string drive)
    {
        if (string.IsNullOrEmpty(drive))
        {
            return;
        }

        string suggestedRoot = InstallerPaths.SuggestedRoot(drive);
        string rootReason = InstallerPaths.ValidateToolkitRoot(suggestedRoot);
        if (rootReason != null)
        {
            driveDropDown.SelectedDrive = Path.GetPathRoot(locationRoot);
            terminal.WriteLine("Location rejected: " + rootReason, false);
            MessageBox.Show(this, rootReason, "Install Location", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Only records the root; the folder is created later, when an install starts.
        locationRoot = suggestedRoot;
        terminal.WriteLine("Change install drive: " + drive, false);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The corner attribute needs a window handle, so it is applied once the handle exists.
        ApplyRoundedCorners();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        UpdateGlowWindow();
    }

    protected override void OnMove(EventArgs e)
    {
        base.OnMove(e);
        UpdateGlowWindow();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The glow window is created after the form is shown so it can be owned by the form and
        // placed below it.
        EnsureGlowWindow();
        // In uninstall mode no version check runs, so the buttons are set here directly.
        if (startupAction == "--show-uninstall")
        {
            UpdateActionButtons();
            terminal.WriteLine("Close Maya, 3ds Max and ZBrush, then click Uninstall.", false);
            uninstallButton.Focus();
        }
        else
        {
            BeginVersionCheck();
        }
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (glowForm != null && !glowForm.IsDisposed)
        {
            // The glow window mirrors the form's visibility.
            glowForm.Visible = Visible;
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Cleanup detaches the static event, stops the timer and clears the static CopyLog so no
        // worker can call into this form after it closes.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        copyFlush.Stop();
        PolystuffInstaller.CopyLog = null;
        if (glowForm != null && !glowForm.IsDisposed)
        {
            glowForm.Close();
            glowForm = null;
        }
        if (onlinePackage != null)
        {
            onlinePackage.Dispose();
            onlinePackage = null;
        }
        base.OnFormClosed(e);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Clears the whole surface with the theme background instead of calling the base handler.
        UiPainter.Apply(e.Graphics);
        e.Graphics.Clear(theme.Background);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // With a size of one pixel or less the outline rectangle below would have no area.
        if (ClientSize.Width <= 1 || ClientSize.Height <= 1)
        {
            return;
        }

        UiPainter.Apply(e.Graphics);
        // The final edge stays fully inside the window, including the DWM rounded corners.
        using (GraphicsPath outline = UiPainter.RoundedRect(new RectangleF(0.5F, 0.5F, ClientSize.Width - 1F, ClientSize.Height - 1F), 7.5F))
        using (Pen border = new Pen(theme.Border))
        {
            border.LineJoin = LineJoin.Round;
            e.Graphics.DrawPath(border, outline);
        }
    }

    /// <summary>
    /// Fetches the latest version on a worker thread; the completion handler runs on the UI thread
    /// because the worker is started from it.
    /// </summary>
    private void BeginVersionCheck()
    {
        SetBusy(true, "Checking for updates...");
        terminal.WriteLine("Checking latest release...", true);
        BackgroundWorker worker = new BackgroundWorker();
        worker.DoWork += delegate(object sender, DoWorkEventArgs e) { e.Result = OnlinePackage.Latest().version; };
        worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
        {
            SetBusy(false, Brand.Br("Polystuff Installer"));
            string installed = installedVersion == null
                ? "Not installed"
                : installedVersion + " (" + Path.GetPathRoot(installedRoot) + ")";
            // On error latestVersion keeps its previous value, so the buttons fall back to the
            // rules in UpdateActionButtons.
            if (e.Error != null)
            {
                terminal.WriteLine("Installed version: " + installed, false);
                terminal.WriteLine("Cannot check the latest release: " + e.Error.Message, false);
                UpdateActionButtons();
                return;
            }
            // A version string that fails to parse leaves latestVersion null, which allows Update
            // for an installed copy.
            Version.TryParse((string)e.Result, out latestVersion);
            terminal.WriteLine("Installed version: " + installed, false);
            terminal.WriteLine("Latest version: " + e.Result, false);
            UpdateActionButtons();
            if (installedVersion == null)
            {
                terminal.WriteLine("Ready to install.", false);
            }
            else if (installAllowed)
            {
                terminal.WriteLine("Update available.", false);
            }
            else
            {
                terminal.WriteLine("To install it again, click Uninstall first.", false);
                terminal.WriteLine("The latest version is already installed.", false);
            }
            // "--update" starts the update automatically only when both versions are known and the
            // installed one is older.
            if (startupAction == "--update" && installedVersion != null && latestVersion != null && installedVersion < latestVersion)
            {
                BeginInstallerAction(true, "Update");
            }
        };
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Downloads on a worker and calls ready on the UI thread only when the downloaded version is
    /// newer than the installed one or cannot be compared.
    /// </summary>
    private void BeginDownload(MethodInvoker ready)
    {
        SetBusy(true, Brand.Br("Downloading Polystuff..."));
        BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
        worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
        {
            string message = (string)e.UserState;
            // Progress messages arrive through ReportProgress and are written on the UI thread;
            // lines starting "Downloading " pass true as the second argument.
            terminal.WriteLine(message, message != null && message.StartsWith("Downloading ", StringComparison.Ordinal));
        };
        worker.DoWork += delegate(object sender, DoWorkEventArgs e)
        {
            e.Result = OnlinePackage.Download(delegate(string message) { worker.ReportProgress(0, message); });
        };
        worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
        {
            SetBusy(false, Brand.Br("Polystuff Installer"));
            if (e.Error != null)
            {
                terminal.WriteLine("Download failed: " + e.Error.Message, false);
                UpdateActionButtons();
                return;
            }
            // Stored even when no install follows, so a later click does not download again.
            onlinePackage = (OnlinePackage)e.Result;
            Version downloadedVersion;
            if (Version.TryParse(onlinePackage.Version, out downloadedVersion))
            {
                latestVersion = downloadedVersion;
            }
            UpdateActionButtons();
            // A failed version parse leaves downloadedVersion null and skips this check, so the
            // install proceeds.
            if (installedVersion != null && downloadedVersion != null && installedVersion >= downloadedVersion)
            {
                terminal.WriteLine("The latest version is already installed.", false);
                return;
            }
            // ready re-enters BeginInstallerAction, which now finds onlinePackage set and goes
            // straight to the install step.
            ready();
        };
        worker.RunWorkerAsync();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing is refused while any action runs, including through the system close command.
        if (actionBusy)
        {
            e.Cancel = true;
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Runs in stages and re-enters itself after each asynchronous step: close running host
    /// applications, validate and prepare the location (fresh install only), download if no package
    /// is cached, then install or uninstall. Example: a fresh install with a host open goes
    /// confirm, close, re-enter, validate, prepare, download, re-enter, validate and prepare again,
    /// run.
    /// </summary>
    private void BeginInstallerAction(bool install, string displayName)
    {
        string[] hosts = PolystuffInstaller.RunningHosts();
        if (hosts.Length > 0)
        {
            if (!CloseApplicationsDialog.Confirm(this, theme, hosts, displayName))
            {
                terminal.WriteLine(displayName + " cancelled. " + string.Join(", ", hosts) + (hosts.Length == 1 ? " is" : " are") + " still running.", false);
                return;
            }
            SetBusy(true, "Closing applications...");
            terminal.WriteLine("Ending " + string.Join(", ", hosts) + "...", false);
            BackgroundWorker closer = new BackgroundWorker();
            closer.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                // Waits up to 15 seconds and returns the hosts still running.
                e.Result = PolystuffInstaller.CloseHosts(TimeSpan.FromSeconds(15));
            };
            closer.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                SetBusy(false, Brand.Br("Polystuff Installer"));
                // If closing threw, the running hosts are queried again to decide whether to
                // continue.
                string[] remaining = e.Error != null ? PolystuffInstaller.RunningHosts() : (string[])e.Result;
                if (remaining.Length > 0)
                {
                    terminal.WriteLine(string.Join(", ", remaining) + " did not close. " + displayName + " cancelled.", false);
                    UpdateActionButtons();
                    return;
                }
                terminal.WriteLine("Applications closed.", false);
                BeginInstallerAction(install, displayName);
            };
            closer.RunWorkerAsync();
            return;
        }

        if (install && installedRoot == null)
        {
            string rootReason = InstallerPaths.ValidateToolkitRoot(locationRoot);
            if (rootReason != null)
            {
                terminal.WriteLine("Location rejected: " + rootReason, false);
                MessageBox.Show(this, rootReason, "Install Location", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                InstallerPaths.PrepareHiddenContainer(locationRoot);
            }
            catch (Exception ex)
            {
                terminal.WriteLine("Cannot create the install folder: " + ex.Message, false);
                MessageBox.Show(this, "Cannot create the install folder: " + ex.Message, "Install Location", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Recorded only after the folder was prepared successfully.
            InstallerPaths.SelectedRoot = locationRoot;
        }

        if (install && onlinePackage == null)
        {
            terminal.WriteLine(string.Empty, false);
            BeginDownload(delegate { BeginInstallerAction(true, displayName); });
            return;
        }

        // Used only to show the target drive in the terminal.
        string activeRoot = InstallerPaths.GetPolystuffRoot();
        SetBusy(true, displayName + " running...");
        terminal.WriteLine(string.Empty, false);
        terminal.WriteLine(install ? displayName + " " + onlinePackage.Version + " -> " + Path.GetPathRoot(activeRoot) : Brand.Br("Uninstalling Polystuff..."), false);
        // Called on the worker thread for each copied file, so it only enqueues and never touches
        // controls.
        PolystuffInstaller.CopyLog = delegate(string destination)
        {
            copiedFiles.Enqueue(destination);
        };
        copyFlush.Start();
        BackgroundWorker worker = new BackgroundWorker();
        worker.DoWork += delegate(object sender, DoWorkEventArgs e)
        {
            string installerRoot = InstallerPaths.GetInstallerRoot();
            e.Result = install
                ? PolystuffInstaller.Install(onlinePackage.Root)
                : PolystuffInstaller.Uninstall(installerRoot);
        };
        worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
        {
            // Detach the callback first, then stop the timer, then flush, so every queued path is
            // written before the result output.
            PolystuffInstaller.CopyLog = null;
            copyFlush.Stop();
            FlushCopiedFiles();
            SetBusy(false, Brand.Br("Polystuff Installer"));
            // An exception from the worker is reported as exit code 1 with its message.
            InstallerResult result = e.Error != null
                ? new InstallerResult(1, e.Error.Message)
                : (InstallerResult)e.Result;
            WriteOutput(result.Output);
            if (result.ExitCode == 0 && !install)
            {
                // Go back to automatic drive selection for the next install.
                InstallerPaths.SelectedRoot = null;
                // Cleared so RefreshInstallation picks SelectedRoot or the default root again.
                locationRoot = null;
            }
            // Re-reads the installed root and version so the buttons match the new state.
            RefreshInstallation();
            if (result.ExitCode == 0)
            {
                terminal.WriteLine(string.Empty, false);
                terminal.WriteLine(install
                    ? Brand.Br("SUCCESS  Polystuff ") + onlinePackage.Version + (displayName == "Update" ? " was updated successfully." : " was installed successfully.")
                    : Brand.Br("SUCCESS  Polystuff was uninstalled successfully."), false);
            }
            else
            {
                terminal.WriteLine(string.Empty, false);
                terminal.WriteLine("FAILED  " + displayName + " failed with exit code " + result.ExitCode + ".", false);
                ShowError(displayName, result);
            }
        };
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Writes at most 400 lines per call. While the timer runs, leftovers wait for the next 120 ms
    /// tick; once it has stopped, the method calls itself until the queue is empty, so 1000 queued
    /// paths go out as 400, 400 and 200.
    /// </summary>
    private void FlushCopiedFiles()
    {
        System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
        string destination;
        while (lines.Count < 400 && copiedFiles.TryDequeue(out destination))
        {
            lines.Add("copied  " + destination);
        }
        if (lines.Count > 0)
        {
            terminal.WriteLines(lines);
        }
        if (!copiedFiles.IsEmpty && !copyFlush.Enabled)
        {
            FlushCopiedFiles();
        }
    }

    /// <summary>
    /// Normalises CRLF to LF, drops blank lines and trims trailing spaces before writing the lines
    /// in one batch.
    /// </summary>
    private void WriteOutput(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return;
        }

        System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
        foreach (string line in output.Replace("\r\n", "\n").Split('\n'))
        {
            if (line.Trim().Length > 0)
            {
                lines.Add(line.TrimEnd());
            }
        }
        terminal.WriteLines(lines);
    }

    /// <summary>
    /// The title goes to the form's Text, the taskbar caption, not to the header label. The enable
    /// rules match UpdateActionButtons.
    /// </summary>
    private void SetBusy(bool busy, string title)
    {
        actionBusy = busy;
        Text = title;
        UseWaitCursor = busy;
        closeButton.Enabled = !busy;
        installButton.Enabled = !busy && installAllowed;
        uninstallButton.Enabled = !busy;
        driveDropDown.Enabled = !busy && installedRoot == null;
    }

    private void ShowError(string displayName, InstallerResult result)
    {
        string message = displayName + " failed with exit code " + result.ExitCode + ".";
        // Output is capped by TrimOutput so the message box stays readable.
        string output = TrimOutput(result.Output);
        if (!string.IsNullOrEmpty(output))
        {
            message += Environment.NewLine + Environment.NewLine + output;
        }
        MessageBox.Show(this, message, Brand.Br("Polystuff Installer"), MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// The glow window is owned by this form, so it closes and minimises with it.
    /// </summary>
    private void EnsureGlowWindow()
    {
        if (glowForm == null || glowForm.IsDisposed)
        {
            glowForm = new GlowForm();
            glowForm.Show(this);
        }
        UpdateGlowWindow();
    }

    private void UpdateGlowWindow()
    {
        // The glow is only positioned for a visible window in its normal state.
        if (!IsHandleCreated || !Visible || WindowState != FormWindowState.Normal)
        {
            return;
        }
        if (glowForm == null || glowForm.IsDisposed)
        {
            return;
        }
        // Keep the glow window just below this form in z-order. The flags value 83 is the
        // combination named below.
        glowForm.UpdateGlow(Bounds, UiMetrics.CornerRadius);
        // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW
        NativeMethods.SetWindowPos(glowForm.Handle, Handle, 0, 0, 0, 0, 83);
    }

    /// <summary>
    /// Sets DWM window attribute 33 to the value 2, passing the size of an int as the data length.
    /// </summary>
    private void ApplyRoundedCorners()
    {
        if (!IsHandleCreated)
        {
            return;
        }
        int preference = 2;
        NativeMethods.DwmSetWindowAttribute(Handle, 33, ref preference, Marshal.SizeOf(typeof(int)));
    }

    /// <summary>
    /// Releasing mouse capture and sending a left button press on the caption lets Windows run its
    /// own move loop, which drags this borderless window from the header and title.
    /// </summary>
    private void DragWindow(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        NativeMethods.ReleaseCapture();
        NativeMethods.SendMessage(Handle, NativeMethods.WM_NCLBUTTONDOWN, NativeMethods.HTCAPTION, 0);
    }

    /// <summary>
    /// Trims the text and caps it at 5000 characters: 6000 characters become the first 5000, a
    /// newline and "...".
    /// </summary>
    private static string TrimOutput(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }
        text = text.Trim();
        return text.Length > 5000 ? text.Substring(0, 5000) + Environment.NewLine + "..." : text;
    }
}
