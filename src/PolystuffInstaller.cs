using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

internal static class PolystuffInstaller
{
    private const string MachineKey = @"SOFTWARE\" + Brand.Full + @"\Polystuff";
    // Process name and display name of each host that loads the toolkit.
    private static readonly string[,] Hosts = { { "maya", "Maya" }, { "3dsmax", "3ds Max" }, { "ZBrush", "ZBrush" } };

    /// <summary>
    /// Called on the installing thread with the destination path of each copied file.
    /// </summary>
    public static Action<string> CopyLog;

    public static string[] RunningHosts()
    {
        List<string> running = new List<string>();
        for (int i = 0; i < Hosts.GetLength(0); i++)
        {
            Process[] processes = Process.GetProcessesByName(Hosts[i, 0]);
            if (processes.Length > 0)
            {
                running.Add(Hosts[i, 1]);
            }
            foreach (Process process in processes)
            {
                process.Dispose();
            }
        }
        return running.ToArray();
    }

    /// <summary>
    /// Asks each running host to close, ends those still running after timeout and returns the
    /// hosts that still run.
    /// </summary>
    public static string[] CloseHosts(TimeSpan timeout)
    {
        List<Process> processes = new List<Process>();
        for (int i = 0; i < Hosts.GetLength(0); i++)
        {
            processes.AddRange(Process.GetProcessesByName(Hosts[i, 0]));
        }
        foreach (Process process in processes)
        {
            process.CloseMainWindow();
        }
        DateTime deadline = DateTime.UtcNow + timeout;
        foreach (Process process in processes)
        {
            try
            {
                if (!process.WaitForExit((int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds)))
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception)
            {
            }
            process.Dispose();
        }
        return RunningHosts();
    }

    /// <summary>
    /// Copies the files under packageRoot\package into the toolkit root, then runs the machine
    /// step.
    /// </summary>
    public static InstallerResult Install(string packageRoot)
    {
        string root = InstallerPaths.GetPolystuffRoot();
        string source = Path.Combine(packageRoot, "package");
        string output;
        try
        {
            InstallerPaths.PrepareHiddenContainer(root);
            string[] files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                string destination = Path.Combine(root, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(file, destination, true);
                Action<string> log = CopyLog;
                if (log != null)
                {
                    log(destination);
                }
            }
            output = "Installed to " + root + ": " + files.Length + " files copied." + Environment.NewLine;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return new InstallerResult(1, ex.Message);
        }
        InstallerResult machine = RunMachineStep(true, root);
        return new InstallerResult(machine.ExitCode, output + machine.Output);
    }

    /// <summary>
    /// Runs the machine step, then deletes the toolkit root except the running installer's own
    /// folder, and the Sydetec container when it is left empty.
    /// </summary>
    public static InstallerResult Uninstall(string installerRoot)
    {
        string root = InstallerPaths.GetPolystuffRoot();
        if (!InstallerPaths.IsInstalledAt(root))
        {
            return new InstallerResult(0, "Nothing to remove: no toolkit is installed at " + root + ".");
        }
        InstallerResult machine = RunMachineStep(false, root);
        if (machine.ExitCode != 0)
        {
            return machine;
        }
        try
        {
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            DeleteExcept(fullRoot, Path.GetFullPath(installerRoot).TrimEnd(Path.DirectorySeparatorChar));
            string container = Path.GetDirectoryName(fullRoot);
            if (Directory.Exists(container) && Directory.GetFileSystemEntries(container).Length == 0)
            {
                Directory.Delete(container);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return new InstallerResult(1, machine.Output + ex.Message);
        }
        return new InstallerResult(0, machine.Output + "Removed " + root + Environment.NewLine);
    }

    /// <summary>
    /// The part that needs administrator rights: the registered root and a Maya module file for
    /// every Maya installation.
    /// </summary>
    public static InstallerResult ConfigureMachine(bool install, string root)
    {
        root = root ?? InstallerPaths.GetPolystuffRoot();
        StringBuilder output = new StringBuilder();
        try
        {
            foreach (MayaTarget target in MayaTargets())
            {
                string modules = Path.Combine(target.Root, "modules");
                string module = Path.Combine(modules, "Polystuff.mod");
                if (install)
                {
                    Directory.CreateDirectory(modules);
                    File.WriteAllText(module, "+ Polystuff " + InstallerPaths.GetInstalledVersion(root) + " " + root + Environment.NewLine);
                    output.AppendLine(target.Label + ": module written to " + module);
                }
                else
                {
                    File.Delete(module);
                    output.AppendLine(target.Label + ": module removed from " + modules);
                }
            }
            if (install)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(MachineKey))
                {
                    key.SetValue("InstallRoot", root);
                }
            }
            else
            {
                Registry.LocalMachine.DeleteSubKeyTree(MachineKey, false);
            }
            return new InstallerResult(0, output.ToString());
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
        {
            return new InstallerResult(1, output + ex.Message);
        }
    }

    public static InstallerResult InstallOnline()
    {
        StringBuilder output = new StringBuilder();
        try
        {
            using (OnlinePackage package = OnlinePackage.Download(delegate(string line) { output.AppendLine(line); }))
            {
                InstallerResult result = Install(package.Root);
                return new InstallerResult(result.ExitCode, output + result.Output);
            }
        }
        catch (Exception ex)
        {
            return new InstallerResult(1, output + ex.Message);
        }
    }

    /// <summary>
    /// ConfigureMachine in this process when it runs as administrator, else in this installer
    /// started elevated with a result file.
    /// </summary>
    private static InstallerResult RunMachineStep(bool install, string root)
    {
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
        {
            if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            {
                return ConfigureMachine(install, root);
            }
        }
        string resultFile = Path.GetTempFileName();
        try
        {
            ProcessStartInfo start = new ProcessStartInfo(typeof(PolystuffInstaller).Assembly.Location,
                (install ? "--machine-install" : "--machine-uninstall") + " \"" + resultFile + "\" \"" + root + "\"");
            start.UseShellExecute = true;
            start.Verb = "runas";
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                return new InstallerResult(process.ExitCode, File.ReadAllText(resultFile));
            }
        }
        catch (Win32Exception ex)
        {
            return new InstallerResult(1, "Administrator rights were not granted: " + ex.Message);
        }
        finally
        {
            File.Delete(resultFile);
        }
    }

    private static List<MayaTarget> MayaTargets()
    {
        List<MayaTarget> targets = new List<MayaTarget>();
        using (RegistryKey maya = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\Maya"))
        {
            foreach (string version in maya == null ? new string[0] : maya.GetSubKeyNames())
            {
                using (RegistryKey setup = maya.OpenSubKey(version + @"\Setup\InstallPath"))
                {
                    string location = setup == null ? null : setup.GetValue("MAYA_INSTALL_LOCATION") as string;
                    if (location != null && Directory.Exists(location))
                    {
                        targets.Add(new MayaTarget("Maya " + version, version, location));
                    }
                }
            }
        }
        return targets;
    }

    /// <summary>
    /// Deletes folder with everything in it except keep, and returns whether folder is gone.
    /// </summary>
    private static bool DeleteExcept(string folder, string keep)
    {
        if (string.Equals(folder, keep, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        bool empty = true;
        foreach (string directory in Directory.GetDirectories(folder))
        {
            empty &= DeleteExcept(directory, keep);
        }
        foreach (string file in Directory.GetFiles(folder))
        {
            File.Delete(file);
        }
        if (empty)
        {
            Directory.Delete(folder);
        }
        return empty;
    }
}
