using System.IO.Compression;
using System.Text.Json;
using Quasavex.Broadcaster.App.Diagnostics;
using Quasavex.Broadcaster.App.Identity;
using Quasavex.Broadcaster.App.Updates;
using Quasavex.Broadcaster.Core.Identity;

namespace Quasavex.Broadcaster.Tests.App;

public sealed class DiagnosticsTests : IDisposable
{
    /// <summary>
    /// abc123 is the signature value that no log line, summary or report may contain.
    /// </summary>
    private const string SignedUrl = "webrtc://push.example.com/live/s1?txSecret=abc123&txTime=5F5E1000";
    private readonly string _directory = Directory.CreateTempSubdirectory("qb-diagnostics-").FullName;
    /// <summary>
    /// The fixed clock decides the day in the log file name broadcaster-yyyyMMdd.jsonl.
    /// </summary>
    private readonly FixedTime _time = new(new DateTimeOffset(2030, 5, 20, 8, 0, 0, TimeSpan.Zero));

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private string LogDirectory => Path.Combine(_directory, "logs");

    [Fact]
    public void Records_are_sanitized_jsonl_lines_with_the_client_id_and_issue_code()
    {
        var log = new BroadcasterDiagnosticLog(LogDirectory, _time);
        log.SetClientId("client-42");
        log.Error("PUSH_FAILED", "push to " + SignedUrl + " failed", new BroadcasterUpdateException("UPDATE_DOWNLOAD_FAILED"),
            new Dictionary<string, string> { ["url"] = SignedUrl });

        string[] lines = File.ReadAllLines(Path.Combine(LogDirectory, "broadcaster-20300520.jsonl"));
        // The error is the second record, and the assertions below read only that line.
        Assert.Equal(2, lines.Length);
        Assert.DoesNotContain("abc123", string.Join('\n', lines));
        using JsonDocument record = JsonDocument.Parse(lines[1]);
        JsonElement root = record.RootElement;
        Assert.Equal("client-42", root.GetProperty("client_id").GetString());
        // issue_code comes from the exception's code, not from the event name passed first.
        Assert.Equal("UPDATE_DOWNLOAD_FAILED", root.GetProperty("issue_code").GetString());
        // The signed URL is replaced in both the message and the details.
        Assert.Equal("push to [REDACTED_SIGNED_URL] failed", root.GetProperty("message").GetString());
        Assert.Equal("[REDACTED_SIGNED_URL]", root.GetProperty("details").GetProperty("url").GetString());
    }

    [Fact]
    public void Start_prunes_expired_logs_then_the_oldest_until_the_total_fits()
    {
        Directory.CreateDirectory(LogDirectory);
        string expired = LogFile("broadcaster-20300401.jsonl", 10, _time.Now.AddDays(-15));
        // 30 << 20 is 31,457,280 bytes (30 MiB). The 15-day file goes for its age. The two 30 MiB
        // files together exceed the allowed total while one alone does not, so only the older one
        // is removed.
        string oldest = LogFile("broadcaster-20300510.jsonl", 30 << 20, _time.Now.AddDays(-10));
        string newer = LogFile("broadcaster-20300515.jsonl", 30 << 20, _time.Now.AddDays(-5));
        // A file not named like the logs stays, even though it is the oldest.
        string foreign = LogFile("notes.txt", 10, _time.Now.AddDays(-30));

        new BroadcasterDiagnosticLog(LogDirectory, _time).Initialize();

        Assert.False(File.Exists(expired));
        Assert.False(File.Exists(oldest));
        Assert.True(File.Exists(newer) && File.Exists(foreign));
        Assert.Contains("APP_STARTING", File.ReadAllText(Path.Combine(LogDirectory, "broadcaster-20300520.jsonl")));
    }

    [Fact]
    public async Task Export_packages_summary_report_and_logs_without_secrets()
    {
        var log = new BroadcasterDiagnosticLog(LogDirectory, _time);
        log.SetClientId("client-42");
        log.Error("BRIDGE_FAILED", "bridge failed", new IOException("disk"));
        string destination = Path.Combine(_directory, "out", "package.zip");

        BroadcasterDiagnosticExportResult result = await log.ExportAsync(destination,
            new BroadcasterDiagnosticSnapshot(new Dictionary<string, string> { ["push_url"] = SignedUrl, ["status"] = "推流中" }), default);

        Assert.Equal(destination, result.FilePath);
        using ZipArchive archive = ZipFile.OpenRead(destination);
        // Entry names and their order are fixed: summary, text report, then the day's log under
        // logs/.
        Assert.Equal(["diagnostic-summary.json", "诊断摘要.txt", "logs/broadcaster-20300520.jsonl"], archive.Entries.Select(entry => entry.FullName));
        using JsonDocument summary = JsonDocument.Parse(Read(archive, "diagnostic-summary.json"));
        JsonElement root = summary.RootElement;
        Assert.Equal(result.IncidentId, root.GetProperty("incident_id").GetString());
        Assert.Equal("client-42", root.GetProperty("client_id").GetString());
        Assert.Equal("[REDACTED_SIGNED_URL]", root.GetProperty("current_state").GetProperty("push_url").GetString());
        // An IOException is reported with issue code FILE_IO_FAILED.
        Assert.Equal("FILE_IO_FAILED", root.GetProperty("recent_errors")[0].GetProperty("issue_code").GetString());
        string report = Read(archive, "诊断摘要.txt");
        Assert.Contains(result.IncidentId, report);
        // Each report line reads event | issue code | message.
        Assert.Contains("BRIDGE_FAILED | FILE_IO_FAILED | bridge failed", report);
        Assert.DoesNotContain("abc123", report + root);
        // No .tmp file may be left beside the package.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(destination)!, "*.tmp"));
    }

    [Fact]
    public async Task File_client_id_store_keeps_one_id_across_runs_and_refuses_a_damaged_file()
    {
        string path = Path.Combine(_directory, "state", "client-id");
        var first = new ClientRuntimeIdentityProvider(new FileStableClientIdStore(path));
        var second = new ClientRuntimeIdentityProvider(new FileStableClientIdStore(path));
        ClientRuntimeIdentity one = await first.GetAsync(default);
        ClientRuntimeIdentity two = await second.GetAsync(default);
        // Two providers over one file share the client id, while each run gets its own boot id.
        Assert.Equal(one.ClientId, two.ClientId);
        Assert.NotEqual(one.BootId, two.BootId);

        // Text with a space is a damaged id and gives CLIENT_ID_STORE_CORRUPT. A directory in
        // place of the file gives CLIENT_ID_STORE_UNAVAILABLE.
        File.WriteAllText(path, "bad id\n");
        Assert.Equal("CLIENT_ID_STORE_CORRUPT", (await Assert.ThrowsAsync<ClientIdentityStoreException>(
            () => new FileStableClientIdStore(path).LoadOrCreateAsync(default))).Code);
        Assert.Equal("CLIENT_ID_STORE_UNAVAILABLE", (await Assert.ThrowsAsync<ClientIdentityStoreException>(
            () => new FileStableClientIdStore(_directory).LoadOrCreateAsync(default))).Code);
    }

    private string LogFile(string name, long length, DateTimeOffset lastWrite)
    {
        string path = Path.Combine(LogDirectory, name);
        using (FileStream stream = File.Create(path))
        {
            // SetLength sizes the file without the test writing any data, so the 30 MiB files are
            // cheap to make.
            stream.SetLength(length);
        }

        // The write time is set after the stream is closed, so closing it cannot move the time.
        File.SetLastWriteTimeUtc(path, lastWrite.UtcDateTime);
        return path;
    }

    private static string Read(ZipArchive archive, string name)
    {
        using var reader = new StreamReader(archive.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    internal sealed class FixedTime(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now => now;

        public override DateTimeOffset GetUtcNow() => now;
    }
}
