using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Every test class runs in this one collection, one test at a time, since they share the machine
/// registry; the release stand-in is stopped after the last.
/// </summary>
[CollectionDefinition("Installer")]
public sealed class TestRun : ICollectionFixture<TestRun>, IDisposable
{
    public TestRun()
    {
        Directory.CreateDirectory(TestEnvironment.Temp);
    }

    public void Dispose()
    {
        TestEnvironment.Release.Kill();
        Directory.Delete(TestEnvironment.Temp, true);
    }
}

/// <summary>
/// One temporary machine registry and one release stand-in (version 2.1.0.0 of stubs/release) for
/// the whole run, set up before this process first touches the registry or the network.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Temp = Path.Combine(Path.GetTempPath(), "brabevel-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string Stubs = FindStubs();
    public static readonly string Maya = Path.Combine(Temp, "maya");
    public static readonly Process Release;

    static TestEnvironment()
    {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Temp, "registry"));
        TcpListener probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        ProcessStartInfo start = new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "release-server.py") + "\" --port " + port + " --version 2.1.0.0 --folder \"" + Path.Combine(Stubs, "release") + "\"");
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        Release = Process.Start(start);
        Release.BeginErrorReadLine();
        // The stand-in prints its line once its certificates are trusted and it listens.
        Release.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
        Directory.CreateDirectory(Maya);
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Autodesk\Maya\2025\Setup\InstallPath"))
        {
            key.SetValue("MAYA_INSTALL_LOCATION", Maya);
        }
    }

    public static string ModuleFile
    {
        get { return Path.Combine(Maya, "modules", "Polystuff.mod"); }
    }

    /// <summary>
    /// A new toolkit root inside its own Sydetec container.
    /// </summary>
    public static string NewRoot()
    {
        return Path.Combine(Temp, Guid.NewGuid().ToString("N"), "Sydetec", "Polystuff");
    }

    /// <summary>
    /// A toolkit root that holds only a manifest of the given version.
    /// </summary>
    public static string InstalledRoot(string version)
    {
        string root = NewRoot();
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "Sydetec.build.xml"), "<SydetecBuild version=\"" + version + "\"/>");
        return root;
    }

    public static void Register(string root)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Sydetec\Polystuff"))
        {
            key.SetValue("InstallRoot", root);
        }
    }

    private static string FindStubs()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs")))
        {
            folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
        }
        return Path.Combine(folder, "stubs");
    }
}
