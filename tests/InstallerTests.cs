using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[Collection("Installer")]
public class InstallerTests
{
    [Fact]
    public void ToolkitRootMustBeAFullPath()
    {
        Assert.NotNull(InstallerPaths.ValidateToolkitRoot(Path.Combine("Sydetec", "Polystuff")));
        Assert.Null(InstallerPaths.ValidateToolkitRoot(TestEnvironment.NewRoot()));
    }

    [Fact]
    public void UninstallKeepsTheRunningInstallersFolder()
    {
        string root = TestEnvironment.InstalledRoot("2.1.0.0");
        string installer = Path.Combine(root, "Installer");
        Directory.CreateDirectory(installer);
        File.WriteAllText(Path.Combine(installer, "BrabeVel.exe"), "");
        TestEnvironment.Register(root);

        Assert.Equal(0, PolystuffInstaller.Uninstall(installer).ExitCode);
        Assert.Equal(new[] { installer }, Directory.GetFileSystemEntries(root));
        Assert.True(File.Exists(Path.Combine(installer, "BrabeVel.exe")));
    }

    [Fact]
    public void CloseHostsEndsARunningMaya()
    {
        string maya = Path.Combine(TestEnvironment.Temp, "bin", "maya");
        Directory.CreateDirectory(Path.GetDirectoryName(maya));
        File.Copy("/bin/sleep", maya, true);
        Process host = Process.Start(new ProcessStartInfo(maya, "60") { UseShellExecute = false });
        try
        {
            Assert.Equal(new[] { "Maya" }, PolystuffInstaller.RunningHosts());
            Assert.Empty(PolystuffInstaller.CloseHosts(TimeSpan.FromSeconds(1)));
            Assert.True(host.HasExited);
        }
        finally
        {
            // A Maya left running would make every later install ask to close it.
            if (!host.HasExited)
            {
                host.Kill();
            }
            host.Dispose();
        }
    }
}
