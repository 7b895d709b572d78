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
    public void CloseHostsEndsARunningMaya()
    {
        string maya = Path.Combine(TestEnvironment.Temp, "bin", "maya");
        Directory.CreateDirectory(Path.GetDirectoryName(maya));
        File.Copy("/bin/sleep", maya, true);
        using (Process host = Process.Start(new ProcessStartInfo("/bin/chmod", "+x \"" + maya + "\"") { UseShellExecute = false }))
        {
            host.WaitForExit();
        }
        using (Process host = Process.Start(new ProcessStartInfo(maya, "60") { UseShellExecute = false }))
        {
            Assert.Equal(new[] { "Maya" }, PolystuffInstaller.RunningHosts());
            Assert.Empty(PolystuffInstaller.CloseHosts(TimeSpan.FromSeconds(1)));
            Assert.True(host.HasExited);
        }
    }
}
