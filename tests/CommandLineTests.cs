using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// The command-line modes, run as the program runs them: BrabeVel.exe under Mono with a result
/// file.
/// </summary>
[Collection("Installer")]
public class CommandLineTests
{
    private readonly string resultFile = Path.Combine(TestEnvironment.Temp, Guid.NewGuid().ToString("N") + ".txt");

    [Fact]
    public void InstallThenUninstallUseTheRegisteredRoot()
    {
        string root = TestEnvironment.NewRoot();
        TestEnvironment.Register(root);

        Assert.Equal(0, Run("--install"));
        Assert.Contains("Downloading 2.1.0.0 - 100%", File.ReadAllText(resultFile));
        Assert.Contains("3 files copied", File.ReadAllText(resultFile));
        Assert.True(File.Exists(Path.Combine(root, "scripts", "polystuff.py")));
        Assert.Equal("+ Polystuff 2.1.0.0 " + root, File.ReadAllText(TestEnvironment.ModuleFile).Trim());
        Assert.Equal(root, InstallerPaths.GetRegisteredPolystuffRoot());

        Assert.Equal(0, Run("--uninstall"));
        Assert.Contains("Removed " + root, File.ReadAllText(resultFile));
        Assert.False(Directory.Exists(Path.GetDirectoryName(root)));
        Assert.False(File.Exists(TestEnvironment.ModuleFile));
        Assert.Null(InstallerPaths.GetRegisteredPolystuffRoot());
    }

    [Fact]
    public void MachineModesRegisterAnExplicitRootAndLeaveItsFiles()
    {
        string root = TestEnvironment.InstalledRoot("2.1.0.0");

        Assert.Equal(0, Run("--machine-install", root));
        Assert.Contains("Maya 2025", File.ReadAllText(resultFile));
        Assert.Equal("+ Polystuff 2.1.0.0 " + root, File.ReadAllText(TestEnvironment.ModuleFile).Trim());
        Assert.Equal(root, InstallerPaths.GetRegisteredPolystuffRoot());

        Assert.Equal(0, Run("--machine-uninstall", root));
        Assert.False(File.Exists(TestEnvironment.ModuleFile));
        Assert.Null(InstallerPaths.GetRegisteredPolystuffRoot());
        Assert.True(InstallerPaths.IsInstalledAt(root));
    }

    [Fact]
    public void UninstallWithNothingInstalledSucceeds()
    {
        TestEnvironment.Register(TestEnvironment.NewRoot());

        Assert.Equal(0, Run("--uninstall"));
        Assert.Contains("Nothing to remove", File.ReadAllText(resultFile));
    }

    private int Run(string mode, string root = null)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(InstallerPaths).Assembly.Location + "\" " + mode + " \"" + resultFile + "\"" + (root == null ? "" : " \"" + root + "\""));
        start.UseShellExecute = false;
        using (Process process = Process.Start(start))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
