using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Quasavex.Broadcaster.App.Updates;

namespace Quasavex.Broadcaster.Tests.App;

public sealed class UpdateServiceTests : IDisposable
{
    private readonly Dictionary<string, byte[]> _files = [];
    private readonly HttpListener _server = new();
    private readonly HttpClient _client = new();
    private readonly string _baseUrl;

    public UpdateServiceTests()
    {
        // Port 0 makes the OS pick a free loopback port, which the listener then takes over.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_baseUrl);
        _server.Start();
        // The server loop runs for the life of the test class and ends when Dispose closes the
        // listener.
        _ = ServeAsync();
    }

    public void Dispose()
    {
        _client.Dispose();
        _server.Close();
    }

    [Fact]
    public async Task An_equal_version_is_up_to_date_however_many_parts_it_has()
    {
        foreach (string version in new[] { "1.0.0", "1.0.0.0" })
        {
            BroadcasterUpdateCheckResult result = await Service(Manifest(version, Package(executable: true))).CheckAsync(default);
            Assert.Equal(new BroadcasterUpdateCheckResult(BroadcasterUpdateCheckStatus.UpToDate, null), result);
        }
    }

    [Fact]
    public async Task A_newer_version_is_prepared_under_the_update_root()
    {
        QuasavexUpdateService service = Service(Manifest("2.0.0", Package(executable: true)));
        BroadcasterUpdateCheckResult result = await service.CheckAsync(default);
        Assert.Equal((BroadcasterUpdateCheckStatus.UpdateAvailable, new Version(2, 0, 0), "notes"),
            (result.Status, result.Manifest!.Version, result.Manifest.ReleaseNotes));

        PreparedBroadcasterUpdate prepared = await service.PrepareAsync(result.Manifest, default);
        Assert.StartsWith(TestEnvironment.UpdateRoot + Path.DirectorySeparatorChar, prepared.PackageDirectory);
        Assert.Equal(Path.Combine(prepared.PackageDirectory, "Quasavex.Broadcaster.App.exe"), prepared.ExecutablePath);
        Assert.Equal("new build", File.ReadAllText(prepared.ExecutablePath));
        // Only the extracted package directory stays in its staging folder; the downloaded archive
        // is not left beside it.
        Assert.Equal(["package"], Directory.GetFileSystemEntries(Path.GetDirectoryName(prepared.PackageDirectory)!).Select(Path.GetFileName));
    }

    [Fact]
    public async Task A_package_whose_hash_differs_is_refused_and_nothing_stays_staged()
    {
        byte[] package = Package(executable: true);
        // Sixty-four 'A's are valid hex but not this package's hash.
        var manifest = new BroadcasterUpdateManifest(new Version(3, 1, 4), Serve("tampered.zip", package), new string('A', 64), "notes");

        Assert.Equal("UPDATE_PACKAGE_HASH_MISMATCH", (await Assert.ThrowsAsync<BroadcasterUpdateException>(
            () => Service("unused").PrepareAsync(manifest, default))).Code);
        // The second case has a matching hash but no app executable in the archive.
        Assert.Equal("UPDATE_PACKAGE_EXECUTABLE_MISSING", (await Assert.ThrowsAsync<BroadcasterUpdateException>(
            () => Service("unused").PrepareAsync(manifest with { PackageUri = Serve("empty.zip", Package(executable: false)), Sha256 = Sha256(Package(executable: false)) }, default))).Code);
        // Staging folders are named by version first, so nothing starting with 3.1.4- may remain.
        // The root may not exist at all if nothing was ever staged.
        Assert.Empty(Directory.Exists(TestEnvironment.UpdateRoot) ? Directory.GetDirectories(TestEnvironment.UpdateRoot, "3.1.4-*") : []);
    }

    [Fact]
    public async Task A_manifest_with_a_missing_field_is_refused()
    {
        // Only release_notes is missing, and that alone makes the manifest invalid.
        Serve("manifest.json", Encoding.UTF8.GetBytes($$"""{"version":"9.0.0","package_url":"http://127.0.0.1/p.zip","sha256":"{{new string('a', 64)}}"}"""));
        Assert.Equal("UPDATE_MANIFEST_INVALID", (await Assert.ThrowsAsync<BroadcasterUpdateException>(
            () => Service("manifest.json").CheckAsync(default))).Code);
    }

    private QuasavexUpdateService Service(string manifestName) => new(_client, new Uri(_baseUrl + manifestName));

    private string Manifest(string version, byte[] package)
    {
        Uri packageUri = Serve($"package-{version}.zip", package);
        Serve($"manifest-{version}.json", Encoding.UTF8.GetBytes(
            $$"""{"version":"{{version}}","package_url":"{{packageUri}}","sha256":"{{Sha256(package)}}","release_notes":"notes"}"""));
        return $"manifest-{version}.json";
    }

    private Uri Serve(string name, byte[] content)
    {
        // ServeAsync reads _files on another thread, hence the lock on both sides.
        lock (_files) _files[name] = content;
        return new Uri(_baseUrl + name);
    }

    private static string Sha256(byte[] content) => Convert.ToHexString(SHA256.HashData(content));

    private static byte[] Package(bool executable)
    {
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(archive.CreateEntry(executable ? "Quasavex.Broadcaster.App.exe" : "readme.txt").Open());
            writer.Write("new build");
        }

        return buffer.ToArray();
    }

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { context = await _server.GetContextAsync(); }
            catch (Exception) { return; }

            byte[]? content;
            lock (_files) _files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out content);
            // Names never served get 404 with an empty body.
            context.Response.StatusCode = content is null ? 404 : 200;
            await context.Response.OutputStream.WriteAsync(content ?? []);
            context.Response.Close();
        }
    }
}
