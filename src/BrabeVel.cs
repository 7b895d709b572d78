/*
 * Downloads an installer package from a release service, checks it and unpacks it into a new
 * temporary folder. OnlinePackage.Download drives the flow: it reads release details as JSON,
 * validates them and the asset URL, streams the archive under a size cap, compares its SHA-256
 * with the advertised hash, extracts it through path checks, and then matches the unpacked files
 * against the XML manifest inside it. Any failure after the folder is created disposes the
 * package, and disposing deletes that folder. The smaller types hold target and installer-result
 * data and shared constants.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using System.IO.Compression;
/// <summary>
/// Holds a label, version and root folder together; the setters are private, so the values cannot
/// change after construction.
/// </summary>
sealed class MayaTarget
{
    public MayaTarget(string label, string version, string root)
    {
        Label = label;
        Version = version;
        Root = root;
    }

    public string Label { get; private set; }
    public string Version { get; private set; }
    public string Root { get; private set; }
}

sealed class InstallerResult
{
    public InstallerResult(int exitCode, string output)
    {
        ExitCode = exitCode;
        // A null output becomes an empty string, so readers of Output never need a null check.
        Output = output ?? string.Empty;
    }

    public int ExitCode { get; private set; }
    public string Output { get; private set; }
}

/// <summary>
/// JavaScriptSerializer fills this from the release JSON in ReadRelease, and ValidateInfo checks it
/// before any field is used.
/// </summary>
internal sealed class ReleaseInfo
{
    public string version { get; set; }
    public string sha256 { get; set; }
    public long size { get; set; }
    public long asset_id { get; set; }
    public string download_url { get; set; }
}

internal sealed class OnlinePackage : IDisposable
{
    internal const string Service = "https://license-manager.sydetec.example";
    /// <summary>
    /// Every download folder is created under this full path, and Dispose refuses to delete
    /// anything outside it.
    /// </summary>
    internal static readonly string DownloadRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "BrabeVelDownloads"));
    internal const long MaximumArchive = 256L * 1024 * 1024;
    private const long MaximumExpanded = 1024L * 1024 * 1024;
    internal readonly string Root;
    internal readonly string Version;
    private OnlinePackage(string root, string version) { Root = root; Version = version; }

    internal static ReleaseInfo Latest() => ReadRelease("/api/releases/latest");
    private static ReleaseInfo ReadRelease(string path)
    {
        // This sets the protocol for the whole process, not only for this request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ReleaseInfo release;
        using (var response = Request(Service + path)) using (var stream = response.GetResponseStream()) using (var memory = new MemoryStream())
        { CopyLimited(stream, memory, 16 * 1024, null); release = new JavaScriptSerializer().Deserialize<ReleaseInfo>(Encoding.UTF8.GetString(memory.ToArray())); }
        ValidateInfo(release);
        return release;
    }
    internal static OnlinePackage Download(Action<string> progress)
    {
        if (progress != null) progress("Checking latest release...");
        var release = ReadRelease("/api/releases/download"); ValidateDownloadUrl(release.download_url);
        // The package object exists before the download starts, so the catch below can dispose it
        // and remove the GUID-named folder on any failure.
        var tempRoot = Path.Combine(DownloadRoot, Guid.NewGuid().ToString("N")); var package = new OnlinePackage(tempRoot, release.version); Directory.CreateDirectory(tempRoot);
        try
        {
            var archive = Path.Combine(tempRoot, "download.zip");
            using (var response = Request(release.download_url)) using (var stream = response.GetResponseStream()) using (var file = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // ContentLength is -1 when the server sends no length. In that case only the byte
                // count returned by CopyLimited checks the size.
                if (response.ContentLength >= 0 && response.ContentLength != release.size) throw new IOException("The release download size changed. Please try again.");
                long copied = CopyLimited(stream, file, release.size, current =>
                { if (progress != null) progress("Downloading " + release.version + " - " + (current * 100 / release.size) + "%"); });
                if (copied != release.size) throw new IOException("The package download is incomplete. Please try again.");
            }
            if (progress != null) progress("Verifying downloaded package...");
            if (!string.Equals(Hash(archive), release.sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("The downloaded package failed verification. Please try again.");
            // The archive is deleted before Verify runs, because Verify fails on any file the
            // manifest does not list, and the zip would be one.
            Extract(archive, tempRoot); File.Delete(archive); Verify(tempRoot, release.version);
            return package;
        }
        catch { package.Dispose(); throw; }
    }
    internal static void ValidateInfo(ReleaseInfo release)
    {
        System.Version parsed;
        if (release == null || !System.Version.TryParse(release.version, out parsed) || parsed.Revision < 0 || !Regex.IsMatch(release.sha256 ?? "", "^[a-fA-F0-9]{64}$") || release.asset_id <= 0 || release.size <= 0 || release.size > MaximumArchive) throw new IOException("The release server returned invalid package details.");
        System.Version current = typeof(OnlinePackage).Assembly.GetName().Version;
        // A release older than this assembly's version is refused. An equal version passes.
        if (parsed.CompareTo(current) < 0) throw new IOException("The online package is older than this Installer. Please try again after the release is updated.");
    }
    internal static void ValidateDownloadUrl(string value)
    {
        Uri target;
        // Only an absolute https URL on the default port passes, with no user info or fragment,
        // and only for the two listed asset hosts.
        if (!Uri.TryCreate(value, UriKind.Absolute, out target) || target.Scheme != "https" || !target.IsDefaultPort || target.UserInfo.Length != 0 || target.Fragment.Length != 0 || (target.Host != "release-assets.githubusercontent.com" && target.Host != "objects.githubusercontent.com")) throw new IOException("Invalid package download destination.");
    }
    private static HttpWebResponse Request(string url)
    {
        var request = (HttpWebRequest)WebRequest.Create(url);
        // Redirects are not followed, so the host accepted by ValidateDownloadUrl is the one
        // actually contacted.
        request.AllowAutoRedirect = false; request.Timeout = 20000; request.ReadWriteTimeout = 30000; request.UserAgent = "BrabeVel/2.0";
        HttpWebResponse response;
        try
        {
            response = (HttpWebResponse)request.GetResponse();
            // Any response other than 200 that reaches here is closed before the error is thrown.
            if (response.StatusCode != HttpStatusCode.OK) { response.Dispose(); throw new IOException("The release server returned an unexpected response."); }
            return response;
        }
        catch (WebException ex)
        {
            var http = ex.Response as HttpWebResponse;
            // The using disposes the error response, if there is one, before the mapped exception
            // leaves. 404 and 503 mean the service is not set up, 429 means rate limiting, and
            // anything else falls through to the generic connection message.
            using (http)
                if (http != null && (http.StatusCode == HttpStatusCode.NotFound || http.StatusCode == HttpStatusCode.ServiceUnavailable)) throw new IOException("Online download is not configured yet. Please contact Sydetec support.", ex);
                else if (http != null && http.StatusCode == (HttpStatusCode)429) throw new IOException("Too many download attempts. Please try again later.", ex);
            throw new IOException("Could not download Sydetec. Check your internet connection and try again.", ex);
        }
    }
    private static long CopyLimited(Stream input, Stream output, long limit, Action<long> progress)
    {
        byte[] buffer = new byte[64 * 1024]; long total = 0; var stopwatch = Stopwatch.StartNew(); long lastReported = -200; int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The limit is checked before writing, so output never exceeds the limit. Any copy
            // still running after five minutes is also stopped.
            total += read; if (total > limit || stopwatch.Elapsed.TotalMinutes > 5) throw new IOException("Download limit exceeded. Please try again.");
            // Progress is throttled to about one call every 200 ms. lastReported starts at -200 so
            // the first chunk reports straight away.
            output.Write(buffer, 0, read); if (progress != null && stopwatch.ElapsedMilliseconds - lastReported >= 200) { progress(total); lastReported = stopwatch.ElapsedMilliseconds; }
        }
        return total;
    }
    /// <summary>
    /// Returns 64 lowercase hex characters. Callers still compare without regard to case.
    /// </summary>
    internal static string Hash(string path) { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    internal static string SafePath(string root, string relative)
    {
        // Paths use forward slashes only and must be relative, without a trailing slash.
        if (string.IsNullOrEmpty(relative) || relative.Contains("\\") || relative.StartsWith("/") || relative.EndsWith("/")) throw new IOException("Invalid package path.");
        // Each segment is rejected if it is empty, is "." or "..", ends in a dot or space,
        // contains a character invalid in a file name, or is a reserved device name with or
        // without an extension, such as "nul.txt" or "COM1".
        foreach (string part in relative.Split('/')) if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\\.|$)", RegexOptions.IgnoreCase)) throw new IOException("Invalid package filename.");
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Example: root "C:\T" with "package/a/b.dll" gives "C:\T\package\a\b.dll". Ending
        // rootFull with a separator stops a sibling such as "C:\T2" from passing the prefix test
        // below.
        string candidate = Path.GetFullPath(Path.Combine(rootFull, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!candidate.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new IOException("Package path leaves its directory.");
        return candidate;
    }
    internal static void Extract(string archive, string root)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long expanded = 0;
        using (var input = File.OpenRead(archive)) using (var zip = new ZipArchive(input, ZipArchiveMode.Read))
        {
            if (zip.Entries.Count > 10000) throw new IOException("Too many files in the package.");
            foreach (var entry in zip.Entries)
            {
                // Every entry must sit under "package/". Entries are also rejected when the
                // file-type field in the upper 16 attribute bits equals 0xA000, or when attribute
                // bit 0x400 is set.
                if (!entry.FullName.StartsWith("package/", StringComparison.Ordinal) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0) throw new IOException("Unsupported package entry.");
                bool directory = entry.FullName.EndsWith("/", StringComparison.Ordinal); string relative = directory ? entry.FullName.TrimEnd('/') : entry.FullName;
                // Duplicates are detected on the resolved full path without regard to case, so
                // "package/A.txt" and "package/a.txt" collide.
                string path = SafePath(root, relative); if (!seen.Add(path)) throw new IOException("Duplicate package entry.");
                if (directory) Directory.CreateDirectory(path);
                else { expanded = checked(expanded + entry.Length); if (expanded > MaximumExpanded) throw new IOException("The expanded package is too large."); Directory.CreateDirectory(Path.GetDirectoryName(path)); using (var source = entry.Open()) using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) if (CopyLimited(source, output, entry.Length, null) != entry.Length) throw new IOException("Incomplete package entry."); }
            }
        }
    }
    internal static void Verify(string root, string expectedVersion)
    {
        // DTDs are prohibited, no resolver is set, and the manifest is capped at four million
        // characters.
        string package = Path.Combine(root, "package"); var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4 * 1024 * 1024 };
        var document = new XmlDocument(); document.XmlResolver = null; using (var reader = XmlReader.Create(Path.Combine(package, "Sydetec.build.xml"), settings)) document.Load(reader); var rootElement = document.DocumentElement;
        if (rootElement == null || rootElement.Name != "SydetecBuild" || rootElement.GetAttribute("version") != expectedVersion) throw new IOException("Package version does not match the release.");
        // The manifest itself is added to the set first, so it counts as expected and the
        // emptiness test below needs at least one File element.
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase); files.Add(Path.GetFullPath(Path.Combine(package, "Sydetec.build.xml")));
        foreach (XmlElement file in rootElement.SelectNodes("File"))
        {
            string path = SafePath(package, file.GetAttribute("path")); long length;
            // A file fails if it is listed twice, has an unparsable size, is missing, or has a
            // different length or hash. Length is compared before hashing to avoid reading a file
            // that is clearly wrong.
            if (!files.Add(path) || !long.TryParse(file.GetAttribute("size"), out length) || !File.Exists(path) || new FileInfo(path).Length != length || !string.Equals(Hash(path), file.GetAttribute("sha256"), StringComparison.OrdinalIgnoreCase)) throw new IOException("Package file verification failed: " + file.GetAttribute("path"));
        }
        if (files.Count < 2) throw new IOException("Package manifest is empty.");
        // Files on disk that the manifest does not list are rejected, so the manifest must
        // describe the folder exactly.
        foreach (string path in Directory.GetFiles(package, "*", SearchOption.AllDirectories)) if (!files.Contains(Path.GetFullPath(path))) throw new IOException("Unexpected file in the package.");
    }
    /// <summary>
    /// Deletion happens only when the stored root resolves inside DownloadRoot. A folder that is
    /// already gone is not an error.
    /// </summary>
    public void Dispose() { string root = DownloadRoot + Path.DirectorySeparatorChar; string full = Path.GetFullPath(Root); if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid download cleanup path."); if (Directory.Exists(full)) Directory.Delete(full, true); }
}

internal static class Brand
{
    internal const string Full = "Sydetec";
    internal const string Short = "Poly";

    /// <summary>
    /// Returns its argument unchanged, so text passed through it is left as is.
    /// </summary>
    internal static string Br(string value) { return value; }
}

internal static class UiMetrics
{
    public const int CornerRadius = 8;
    public const int GlowMargin = 10;
}
