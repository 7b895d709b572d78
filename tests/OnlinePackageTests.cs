using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>
/// The refusals of OnlinePackage that an install rests on.
/// </summary>
[Collection("Installer")]
public class OnlinePackageTests
{
    private const string ManifestEntry = "package/Sydetec.build.xml";
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Fact]
    public void RejectsInvalidOrOlderReleaseDetails()
    {
        OnlinePackage.ValidateInfo(Release("2.0.0.0", Sha, 10));
        Assert.Throws<IOException>(() => OnlinePackage.ValidateInfo(null));
        Assert.Throws<IOException>(() => OnlinePackage.ValidateInfo(Release("2.1.0", Sha, 10)));
        Assert.Throws<IOException>(() => OnlinePackage.ValidateInfo(Release("2.1.0.0", "abc", 10)));
        Assert.Throws<IOException>(() => OnlinePackage.ValidateInfo(Release("2.1.0.0", Sha, 0)));
        Assert.Throws<IOException>(() => OnlinePackage.ValidateInfo(Release("2.1.0.0", Sha, OnlinePackage.MaximumArchive + 1)));
        Assert.Contains("older", Assert.Throws<IOException>(() => OnlinePackage.ValidateInfo(Release("1.9.0.0", Sha, 10))).Message);
    }

    [Fact]
    public void RejectsDownloadUrlsOutsideTheAssetHosts()
    {
        OnlinePackage.ValidateDownloadUrl("https://objects.githubusercontent.com/a.zip");
        foreach (string url in new[] { "http://objects.githubusercontent.com/a.zip", "https://objects.githubusercontent.com:8443/a.zip", "https://user@objects.githubusercontent.com/a.zip", "https://objects.githubusercontent.com/a.zip#b", "https://example.com/a.zip", "objects.githubusercontent.com/a.zip" })
        {
            Assert.Throws<IOException>(() => OnlinePackage.ValidateDownloadUrl(url));
        }
    }

    [Fact]
    public void RejectsPackagesThatDifferFromTheirManifest()
    {
        string manifest = Manifest("README.txt", "text");
        Check(ManifestEntry, manifest, "package/README.txt", "text");
        Assert.Contains("verification failed", Assert.Throws<IOException>(() => Check(ManifestEntry, manifest, "package/README.txt", "other")).Message);
        Assert.Contains("Unexpected file", Assert.Throws<IOException>(() => Check(ManifestEntry, manifest, "package/README.txt", "text", "package/extra.txt", "x")).Message);
        Assert.Contains("Unsupported package entry", Assert.Throws<IOException>(() => Check(ManifestEntry, manifest, "package/README.txt", "text", "other/README.txt", "text")).Message);
        Assert.Contains("Invalid package filename", Assert.Throws<IOException>(() => Check(ManifestEntry, manifest, "package/../README.txt", "text")).Message);
    }

    private static ReleaseInfo Release(string version, string sha256, long size)
    {
        return new ReleaseInfo { version = version, sha256 = sha256, size = size, asset_id = 1, download_url = "https://objects.githubusercontent.com/a.zip" };
    }

    private static string Manifest(string path, string content)
    {
        string hash;
        using (SHA256 sha = SHA256.Create())
        {
            hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "").ToLowerInvariant();
        }
        return "<SydetecBuild version=\"2.1.0.0\"><File path=\"" + path + "\" size=\"" + content.Length + "\" sha256=\"" + hash + "\"/></SydetecBuild>";
    }

    /// <summary>
    /// Extracts and verifies a zip of the given entry names and contents.
    /// </summary>
    private static void Check(params string[] entries)
    {
        string root = Path.Combine(Path.GetTempPath(), "brabevel-package-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string archive = Path.Combine(root, "download.zip");
        using (ZipArchive zip = new ZipArchive(File.Create(archive), ZipArchiveMode.Create))
        {
            for (int i = 0; i < entries.Length; i += 2)
            {
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entries[i]).Open()))
                {
                    writer.Write(entries[i + 1]);
                }
            }
        }
        try
        {
            OnlinePackage.Extract(archive, root);
            OnlinePackage.Verify(root, "2.1.0.0");
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
