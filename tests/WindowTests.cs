using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The installer window on Xvfb, driven through its own buttons on a message-loop thread.
/// </summary>
[Collection("Installer")]
public class WindowTests
{
    [Fact]
    public void ThemeToggleSwitchesTheColours()
    {
        InstallerForm form = Open("");
        WaitFor(form, "Ready to install.");
        Assert.Equal(InstallerTheme.Light.Background, BackColor(form));

        // Starting from the light theme, one click must switch both the form's background and the
        // toggle's LightMode flag to dark.
        form.Invoke(new MethodInvoker(Find<ThemeToggle>(form).PerformClick));
        Assert.Equal(InstallerTheme.Dark.Background, BackColor(form));
        Assert.False(Find<ThemeToggle>(form).LightMode);
        form.Invoke(new MethodInvoker(form.Close));
    }

    [Fact]
    public void InstallThenUninstallThroughTheWindow()
    {
        string root = TestEnvironment.NewRoot();
        InstallerPaths.SelectedRoot = root;
        InstallerForm form = Open("");
        WaitFor(form, "Ready to install.");

        form.Invoke(new MethodInvoker(Button(form, "Install Polystuff Toolkit").PerformClick));
        WaitFor(form, "SUCCESS  Polystuff 2.1.0.0 was installed successfully.");
        Assert.Equal(new Version(2, 1, 0, 0), InstallerPaths.GetInstalledVersion(root));
        // The Maya module file must now name the new root.
        Assert.Contains(root, File.ReadAllText(TestEnvironment.ModuleFile));

        form.Invoke(new MethodInvoker(Button(form, "Uninstall").PerformClick));
        WaitFor(form, "SUCCESS  Polystuff was uninstalled successfully.");
        // Uninstalling must remove the folder, the Maya module file and the registry entry
        // together.
        Assert.False(Directory.Exists(root));
        Assert.False(File.Exists(TestEnvironment.ModuleFile));
        Assert.Null(InstallerPaths.GetRegisteredPolystuffRoot());
        form.Invoke(new MethodInvoker(form.Close));
    }

    [Fact]
    public void UpdateArgumentUpdatesAnOlderInstallation()
    {
        string root = TestEnvironment.InstalledRoot("2.0.0.0");
        TestEnvironment.Register(root);
        // No button is clicked here: the "--update" argument alone must carry the form from
        // detecting the update through to success.
        InstallerForm form = Open("--update");

        WaitFor(form, "SUCCESS  Polystuff 2.1.0.0 was updated successfully.");
        Assert.Contains("Update available.", Terminal(form));
        Assert.Equal(new Version(2, 1, 0, 0), InstallerPaths.GetInstalledVersion(root));
        form.Invoke(new MethodInvoker(form.Close));
        // Uninstalls directly, since later tests in the collection share this registry.
        PolystuffInstaller.Uninstall(InstallerPaths.GetInstallerRoot());
    }

    /// <summary>
    /// Mono posts every window's callbacks to the first thread that made a control, so all of them
    /// live on this one thread.
    /// </summary>
    private static readonly Control UiThread = StartUiThread();

    [Fact]
    public void ProgressLineReplacesOnlyAProgressLine()
    {
        // TerminalBox is a control, so it is built and written on the UI thread, and only its
        // Lines come back.
        string[] lines = (string[])UiThread.Invoke(new Func<string[]>(delegate
        {
            TerminalBox terminal = new TerminalBox();
            terminal.WriteLine("Downloading 2.1.0.0 - 20%", true);
            terminal.WriteLine("Downloading 2.1.0.0 - 60%", true);
            terminal.WriteLine("Verifying downloaded package...", false);
            terminal.WriteLine("Downloading 2.1.0.0 - 0%", true);
            terminal.WriteLines(new[] { "copied  a" });
            terminal.WriteLine("Downloading 2.1.0.0 - 0%", true);
            return terminal.Lines;
        }));

        // The 20% line is replaced by the 60% line, and the verify line is kept. The 0% after it
        // is appended because the previous line is not a progress line. After WriteLines adds
        // "copied  a", the final 0% is appended again.
        Assert.Equal(new[] { "Downloading 2.1.0.0 - 60%", "Verifying downloaded package...", "Downloading 2.1.0.0 - 0%", "copied  a", "Downloading 2.1.0.0 - 0%" }, lines);
    }

    private static Control StartUiThread()
    {
        Control control = null;
        ManualResetEventSlim ready = new ManualResetEventSlim();
        Thread thread = new Thread(delegate()
        {
            // Creating a control here first makes this thread the one Mono posts every later
            // window's callbacks to.
            control = new Control();
            control.CreateControl();
            // Signals only after the handle exists, so callers can Invoke on the control at once.
            ready.Set();
            Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        // A background thread cannot keep the test process alive after the run.
        thread.IsBackground = true;
        thread.Start();
        ready.Wait();
        return control;
    }

    private static InstallerForm Open(string action)
    {
        ManualResetEventSlim shown = new ManualResetEventSlim();
        InstallerForm form = (InstallerForm)UiThread.Invoke(new Func<InstallerForm>(delegate
        {
            InstallerForm created = new InstallerForm(action);
            // The handler is attached before Show, so the Shown event cannot be missed.
            created.Shown += delegate { shown.Set(); };
            created.Show();
            return created;
        }));
        Assert.True(shown.Wait(30000));
        return form;
    }

    private static void WaitFor(InstallerForm form, string line)
    {
        // Polls at most 300 times, 200 ms apart, so the wait is about 60 seconds.
        for (int i = 0; i < 300 && !Terminal(form).Contains(line); i++)
        {
            Thread.Sleep(200);
        }
        // If the line never appears, this assertion fails and shows the terminal text.
        Assert.Contains(line, Terminal(form));
    }

    private static string Terminal(InstallerForm form)
    {
        // The text is read through Invoke, because the box belongs to the UI thread.
        return (string)form.Invoke(new Func<string>(() => Find<TerminalBox>(form).Text));
    }

    private static System.Drawing.Color BackColor(InstallerForm form)
    {
        return (System.Drawing.Color)form.Invoke(new Func<System.Drawing.Color>(() => form.BackColor));
    }

    private static FlatActionButton Button(Control form, string text)
    {
        // Single throws if no button, or more than one, has this text.
        return All(form).OfType<FlatActionButton>().Single(button => button.Text == text);
    }

    private static T Find<T>(Control form)
    {
        return All(form).OfType<T>().Single();
    }

    private static IEnumerable<Control> All(Control parent)
    {
        // Lists each child and then all of its descendants, depth first.
        return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
    }
}
