/*
 * Serves an update manifest and a portable build from a LocalServer and points
 * SystemCareUpdateService at a primary and a fallback manifest URL, in that order. The tests cover
 * the version check, the fallback when the primary answers 404, the error code when neither
 * answers, and downloads that are verified against the manifest's size and SHA-256. The last test
 * checks the PowerShell apply helper written before an elevated start. Each download test uses its
 * own version string so its files in the shared UpdatesDir can be matched alone.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GardeLia.SystemCare.Models;
using GardeLia.SystemCare.Services;

namespace GardeLia.SystemCare.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// The manifest's size and hash are both computed from this array, so a download matches them
    /// only if every byte arrives unchanged.
    /// </summary>
    private static readonly byte[] Portable = Encoding.UTF8.GetBytes("portable build " + new string('x', 200_000));

    /// <summary>
    /// The hash defaults to lowercase hex of the SHA-256 of Portable; a caller can pass another
    /// value to force a mismatch.
    /// </summary>
    private static byte[] Manifest(string version, string portableUrl, string? sha256 = null) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        version,
        fileVersion = version + ".0",
        channel = "stable",
        portableDownloadUrl = portableUrl,
        portableSizeBytes = Portable.Length,
        portableSha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(Portable)).ToLowerInvariant(),
        publisher = "gardeLia",
        notes = "Fixes"
    });

    private static (LocalServer Server, SystemCareUpdateService Service) Serve(string version, string? sha256 = null, bool primaryMissing = false)
    {
        var bodies = new Dictionary<string, byte[]> { ["/portable.exe"] = Portable };
        var server = new LocalServer(bodies);
        // The server reads this same dictionary, so the manifest can be added after the server has
        // started and BaseUrl is known. When primaryMissing is set, the manifest goes only under
        // the fallback path and the primary answers 404.
        bodies[primaryMissing ? "/fallback.json" : "/manifest.json"] = Manifest(version, server.BaseUrl + "portable.exe", sha256);
        return (server, new SystemCareUpdateService(new AppPaths(), [server.BaseUrl + "manifest.json", server.BaseUrl + "fallback.json"]));
    }

    [Fact]
    public async Task NewerVersionIsAvailableWithItsManifest()
    {
        // 1.10.0 is newer than 1.3.0 as a version, though not as text.
        var (server, service) = Serve("1.10.0");
        using var _ = server;
        var result = await service.CheckAsync();
        Assert.True(result.IsAvailable);
        Assert.Contains("1.10.0", result.Message);
        // SourceUrl records which of the two URLs answered.
        Assert.Equal(server.BaseUrl + "manifest.json", result.Manifest!.SourceUrl);
        Assert.Equal(Portable.Length, result.Manifest.PortableSizeBytes);
        Assert.Equal("Fixes", result.Manifest.Notes);
    }

    [Fact]
    public async Task FallbackAnswersWhenPrimaryIsMissing()
    {
        // A 1.3.0 manifest is reported as not available, yet the manifest is still returned with
        // the fallback URL as its source.
        var (server, service) = Serve("1.3.0", primaryMissing: true);
        using var _ = server;
        var result = await service.CheckAsync();
        Assert.False(result.IsAvailable);
        Assert.Equal(server.BaseUrl + "fallback.json", result.Manifest!.SourceUrl);
    }

    [Fact]
    public async Task NoManifestAtEitherUrlFails()
    {
        // An empty body table makes both URLs answer 404, which ends in UpdateException with code
        // UPD-MANIFEST.
        using var server = new LocalServer([]);
        var service = new SystemCareUpdateService(new AppPaths(), [server.BaseUrl + "a.json", server.BaseUrl + "b.json"]);
        var error = await Assert.ThrowsAsync<UpdateException>(service.CheckAsync);
        Assert.Equal("UPD-MANIFEST", error.Code);
    }

    [Fact]
    public async Task DownloadVerifiesAndKeepsTheServedFile()
    {
        var (server, service) = Serve("1.4.0");
        using var _ = server;
        var progress = new ProgressLog<string>();
        // The download needs the manifest from CheckAsync. The file lands under UpdatesDir, and
        // progress includes a Verifying message.
        var path = await service.DownloadPortableAsync((await service.CheckAsync()).Manifest!, progress);
        Assert.Equal(Portable, File.ReadAllBytes(path));
        Assert.StartsWith(new AppPaths().UpdatesDir, path);
        Assert.Contains(progress.Items, text => text.Contains("Verifying"));
    }

    [Fact]
    public async Task WrongHashDeletesTheDownload()
    {
        // The manifest hash here does not match the served bytes, so verification fails after the
        // download.
        var (server, service) = Serve("1.5.0", sha256: new string('0', 64));
        using var _ = server;
        var error = await Assert.ThrowsAsync<UpdateException>(async () => await service.DownloadPortableAsync((await service.CheckAsync()).Manifest!, new ProgressLog<string>()));
        Assert.Equal("UPD-HASH", error.Code);
        // No file with 1.5.0 in its name may remain, which shows the failed download was deleted.
        Assert.Empty(Directory.GetFiles(new AppPaths().UpdatesDir, "*1.5.0*"));
    }

    [Fact]
    public void ApplyHelperScriptWaitsCopiesAndRestarts()
    {
        var paths = new AppPaths();
        var script = Path.Combine(paths.UpdatesDir, "system_care_update.ps1");
        File.Delete(script);
        // Process.Start with the runas verb is not available on Linux; the script is written first.
        Assert.Throws<System.ComponentModel.Win32Exception>(() => new SystemCareUpdateService(paths).StartApplyHelper("/tmp/new 'build'.exe"));
        var text = File.ReadAllText(script);
        Assert.Contains($"$processId = {Environment.ProcessId}", text);
        // Inside a single-quoted PowerShell string a quote is written twice, so 'build' appears as
        // ''build''.
        Assert.Contains("$portablePath = '/tmp/new ''build''.exe'", text);
        // The script targets the running process: it waits for this process ID to exit, then
        // copies the new build over this executable's path.
        Assert.Contains($"$executablePath = '{Environment.ProcessPath}'", text);
        Assert.Contains("Wait-Process -Id $processId", text);
        Assert.Contains("Copy-Item -LiteralPath $portablePath -Destination $executablePath", text);
    }
}
