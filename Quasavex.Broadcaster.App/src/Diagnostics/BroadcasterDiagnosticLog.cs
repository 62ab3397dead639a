/*
 * Records diagnostic events as one JSON object per line in daily files, and packages those files
 * into a zip for support. Info, Warning and Error all go through Write. Write sanitizes strings,
 * serializes the event, appends it under _writeGate, and swallows any failure. Initialize first
 * prunes by age and then by total size, and only then logs startup. SetClientId publishes an id
 * that later lines and exports carry. ExportAsync lists the files under the same lock, collects
 * the last 25 error records, hashes the running executable, writes a JSON summary, a text report
 * and the raw logs into a temporary zip, and finally moves that zip onto the destination.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Quasavex.Broadcaster.App.Updates;
using Quasavex.Broadcaster.Core.Control;
using Quasavex.Broadcaster.Core.Identity;
using Quasavex.Broadcaster.Core.Security;
using Quasavex.Broadcaster.Windows.Control;

namespace Quasavex.Broadcaster.App.Diagnostics;

internal sealed class BroadcasterDiagnosticLog
{
    private const int RetentionDays = 14;
    /// <summary>
    /// 50 × 1024 × 1024 bytes (50 MiB) across all retained log files.
    /// </summary>
    private const long MaximumTotalLogBytes = 52428800L;
    /// <summary>
    /// Shared instance using the default directory and the system clock.
    /// </summary>
    internal static BroadcasterDiagnosticLog Current { get; } = new();
    /// <summary>
    /// Without a preamble, every file and zip text entry begins directly with its content.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
    private readonly string _logDirectory;
    private readonly TimeProvider _timeProvider;
    private readonly DateTimeOffset _processStartedAtUtc;
    private readonly object _writeGate = new();
    /// <summary>
    /// Placeholder until SetClientId runs. It is read and written through Volatile so other threads
    /// see the latest reference.
    /// </summary>
    private string _clientId = "尚未取得";

    internal BroadcasterDiagnosticLog(string? logDirectory = null, TimeProvider? timeProvider = null)
    {
        // Null arguments fall back to a folder under local application data and to the system
        // clock.
        _logDirectory = logDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Quasavex",
            "Broadcaster",
            "logs");
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Captured once, when the instance is built. Exports report this moment as the process
        // start.
        _processStartedAtUtc = _timeProvider.GetUtcNow();
    }

    internal string LogDirectory
    {
        get { return _logDirectory; }
    }

    internal void Initialize()
    {
        // Pruning happens only here and runs before the startup line, so that line goes into a
        // retained file.
        PruneExpiredLogs();
        Info("APP_STARTING", "主播端进程正在启动。", new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["process_id"] = Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
            ["process_architecture"] = RuntimeInformation.ProcessArchitecture.ToString()
        });
    }

    internal void SetClientId(string clientId)
    {
        // Blank ids are ignored and the current value stays.
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return;
        }

        Volatile.Write(ref _clientId, Sanitize(clientId));
        Info("CLIENT_ID_READY", "已取得稳定客户端标识。");
    }

    internal void Info(string eventCode, string message, IReadOnlyDictionary<string, string>? details = null)
    {
        Write("info", eventCode, message, details, exception: null);
    }

    internal void Warning(
        string eventCode,
        string message,
        IReadOnlyDictionary<string, string>? details = null,
        Exception? exception = null)
    {
        Write("warning", eventCode, message, details, exception);
    }

    internal void Error(
        string eventCode,
        string message,
        Exception exception,
        IReadOnlyDictionary<string, string>? details = null)
    {
        Write("error", eventCode, message, details, exception);
    }

    internal async Task<BroadcasterDiagnosticExportResult> ExportAsync(
        string destinationPath,
        BroadcasterDiagnosticSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ArgumentNullException.ThrowIfNull(snapshot);

        // A relative path resolves against the current directory. A bare root such as C:\ has no
        // directory name and is rejected.
        string fullDestinationPath = Path.GetFullPath(destinationPath);
        string? destinationDirectory = Path.GetDirectoryName(fullDestinationPath);
        if (string.IsNullOrWhiteSpace(destinationDirectory))
        {
            throw new InvalidOperationException("DIAGNOSTIC_EXPORT_DIRECTORY_INVALID");
        }

        // The same incident id appears in the start line, the completion line and the exported
        // files, which ties them together.
        string incidentId = $"incident-{Guid.NewGuid():N}";
        Info(
            "DIAGNOSTIC_EXPORT_STARTED",
            "用户开始导出诊断包。",
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["incident_id"] = incidentId
            });

        Directory.CreateDirectory(destinationDirectory);
        // The temporary file sits next to the destination under a dot-prefixed random name. A
        // failed export therefore never leaves a partial zip at the destination path, and the
        // final move stays within one directory.
        string temporaryPath = Path.Combine(
            destinationDirectory,
            $".{Path.GetFileName(fullDestinationPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            // The list is fixed here, so log files created after this point are not packaged.
            string[] logFiles = SnapshotLogFiles();
            List<JsonElement> recentErrors = await ReadRecentErrorsAsync(logFiles, cancellationToken)
                .ConfigureAwait(false);
            string executableHash = await ComputeExecutableHashAsync(cancellationToken).ConfigureAwait(false);
            // Only values are sanitized; keys are copied as they are.
            Dictionary<string, string> safeState = snapshot.CurrentState.ToDictionary(
                pair => pair.Key,
                pair => Sanitize(pair.Value),
                StringComparer.Ordinal);

            object root = new
            {
                schema_version = 1,
                incident_id = incidentId,
                exported_at_utc = _timeProvider.GetUtcNow(),
                machine_name = Sanitize(Environment.MachineName),
                client_id = Volatile.Read(ref _clientId),
                app_version = ProductVersionInfo.DisplayVersion,
                process_started_at_utc = _processStartedAtUtc,
                process_id = Environment.ProcessId,
                operating_system = Sanitize(RuntimeInformation.OSDescription),
                runtime = Sanitize(RuntimeInformation.FrameworkDescription),
                process_architecture = RuntimeInformation.ProcessArchitecture.ToString(),
                executable_sha256 = executableHash,
                current_state = safeState,
                recent_errors = recentErrors,
                privacy = new
                {
                    includes_windows_user_name = false,
                    includes_client_token = false,
                    includes_stream_key = false
                }
            };

            // CreateNew throws if the temporary name already exists. Disposing the archive writes
            // the zip directory and closes output; the finally block disposes output again so the
            // handle is released even when building the archive throws, which lets the catch
            // delete the file.
            FileStream output = new(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                81920,
                FileOptions.Asynchronous | FileOptions.WriteThrough);
            try
            {
                using (ZipArchive archive = new(output, ZipArchiveMode.Create, leaveOpen: false))
                {
                    await WriteTextEntryAsync(
                        archive,
                        "diagnostic-summary.json",
                        JsonSerializer.Serialize(root, JsonOptions),
                        cancellationToken).ConfigureAwait(false);
                    await WriteTextEntryAsync(
                        archive,
                        "诊断摘要.txt",
                        BuildReadableReport(incidentId, safeState, recentErrors),
                        cancellationToken).ConfigureAwait(false);

                    foreach (string logFile in logFiles)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        ZipArchiveEntry entry = archive.CreateEntry(
                            "logs/" + Path.GetFileName(logFile),
                            CompressionLevel.Fastest);
                        await using Stream target = entry.Open();
                        // Sharing ReadWrite and Delete lets Write keep appending to the current
                        // day's file while it is being copied.
                        await using Stream source = new FileStream(
                            logFile,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete,
                            81920,
                            FileOptions.Asynchronous | FileOptions.SequentialScan);
                        await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                await output.DisposeAsync();
            }

            // Any existing file at the destination is replaced.
            File.Move(temporaryPath, fullDestinationPath, overwrite: true);
            Info(
                "DIAGNOSTIC_EXPORT_COMPLETED",
                "诊断包导出完成。",
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["incident_id"] = incidentId
                });
            return new BroadcasterDiagnosticExportResult(fullDestinationPath, incidentId);
        }
        catch
        {
            // Any failure, cancellation included, removes the temporary file and rethrows. The
            // start line then has no matching completion line.
            TryDeleteFile(temporaryPath);
            throw;
        }
    }

    /// <summary>
    /// First the shared sanitizer runs, then the profile path is redacted, then the user name.
    /// Replacing the whole profile path first stops the later user-name pass from splitting it.
    /// Names shorter than 3 characters are left alone, so short fragments elsewhere in the text are
    /// not replaced.
    /// </summary>
    internal static string Sanitize(string? value)
    {
        string sanitized = SensitiveLogSanitizer.Sanitize(value);
        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            sanitized = sanitized.Replace(
                userProfile,
                "[REDACTED_USER_PROFILE]",
                StringComparison.OrdinalIgnoreCase);
        }

        string userName = Environment.UserName;
        if (!string.IsNullOrWhiteSpace(userName) && userName.Length >= 3)
        {
            sanitized = sanitized.Replace(
                userName,
                "[REDACTED_WINDOWS_USER]",
                StringComparison.OrdinalIgnoreCase);
        }

        return sanitized;
    }

    private void Write(
        string level,
        string eventCode,
        string message,
        IReadOnlyDictionary<string, string>? details,
        Exception? exception)
    {
        try
        {
            DateTimeOffset now = _timeProvider.GetUtcNow();
            // Detail values are sanitized and detail keys are not. A null details argument
            // serializes as null.
            Dictionary<string, string>? safeDetails = details?.ToDictionary(
                pair => pair.Key,
                pair => Sanitize(pair.Value),
                StringComparer.Ordinal);
            string line = JsonSerializer.Serialize(new
            {
                timestamp_utc = now,
                level,
                event_code = Sanitize(eventCode),
                issue_code = exception is null ? null : Classify(exception),
                message = Sanitize(message),
                machine_name = Sanitize(Environment.MachineName),
                client_id = Volatile.Read(ref _clientId),
                app_version = ProductVersionInfo.DisplayVersion,
                details = safeDetails,
                exception = exception is null
                    ? null
                    : new
                    {
                        type = exception.GetType().FullName,
                        message = Sanitize(exception.Message),
                        stack_trace = Sanitize(exception.ToString())
                    }
            });

            // Serialization happens outside the lock; only the directory check and the append hold
            // it. The file name comes from the UTC date of now, so lines move to a new file at UTC
            // midnight.
            lock (_writeGate)
            {
                Directory.CreateDirectory(_logDirectory);
                string path = Path.Combine(_logDirectory, $"broadcaster-{now:yyyyMMdd}.jsonl");
                File.AppendAllText(path, line + Environment.NewLine, Utf8WithoutBom);
            }
        }
        catch
        {
            // A diagnostic sink must never become a second application failure.
        }
    }

    private string[] SnapshotLogFiles()
    {
        lock (_writeGate)
        {
            if (!Directory.Exists(_logDirectory))
            {
                return [];
            }

            // Names embed yyyyMMdd, so an ordinal sort puts the files in date order.
            return Directory.GetFiles(_logDirectory, "broadcaster-*.jsonl")
                .OrderBy(path => path, StringComparer.Ordinal)
                .ToArray();
        }
    }

    private void PruneExpiredLogs()
    {
        try
        {
            Directory.CreateDirectory(_logDirectory);
            // Files whose last write is older than 14 days before now are removed in the first
            // pass.
            DateTime cutoff = _timeProvider.GetUtcNow().UtcDateTime.AddDays(-RetentionDays);
            List<FileInfo> files = new DirectoryInfo(_logDirectory)
                .GetFiles("broadcaster-*.jsonl")
                .OrderBy(file => file.LastWriteTimeUtc)
                .ToList();

            foreach (FileInfo file in files.Where(file => file.LastWriteTimeUtc < cutoff).ToArray())
            {
                TryDeleteFile(file.FullName);
                // The file leaves the list whether or not the delete succeeded, so it no longer
                // counts toward the size total.
                files.Remove(file);
            }

            long total = files.Sum(file => file.Exists ? file.Length : 0L);
            // Second pass, oldest write first, until the total fits. For example, with 30, 15 and
            // 10 MiB files the total is 55 MiB; deleting the 30 MiB file leaves 25 MiB and the
            // loop stops.
            foreach (FileInfo file in files)
            {
                if (total <= MaximumTotalLogBytes)
                {
                    break;
                }

                long size = file.Exists ? file.Length : 0L;
                TryDeleteFile(file.FullName);
                total -= size;
            }
        }
        catch
        {
            // Log retention is best-effort. A cleanup error must not stop realtime work.
        }
    }

    private static async Task<List<JsonElement>> ReadRecentErrorsAsync(
        IEnumerable<string> logFiles,
        CancellationToken cancellationToken)
    {
        // A sliding window of the newest 25 error records across all files in date order. With 30
        // errors in total, the 6th through 30th are kept.
        Queue<JsonElement> errors = new(capacity: 25);
        foreach (string logFile in logFiles)
        {
            await using FileStream stream = new(
                logFile,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            using StreamReader reader = new(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
            {
                try
                {
                    using JsonDocument document = JsonDocument.Parse(line);
                    JsonElement root = document.RootElement;
                    if (!root.TryGetProperty("level", out JsonElement level) ||
                        !string.Equals(level.GetString(), "error", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (errors.Count == 25)
                    {
                        errors.Dequeue();
                    }

                    // Clone detaches the element from the document, which is disposed at the end
                    // of this iteration.
                    errors.Enqueue(root.Clone());
                }
                catch (JsonException)
                {
                    // Ignore only malformed records; the readable JSONL records around them remain exportable.
                }
            }
        }

        return errors.ToList();
    }

    private static async Task<string> ComputeExecutableHashAsync(CancellationToken cancellationToken)
    {
        string? executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            // Returned when the process path is unknown or the file is missing, so the export
            // continues without a hash.
            return "不可用";
        }

        await using FileStream stream = new(
            executablePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }

    private string BuildReadableReport(
        string incidentId,
        IReadOnlyDictionary<string, string> state,
        List<JsonElement> recentErrors)
    {
        StringBuilder builder = new();
        builder.AppendLine("星河主播端诊断摘要");
        builder.Append("诊断编号：").AppendLine(incidentId);
        builder.Append("导出时间（UTC）：")
            .AppendLine(_timeProvider.GetUtcNow().ToString("O", CultureInfo.InvariantCulture));
        builder.Append("电脑名称：").AppendLine(Sanitize(Environment.MachineName));
        builder.Append("稳定客户端 ID：").AppendLine(Volatile.Read(ref _clientId));
        builder.Append("主播端版本：").AppendLine(ProductVersionInfo.DisplayVersion);
        builder.Append("操作系统：").AppendLine(Sanitize(RuntimeInformation.OSDescription));
        builder.AppendLine();
        builder.AppendLine("导出时状态：");
        foreach (KeyValuePair<string, string> pair in state)
        {
            builder.Append("- ").Append(pair.Key).Append('：').AppendLine(pair.Value);
        }

        builder.AppendLine();
        builder.AppendLine("最近错误：");
        if (recentErrors.Count == 0)
        {
            builder.AppendLine("- 未记录到错误。若问题仍存在，请描述操作步骤并连同本诊断包反馈。");
        }
        else
        {
            foreach (JsonElement error in recentErrors)
            {
                builder.Append("- ")
                    .Append(ReadJsonString(error, "timestamp_utc"))
                    .Append(" | ")
                    .Append(ReadJsonString(error, "event_code"))
                    .Append(" | ")
                    .Append(ReadJsonString(error, "issue_code"))
                    .Append(" | ")
                    .AppendLine(ReadJsonString(error, "message"));
            }
        }

        builder.AppendLine();
        builder.AppendLine("隐私说明：诊断包不包含 Windows 用户名、客户端令牌、推流密钥或完整签名地址。");
        return builder.ToString();
    }

    private static string ReadJsonString(JsonElement element, string propertyName)
    {
        // Missing or non-string properties, including a JSON null issue_code, fall back to the
        // placeholder.
        return element.TryGetProperty(propertyName, out JsonElement value) &&
            value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? "未知"
                : "未知";
    }

    private static async Task WriteTextEntryAsync(
        ZipArchive archive,
        string entryName,
        string content,
        CancellationToken cancellationToken)
    {
        ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.Fastest);
        await using Stream stream = entry.Open();
        // Disposal runs in reverse declaration order: the writer flushes into the entry stream
        // before that stream closes.
        await using StreamWriter writer = new(stream, Utf8WithoutBom);
        await writer.WriteAsync(content.AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    private static string Classify(Exception exception)
    {
        // Arms are tried top to bottom and the first match wins. The IOException arm also covers
        // derived types, such as file-not-found errors, that reach it.
        return exception switch
        {
            BroadcasterUpdateException updateException => updateException.Code,
            ClientControlProtocolException protocolException => protocolException.Code,
            ClientControlTransportException transportException => transportException.Code,
            ClientIdentityStoreException identityException => identityException.Code,
            ClientSessionException sessionException => sessionException.Code,
            ClientStreamCodeException streamException => streamException.Code,
            ControlCenterProfileStoreException profileException => profileException.Code,
            HttpRequestException => "NETWORK_REQUEST_FAILED",
            UnauthorizedAccessException => "FILE_ACCESS_DENIED",
            IOException => "FILE_IO_FAILED",
            JsonException => "DATA_FORMAT_INVALID",
            CryptographicException => "SECURITY_VALIDATION_FAILED",
            OperationCanceledException => "OPERATION_CANCELED",
            _ => "APPLICATION_ERROR"
        };
    }

    private static void TryDeleteFile(string path)
    {
        // Swallows every failure, because callers treat deletion as best-effort.
        try { File.Delete(path); }
        catch { }
    }
}
