using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Win32;

internal static class InstallerPaths
{
    private const string ManifestName = "Sydetec.build.xml";

    /// <summary>
    /// The root the user chose in the window, set once that folder is prepared and reset to null
    /// after an uninstall.
    /// </summary>
    public static string SelectedRoot { get; set; }

    public static string[] GetInstallDrives()
    {
        List<string> drives = new List<string>();
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType == DriveType.Fixed && drive.IsReady)
            {
                drives.Add(drive.Name);
            }
        }
        return drives.ToArray();
    }

    public static string SuggestedRoot(string drive)
    {
        return Path.Combine(drive, Brand.Full, "Polystuff");
    }

    public static string GetDefaultPolystuffRoot()
    {
        return SuggestedRoot(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
    }

    /// <summary>
    /// The InstallRoot value that PolystuffInstaller.ConfigureMachine writes, or null.
    /// </summary>
    public static string GetRegisteredPolystuffRoot()
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + Brand.Full + @"\Polystuff"))
        {
            return key == null ? null : key.GetValue("InstallRoot") as string;
        }
    }

    public static string GetPolystuffRoot()
    {
        return SelectedRoot ?? GetRegisteredPolystuffRoot() ?? GetDefaultPolystuffRoot();
    }

    public static string GetInstallerRoot()
    {
        return Path.GetDirectoryName(typeof(InstallerPaths).Assembly.Location);
    }

    public static bool IsInstalledAt(string root)
    {
        return root != null && File.Exists(Path.Combine(root, ManifestName));
    }

    public static Version GetInstalledVersion(string root)
    {
        if (!IsInstalledAt(root))
        {
            return null;
        }

        try
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(Path.Combine(root, ManifestName));
            Version version;
            return Version.TryParse(document.DocumentElement.GetAttribute("version"), out version) ? version : null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null when the root can be used, else a short reason for the user.
    /// </summary>
    public static string ValidateToolkitRoot(string root)
    {
        if (string.IsNullOrEmpty(root) || root.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathRooted(root) || Path.GetFullPath(root) != root)
        {
            return "The install location must be a full path.";
        }
        if (!Directory.Exists(Path.GetPathRoot(root)))
        {
            return "The drive " + Path.GetPathRoot(root) + " is missing or not ready.";
        }
        return null;
    }

    /// <summary>
    /// Creates root and hides its parent, the Sydetec container.
    /// </summary>
    public static void PrepareHiddenContainer(string root)
    {
        Directory.CreateDirectory(root);
        DirectoryInfo container = Directory.GetParent(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar));
        container.Attributes |= FileAttributes.Hidden;
    }
}
