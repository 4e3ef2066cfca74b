/*
 * Keeps one session log per process and builds a consented installation report from it. SessionLog
 * holds static streams behind one lock: Initialize opens session.log in a new directory, Write
 * stamps each line and syncs it to disk, and AttachBackup mirrors later lines into a journal copy.
 * TelemetryReport gathers the selected steps, the device identity and vehicle data read over adb.
 * Finish then adds the outcome and a redacted tail of the session log, saves the JSON beside the
 * log and posts it. Finish reads SessionLog.FilePath and DirectoryPath, so the log must be open by
 * then.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WeltInstaller;

public static class SessionLog
{
    /// <summary>
    /// Every member takes this lock. Write is also called from inside Initialize and AttachBackup,
    /// which works because C# locks are re-entrant on the same thread.
    /// </summary>
    private static readonly object Gate = new();
    private static FileStream? primary;
    private static StreamWriter? writer;
    /// <summary>
    /// The journal copy opened by AttachBackup; it stays null until then and again after Close.
    /// </summary>
    private static FileStream? mirror;
    private static StreamWriter? mirrorWriter;

    public static string? DirectoryPath { get; private set; }
    public static string? FilePath { get; private set; }

    /// <summary>
    /// Does nothing while a writer is open. After Close, the next call makes a fresh directory
    /// named by local time plus the first 8 hex digits of a new GUID. CreateNew makes the open fail
    /// rather than reuse an existing file, and FileShare.ReadWrite lets RedactedLogTail read the
    /// file while it stays open.
    /// </summary>
    public static void Initialize(string? baseDirectory = null)
    {
        lock (Gate)
        {
            if (writer is not null) return;
            DirectoryPath = Path.Combine(
                baseDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library", "Logs", "WeltInstaller"),
                DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
            Bundle.SafeDirectory(DirectoryPath);
            FilePath = Path.Combine(DirectoryPath, "session.log");
            primary = new FileStream(FilePath, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite, 4096,
                FileOptions.WriteThrough);
            Bundle.PrivateMode(FilePath, false);
            writer = new StreamWriter(primary, new UTF8Encoding(false)) { AutoFlush = true };
            Write("WELT Installer " + BuildInfo.Version + "; macOS; журнал: " + FilePath);
        }
    }

    /// <summary>
    /// Opens the log on first use. Each line is the local time with its UTC offset, two spaces,
    /// then the trimmed message. Flush(true) pushes it through OS buffers to disk before returning,
    /// so a crash right after loses nothing already written.
    /// </summary>
    public static string Write(string message)
    {
        lock (Gate)
        {
            if (writer is null) Initialize();
            var line = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz") + "  " + message.Trim();
            writer!.WriteLine(line);
            writer.Flush();
            primary!.Flush(true);
            if (mirrorWriter is not null)
            {
                mirrorWriter.WriteLine(line);
                mirrorWriter.Flush();
                mirror!.Flush(true);
            }
            return line;
        }
    }

    /// <summary>
    /// Swallows every failure, so a broken log can never break the caller.
    /// </summary>
    internal static void WriteDiagnostic(string message)
    {
        try { Write(message); } catch { }
    }

    public static void Flush()
    {
        lock (Gate)
        {
            writer?.Flush();
            primary?.Flush(true);
        }
    }

    /// <summary>
    /// Replaces any earlier mirror. The flush comes before the copy so journal.log holds every line
    /// so far, and the mirror is opened only after the copy so no line appears twice. The closing
    /// Write goes to both files. This needs Initialize to have run, because FilePath must be set.
    /// </summary>
    public static void AttachBackup(string directory)
    {
        lock (Gate)
        {
            mirrorWriter?.Dispose();
            mirrorWriter = null;
            mirror = null;
            Flush();
            Bundle.SafeDirectory(directory);
            var dest = Path.Combine(directory, "journal.log");
            Bundle.RejectLinks(dest);
            File.Copy(FilePath!, dest, true);
            Bundle.PrivateMode(dest, false);
            mirror = new FileStream(dest, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 4096,
                FileOptions.WriteThrough);
            mirrorWriter = new StreamWriter(mirror, new UTF8Encoding(false)) { AutoFlush = true };
            Write("Копия журнала: " + dest);
        }
    }

    /// <summary>
    /// With a mirror attached, the directory argument is ignored and only the mirror is synced.
    /// Otherwise it takes a one-time snapshot that later lines do not reach.
    /// </summary>
    public static void CopyTo(string directory)
    {
        lock (Gate)
        {
            Flush();
            if (mirrorWriter is not null)
            {
                mirrorWriter.Flush();
                mirror!.Flush(true);
                return;
            }
            var dest = Path.Combine(directory, "journal.log");
            Bundle.RejectLinks(dest);
            File.Copy(FilePath!, dest, true);
            Bundle.PrivateMode(dest, false);
        }
    }

    /// <summary>
    /// Disposing each writer also closes its stream. A later Write reopens the log in a new
    /// directory.
    /// </summary>
    public static void Close()
    {
        lock (Gate)
        {
            mirrorWriter?.Dispose();
            writer?.Dispose();
            mirrorWriter = null;
            writer = null;
            mirror = null;
            primary = null;
        }
    }
}

public sealed class TelemetryReport
{
    /// <summary>
    /// Read on every access, so a non-empty environment variable overrides the built-in address
    /// even after construction.
    /// </summary>
    private static string Endpoint => Environment.GetEnvironmentVariable("WELT_REPORT_ENDPOINT") is { Length: > 0 } endpoint ? endpoint : "https://installer-reports.example/cgi-bin/installer-report.cgi";
    /// <summary>
    /// IncludeFields lets public fields of the stored objects serialize, not just properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true, MaxDepth = 100 };
    private readonly Dictionary<string, object?> report;
    private readonly string[] selected;
    private readonly string? selectedTimeZone;
    private readonly Action<string> log;

    public TelemetryReport(string[] selectedSteps, Action<string> logger, string? timeZone = null,
        bool cleanDataLocalTmp = false, bool skipBackup = false)
    {
        // A copy, so the caller changing its array later cannot alter the report.
        selected = (string[])selectedSteps.Clone();
        log = logger;
        selectedTimeZone = timeZone;
        // The vehicle entry is an error placeholder until Capture replaces it, so a report
        // finished without Capture still says why the data is missing.
        report = new Dictionary<string, object?>
        {
            ["schemaVersion"] = 1,
            ["reportId"] = Guid.NewGuid().ToString("D"),
            ["appVersion"] = BuildInfo.Version,
            ["platform"] = "macos",
            ["createdAt"] = DateTimeOffset.UtcNow.ToString("o"),
            ["consent"] = true,
            ["installOptions"] = new { cleanDataLocalTmp, skipBackup },
            ["selectedSteps"] = selected,
            ["vehicle"] = new { collectionError = "Collection did not start" },
        };
    }

    /// <summary>
    /// Adds the diagnostic at most once. A null result adds nothing and leaves a later call free to
    /// try again. Failures go only to the session log, never to the report's logger.
    /// </summary>
    internal void CaptureCarServiceDiagnostic(AdbTransport adb, Bundle bundle)
    {
        if (report.ContainsKey("diagnostics")) return;
        try
        {
            var value = adb.ReadCarServiceDiagnostic(bundle, SessionLog.DirectoryPath);
            if (value is not null)
            {
                report["diagnostics"] = new Dictionary<string, object?> { ["carService"] = value };
                log("Проверенная диагностика carService включена в согласованный отчёт.");
            }
        }
        catch (Exception e)
        {
            SessionLog.WriteDiagnostic("Диагностика carService не получена: " + e);
        }
    }

    /// <summary>
    /// Records each selected step: regional settings with the value for the chosen time zone, and
    /// other steps with manifest metadata, or nulls when the id is not in the manifest. It then
    /// pushes the reader file, checks its hash and runs the collector through app_process with the
    /// helper jar. Any failure replaces vehicle with the error message, while earlier entries such
    /// as selectedParameters stay. The finally block deletes the pushed file on a best-effort
    /// basis, and only once a remote path was set.
    /// </summary>
    public void Capture(AdbTransport adb, Bundle bundle)
    {
        string? remote = null;
        try
        {
            var selectedParameters = new List<object>();
            foreach (var id in selected)
            {
                var file = bundle.Manifest.files.Find(value => value.id == id);
                if (ComponentNames.IsRegionalSetting(id))
                {
                    selectedParameters.Add(new
                    {
                        id,
                        label = ComponentNames.Get(id),
                        value = RegionalSettings.InstallationValue(id, selectedTimeZone),
                    });
                    continue;
                }
                selectedParameters.Add(new
                {
                    id,
                    label = ComponentNames.Get(id),
                    version = file?.version,
                    displayVersion = file?.displayVersion,
                    sha256 = file?.sha256,
                    target = file?.target,
                });
            }
            report["selectedParameters"] = selectedParameters;
            report["device"] = adb.Identity;
            var reader = bundle.Get("telemetry-readers");
            remote = adb.Stage + "/telemetry-readers.json";
            adb.Push(bundle.FilePath(reader.file), remote);
            // A mismatch stops before the collector runs on an unverified file.
            if (adb.RemoteHash(remote) != reader.sha256) throw new IOException("Контрольная сумма снимка данных не совпала.");
            var json = adb.Shell("CLASSPATH=" + AdbTransport.ShellQuote(adb.Stage + "/WeltInstallerHelper.jar") +
                                 " app_process / WeltTelemetryCollector " + AdbTransport.ShellQuote(remote), 45000);
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 100 });
            // Cloned because the parsed document is disposed when this block ends.
            report["vehicle"] = document.RootElement.Clone();
            log("Снимок данных автомобиля подготовлен с согласия пользователя.");
        }
        catch (Exception e)
        {
            report["vehicle"] = new { collectionError = e.Message };
            log("Не удалось полностью прочитать данные автомобиля: " + e.Message);
        }
        finally
        {
            if (remote != null) try { adb.Shell("rm -f " + AdbTransport.ShellQuote(remote), 10000); } catch { }
        }
    }

    /// <summary>
    /// Takes at most the last 512 KiB. For a 600 KiB log, reading starts at 88 KiB, and the partial
    /// first line is dropped; that also discards any UTF-8 sequence split at the cut. Whole lines
    /// with a password, an Authorization header or a private-key marker are replaced, ignoring
    /// case. Replacement can change the byte count, so the text is cut from the end to 512 KiB
    /// again, skipping continuation bytes (10xxxxxx) so it starts on a character boundary.
    /// </summary>
    internal static string RedactedLogTail(string path, out long originalBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        originalBytes = stream.Length;
        const int maximum = 512 * 1024;
        long start = Math.Max(0, stream.Length - maximum);
        stream.Position = start;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var text = reader.ReadToEnd();
        if (start > 0)
        {
            var newline = text.IndexOf('\n');
            text = newline < 0 ? "" : text[(newline + 1)..];
        }
        text = Regex.Replace(text,
            @"(?im)^.*(?:PASSWORD=|Authorization:|BEGIN [A-Z ]*PRIVATE KEY).*$",
            "[секрет исключён]");
        var bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length > maximum)
        {
            var offset = bytes.Length - maximum;
            while (offset < bytes.Length && (bytes[offset] & 0xC0) == 0x80) offset++;
            text = Encoding.UTF8.GetString(bytes, offset, bytes.Length - offset);
        }
        return text;
    }

    /// <summary>
    /// Cuts by UTF-16 characters, not bytes; null or empty gives "".
    /// </summary>
    private static string Limited(string? value, int maximum) =>
        string.IsNullOrEmpty(value) ? "" : value.Length <= maximum ? value : value[..maximum];

    /// <summary>
    /// Flushes first so the tail holds the newest lines. If the JSON is over 4 MiB, the diagnostics
    /// are dropped once and it is serialized again; if it is still too big, the outer catch only
    /// logs, and nothing is saved or sent. The local copy is written before any upload. Errors
    /// never leave this method.
    /// </summary>
    public void Finish(string outcome, string? error, string? currentStep)
    {
        try
        {
            SessionLog.Flush();
            report["result"] = new { status = outcome, error = Limited(error, 16384), stage = Limited(currentStep, 1024) };
            report["logs"] = RedactedLogTail(SessionLog.FilePath!, out var logOriginalBytes);
            report["logOriginalBytes"] = logOriginalBytes;
            report["logsTruncated"] = logOriginalBytes > 512 * 1024;
            var data = JsonSerializer.SerializeToUtf8Bytes(report, Json);
            if (data.Length > 4 * 1024 * 1024 && report.Remove("diagnostics"))
            {
                log("Файл диагностики carService исключён из-за ограничения размера отчёта.");
                data = JsonSerializer.SerializeToUtf8Bytes(report, Json);
            }
            if (data.Length > 4 * 1024 * 1024) throw new IOException("Отчёт превышает допустимый размер.");
            var output = Path.Combine(SessionLog.DirectoryPath!, "telemetry-report.json");
            Bundle.WritePrivate(output, data);
            log("Согласованный отчёт сохранён: " + output);

            Exception? last = null;
            // Redirects are off, so any 3xx answer counts as a failed attempt rather than being
            // followed.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            // Two attempts at most, each limited to 10 seconds. The last error is logged only when
            // both fail.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    using var body = new ByteArrayContent(data);
                    body.Headers.ContentType = new("application/json") { CharSet = "utf-8" };
                    using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = body };
                    // Only headers are awaited here, so the body can be read below with a size
                    // cap.
                    using var response = http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token).GetAwaiter().GetResult();
                    if (response.StatusCode != System.Net.HttpStatusCode.OK &&
                        response.StatusCode != System.Net.HttpStatusCode.Created)
                        throw new IOException("Сервер отклонил отчёт: " + (int)response.StatusCode);
                    using var responseStream = response.Content.ReadAsStream();
                    using var responseBody = new MemoryStream();
                    byte[] block = new byte[1024]; int read;
                    while ((read = responseStream.ReadAsync(block, cancel.Token).GetAwaiter().GetResult()) > 0)
                    {
                        responseBody.Write(block, 0, read);
                        // The check runs after each block, so a body over 8192 bytes is rejected
                        // as soon as it exceeds the cap.
                        if (responseBody.Length > 8192) throw new IOException("Недопустимый ответ сервера.");
                    }
                    using var confirmation = JsonDocument.Parse(responseBody.ToArray());
                    // Success needs a JSON body whose id equals this reportId. A missing or
                    // non-string id throws, and that failed attempt leads to a retry.
                    if (!confirmation.RootElement.TryGetProperty("id", out var confirmed) ||
                        confirmed.GetString() != report["reportId"] as string)
                        throw new IOException("Нет подтверждения именно этого отчёта.");
                    // Written only after the server confirms, so this file exists only for a
                    // report the server acknowledged.
                    Bundle.WritePrivate(Path.Combine(SessionLog.DirectoryPath!, "telemetry-sent.txt"),
                        Encoding.UTF8.GetBytes((string)report["reportId"]!));
                    log("Отчёт и журнал отправлены. Номер отчёта: " + report["reportId"]);
                    return;
                }
                catch (Exception e) { last = e; }
            }
            log("Отправка отчёта не удалась. Локальная копия сохранена. " + last?.Message);
        }
        catch (Exception e)
        {
            log("Не удалось подготовить отчёт. Установка обработана независимо: " + e.Message);
        }
    }
}
