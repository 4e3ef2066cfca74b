/*
 * Drives an Android head unit over ADB from Windows through a private ADB server on a free
 * loopback port: every command runs the bundled adb.exe with -P, and once Connect has set Serial,
 * with -s as well. Shell appends an exit-code marker so that output cut short by ADB is detected,
 * and Push and Pull move files through AdbSyncTransfer with SHA-256 checks and up to three
 * attempts, reconnecting and re-checking identity between attempts. Staging creates an owned
 * directory under /data/local/tmp and uploads the helper jar first, because later remote hashes
 * are computed by it; scripts and selected payloads follow, with their hashes recorded so
 * EarlyStageCleanup can remove exactly those files. Backup and reboot flows poll background jobs
 * while pinning serial, fingerprint, model and boot_id. They set InterruptedContext whenever an
 * outcome cannot be confirmed, and that flag later stops cleanup and diagnostics.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace WeltInstaller;

/// <summary>
/// Holds the state of one connection and one stage: Serial stays null until Connect succeeds, Stage
/// is set by StartOwnedStage, and the boolean flags below decide which cleanup and diagnostic paths
/// are still allowed.
/// </summary>
public sealed class AdbTransport : IDisposable
{
    /// <summary>
    /// Full path of the bundled adb.exe; every Run and the console path start this executable.
    /// </summary>
    readonly string executable;
    /// <summary>
    /// User-visible log; it receives step output and short summaries.
    /// </summary>
    readonly Action<string> log;
    /// <summary>
    /// Receives context plus the full exception text through WriteDiagnostic; any exception it
    /// throws is swallowed there. The public constructor passes the same logger as both log and
    /// diagnostic.
    /// </summary>
    readonly Action<string> diagnostic;
    /// <summary>
    /// Port chosen in the constructor. It is passed as -P to every adb invocation, and
    /// AdbSyncTransfer connects to the same port, so both talk to this instance's own server.
    /// </summary>
    readonly int serverPort;
    /// <summary>
    /// Stays false until Stage/WeltInstallerHelper.jar has been pushed and verified by pulling it
    /// back to the host. While it is false, Push accepts only that one file; once it is true, Push
    /// verifies uploads with RemoteHash, which runs that helper.
    /// </summary>
    bool trustedHelper;
    /// <summary>
    /// True from the moment the stage directory and its owner file have been created until a
    /// cleanup path removes them; the removal methods do nothing while it is false.
    /// </summary>
    bool stageOwned;
    /// <summary>
    /// Records which staging flow created the stage. RemoveOwnedExperimentalStage acts only when it
    /// is true, and CleanupBeforeBackup only when it is false.
    /// </summary>
    bool experimentalStage;
    /// <summary>
    /// Random token that forms the end of the Stage path and is written into .client-owner. Every
    /// removal command compares the file's content with it before deleting anything.
    /// </summary>
    string? stageOwner;
    /// <summary>
    /// Total number of attempts for Push and Pull, the first attempt included; it also appears as
    /// the denominator in the progress text, as in "попытка 2/3".
    /// </summary>
    const int TransferAttempts = 3;
    /// <summary>
    /// The "ip:5555" target passed with -s. Connect clears it first and restores null on any
    /// failure, so a non-null value means the last connect reached the "device" state.
    /// </summary>
    public string? Serial { get; private set; }
    public string? Stage { get; private set; }
    /// <summary>
    /// Serial, fingerprint and model read during Connect; VerifyIdentity, the backup checks and the
    /// reboot checks compare fresh reads against these values.
    /// </summary>
    public DeviceIdentity? Identity { get; private set; }
    /// <summary>
    /// Set once the helper and the bootstrap scripts are uploaded and verified; the backup,
    /// postboot, diagnostic and early-cleanup paths refuse to run without it.
    /// </summary>
    public bool BootstrapReady { get; private set; }
    /// <summary>
    /// Becomes true when durable backup polling starts and false only when the job reports DONE 0
    /// or FAILED. Any other exit leaves it true, and that keeps CleanupBeforeBackup from removing
    /// the stage.
    /// </summary>
    public bool BackupJobActive { get; private set; }
    /// <summary>
    /// Sticky flag: this class sets it in many failure paths and never clears it, so cleanup and
    /// diagnostics stay blocked for the rest of the session.
    /// </summary>
    public bool InterruptedContext { get; private set; }
    /// <summary>
    /// Set by Step("backup") before the job is even started; CleanupBeforeBackup refuses to run
    /// afterwards, even if the backup failed.
    /// </summary>
    public bool BackupStarted { get; private set; }
    /// <summary>
    /// Optional short status callback for the UI; every use first checks it for null.
    /// </summary>
    public Action<string>? Activity { get; set; }

    /// <summary>
    /// Convenience constructor that sends diagnostics to the same logger as ordinary messages.
    /// </summary>
    public AdbTransport(Bundle bundle, Action<string> logger)
        : this(bundle, logger, logger)
    {
    }

    /// <summary>
    /// Stage-relative paths with forward slashes, mapped to the SHA-256 of the local source file.
    /// Early cleanup requires each of them to be present on the unit with that hash. The map holds
    /// the helper jar and the bootstrap entries, and it is cleared whenever a new stage starts.
    /// </summary>
    readonly Dictionary<string, string> earlyRequired =
        new(StringComparer.Ordinal);
    /// <summary>
    /// The same kind of map for files that may be missing on the unit, namely
    /// telemetry-readers.json and payload entries; early cleanup accepts either absence or a
    /// matching hash for them.
    /// </summary>
    readonly Dictionary<string, string> earlyOptional =
        new(StringComparer.Ordinal);

    internal AdbTransport(Bundle bundle, Action<string> logger,
            Action<string> diagnostics)
    {
        // The adb executable must be part of the bundle; a missing file stops construction before
        // any server is started.
        executable = bundle.FilePath("adb.exe");
        if (!File.Exists(executable))
            throw new FileNotFoundException(
                "В ресурсах нет ADB для Windows.", executable);
        log = logger;
        diagnostic = diagnostics;
        // Отдельный локальный сервер ADB не трогает системный
        // 127.0.0.1:5037, от которого могут зависеть другие программы.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        serverPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
    }

    public static string ValidateIp(string value)
    {
        // The trimmed input is split on dots; each part must be non-empty, at most three
        // characters long and made only of ASCII digits, so signs, spaces and hex forms are
        // rejected before parsing.
        var parts = value.Trim().Split('.');
        // int.TryParse принимает формат «+5». Для IP такой вариант пришлось
        // бы запрещать отдельно, поэтому используется разбор самого адреса.
        if (parts.Length != 4 || parts.Any(p => p.Length is 0 or > 3 ||
            p.Any(c => c is < '0' or > '9')))
            throw new ArgumentException(
                "Укажите IPv4 адрес ГУ, например 192.168.1.10.");
        if (!IPAddress.TryParse(value.Trim(), out var address) ||
            address.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException(
                "Укажите IPv4 адрес ГУ, например 192.168.1.10.");
        // Rejects a first byte of 0, the 127 loopback range and anything from 224 upward, as well
        // as the all-ones address.
        var bytes = address.GetAddressBytes();
        if (bytes[0] == 0 || bytes[0] == 127 || bytes[0] >= 224 ||
            bytes.All(static b => b == 255))
            throw new ArgumentException(
                "Это не адрес доступной по сети ГУ.");
        return address.ToString();
    }

    /// <summary>
    /// Quotes one argument according to the Windows command-line parsing rules. Backslashes are
    /// counted and written out only once the next character is known: before a quote they are
    /// doubled plus one escape, before any other character they stay as they are. Example: a\"b
    /// becomes "a\\\"b", and dir\ becomes "dir\\".
    /// </summary>
    public static string Arg(string value)
    {
        var result = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in value)
        {
            if (c == '\\') { slashes++; continue; }
            if (c == '"')
            {
                // Before a literal quote, n pending backslashes become 2n+1: the 2n yield n real
                // backslashes and the extra one escapes the quote.
                result.Append('\\', slashes * 2 + 1).Append('"');
            }
            else result.Append('\\', slashes).Append(c);
            // The pending count is reset after every character that is not a backslash, so only a
            // run right before a quote or the end gets doubled.
            slashes = 0;
        }
        // Trailing backslashes are doubled because the closing quote follows them; without this,
        // the last one would escape that quote.
        return result.Append('\\', slashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// POSIX single-quoting: each embedded ' becomes '"'"', which closes the quote, adds a
    /// double-quoted apostrophe and reopens. Example: it's becomes 'it'"'"'s', and an empty value
    /// becomes ''.
    /// </summary>
    public static string ShellQuote(string value) =>
        "'" + value.Replace("'", "'\"'\"'") + "'";

    /// <summary>
    /// Public form of Run, without streaming of standard output lines.
    /// </summary>
    public string Run(string[] args, int timeout) => Run(args, timeout, null);

    /// <summary>
    /// Starts adb.exe with -P and the private port in front of the given arguments, each quoted by
    /// Arg, and collects stdout and stderr asynchronously. A non-zero adb exit code throws an
    /// IOException starting with "ADB: ", except when stdout ends with the __WELT_RC__ marker. In
    /// that case the exit code is the remote command's own, passed through by adb shell, and Shell
    /// judges it.
    /// </summary>
    string Run(string[] args, int timeout, Action<string>? stdoutLine)
    {
        var fixedArgs = new List<string> { "-P", serverPort.ToString() };
        fixedArgs.AddRange(args);
        var startInfo = new ProcessStartInfo(executable,
            string.Join(" ", fixedArgs.Select(Arg))) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        var output = new StringBuilder();
        var errors = new StringBuilder();
        using var process = new Process { StartInfo = startInfo };
        // Output events arrive on thread-pool threads; a null Data marks the end of the stream and
        // is ignored.
        process.OutputDataReceived += (_, eventArgs) => {
            if (eventArgs.Data == null) return;
            // The lock serialises appends and also makes the timeout path, which nulls stdoutLine
            // under the same lock, take effect before any further callback.
            lock (output) {
                output.AppendLine(eventArgs.Data);
                if (stdoutLine != null) {
                    // Отказ потокового потребителя не должен останавливать
                    // чтение остатка ADB-ответа.
                    try { stdoutLine(eventArgs.Data); }
                    catch (Exception) { stdoutLine = null; }
                }
            }
        };
        process.ErrorDataReceived += (_, eventArgs) => {
            if (eventArgs.Data != null) lock (errors) errors.AppendLine(eventArgs.Data);
        };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // On timeout, streaming stops first and the local adb client is killed. The remote command
        // may keep running, which is what the exception text warns about.
        if (!process.WaitForExit(timeout))
        {
            lock (output) stdoutLine = null;
            try { process.Kill(); } catch { }
            throw new TimeoutException(
                "ADB не ответил вовремя. Системный шаг мог продолжиться на ГУ;" +
                " проверьте журнал и резервную копию перед повтором.");
        }
        // The wait without arguments also waits for the redirected streams to drain, so the output
        // and error builders are complete before they are read.
        process.WaitForExit();
        string text = output.ToString();
        string stderr = errors.ToString();
        // The marker must be the last line of stdout; only then is a non-zero adb exit code
        // accepted, as the remote command's code.
        if (process.ExitCode != 0 && !Regex.IsMatch(text,
                @"(?:^|\r?\n)__WELT_RC__=\d+\s*$"))
            throw new IOException("ADB: " + text + stderr);
        // Standard error is logged even on success, as long as it is not blank.
        if (!string.IsNullOrWhiteSpace(stderr)) log?.Invoke(stderr.Trim());
        // When stderr reports WELT_PROCESS_INTERRUPTED and the marker is present, stderr is
        // prepended to the text. The marker stays at the end, and Shell's interruption check then
        // sees that text in the body.
        if (stderr.Contains("WELT_PROCESS_INTERRUPTED") && Regex.IsMatch(text,
                @"(?:^|\r?\n)__WELT_RC__=\d+\s*$")) {
            text = stderr.Trim() + "\n" + text;
        }
        // Output is trimmed, so the marker line is the very last thing in the string Shell
        // receives.
        return text.Trim();
    }

    /// <summary>
    /// Public form of Device, without streaming.
    /// </summary>
    public string Device(string[] args, int timeout)
        => Device(args, timeout, null);

    /// <summary>
    /// Requires Serial and adds -s Serial, so each device command goes to the selected unit even if
    /// the private server knows other devices.
    /// </summary>
    string Device(string[] args, int timeout, Action<string>? stdoutLine)
    {
        if (Serial == null) throw new InvalidOperationException(
            "Сначала подключитесь к выбранной ГУ.");
        var fixedArgs = new List<string> { "-s", Serial };
        fixedArgs.AddRange(args);
        return Run(fixedArgs.ToArray(), timeout, stdoutLine);
    }

    public string Shell(string command, int timeout)
        => Shell(command, timeout, null);

    /// <summary>
    /// Runs a command through adb shell and returns its output without the marker. It throws an
    /// IOException when the marker is missing, the code is malformed or the code is non-zero, and a
    /// ProcessInterruptedException when ProcessFailure.Interrupted classifies the result as
    /// interrupted.
    /// </summary>
    public string Shell(string command, int timeout, Action<string>? stdoutLine)
    {
        // Под command на ГУ находится штатный /bin/sh. Завершающий маркер
        // отличает конец вывода от обрыва ADB. `exit` сохраняет код команды,
        // чтобы && и || в составном shell-выражении работали как обычные
        // shell-операторы; это не Windows cmd-конвейер.
        string output = Device(new[] {
            "shell", command + "; _welt_rc=$?; printf '\\n__WELT_RC__=%s\\n' \"$_welt_rc\"; exit \"$_welt_rc\""
        }, timeout, stdoutLine);
        // No Multiline option is used, so $ matches only at the end of the whole output: the
        // marker must come last. Example: "foo\n__WELT_RC__=0" matches with code 0.
        Match marker = Regex.Match(output, @"(?:^|\r?\n)__WELT_RC__=(\d+)\s*$");
        // Without a marker, the command's end was never seen, for instance because ADB dropped
        // mid-output; the output goes to the log at most about 32K characters long.
        if (!marker.Success)
        {
            LogFailedShell("ADB shell: код завершения не подтверждён", output);
            throw new IOException(
                "Нет подтверждения завершения команды на ГУ.\r\n" +
                DiagnosticText(output));
        }
        // The body is everything before the marker, trimmed. In the example above it is "foo".
        string body = output[..marker.Index].Trim();
        // A code that fails to parse as int, such as an overlong digit run, or that lies outside
        // 0..255 is treated as unconfirmed, not as success.
        if (!int.TryParse(marker.Groups[1].Value, out int rc) || rc is < 0 or > 255)
        {
            LogFailedShell("ADB shell: некорректный код завершения", output);
            throw new IOException("Нет подтверждения завершения команды на ГУ: " +
                "некорректный код завершения.");
        }
        // Interruption is checked before the ordinary non-zero test, so an interrupted process
        // reaches callers as ProcessInterruptedException carrying the code and body.
        if (ProcessFailure.Interrupted(rc, body))
        {
            LogFailedShell(
                "WELT_PROCESS_INTERRUPTED shell_exit=" + rc,
                body);
            throw new ProcessInterruptedException(
                "ADB shell", rc, body, false);
        }
        // The code is compared as text with "0"; any other value throws an IOException carrying
        // the body.
        if (marker.Groups[1].Value != "0")
            throw new IOException("Шаг на ГУ завершился ошибкой " +
                marker.Groups[1].Value + ".\r\n" + body);
        return body;
    }

    /// <summary>
    /// Returns outputs up to 32768 characters unchanged, and null as an empty string. Longer text
    /// keeps the first 4096 and the last 28672 characters around a note. Example: a
    /// 100000-character output is logged as characters 0–4095 and 71328–99999.
    /// </summary>
    static string DiagnosticText(string? value)
    {
        if (value == null || value.Length <= 32768) return value ?? "";
        // Начало и конец сохраняются; середина повторяющегося stdout не
        // раздувает журнал бесполезным содержимым.
        return value[..4096] + "\n[середина длинного ответа пропущена]\n" +
            value[^28672..];
    }

    /// <summary>
    /// Writes the header and the shortened output as one log entry.
    /// </summary>
    void LogFailedShell(string header, string? output)
    {
        if (log != null) log(header + "\n" + DiagnosticText(output));
    }

    /// <summary>
    /// Clears Serial and Identity first, so a failed attempt leaves no stale target behind. It then
    /// connects to ip:5555, requires get-state "device", reads model, version, SDK, fingerprint and
    /// id, and records the identity. Any exception resets Serial to null before it is rethrown.
    /// </summary>
    public string Connect(string ip)
    {
        Serial = null; Identity = null;
        string target = ValidateIp(ip) + ":5555";
        try
        {
            // The connect output is logged as is; adb can print a failure here with exit code 0,
            // and the get-state check below is what catches that.
            log(Run(new[] { "connect", target }, 15000));
            // Serial is set before get-state because Device refuses to run without it.
            Serial = target;
            // A state such as "unauthorized" or "offline" means the unit has not accepted this
            // host yet.
            if (Device(new[] { "get-state" }, 10000).Trim() != "device")
                throw new IOException(
                    "ГУ не авторизовала ADB. Разрешите подключение на экране ГУ и повторите.");
            string props = Shell(
                "getprop ro.product.model; getprop ro.build.version.release; " +
                "getprop ro.build.version.sdk; getprop ro.build.fingerprint; id",
                15000);
            // Identity is assigned only after every read has succeeded, so a failure leaves it
            // null.
            Identity = ReadIdentity();
            return props + "\r\nСерийный номер: " + Identity.serial;
        }
        catch
        {
            Serial = null;
            throw;
        }
    }

    /// <summary>
    /// Reads the serial, fingerprint and model with one shell call each. The timeout function is
    /// evaluated separately for every call, so callers with a shared budget (diagnostics, postboot)
    /// spend it down call by call; the default is 10 s per call.
    /// </summary>
    DeviceIdentity ReadIdentity(Func<int>? timeout = null)
    {
        timeout ??= () => 10000;
        string serial = Shell("getprop ro.serialno", timeout()).Trim();
        // An empty serial, "unknown" or the fixed value 0123456789ABCDEF is replaced by the secure
        // android_id. CleanDataLocalTmp and CaptureCrashLog repeat this same rule in their shell
        // preambles.
        if (serial.Length == 0 || serial is "unknown" or "0123456789ABCDEF")
            serial = Shell("settings get secure android_id", timeout()).Trim();
        return new DeviceIdentity {
            serial = serial,
            fingerprint = Shell("getprop ro.build.fingerprint", timeout()).Trim(),
            model = Shell("getprop ro.product.model", timeout()).Trim()
        };
    }

    /// <summary>
    /// Requires a complete stored identity, reads the current one and compares them with SameAs; it
    /// throws if no identity is stored or if the unit answering at Serial is a different one.
    /// </summary>
    public void VerifyIdentity()
    {
        if (Identity == null)
            throw new IOException("Не проверен идентификатор выбранной ГУ.");
        Identity.RequireComplete();
        var current = ReadIdentity();
        if (!Identity.SameAs(current))
            throw new IOException(
                "По выбранному IP ответила другая ГУ. Серийный номер, модель или прошивка изменились. Подключитесь и выберите устройство заново.");
        log("Идентификатор ГУ подтвержден: " + Identity.serial + " / " + Identity.model);
    }

    /// <summary>
    /// Returns at once when the shell already runs as uid 0. Otherwise it sends adb root, which
    /// restarts adbd on the unit and drops the connection, so it reconnects and re-checks every 1.5
    /// s for about 30 s, ignoring errors while adbd comes back.
    /// </summary>
    public void EnsureRoot()
    {
        if (Shell("id -u", 10000).Trim() == "0") return;
        log("Включение штатного ADB root для системных операций…");
        log(Device(new[] { "root" }, 15000));
        var start = DateTime.UtcNow;
        while (DateTime.UtcNow - start < TimeSpan.FromSeconds(30))
        {
            Thread.Sleep(1500);
            try
            {
                // Serial is only read here and is assumed to be set by an earlier Connect.
                Run(new[] { "connect", Serial! }, 6000);
                if (Shell("id -u", 6000).Trim() == "0") return;
            }
            catch { }
        }
        throw new IOException("Прошивка не предоставила UID 0 через штатный adb root. Установка остановлена.");
    }

    /// <summary>
    /// Validates the command, then runs it through RootConsoleProcess rather than Run, but against
    /// the same private server and serial. A fresh nonce is given both to the remote script and to
    /// the process runner on each call.
    /// </summary>
    public RootConsoleResult ExecuteConsole(string command)
    {
        if (Serial == null || Identity == null)
            throw new IOException("Сначала подключитесь к ГУ.");
        RootConsole.ValidateCommand(command);
        string nonce = Guid.NewGuid().ToString("N");
        return RootConsoleProcess.Run(executable, new[] {
            "-P", serverPort.ToString(), "-s", Serial, "shell",
            RootConsole.RemoteScript(command, nonce)
        }, nonce);
    }

    /// <summary>
    /// Re-establishes the existing target for a restore: connect, "device" state, the same
    /// identity, then root; each step throws on failure, so the restore does not proceed on another
    /// unit.
    /// </summary>
    public void PrepareRecovery()
    {
        if (Serial == null)
            throw new IOException("Не сохранен адрес выбранной ГУ для восстановления.");
        log("Проверка ADB перед возвратом оригинала: " + Serial);
        Run(new[] { "connect", Serial }, 12000);
        if (Device(new[] { "get-state" }, 8000).Trim() != "device")
            throw new IOException("Выбранная ГУ недоступна через ADB для восстановления.");
        VerifyIdentity();
        EnsureRoot();
    }

    /// <summary>
    /// Returns a progress callback with its own stopwatch. The UI receives at most one update per
    /// second plus the final one, and the log one entry every 10 s plus the final one. The starting
    /// values -1000 and -10000 let the first call through both limits. Example: 5 MiB after 2 s
    /// shows 2560 KB/s.
    /// </summary>
    Action<long, long> TransferProgress(string title, int attempt)
    {
        var sw = Stopwatch.StartNew();
        long lastUpdate = -1000, lastLog = -10000;
        return (bytes, total) => {
            long now = sw.ElapsedMilliseconds;
            // Intermediate updates within one second of the last are dropped; the call with bytes
            // equal to total always passes, so 100 % is always shown.
            if (now - lastUpdate < 1000 && bytes != total) return;
            lastUpdate = now;
            // The rate is KiB per second over the whole attempt; the 0.001 s floor avoids dividing
            // by zero on the first call.
            double rate = bytes / 1024d / Math.Max(0.001, sw.Elapsed.TotalSeconds);
            string text = string.Format(
                "{0} · {1:0.0} / {2:0.0} МБ · {3:0} КБ/с · попытка {4}/{5}",
                title, bytes / 1048576d, total / 1048576d, rate, attempt, TransferAttempts);
            if (Activity != null) Activity(text);
            if (now - lastLog >= 10000 || bytes == total)
            {
                log(text);
                lastLog = now;
            }
        };
    }

    /// <summary>
    /// Retries only I/O, socket and timeout failures. AdbTransferRejectedException is an
    /// IOException too, so it is checked first: the unit's explicit FAIL answer is not retried.
    /// </summary>
    static bool RetryableTransfer(Exception error)
    {
        if (error is AdbTransferRejectedException) return false;
        return error is IOException or SocketException or TimeoutException;
    }

    /// <summary>
    /// Reconnects Serial, requires "device", re-checks the identity and requires uid 0. It does not
    /// call EnsureRoot, so a unit that lost root meanwhile makes the transfer fail.
    /// </summary>
    void ReconnectTransfer()
    {
        log("Повторное подключение перед передачей файла…");
        log(Run(new[] { "connect", Serial! }, 15000));
        if (Device(new[] { "get-state" }, 10000).Trim() != "device")
            throw new IOException("ГУ недоступна для повторной передачи.");
        VerifyIdentity();
        if (Shell("id -u", 15000).Trim() != "0")
            throw new IOException("После обрыва изменились права доступа. Подключитесь к ГУ заново.");
    }

    /// <summary>
    /// Passes the context plus the exception's full text to the diagnostic sink; an exception from
    /// the sink is swallowed so that it cannot replace the failure being reported.
    /// </summary>
    void WriteDiagnostic(string context, Exception? error)
    {
        try { diagnostic(context + error); } catch { }
    }

    // Вторичные ошибки очистки не маскируют основной результат.
    void RecordSecondaryFailure(string context, Exception error)
    {
        // Both sinks are written: the diagnostic sink gets the full exception and the log a short
        // summary.
        WriteDiagnostic(context, error);
        try { log(context + ProcessFailure.Summary(error)); } catch { }
    }

    /// <summary>
    /// Records the transfer failure, then tries ReconnectTransfer. If reconnecting also fails, it
    /// sets InterruptedContext and throws an IOException carrying both errors. That exception
    /// leaves the transfer's catch block, so the retry loop ends there.
    /// </summary>
    void ReconnectTransferAfterFailure(string operation, Exception transferFailure)
    {
        WriteDiagnostic(operation + ": ", transferFailure);
        try { ReconnectTransfer(); }
        catch (Exception reconnect)
        {
            InterruptedContext = true;
            throw new IOException(operation + ": " +
                ProcessFailure.Summary(transferFailure) +
                ". Не удалось восстановить ADB: " +
                ProcessFailure.Summary(reconnect),
                new AggregateException(transferFailure, reconnect));
        }
    }

    /// <summary>
    /// Deletes a host-side temporary file; null is ignored. A failed delete is only recorded as a
    /// secondary failure, so it never masks the transfer's own result.
    /// </summary>
    internal void RemoveLocalTransferPart(string? path)
    {
        if (path == null) return;
        try { File.Delete(path); }
        catch (Exception error)
        {
            RecordSecondaryFailure(
                "Локальный временный файл пока сохранён: " + path + ". ", error);
        }
    }

    /// <summary>
    /// Removes a partial file on the unit with rm -f; a failure is only recorded, and the caller's
    /// exception or success stands.
    /// </summary>
    void RemoveTransferPart(string remote)
    {
        try
        { Shell("rm -f " + ShellQuote(remote), 15000); }
        catch (Exception error)
        {
            RecordSecondaryFailure(
                "Временный файл пока остался на ГУ: " + remote + ". ", error);
        }
    }

    /// <summary>
    /// Uploads to a fresh .part file in the stage, verifies its hash, then moves it over the target
    /// with mv -f, so the target path gets only verified content. Up to three attempts, each with a
    /// new part name and a reconnect in between.
    /// </summary>
    public void Push(string local, string remote)
    {
        // The target must lie inside the current Stage, match the stage path pattern and contain
        // no "/../" segment; anything else is refused before any bytes are sent.
        if (Stage == null || !remote.StartsWith(Stage + "/", StringComparison.Ordinal) ||
            !Regex.IsMatch(remote, @"^/data/local/tmp/welt-installer-[A-Za-z0-9-]+/[A-Za-z0-9_./-]+$") ||
            remote.Contains("/../"))
            throw new ArgumentException("Передача разрешена только в каталог текущей установки.");
        // Until the helper jar is verified, it is the only file that may be pushed, because every
        // later verification runs that helper.
        if (!trustedHelper && remote != Stage + "/WeltInstallerHelper.jar")
            throw new InvalidOperationException(
                "Сначала нужно проверить служебный файл передачи.");
        // Size and expected hash are computed once from the host file and reused for all attempts.
        long size = new FileInfo(local).Length;
        string expected = Bundle.HashFile(local);
        for (int attempt = 1; attempt <= TransferAttempts; attempt++)
        {
            // Each attempt uses a new random part name, so a leftover from a failed attempt is
            // never reused or checked.
            string partial = remote + ".part-" + Guid.NewGuid().ToString("N");
            string? readback = null;
            // replaced is true once mv has succeeded, and ownedPartial is true whenever the
            // finally block may delete the part on the unit. That deletion is skipped only while a
            // reconnect is failing.
            bool replaced = false, ownedPartial = true;
            try
            {
                // A new sync connection is made per attempt, and every socket read or write is
                // bounded at 180 s.
                var sync = new AdbSyncTransfer(serverPort, Serial!, 180000);
                sync.Push(local, partial, TransferProgress(
                    "Передача " + Path.GetFileName(local), attempt));
                if (Activity != null) Activity("Проверка целостности " +
                    Path.GetFileName(local));
                string actual;
                // Before the helper is verified, the part is pulled back next to the source file
                // and hashed on the host, because the helper that would otherwise hash it is the
                // very file being checked.
                if (!trustedHelper)
                {
                    readback = Path.Combine(Path.GetDirectoryName(local)!,
                        "helper-readback-" + Guid.NewGuid().ToString("N") + ".jar");
                    sync.Pull(partial, readback, size, null);
                    actual = Bundle.HashFile(readback);
                }
                else actual = RemoteHash(partial);
                // Hex case is ignored, since the helper's output and Bundle.HashFile may differ in
                // case.
                if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                    throw new IOException(
                        "Контрольная сумма переданного файла не совпала: " + Path.GetFileName(local));
                // The rename happens only after the hashes match; a failed mv raises an
                // IOException and falls into the retry path.
                Shell("mv -f " + ShellQuote(partial) + " " + ShellQuote(remote), 30000);
                replaced = true;
                // Only a verified helper jar at exactly this path sets trustedHelper.
                if (remote == Stage + "/WeltInstallerHelper.jar")
                    trustedHelper = true;
                log("Передача проверена: " + Path.GetFileName(local) + ", " +
                    size + " байт.");
                break;
            }
            catch (Exception error)
            {
                // Non-retryable errors and any failure on the last attempt end the loop, wrapped
                // with the file's name.
                if (!RetryableTransfer(error) || attempt == TransferAttempts)
                    throw new IOException("Не удалось передать " +
                        Path.GetFileName(local) + ". " + error.Message, error);
                log("Передача файла оборвалась: " + ProcessFailure.Summary(error) +
                    ". Будет повторён только этот файл.");
                // ownedPartial goes false for the duration of the reconnect. If the reconnect
                // throws, the finally block does not run rm against a unit that was not
                // re-confirmed.
                ownedPartial = false;
                ReconnectTransferAfterFailure("Передача " +
                    Path.GetFileName(local), error);
                // After a successful reconnect, the finally block again removes this attempt's
                // part before the next attempt starts.
                ownedPartial = true;
                // Увеличивающаяся пауза перед полной перезаписью дает ADB-серверу
                // время освободить предыдущий файловый процесс.
                Thread.Sleep(attempt * 1000);
            }
            finally
            {
                // The local readback copy is always deleted, on success and failure alike.
                RemoveLocalTransferPart(readback);
                if (!replaced && ownedPartial) RemoveTransferPart(partial);
            }
        }
    }

    /// <summary>
    /// Public form that asks the unit for the size itself, signalled by -1.
    /// </summary>
    public void Pull(string remote, string local, string? expectedHash = null)
        => Pull(remote, local, expectedHash, -1);

    /// <summary>
    /// Downloads into a local .part file, checks its hash, then replaces or creates the target. A
    /// given expectedHash must be 64 hex characters. Without one, the helper's hash of the remote
    /// file becomes the reference, so only the transfer itself is verified.
    /// </summary>
    internal void Pull(string remote, string local, string? expectedHash,
        long expectedBytes)
    {
        if (expectedHash != null && !Regex.IsMatch(expectedHash, @"^[a-fA-F0-9]{64}$"))
            throw new ArgumentException("Некорректная контрольная сумма скачиваемого файла.");
        long size = expectedBytes;
        for (int attempt = 1; attempt <= TransferAttempts; attempt++)
        {
            // The part name is random per attempt and sits next to the target, so File.Replace or
            // File.Move stays on the same volume.
            string partial = local + ".part-" + Guid.NewGuid().ToString("N");
            try
            {
                // Size and hash are fetched lazily and kept once known; if fetching fails, the
                // next attempt asks again.
                if (size < 0) size = RemoteSize(remote);
                if (expectedHash == null) expectedHash = RemoteHash(remote);
                var sync = new AdbSyncTransfer(serverPort, Serial!, 180000);
                // The declared size bounds the transfer: AdbSyncTransfer.Pull rejects extra bytes
                // and fails on a short file.
                sync.Pull(remote, partial, size, TransferProgress(
                    "Скачивание " + Path.GetFileName(local), attempt));
                if (Activity != null) Activity("Проверка скачанного файла");
                if (!string.Equals(Bundle.HashFile(partial), expectedHash,
                        StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Контрольная сумма скачанного файла не совпала.");
                // An existing target is swapped with File.Replace without a backup copy; otherwise
                // the part is moved into place. In both cases the part name disappears, and the
                // later delete finds nothing.
                if (File.Exists(local)) File.Replace(partial, local, null);
                else File.Move(partial, local);
                log("Скачанный файл проверен: " + Path.GetFileName(local) + ", " +
                    size + " байт.");
                break;
            }
            catch (Exception error)
            {
                // Same retry rule as Push: explicit rejections and the third failure are final.
                if (!RetryableTransfer(error) || attempt == TransferAttempts)
                    throw new IOException("Не удалось скачать " +
                        Path.GetFileName(local) + ". " + error.Message, error);
                log("Скачивание оборвалось: " + ProcessFailure.Summary(error) +
                    ". Повторная попытка.");
                ReconnectTransferAfterFailure("Скачивание " +
                    Path.GetFileName(local), error);
                // The pause grows with the attempt number: 1 s after the first failure, 2 s after
                // the second.
                Thread.Sleep(attempt * 1000);
            }
            finally { RemoveLocalTransferPart(partial); }
        }
    }

    /// <summary>
    /// Stages a full installation in this order: validate the selection, create the stage with the
    /// helper, upload and record the bootstrap entries, mark BootstrapReady, run the plan step,
    /// then upload each payload that the plan did not mark as already present. Each upload is
    /// recorded with its hash for early cleanup.
    /// </summary>
    public void StageBundle(Bundle bundle, string[] selected,
        Action? bootstrapPrepared = null, bool skipBackup = false)
    {
        string csv = SelectionCsv(selected);
        // The identity is refreshed for mic-gain because PayloadEntries picks the microphone file
        // from Identity's fingerprint and model.
        if (selected.Contains("mic-gain")) VerifyIdentity();
        StartOwnedStage(bundle, false);
        foreach (string entry in bundle.Entries.Where(IsBootstrapEntry))
        {
            UploadVerified(bundle, entry);
            // The bootstrap hashes go into the required map, so early cleanup proceeds only if
            // every one of these files is still unchanged.
            earlyRequired[entry.Replace('\\', '/')] =
                Bundle.HashFile(bundle.FilePath(entry));
        }
        // telemetry-readers.json is optional because the plan step may create or remove it.
        if (bundle.Entries.Contains("telemetry-readers.json"))
            earlyOptional["telemetry-readers.json"] =
                Bundle.HashFile(bundle.FilePath("telemetry-readers.json"));
        BootstrapReady = true;
        // The callback runs after BootstrapReady is set, so a failure handler invoked from here on
        // can rely on the scripts being present.
        bootstrapPrepared?.Invoke();
        if (Activity != null) Activity("Проверка свободного места и установленных версий");
        // Without a backup the plan step must also print exactly one "WELT_OK
        // plan-space-no-backup" line; the ordinary plan step is not checked for a marker.
        string planStep = skipBackup ? "plan-space-no-backup" : "plan-space";
        string plan = Step(planStep, csv);
        if (skipBackup) RequireStepMarker(plan, planStep);
        // Component ids from lines such as "WELT_NO_UPLOAD=abc" are collected into an ordinal set
        // and skipped when payloads are chosen.
        var noUpload = new HashSet<string>(
            Regex.Matches(plan, @"(?m)^WELT_NO_UPLOAD=([a-z0-9-]+)\s*$")
            .Cast<Match>().Select(m => m.Groups[1].Value), StringComparer.Ordinal);
        foreach (var id in noUpload) log("Повторная передача не требуется: " +
            ComponentNames.Get(id));
        foreach (string entry in PayloadEntries(bundle, selected, noUpload, Identity))
        {
            // An APK copied from USB on the unit still gets its bundle hash recorded, because the
            // copy script checked the same manifest hash.
            if (!TryCopyUsbApk(bundle, entry)) UploadVerified(bundle, entry);
            earlyOptional[entry.Replace('\\', '/')] =
                Bundle.HashFile(bundle.FilePath(entry));
        }
        log("Выбранные ресурсы переданы и проверены по SHA-256. Невыбранные APK не загружались.");
    }

    /// <summary>
    /// Requires exactly one line equal to "WELT_OK " plus the step name, after removing a trailing
    /// CR. Null output counts as empty, and both a missing and a repeated marker fail.
    /// </summary>
    internal static void RequireStepMarker(string? output, string step)
    {
        int count = (output ?? "").Split('\n').Count(line =>
            line.TrimEnd('\r') == "WELT_OK " + step);
        if (count != 1)
            throw new IOException(
                "Не подтверждён результат операции «" + ComponentNames.Get(step) + "».");
    }

    /// <summary>
    /// Runs the bundled clean-tmp script as root after a host-side identity check. On the unit a
    /// preamble recomputes the serial with ReadIdentity's fallback rule and checks serial,
    /// fingerprint, model and uid 0 before anything runs. Any failure, the identity mismatch
    /// included, sets InterruptedContext and becomes a ProcessInterruptedException.
    /// </summary>
    internal void CleanDataLocalTmp(Bundle bundle)
    {
        VerifyIdentity();
        // The script is read as strict UTF-8, so invalid bytes throw here; this and the size and
        // NUL checks below happen before the try block and surface unchanged.
        string script = File.ReadAllText(
            bundle.FilePath("scripts/clean-tmp.sh"), new UTF8Encoding(false, true));
        if (string.IsNullOrWhiteSpace(script) || script.Length > 12000 ||
            script.IndexOf('\0') >= 0)
            throw new IOException("Встроенный сценарий очистки повреждён.");
        // The preamble ends with "|| exit 1", and the whole command runs in a parenthesised
        // subshell. A mismatch therefore exits that subshell with code 1 before the cleanup script
        // is reached.
        string preamble =
            "_welt_unit=$(getprop ro.serialno); " +
            "case \"$_welt_unit\" in ''|unknown|0123456789ABCDEF) _welt_unit=$(settings get secure android_id);; esac; " +
            "[ \"$_welt_unit\" = " + ShellQuote(Identity!.serial) + " ] && " +
            "[ \"$(getprop ro.build.fingerprint)\" = " + ShellQuote(Identity.fingerprint) + " ] && " +
            "[ \"$(getprop ro.product.model)\" = " + ShellQuote(Identity.model) + " ] && " +
            "[ \"$(id -u)\" = 0 ] || exit 1;\n";
        try
        {
            // CRLF is turned into LF for the unit's shell. The script runs via sh -c with "sh" as
            // $0 and the serial and fingerprint as $1 and $2.
            string cleanup = "sh -c " + ShellQuote(script.Replace("\r\n", "\n")) +
                " sh " + ShellQuote(Identity.serial) + " " +
                ShellQuote(Identity.fingerprint);
            string raw = Shell("(\n" + preamble + cleanup + "\n)", 120000);
            if (!string.IsNullOrEmpty(raw)) log(raw);
            // Success also requires exactly one "WELT_OK clean-tmp" line in the output.
            RequireStepMarker(raw, "clean-tmp");
        }
        catch (Exception error)
        {
            InterruptedContext = true;
            throw new ProcessInterruptedException(
                "Очистка /data/local/tmp", -1, "", true, error);
        }
    }

    /// <summary>
    /// Returns null without touching the unit when bootstrap is missing or the session is
    /// interrupted. Otherwise it shares a 20 s budget, at most 6 s per call, between the boot_id
    /// read, a second transport on its own private server, and the file check done through that
    /// second transport.
    /// </summary>
    internal Dictionary<string, object?>? ReadCarServiceDiagnostic(Bundle bundle,
        string localDirectory)
    {
        if (!BootstrapReady || InterruptedContext) return null;
        var timer = Stopwatch.StartNew();
        // The budget function throws TimeoutException once 20 s have passed. Example: after 15.5 s
        // it returns 4500, and early on it caps at 6000.
        Func<int> left = () => {
            var remaining = 20000 - timer.ElapsedMilliseconds;
            if (remaining <= 0)
                throw new TimeoutException("Истекло время диагностики carService.");
            return (int)Math.Min(remaining, 6000);
        };
        string boot = Shell("cat /proc/sys/kernel/random/boot_id", left()).Trim();
        // The boot_id must be 36 hex-or-dash characters; it pins the current boot for every later
        // check.
        if (!Regex.IsMatch(boot, @"\A[a-fA-F0-9-]{36}\z"))
            throw new IOException("Не подтверждена текущая загрузка ГУ для диагностики carService.");
        // The second transport starts its own adb server on another port. Disposing it at the end
        // kills only that server and leaves this instance's server running.
        using var diagnostic = new AdbTransport(bundle, log, this.diagnostic);
        diagnostic.Serial = Serial;
        diagnostic.Identity = Identity;
        diagnostic.Stage = Stage;
        diagnostic.Run(new[] { "connect", diagnostic.Serial! }, left());
        if (diagnostic.Device(new[] { "get-state" }, left()).Trim() != "device")
            throw new IOException("Диагностическое подключение к ГУ недоступно.");
        // The new connection must show the same identity, the same boot and uid 0 before anything
        // is read.
        diagnostic.RequireDiagnosticBoot(boot, left);
        return diagnostic.ReadCarServiceFile(bundle, localDirectory, boot, left);
    }

    /// <summary>
    /// Reads the identity with the shared budget, then boot_id and id -u in one call; after
    /// removing CRs the output must be exactly the boot_id, a newline and "0".
    /// </summary>
    void RequireDiagnosticBoot(string boot, Func<int> timeout)
    {
        if (!Identity!.SameAs(ReadIdentity(timeout)))
            throw new IOException("Диагностическое подключение ответило с другого ГУ.");
        if (Shell("cat /proc/sys/kernel/random/boot_id; id -u", timeout()).Replace("\r", "") != boot + "\n0")
            throw new IOException("Для диагностики carService не подтверждены прежняя загрузка ГУ и UID 0.");
    }

    /// <summary>
    /// Runs the carservice-diagnostic step and parses its single report line. "matched" or
    /// "unavailable" returns null. Otherwise it pulls the announced copy, checks its size, fixed
    /// header bytes and SHA-256, and returns the data as Base64. The boot is re-checked before and
    /// after the pull and again before removing the remote copy.
    /// </summary>
    Dictionary<string, object?>? ReadCarServiceFile(Bundle bundle,
        string localDirectory, string boot, Func<int> timeout)
    {
        string raw = Shell("sh " + ShellQuote(Stage + "/scripts/run-step.sh") +
            " carservice-diagnostic " + ShellQuote(Stage!), timeout());
        RequireStepMarker(raw, "carservice-diagnostic");
        string[] markers = raw.Split('\n').Where(line => line.StartsWith(
            "WELT_CARSERVICE_DIAGNOSTIC ", StringComparison.Ordinal)).ToArray();
        // Zero or several report lines make the result ambiguous and fail.
        if (markers.Length != 1)
            throw new IOException("Неоднозначный результат диагностики carService.");
        string marker = markers[0].TrimEnd('\r');
        if (marker is "WELT_CARSERVICE_DIAGNOSTIC status=matched"
            or "WELT_CARSERVICE_DIAGNOSTIC status=unavailable")
            return null;
        // The line must state source, byte count, actual hash and expected hash in exactly this
        // order with lowercase hex.
        Match match = Regex.Match(marker,
            @"\AWELT_CARSERVICE_DIAGNOSTIC source=(running|disk) bytes=([0-9]+) sha256=([a-f0-9]{64}) expected=([a-f0-9]{64})\z");
        // The size must be between 52 bytes and 1 MiB, the two hashes must differ, and the
        // expected one must equal the bundle's carservice hash.
        if (!match.Success || !int.TryParse(match.Groups[2].Value, out int size) ||
            size < 52 || size > 1048576 || match.Groups[3].Value == match.Groups[4].Value ||
            match.Groups[4].Value != bundle.Get("carservice").sha256)
            throw new IOException("Не подтверждён размер или SHA-256 диагностической копии carService.");
        // The remote copy has a fixed name in the stage; the local copy gets a random name, so
        // earlier leftovers are never read.
        string remote = Stage + "/carservice-diagnostic.bin";
        string local = Path.Combine(localDirectory,
            "carservice-diagnostic-" + Guid.NewGuid().ToString("N") + ".bin");
        try
        {
            RequireDiagnosticBoot(boot, timeout);
            // The socket timeout comes from the remaining budget, and the progress callback calls
            // the budget function for every chunk, so an exhausted budget throws TimeoutException
            // in the middle of the pull.
            new AdbSyncTransfer(serverPort, Serial!, timeout()).Pull(remote, local, size,
                (received, expected) => timeout());
            byte[] bytes = File.ReadAllBytes(local);
            // The file must have exactly the announced length and hold the listed fixed values at
            // offsets 0–6, 16–23 and 40–41, with 2 or 3 allowed at offset 16. The 52-byte minimum
            // keeps offset 41 in range.
            if (bytes.Length != size || bytes[0] != 127 || bytes[1] != 69 ||
                bytes[2] != 76 || bytes[3] != 70 || bytes[4] != 1 ||
                bytes[5] != 1 || bytes[6] != 1 ||
                (bytes[16] is not (2 or 3) || bytes[17] != 0 || bytes[18] != 40 ||
                 bytes[19] != 0 || bytes[20] != 1 || bytes[21] != 0 ||
                 bytes[22] != 0 || bytes[23] != 0 || bytes[40] != 52 || bytes[41] != 0))
                throw new IOException("Размер или формат скачанной диагностики carService не совпал.");
            using var sha = System.Security.Cryptography.SHA256.Create();
            // The local hash is formatted as lowercase hex without dashes so it compares with the
            // lowercase value from the report.
            string actual = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            if (actual != match.Groups[3].Value)
                throw new IOException("SHA-256 скачанной диагностики carService не совпала.");
            RequireDiagnosticBoot(boot, timeout);
            return new Dictionary<string, object?> {
                ["source"] = match.Groups[1].Value,
                ["bytes"] = size,
                ["sha256"] = match.Groups[3].Value,
                ["expectedSha256"] = match.Groups[4].Value,
                ["data"] = Convert.ToBase64String(bytes)
            };
        }
        finally
        {
            // The local copy is always deleted. The remote copy is deleted only after the boot is
            // confirmed again, and a failure there is logged as secondary so it replaces neither
            // the result nor the original exception.
            RemoveLocalTransferPart(local);
            try
            {
                RequireDiagnosticBoot(boot, timeout);
                Shell("rm -f " + ShellQuote(remote), timeout());
            }
            catch (Exception error)
            {
                RecordSecondaryFailure(
                    "Очистка диагностической копии carService не подтверждена: ",
                    error);
            }
        }
    }

    /// <summary>
    /// Resets all stage state, creates a new stage named after a fresh owner token, writes the
    /// owner file and pushes the helper jar. trustedHelper is false at this point, so the helper is
    /// verified by pulling it back.
    /// </summary>
    void StartOwnedStage(Bundle bundle, bool forExperimental)
    {
        BootstrapReady = false;
        trustedHelper = false;
        stageOwned = false;
        BackupStarted = false;
        earlyRequired.Clear();
        earlyOptional.Clear();
        experimentalStage = forExperimental;
        stageOwner = Guid.NewGuid().ToString("N");
        Stage = "/data/local/tmp/welt-installer-" + stageOwner;
        // umask 077 keeps the directory private; mkdir without -p fails if the path already
        // exists, so an existing directory is never taken over.
        Shell("umask 077; mkdir " + ShellQuote(Stage!) + " && printf '%s\\n' " +
            ShellQuote(stageOwner!) + " > " +
            ShellQuote(Stage! + "/.client-owner"), 10000);
        // stageOwned becomes true only after the shell command has confirmed the directory and
        // owner file.
        stageOwned = true;
        string helper = bundle.FilePath("WeltInstallerHelper.jar");
        Push(helper, Stage + "/WeltInstallerHelper.jar");
        // The helper hash is required by early cleanup and is also passed to RunCommand.
        earlyRequired["WeltInstallerHelper.jar"] = Bundle.HashFile(helper);
    }

    /// <summary>
    /// Does the same bootstrap as StageBundle (helper, manifest, scripts) without a plan step or
    /// payloads, and ends with BootstrapReady set.
    /// </summary>
    public void StageLauncherCompletion(Bundle bundle)
    {
        StartOwnedStage(bundle, false);
        foreach (string entry in bundle.Entries.Where(IsBootstrapEntry))
        {
            UploadVerified(bundle, entry);
            earlyRequired[entry.Replace('\\', '/')] =
                Bundle.HashFile(bundle.FilePath(entry));
        }
        BootstrapReady = true;
    }

    /// <summary>
    /// Checks identity, gains root and checks identity again, since root restarts adbd. It then
    /// creates an experimental stage and uploads only two scripts. Those scripts are not recorded
    /// in the early-cleanup maps.
    /// </summary>
    internal void StageExperimentalBundle(Bundle bundle)
    {
        VerifyIdentity();
        EnsureRoot();
        VerifyIdentity();
        StartOwnedStage(bundle, true);
        UploadVerified(bundle, "scripts/experimental-patches.sh");
        UploadVerified(bundle, "scripts/payload-rules.sh");
        BootstrapReady = true;
    }

    /// <summary>
    /// Returns silently unless this session owns an experimental stage whose path matches the owner
    /// token. The shell chain then refuses symlinks, requires the stage to resolve to itself,
    /// requires no "experimental" entry and a matching owner file, and removes exactly the known
    /// files. Each rmdir fails if anything else remains.
    /// </summary>
    internal void RemoveOwnedExperimentalStage()
    {
        if (!stageOwned || !experimentalStage ||
            Stage != "/data/local/tmp/welt-installer-" + stageOwner)
            return;
        VerifyIdentity();
        string stage = ShellQuote(Stage!);
        string scripts = ShellQuote(Stage + "/scripts");
        string owner = ShellQuote(Stage + "/.client-owner");
        string helper = ShellQuote(Stage + "/WeltInstallerHelper.jar");
        string nested = ShellQuote(Stage + "/experimental");
        string rules = ShellQuote(Stage + "/scripts/payload-rules.sh");
        string patch = ShellQuote(Stage + "/scripts/experimental-patches.sh");
        // Every test is joined with &&, so the first failing check stops the removal; the non-zero
        // code makes Shell throw, and the flags below stay unchanged.
        Shell("test ! -L " + stage + " && test \"$(readlink -f " + stage + ")\" = " +
              stage + " && test ! -L " + scripts + " && test ! -L " + owner +
              " && test ! -L " + helper + " && test ! -L " + rules +
              " && test ! -L " + patch + " && test ! -L " + nested +
              " && test ! -e " + nested + " && test \"$(cat " + owner + ")\" = " +
              ShellQuote(stageOwner!) + " && rm -f " + rules + " " + patch +
              " && rmdir " + scripts + " && rm -f " + helper + " " + owner +
              " && rmdir " + stage, 120000);
        // The flags are reset only after the whole chain has confirmed the removal.
        stageOwned = false;
        BootstrapReady = false;
        trustedHelper = false;
        log("Удалён рабочий каталог экспериментального патча: " + Stage!);
    }

    /// <summary>
    /// Removes the stage before any backup exists, but only while this session owns a
    /// non-experimental, fully bootstrapped stage and no backup or interruption has happened.
    /// Returns true only when the launch script reports exactly one WELT_EARLY_STAGE_REMOVED and no
    /// WELT_STAGE_PRESERVED; every other outcome keeps the directory and returns false.
    /// </summary>
    public bool CleanupBeforeBackup()
    {
        if (!stageOwned || experimentalStage || !BootstrapReady ||
            BackupStarted || BackupJobActive || InterruptedContext)
        {
            if (stageOwned)
                log("Каталог подготовки сохранён: служебные файлы или " +
                    "безопасное состояние сессии не подтверждены: " + Stage!);
            return false;
        }
        string? hostTemp = null;
        try
        {
            VerifyIdentity(); EnsureRoot();
            // The launch script gets a random name; PrepareCommand requires that nothing exists at
            // that path yet.
            string script = ".early-cleanup-" + Guid.NewGuid().ToString("N") + ".sh";
            string launch = EarlyStageCleanup.Command(
                Stage!, stageOwner!, Identity!.fingerprint, Identity.model,
                earlyRequired, earlyOptional, script);
            string prepare = EarlyStageCleanup.PrepareCommand(
                Stage!, stageOwner!, Identity.fingerprint, Identity.model, script);
            // Shell trims the output, so any text besides the single READY line means the stage
            // was not confirmed; that text is logged.
            string ready = Shell(prepare, 15000);
            if (ready != "WELT_EARLY_CLEANUP_READY")
            {
                log(ready);
                return false;
            }
            string path = Path.Combine(Path.GetTempPath(), "welt-installer" + script);
            // CreateNew with FileShare.None fails if the temporary name already exists, and
            // hostTemp is set only once this run has created the file, so finally deletes only its
            // own file.
            using (var temp = new FileStream(path, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                hostTemp = path;
                var bytes = new UTF8Encoding(false).GetBytes(launch);
                temp.Write(bytes, 0, bytes.Length);
            }
            // The host-side hash of the launch script is passed to RunCommand, which compares it
            // with the helper's hash of the uploaded copy before running it.
            var launchHash = Bundle.HashFile(hostTemp);
            // The helper is already verified here, so Push checks the upload with RemoteHash.
            Push(hostTemp, Stage + "/" + script);

            string output = Shell(EarlyStageCleanup.RunCommand(
                Stage!, stageOwner!, Identity.fingerprint, Identity.model, script,
                launchHash, earlyRequired["WeltInstallerHelper.jar"]), 300000);
            log(output);
            if (Regex.Matches(output,
                    @"(?m)^WELT_EARLY_STAGE_REMOVED\r?$").Count != 1 ||
                Regex.IsMatch(output, @"(?m)^WELT_STAGE_PRESERVED\b"))
                return false;
            stageOwned = false;
            BootstrapReady = false;
            trustedHelper = false;
            log("Собственный каталог подготовки удалён до создания резервной копии. Локальный журнал сохранён.");
            return true;
        }
        catch (Exception error)
        {
            // Failures that must preserve state, as well as timeouts, also set InterruptedContext;
            // in every case the stage stays and false is returned.
            if (ProcessFailure.MustPreserve(error) ||
                error is TimeoutException) InterruptedContext = true;
            RecordSecondaryFailure(
                "Безопасная очистка не подтверждена; каталог ГУ сохранён: " +
                Stage + ". ", error);
            return false;
        }
        finally { RemoveLocalTransferPart(hostTemp); }
    }

    /// <summary>
    /// For bundle APKs, asks the unit to copy the APK from USB after checking it against the
    /// manifest hash. Returns true when the unit reports the copy, and false when it falls back, so
    /// the caller uploads over ADB instead. Single throws unless the manifest lists the entry
    /// exactly once.
    /// </summary>
    bool TryCopyUsbApk(Bundle bundle, string entry)
    {
        if (!UsbInstallFiles.IsBundleApk(entry)) return false;
        string sha = bundle.Manifest.files.Single(item => item.file == entry).sha256;
        if (Activity != null)
            Activity("Проверка APK на флешке: " + entry);
        string raw = Shell("sh " + ShellQuote(Stage + "/scripts/usb-apk-copy.sh") +
            " " + ShellQuote(Stage!) + " " + ShellQuote(entry) + " " +
            ShellQuote(sha), 300000);
        // Exactly one of the two marker lines must be present; none, both or duplicates fail.
        string[] markers = raw.Split('\n').Select(line => line.TrimEnd('\r')).Where(line =>
            line == "WELT_USB_APK_COPIED" || line == "WELT_USB_APK_FALLBACK").ToArray();
        if (markers.Length != 1)
            throw new IOException("ГУ не подтвердила источник APK: " + entry +
                ". " + DiagnosticText(raw));
        log(raw);
        if (markers[0] == "WELT_USB_APK_COPIED")
        {
            log(entry + ": скопирован с флешки ГУ, SHA-256 подтверждён.");
            return true;
        }
        log(entry + ": используется передача по ADB.");
        return false;
    }

    /// <summary>
    /// Normalises the entry to forward slashes, allows only letters, digits and _ . / -, creates
    /// the parent directory in the stage and pushes the file. Example: "scripts\\run-step.sh" goes
    /// to Stage/scripts/run-step.sh.
    /// </summary>
    void UploadVerified(Bundle bundle, string entry)
    {
        string normalized = entry.Replace('\\', '/');
        if (!Regex.IsMatch(normalized, @"^[A-Za-z0-9_./-]+$"))
            throw new InvalidDataException("Небезопасное имя удаленного ресурса: " + normalized);
        string remote = Stage + "/" + normalized;
        int slash = remote.LastIndexOf('/');
        // The parent directory comes from the last slash of the remote path; a stage-level file
        // just recreates Stage itself, which mkdir -p accepts.
        Shell("mkdir -p " + ShellQuote(remote[..slash]), 10000);
        log("Передача: " + normalized);
        if (Activity != null) Activity("Передача и проверка: " + normalized);
        Push(bundle.FilePath(entry), remote);
    }

    /// <summary>
    /// Matching is ordinal and requires forward slashes, so "scripts\\x.sh" would not count as
    /// bootstrap.
    /// </summary>
    public static bool IsBootstrapEntry(string entry) =>
        entry == "manifest.json" || entry.StartsWith("scripts/", StringComparison.Ordinal);

    /// <summary>
    /// Requires a non-empty selection with no duplicates and every id in
    /// ComponentNames.OptionalIds, and returns the ids joined by commas in their given order.
    /// Example: ["time", "whitelist"] gives "time,whitelist".
    /// </summary>
    public static string SelectionCsv(string[] selected)
    {
        if (selected == null || selected.Length == 0 ||
            selected.Distinct(StringComparer.Ordinal).Count() != selected.Length ||
            selected.Any(id => Array.IndexOf(ComponentNames.OptionalIds, id) < 0))
            throw new ArgumentException("Некорректный набор компонентов.");
        return string.Join(",", selected);
    }

    /// <summary>
    /// Without an identity, mic-gain never maps to the wideband file.
    /// </summary>
    public static string[] PayloadEntries(Bundle bundle, string[] selected,
        HashSet<string> noUpload) => PayloadEntries(bundle, selected, noUpload, null);

    /// <summary>
    /// Maps the selected ids to bundle files: skipped ids add nothing, some ids map to fixed bundle
    /// keys, and mic-gain maps to mic-gain-wbs only on matching units. Results are de-duplicated
    /// and sorted ordinally. Example: ["time"] gives the ntp-probe and ntp-script files.
    /// </summary>
    public static string[] PayloadEntries(Bundle bundle, string[] selected,
        HashSet<string> noUpload, DeviceIdentity? identity)
    {
        // Validates again here because the method is public and static.
        SelectionCsv(selected);
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (string id in selected)
        {
            // Components the plan reported as present, my-apps, visibility changes and regional
            // settings need no uploaded file.
            if (noUpload.Contains(id) || id == "my-apps" ||
                ComponentNames.IsVisibilityChange(id) ||
                ComponentNames.IsRegionalSetting(id)) continue;
            if (id == "whitelist") result.Add(bundle.Get("whitelist-recovery").file);
            else if (id == "adb-autostart")
            {
                result.Add(bundle.Get("adb-init-board").file);
                result.Add(bundle.Get("adb-init-rule").file);
            }
            else if (id == "time")
            {
                result.Add(bundle.Get("ntp-probe").file);
                result.Add(bundle.Get("ntp-script").file);
            }
            else if (id == "mic-gain" && UsesWidebandMicrophone(identity))
                result.Add(bundle.Get("mic-gain-wbs").file);
            else if (ComponentNames.IsFileComponent(id))
                result.Add(bundle.Get(id).file);
            else throw new ArgumentException("Неизвестный тип выбранного компонента: " + id);
        }
        // Ordinal sorting makes the upload order the same across runs.
        return result.OrderBy(p => p, StringComparer.Ordinal).ToArray();
    }

    // Широкополосную ручку включают только на подтвержденной штатной сборке
    // и только для выбранных вариантов ГУ.
    const string MicWidebandFingerprint29 =
        "HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/29:user/dev-keys";
    /// <summary>
    /// Exact fingerprint strings, compared as whole values in UsesWidebandMicrophone.
    /// </summary>
    const string MicWidebandFingerprint66 =
        "HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/66:user/dev-keys";

    /// <summary>
    /// Null identity gives false. The first fingerprint is accepted only with model CQ1301, the
    /// second with CQ1301 or CQ1301-AA, and any other fingerprint gives false.
    /// </summary>
    internal static bool UsesWidebandMicrophone(DeviceIdentity? identity)
    {
        if (identity == null) return false;
        if (identity.fingerprint == MicWidebandFingerprint29)
            return identity.model == "CQ1301";
        return identity.fingerprint == MicWidebandFingerprint66 &&
            identity.model is "CQ1301" or "CQ1301-AA";
    }

    /// <summary>
    /// Runs the helper jar from the stage through app_process and takes the first
    /// whitespace-separated token, which must be 64 hex characters.
    /// </summary>
    public string RemoteHash(string remote)
    {
        if (Stage == null) throw new InvalidOperationException("Не подготовлен helper.jar.");
        string raw = Shell("CLASSPATH=" + ShellQuote(Stage + "/WeltInstallerHelper.jar") +
            " app_process / WeltInstallerHelper hash " + ShellQuote(remote), 300000);
        string hash = raw.Split(' ', '\t', '\r', '\n')[0];
        if (!Regex.IsMatch(hash, @"^[a-fA-F0-9]{64}$"))
            throw new IOException("Helper не вернул SHA-256: " + raw);
        return hash;
    }

    /// <summary>
    /// Asks the helper for the file size; output that is not a number, or a size of zero or less,
    /// throws, so an empty remote file cannot be pulled this way.
    /// </summary>
    public long RemoteSize(string remote)
    {
        if (Stage == null)
            throw new InvalidOperationException("Не подготовлен helper.jar.");
        string raw = Shell("CLASSPATH=" + ShellQuote(Stage + "/WeltInstallerHelper.jar") +
            " app_process / WeltInstallerHelper size " + ShellQuote(remote),
            30000).Trim();
        if (!long.TryParse(raw, out long bytes) || bytes <= 0)
            throw new IOException(
                "Не удалось определить размер резервной копии ГУ: " + remote +
                ". Ответ: " + raw);
        return bytes;
    }

    /// <summary>
    /// Runs a stage script with each argument shell-quoted and logs its output. The name must look
    /// like "lower-case-name.sh". The my-apps run-step gets 30 minutes and streams each
    /// "WELT_MY_APPS_BEGIN path=..." line to Activity; every other script gets 5 minutes.
    /// </summary>
    public string Script(string name, params string[] args)
    {
        if (Stage == null) throw new InvalidOperationException("Не подготовлены файлы установки.");
        if (!Regex.IsMatch(name, @"^[a-z0-9-]+\.sh$"))
            throw new ArgumentException("Неверное имя сценария.");
        string command = "sh " + ShellQuote(Stage + "/scripts/" + name);
        foreach (string arg in args) command += " " + ShellQuote(arg);
        // The first argument, the step id for run-step.sh, is turned into a display name for the
        // UI.
        if (args.Length != 0 && Activity != null) Activity(ComponentNames.Get(args[0]));
        bool myAppsStep = name == "run-step.sh" && args.Length != 0 && args[0] == "my-apps";
        Action<string>? progress = null;
        if (myAppsStep && Activity != null)
            progress = line => {
                if (line.StartsWith("WELT_MY_APPS_BEGIN path=", StringComparison.Ordinal))
                    Activity("Установка с флешки: " +
                        line["WELT_MY_APPS_BEGIN path=".Length..]);
            };
        string output = Shell(command, myAppsStep ? 1800000 : 300000, progress);
        if (!string.IsNullOrWhiteSpace(output)) log(output);
        return output;
    }

    /// <summary>
    /// Runs a step through run-step.sh with Stage and an optional selection CSV; "backup" goes to
    /// DurableBackup instead. An interruption is retried only when ProcessFailure.Retry allows it.
    /// Otherwise an interruption, a timeout or an unconfirmed ADB result sets InterruptedContext
    /// and is rethrown as ProcessInterruptedException.
    /// </summary>
    public string Step(string step, string? selectionCsv = null)
    {
        // Этот шаг меняет данные после подключения; после таймаута его
        // повторение запрещено до открытия или проверки резервной копии.
        if (step == "backup") BackupStarted = true;
        // The flag is set before DurableBackup even validates its input, so a failed start still
        // counts as started.
        if (step == "backup") return DurableBackup(selectionCsv);
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return selectionCsv == null
                    ? Script("run-step.sh", step, Stage!)
                    : Script("run-step.sh", step, Stage!, selectionCsv);
            }
            catch (ProcessInterruptedException error)
            {
                // A retry sleeps 0.5 s and reruns the same step; the log counts attempts out of
                // three.
                if (ProcessFailure.Retry(error, step, attempt))
                {
                    log("Повтор чтения «" + ComponentNames.Get(step) +
                        "» после прерывания процесса: " + (attempt + 1) +
                        "/3");
                    Thread.Sleep(500);
                    continue;
                }
                InterruptedContext = true;
                // The rethrown exception keeps the original status and output and is flagged from
                // whether the step is read-only.
                throw new ProcessInterruptedException(ComponentNames.Get(step),
                    error.ExitStatus, error.Output,
                    !ProcessFailure.ReadOnlyStep(step), error);
            }
            catch (TimeoutException error)
            {
                InterruptedContext = true;
                throw new ProcessInterruptedException(ComponentNames.Get(step),
                    -1, "", !ProcessFailure.ReadOnlyStep(step), error);
            }
            catch (IOException error)
            {
                // ADB-клиент может оборвать произвольный вывод без числового
                // кода. Состояние нельзя считать подтвержденным.
                if (!error.Message.StartsWith("ADB:", StringComparison.Ordinal) &&
                    !error.Message.Contains("Нет подтверждения завершения"))
                    throw;
                // Only errors from adb itself ("ADB:") or a missing completion marker get here. A
                // step's ordinary non-zero exit is rethrown unchanged, above, without setting the
                // flag.
                InterruptedContext = true;
                throw new ProcessInterruptedException(ComponentNames.Get(step),
                    -1, "", !ProcessFailure.ReadOnlyStep(step), error);
            }
        }
    }

    /// <summary>
    /// Marks the session as interrupted and runs only the read-only reboot-safety check; its
    /// failure is recorded as secondary, so this method never throws.
    /// </summary>
    public void InspectInterruptedContext()
    {
        InterruptedContext = true;
        log("Проверка результата не завершена. Автовозврат, очистка и перезагрузка остановлены; рабочий каталог ГУ сохранён: " + Stage);
        try
        {
            string safety = Shell(RebootSafety.Command(Stage), 10000);
            log(safety);
            RebootSafety.RequireSafe(safety);
        }
        catch (Exception error)
        {
            RecordSecondaryFailure("Проверка RO без записи не завершена: ", error);
        }
    }

    /// <summary>
    /// Walks the exception and up to 32 levels of inner exceptions. It stops when an interruption
    /// already carries a crash log, and otherwise decides whether a crash log is needed: exit
    /// status 137, or a backup stop that asks for one. It then runs one shell command that checks
    /// the identity and prints recent helper crash entries from logcat. Every outcome is logged as
    /// a WELT_LOGCAT_FALLBACK status.
    /// </summary>
    public void CaptureCrashLog(Exception failure)
    {
        bool crash = false;
        for (int depth = 0; failure != null && depth < 32;
            depth++, failure = failure.InnerException!)
        {
            switch (failure)
            {
                // Order of cases matters: an existing crash log ends the search even if an earlier
                // exception in the chain asked for one.
                case ProcessInterruptedException p when ProcessFailure.HasCrashLog(p.Output):
                    return;
                case ProcessInterruptedException p when p.ExitStatus == 137:
                    crash = true;
                    break;
                case BackupStoppedException b when b.NeedsCrashLog:
                    crash = true;
                    break;
            }
        }
        if (!crash) return;
        // Without a stored identity the unit cannot be checked first, so nothing is read from it.
        if (Identity == null || Serial == null)
        {
            log("WELT_LOGCAT_FALLBACK status=identity-unavailable");
            return;
        }
        try
        {
            // The awk filter keeps AndroidRuntime error lines from today no older than 60 s.
            // Example: at 10:00:30, a line stamped 10:00:00 has age 36030−36000 = 30 and is kept.
            // A new pid or a FATAL EXCEPTION starts a block; a block is kept only if it has a
            // stack frame from one of the named helper classes, and at most 16 lines of 320
            // characters are stored per block. The last two kept blocks are printed.
            string script =
                "( _welt_unit=$(getprop ro.serialno); case \"$_welt_unit\" in ''|unknown|0123456789ABCDEF) " +
                "_welt_unit=$(settings get secure android_id);; esac; " +
                "if [ \"$_welt_unit\" != " + ShellQuote(Identity.serial) +
                " ] || [ \"$(getprop ro.build.fingerprint)\" != " +
                ShellQuote(Identity.fingerprint) +
                " ] || [ \"$(getprop ro.product.model)\" != " +
                ShellQuote(Identity.model) + " ]; then " +
                "echo 'WELT_LOGCAT_FALLBACK status=identity-mismatch'; exit 0; fi; " +
                "_welt_now=$(date '+%m-%d %H:%M:%S' 2>/dev/null) || { " +
                "echo 'WELT_LOGCAT_FALLBACK status=clock-unavailable'; exit 0; }; " +
                "_welt_crash=$(logcat -b crash -t 128 -v threadtime -s AndroidRuntime:E 2>/dev/null) || { " +
                "echo 'WELT_LOGCAT_FALLBACK status=logcat-unavailable'; exit 0; }; " +
                "if command -v awk >/dev/null 2>&1; then set -- awk; elif [ -x /yf/bin/busybox ]; then " +
                "set -- /yf/bin/busybox awk; else echo 'WELT_LOGCAT_FALLBACK status=filter-unavailable'; " +
                "exit 0; fi; printf '%s\\n' \"$_welt_crash\" | \"$@\" -v now=\"$_welt_now\" " +
                "'function seconds(t) { return substr(t,1,2)*3600+substr(t,4,2)*60+substr(t,7,2) } BEGIN { " +
                "split(now,clock,\" \"); today=clock[1]; when=seconds(clock[2]); " +
                "if (now !~ /^[0-9][0-9]-[0-9][0-9] [0-9][0-9]:[0-9][0-9]:[0-9][0-9]$/) badclock=1 } " +
                "function save() { if (known) { prior=latest; latest=block } block=\"\"; known=0; lines=0 } " +
                "!badclock && $1==today && $3 ~ /^[0-9]+$/ && $5==\"E\" && $6==\"AndroidRuntime:\" { " +
                "age=when-seconds($2); if (age<0 || age>60) next; " +
                "if ($3!=pid || /FATAL EXCEPTION/) save(); pid=$3; " +
                "if (/[[:space:]]at (WeltInstallerHelper|WeltSntpResult|WeltClockSntpProbe|WeltBackupJob)[.$(]/) known=1; " +
                "if (++lines<=16) block=block \"WELT_LOGCAT fallback \" substr($0,1,320) \"\\n\" } " +
                "END { save(); if (badclock) print \"WELT_LOGCAT_FALLBACK status=clock-unavailable\"; " +
                "else if (latest==\"\") print \"WELT_LOGCAT_FALLBACK status=no-matching-helper-crash\"; " +
                "else { print \"WELT_LOGCAT_FALLBACK status=captured scope=recent-helper-crashes\"; " +
                "printf \"%s%s\", prior, latest } }' )";
            // The whole read is bounded at 6 s; any exception logs status=unavailable instead of
            // propagating.
            log(Shell(script, 6000));
        }
        catch (Exception) { log("WELT_LOGCAT_FALLBACK status=unavailable"); }
    }

    /// <summary>
    /// Runs WeltBackupJob from the helper jar in the given mode; only "start" also passes the
    /// selection and the boot_id that the job is bound to.
    /// </summary>
    string BackupCommand(string mode, string selected, string boot)
    {
        string command = "CLASSPATH=" + ShellQuote(Stage + "/WeltInstallerHelper.jar") +
            " app_process / WeltBackupJob " + mode + " " + ShellQuote(Stage!);
        if (mode == "start")
            command += " " + ShellQuote(selected) + " " + ShellQuote(boot);
        return Shell(command, 15000);
    }

    /// <summary>
    /// Before each backup poll, confirms the same target, optionally reconnects, and re-checks
    /// identity, boot_id and uid 0, restoring root if needed. A changed unit or boot throws
    /// BackupStoppedException, which ends polling for good. A unit that is not back yet throws a
    /// plain IOException, so the next poll tries again.
    /// </summary>
    void CheckBackupConnection(DeviceIdentity expected, string expectedBoot,
        string expectedTarget, bool reconnect)
    {
        if (Serial != expectedTarget)
            throw new BackupStoppedException(
                "WELT_BACKUP_UNCERTAIN: выбранный адрес ГУ изменился. Рабочие файлы сохранены.");
        if (reconnect)
        {
            // A failed disconnect is only logged, since the old link is often already gone.
            try { Run(new[] { "disconnect", expectedTarget }, 6000); }
            catch (Exception error)
            {
                log("Прежнее соединение ADB уже недоступно: " + error.Message);
            }
            Run(new[] { "connect", expectedTarget }, 6000);
            if (Device(new[] { "get-state" }, 6000).Trim() != "device")
                throw new IOException("ГУ пока не вернулась в ADB.");
        }
        var current = ReadIdentity();
        if (!expected.SameAs(current))
            throw new BackupStoppedException(
                "WELT_BACKUP_UNCERTAIN: по адресу отвечает другая ГУ. Создание копии не повторяется.");
        if (Shell("cat /proc/sys/kernel/random/boot_id", 6000).Trim() != expectedBoot)
            throw new BackupStoppedException(
                "WELT_BACKUP_UNCERTAIN: ГУ перезагрузилась во время создания копии. Завершение не подтверждено.");
        // After restoring root, identity and boot are read again, because adb root restarts adbd.
        if (Shell("id -u", 6000).Trim() != "0")
        {
            EnsureRoot();
            if (!expected.SameAs(ReadIdentity()) ||
                Shell("cat /proc/sys/kernel/random/boot_id", 6000).Trim() != expectedBoot)
                throw new BackupStoppedException(
                    "WELT_BACKUP_UNCERTAIN: устройство изменилось после восстановления root ADB.");
        }
    }

    /// <summary>
    /// Starts the backup job on the unit and polls it for up to 5 minutes, every 1.5 s. "start" is
    /// sent until a recognised status line has been seen, and "status" after that. DONE 0 must be
    /// confirmed by "result". FAILED, LOST and ABSENT throw BackupStoppedException. Other errors
    /// only trigger a reconnect on the next poll.
    /// </summary>
    string DurableBackup(string? selected)
    {
        if (Stage == null || !BootstrapReady) throw new IOException("Не подготовлены файлы резервного копирования.");
        // A null selection becomes an empty array, which SelectionCsv rejects.
        SelectionCsv(selected == null ? Array.Empty<string>() : selected.Split(','));
        VerifyIdentity();
        // A separate copy of the identity is compared on every poll.
        var expectedIdentity = new DeviceIdentity {
            serial = Identity!.serial, model = Identity.model,
            fingerprint = Identity.fingerprint
        };
        string expectedBoot = Shell("cat /proc/sys/kernel/random/boot_id", 6000).Trim();
        string expectedTarget = Serial!;
        // The boot_id must be 36 hex-or-dash characters; CheckBackupConnection compares each later
        // read with it.
        if (!Regex.IsMatch(expectedBoot, @"^[a-fA-F0-9-]{36}$"))
            throw new IOException("Не удалось сохранить идентификатор загрузки перед бэкапом.");
        BackupJobActive = true;
        bool startingConfirmed = false;
        bool reconnect = false;
        var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(5);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                CheckBackupConnection(expectedIdentity, expectedBoot, expectedTarget, reconnect);
                reconnect = false;
                string phase = startingConfirmed ? "status" : "start";
                string output = BackupCommand(phase, selected!, expectedBoot);
                Match jobStatus = Regex.Match(output,
                    @"(?m)^WELT_BACKUP_JOB (STARTING|RUNNING|DONE 0|FAILED \d+|LOST|ABSENT)\r?$");
                if (!jobStatus.Success)
                    throw new BackupStoppedException(
                        "WELT_BACKUP_UNCERTAIN: нет достоверного статуса фонового бэкапа.");
                // Any recognised status switches later polls to "status".
                startingConfirmed = true;
                string status = jobStatus.Groups[1].Value;
                if (status == "DONE 0")
                {
                    // The "result" call must repeat DONE 0 before success is accepted and
                    // returned.
                    string result = BackupCommand("result", selected!, expectedBoot);
                    if (!Regex.IsMatch(result, @"(?m)^WELT_BACKUP_JOB DONE 0\r?$"))
                        throw new BackupStoppedException(
                            "WELT_BACKUP_UNCERTAIN: результат бэкапа не подтверждён.");
                    BackupJobActive = false;
                    log(result);
                    return result;
                }
                if (status.StartsWith("FAILED ", StringComparison.Ordinal))
                {
                    // The detail falls back to the status text when "result" fails. A crash log is
                    // requested only for FAILED 137 whose detail lacks one.
                    BackupJobActive = false;
                    string detail = status;
                    try { detail = BackupCommand("result", selected!, expectedBoot); }
                    catch (Exception inner) { log(inner.Message); }
                    throw new BackupStoppedException(
                        "Создание резервной копии завершилось ошибкой. Системные изменения не начинались. " + detail,
                        status == "FAILED 137" && !ProcessFailure.HasCrashLog(detail));
                }
                if (status is "LOST" or "ABSENT")
                    throw new BackupStoppedException(
                        "WELT_BACKUP_UNCERTAIN: фоновый процесс бэкапа потерян. Повторная запись запрещена до проверки материалов.");
                if (Activity != null)
                    Activity("Создание резервной копии на ГУ · ожидание завершения");
            }
            catch (BackupStoppedException) { throw; }
            catch (Exception error)
            {
                // Other failures (adb errors, timeouts) mark the next poll to reconnect first; the
                // loop keeps running until the deadline.
                reconnect = true;
                log("Связь во время бэкапа прервана. Проверяем тот же фоновый процесс: " + error.Message);
            }
            Thread.Sleep(1500);
        }
        throw new IOException(
            "WELT_BACKUP_UNCERTAIN: за 5 минут завершение фонового бэкапа не подтверждено. Рабочие файлы сохранены; системные изменения не начинались.");
    }

    /// <summary>
    /// Returns the boot_id only when the output has exactly two non-empty lines: a GUID in "D"
    /// format and sys.boot_completed equal to "1". A unit still booting, or garbled output, gives
    /// null.
    /// </summary>
    string? CompletedBootId(int timeout)
    {
        var lines = Shell("cat /proc/sys/kernel/random/boot_id; getprop sys.boot_completed", timeout)
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length != 2 || !Guid.TryParseExact(lines[0], "D", out _) ||
            lines[1].Trim() != "1") return null;
        return lines[0];
    }

    /// <summary>
    /// Returns the rest of the budget, capped at maximum, and throws TimeoutException once it is
    /// used up. Example: budget 120000, 117000 ms elapsed, maximum 6000 gives 3000.
    /// </summary>
    static int PostbootTimeout(Stopwatch elapsed, int budget,
        int maximum)
    {
        long remaining = budget - elapsed.ElapsedMilliseconds;
        if (remaining <= 0)
            throw new TimeoutException("Время проверки после загрузки истекло.");
        return (int)Math.Min(remaining, maximum);
    }

    /// <summary>
    /// Decides which postboot failures mean a lost connection, to be handled by reconnecting.
    /// Timeouts and socket errors count. Interruptions and non-I/O errors never do. A missing
    /// completion marker counts unless the message mentions WELT_PROCESS_INTERRUPTED. adb errors
    /// count only when their text matches one of the listed connection phrases.
    /// </summary>
    static bool PostbootTransportLost(Exception failure)
    {
        if (failure is TimeoutException or SocketException) return true;
        if (failure is not IOException || failure is ProcessInterruptedException)
            return false;
        var message = failure.Message ?? "";
        if (message.StartsWith("Нет подтверждения завершения команды на ГУ.\r\n",
                StringComparison.Ordinal))
            return !message.Contains("WELT_PROCESS_INTERRUPTED");
        return message.StartsWith("ADB:", StringComparison.Ordinal) &&
            Regex.IsMatch(message, @"\b(?:device offline|device [^\r\n]+ not found|closed|broken pipe|end of file|connection (?:reset|abort(?:ed)?|refused|lost)|(?:cannot|failed to|unable to) connect|timed out|no such device|no devices/emulators found|network is unreachable)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Checks, after an optional reconnect, that the target, the identity and the completed boot_id
    /// are unchanged, and then the uid. Uid 0 passes. A non-root uid after a reconnect fails. On
    /// the first check, uid 2000 leads to EnsureRoot and a full re-check of all three values; any
    /// other uid fails.
    /// </summary>
    void CheckPostbootConnection(DeviceIdentity expected, string expectedBoot,
        string target, Func<int> timeout, bool reconnect)
    {
        if (Serial != target)
            throw new IOException("Выбранный адрес ГУ изменился после перезагрузки.");
        if (reconnect)
        {
            try { Run(new[] { "disconnect", target }, timeout()); }
            catch (Exception error)
            {
                // Закрытие отклонено только если соединение уже потеряно;
                // новое подключение всё равно идентифицируется ниже.
                if (!PostbootTransportLost(error)) throw;
                log("Предыдущее подключение уже закрыто: " + error.Message);
            }
            Run(new[] { "connect", target }, timeout());
            if (Device(new[] { "get-state" }, timeout()).Trim() != "device")
                throw new IOException("ADB: device offline");
        }
        if (!expected.SameAs(ReadIdentity(timeout)))
            throw new IOException("После перезагрузки по адресу ответила другая ГУ.");
        if (CompletedBootId(timeout()) != expectedBoot)
            throw new IOException(
                "После восстановления связи изменился boot_id или завершение ожидаемой загрузки больше не подтверждено.");
        string uid = Shell("id -u", timeout()).Trim();
        if (uid == "0") return;
        if (reconnect)
            throw new IOException("После восстановления связи ГУ не подтвердила UID 0.");
        if (uid != "2000") throw new IOException("ГУ сообщила неизвестный UID после загрузки.");
        // EnsureRoot uses its own fixed timeouts, not the postboot budget.
        EnsureRoot();
        if (!expected.SameAs(ReadIdentity(timeout)) ||
            CompletedBootId(timeout()) != expectedBoot ||
            Shell("id -u", timeout()).Trim() != "0")
            throw new IOException(
                "ГУ или состояние загрузки изменились после восстановления root ADB.");
    }

    /// <summary>
    /// Runs WeltPostbootJob from the stage helper with the action, the stage and the expected
    /// boot_id.
    /// </summary>
    string PostbootJobCommand(string action, string expectedBoot, int timeout)
    {
        return Shell("CLASSPATH=" + ShellQuote(Stage + "/WeltInstallerHelper.jar") +
            " app_process / WeltPostbootJob " + action + " " +
            ShellQuote(Stage!) + " " + ShellQuote(expectedBoot),
            timeout);
    }

    /// <summary>
    /// Requires exactly one status line; FAILED codes are 1–999 without a leading zero.
    /// </summary>
    static string PostbootJobStatus(string output)
    {
        var matches = Regex.Matches(output,
            @"(?m)^WELT_POSTBOOT_JOB (ABSENT|STARTING|RUNNING|DONE 0|FAILED [1-9][0-9]{0,2}|LOST)\r?$");
        if (matches.Count != 1)
            throw new IOException("Не получен однозначный статус проверки после перезагрузки.");
        return matches[0].Groups[1].Value;
    }

    /// <summary>
    /// Drives the postboot cleanup job within a fixed budget, then runs VerifyPostboot. A lost
    /// connection triggers a reconnect and a switch to "status", so the job is never started twice.
    /// ABSENT is accepted once as a reason to send "start" again, and only before any status was
    /// confirmed. FAILED with code 129–192 becomes a ProcessInterruptedException; other codes
    /// become an IOException.
    /// </summary>
    void ResumePostboot(DeviceIdentity expected, string expectedBoot, string target,
        bool checkApkPermission, int budget)
    {
        if (Stage == null || !BootstrapReady)
            throw new IOException("Не подготовлен сценарий проверки после перезагрузки.");

        var elapsed = Stopwatch.StartNew();
        Func<int> timeout = () => PostbootTimeout(elapsed, budget, 6000);
        string phase = "start";
        string? observed = null;
        bool startingConfirmed = false;
        bool cleanupConfirmed = false;
        bool connectionConfirmed = false;
        bool reconnect = false;
        Exception? lastFailure = null;
        while (elapsed.ElapsedMilliseconds < budget)
        {
            try
            {
                // The connection is checked once at the start and again after each transport loss.
                if (!connectionConfirmed || reconnect)
                {
                    CheckPostbootConnection(expected, expectedBoot, target,
                        timeout, reconnect);
                    connectionConfirmed = true;
                    if (reconnect)
                    {
                        log("Связь восстановлена. ГУ и boot_id подтверждены.");
                        // After a reconnect, only status is asked, and observed is reset so the
                        // next state is logged again.
                        phase = "status";
                        observed = null;
                        reconnect = false;
                    }
                }
                if (!cleanupConfirmed)
                {
                    if (Activity != null)
                        Activity("Проверка после перезагрузки и очистка временных файлов");
                    string raw = PostbootJobCommand(phase, expectedBoot,
                        PostbootTimeout(elapsed, budget, 10000));
                    string state = PostbootJobStatus(raw);
                    // A state is logged only when it changes, so repeated RUNNING replies do not
                    // flood the log.
                    if (state != observed)
                    {
                        log("WELT_POSTBOOT_JOB " + state + " phase=" + phase);
                        observed = state;
                    }
                    if (state == "ABSENT")
                    {
                        // ABSENT in reply to "start", or after the job was seen once, means the
                        // job is gone, and the loop stops instead of starting it again.
                        if (startingConfirmed || phase != "status")
                            throw new IOException("Фоновая очистка после перезагрузки не найдена. Повторный запуск остановлен.");
                        phase = "start";
                        continue;
                    }
                    if (state == "LOST")
                        throw new IOException("Фоновая очистка после перезагрузки прервана. Сохранены материалы проверки.");
                    startingConfirmed = true;
                    if (state.StartsWith("FAILED ", StringComparison.Ordinal))
                    {
                        // The regex guarantees one to three digits here, so this parse cannot
                        // fail.
                        int code = int.Parse(state["FAILED ".Length..]);
                        string result = "";
                        try
                        {
                            result = PostbootJobCommand("result", expectedBoot,
                                PostbootTimeout(elapsed, budget, 30000));
                        }
                        catch (Exception inner)
                        {
                            log("Результат фоновой очистки недоступен: " +
                                inner.Message);
                        }
                        if (result.Length > 0) log(result);
                        if (code is >= 129 and <= 192)
                            throw new ProcessInterruptedException(
                                "Очистка после перезагрузки", code, result, true);
                        throw new IOException(
                            "Фоновая очистка после перезагрузки завершилась с кодом " +
                            code + ". " + DiagnosticText(result));
                    }
                    if (state == "DONE 0")
                    {
                        string result = PostbootJobCommand("result", expectedBoot,
                            PostbootTimeout(elapsed, budget, 30000));
                        // DONE 0 must be repeated by "result" together with exactly one step-exit
                        // line with status 0 and one WELT_OK line.
                        if (PostbootJobStatus(result) != state ||
                            Regex.Matches(result,
                                @"(?m)^WELT_STEP_EXIT step=postboot-cleanup status=0\r?$")
                                .Count != 1 ||
                            Regex.Matches(result,
                                @"(?m)^WELT_OK postboot-cleanup\r?$")
                                .Count != 1)
                            throw new IOException(
                                "Фоновая очистка не подтвердила завершение.");
                        log(result);
                        cleanupConfirmed = true;
                    }
                    else
                    {
                        phase = "status";
                        // The wait is 1.2 s, or less when the budget is almost spent.
                        Thread.Sleep((int)Math.Min(1200,
                            Math.Max(0, budget - elapsed.ElapsedMilliseconds)));
                        continue;
                    }
                }
                // Verification receives what remains of the budget, at most 30 s.
                VerifyPostboot(expectedBoot, checkApkPermission,
                    PostbootTimeout(elapsed, budget, 30000));
                return;
            }
            catch (Exception error) when (PostbootTransportLost(error))
            {
                // Only failures that PostbootTransportLost accepts are caught; others leave the
                // method at once.
                lastFailure = error;
                reconnect = true;
                log("Связь после загрузки прервана. Восстанавливаем ADB и проверяем результат фонового шага: " +
                    error.Message);
                if (Activity != null)
                    Activity("Восстановление связи с ГУ после перезагрузки");
                Thread.Sleep((int)Math.Min(1200,
                    Math.Max(0, budget - elapsed.ElapsedMilliseconds)));
            }
        }
        throw new IOException(
            "Не подтверждён результат проверки после загрузки за отведённое время. " +
            (lastFailure == null ? "" : lastFailure.Message),
            lastFailure);
    }

    /// <summary>
    /// Runs the postboot-verify step with stderr merged into stdout. The reboot-safety check must
    /// pass, and there must be exactly one WELT_OK line and one status-0 exit line. When the APK
    /// permission check is requested, exactly one WHITELIST=0 line is also required.
    /// </summary>
    void VerifyPostboot(string expectedBoot, bool checkApkPermission, int timeout)
    {
        string command = "sh " + ShellQuote(Stage + "/scripts/run-step.sh") +
            " postboot-verify " + ShellQuote(Stage!) + " " + ShellQuote(expectedBoot) +
            " " + (checkApkPermission ? "1" : "0") + " 2>&1";
        string output = Shell(command, timeout);
        log(output);
        RebootSafety.RequireSafe(output);
        if (Regex.Matches(output,
                    @"(?m)^WELT_OK postboot-verify\r?$").Count != 1 ||
                Regex.Matches(output,
                    @"(?m)^WELT_STEP_EXIT step=postboot-verify status=0\r?$")
                    .Count != 1 ||
                (checkApkPermission && Regex.Matches(output,
                    @"(?m)^WHITELIST=0\r?$").Count != 1))
            throw new IOException("Проверка после перезагрузки не подтвердила результат.");
    }

    /// <summary>
    /// Runs the reboot-safety check, records boot_id and identity, and sends reboot once. It then
    /// polls every 3 s for up to 180 s until a completed boot with a new boot_id appears, and runs
    /// ResumePostboot with a 2-minute budget. A blocked safety check prevents the reboot; every
    /// later failure sets InterruptedContext.
    /// </summary>
    public void RebootAndWait(bool checkApkPermission = true,
        string? safetyStage = null)
    {
        if (Activity != null) Activity("Проверка готовности к перезагрузке");
        try
        {
            // The check may target another stage path given by the caller; it falls back to Stage.
            string beforeReboot = Shell(RebootSafety.Command(safetyStage ?? Stage), 30000);
            log(beforeReboot);
            RebootSafety.RequireSafe(beforeReboot);
        }
        catch (Exception error)
        {
            throw new IOException(
                "WELT_REBOOT_BLOCKED: проверка /system перед перезагрузкой не завершена. Перезагрузка заблокирована. " +
                error.Message, error);
        }
        // The old boot_id must be a GUID; a new boot is recognised only as a different value.
        string oldBoot = Shell("cat /proc/sys/kernel/random/boot_id", 10000).Trim();
        if (!Guid.TryParseExact(oldBoot, "D", out _))
            throw new IOException("Не удалось сохранить boot_id перед перезагрузкой.");
        if (Identity == null || Serial == null)
            throw new IOException("Не подтверждена идентичность ГУ перед перезагрузкой.");
        Identity.RequireComplete();
        // The copy taken here is what postboot checks compare against.
        var expectedIdentity = new DeviceIdentity {
            serial = Identity.serial, model = Identity.model,
            fingerprint = Identity.fingerprint
        };
        string rebootTarget = Serial;
        log("Перезагрузка ГУ. Ожидание возврата ADB до 3 минут…");
        if (Activity != null)
            Activity("Перезагрузка ГУ и проверка новой загрузки");
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(180);
        Exception? lastFailure = null;
        // A timeout or error here is only logged. The reboot is never re-sent, because it may
        // already have been carried out.
        try { Device(new[] { "reboot" }, 5000); }
        catch (Exception error)
        {
            // Таймаут reboot неоднозначен: команда могла пройти перед обрывом
            // связи. Повторная перезагрузка запрещена и после 3 минут.
            log("Подтверждение команды перезагрузки не получено; повторная команда не отправляется: " +
                error.Message);
        }
        while (DateTime.UtcNow < deadline)
        {
            string? bootId = null;
            try
            {
                // Connect and boot_id failures are kept as lastFailure and retried on the next
                // poll; an interruption ends waiting at once.
                Run(new[] { "connect", Serial! }, 6000);
                bootId = CompletedBootId(6000);
            }
            catch (ProcessInterruptedException)
            {
                InterruptedContext = true;
                throw;
            }
            catch (Exception error) { lastFailure = error; }
            // Null while booting, or equal to the old id before the unit went down; only a new
            // completed boot starts the checks.
            if (bootId != null && bootId != oldBoot)
            {
                log("Новая загрузка ГУ подтверждена, boot_id=" + bootId + ".");
                try
                {
                    ResumePostboot(expectedIdentity, bootId, rebootTarget,
                        checkApkPermission, 120000);
                }
                catch (Exception error)
                {
                    InterruptedContext = true;
                    throw new IOException(
                        "WELT_POSTBOOT_CHECK_FAILED: проверка после новой загрузки остановлена: " +
                        error.Message +
                        ". Автовозврат и перезагрузка остановлены; рабочий каталог ГУ сохранён.",
                        error);
                }
                return;
            }
            Thread.Sleep(3000);
        }
        InterruptedContext = true;
        throw new IOException(
            "WELT_POSTBOOT_CHECK_FAILED: не подтверждена новая загрузка ГУ за 3 минуты. Повторная команда перезагрузки не отправлялась. Рабочий каталог ГУ сохранён. " +
            (lastFailure == null ? "" : lastFailure.Message));
    }

    /// <summary>
    /// Stops this instance's private adb server within 3 s and ignores any error, so disposal never
    /// throws.
    /// </summary>
    public void Dispose()
    {
        try { Run(new[] { "kill-server" }, 3000); } catch { }
    }

    /// <summary>
    /// Marks a definitive backup stop: DurableBackup rethrows it instead of treating it as a
    /// connection loss, and NeedsCrashLog is read by CaptureCrashLog.
    /// </summary>
    sealed class BackupStoppedException : IOException
    {
        public readonly bool NeedsCrashLog;
        public BackupStoppedException(string message, bool needsCrashLog = false)
            : base(message) { NeedsCrashLog = needsCrashLog; }
    }
}

/// <summary>
/// The unit answered FAIL to a transfer. RetryableTransfer never retries it.
/// </summary>
public sealed class AdbTransferRejectedException : IOException
{
    public AdbTransferRejectedException(string message) : base(message) { }
}

/// <summary>
/// A client of the ADB host protocol on the private server: host:transport, then the sync service (SEND, RECV,
/// QUIT). The timeout bounds every socket read and write.
/// </summary>
sealed class AdbSyncTransfer
{
    /// <summary>
    /// Largest DATA payload; Push sends chunks of this size, and Pull rejects any larger packet.
    /// </summary>
    const int Chunk = 64 * 1024;
    readonly int serverPort;
    readonly string serial;
    readonly int timeoutMs;

    public AdbSyncTransfer(int serverPort, string serial, int timeoutMs)
    {
        this.serverPort = serverPort;
        this.serial = serial;
        this.timeoutMs = timeoutMs;
    }

    /// <summary>
    /// Connects to the private server with the configured timeout, selects the device with
    /// host:transport, then switches the connection to sync mode. On any failure the client is
    /// disposed before the exception propagates.
    /// </summary>
    TcpClient Open()
    {
        var client = new TcpClient { ReceiveTimeout = timeoutMs, SendTimeout = timeoutMs };
        try
        {
            // Wait returns false when the connect does not finish in time, and that becomes a
            // TimeoutException.
            if (!client.ConnectAsync(IPAddress.Loopback, serverPort).Wait(timeoutMs))
                throw new TimeoutException("ADB-сервер не ответил вовремя.");
            var stream = client.GetStream();
            Request(stream, "host:transport:" + serial);
            Request(stream, "sync:");
            return client;
        }
        catch { client.Dispose(); throw; }
    }

    /// <summary>
    /// A host request is prefixed by its length in four hex digits and answered OKAY or FAIL with a message.
    /// </summary>
    static void Request(NetworkStream stream, string request)
    {
        byte[] body = Encoding.UTF8.GetBytes(request);
        stream.Write(Encoding.ASCII.GetBytes(body.Length.ToString("x4")));
        stream.Write(body);
        string status = Encoding.ASCII.GetString(ReadExactly(stream, 4));
        if (status == "OKAY") return;
        if (status != "FAIL") throw new IOException("ADB-сервер вернул неизвестный ответ: " + status);
        // FAIL is followed by a four-hex-digit length and the message, which is read and put into
        // the IOException.
        int length = Convert.ToInt32(Encoding.ASCII.GetString(ReadExactly(stream, 4)), 16);
        throw new IOException("ADB-сервер отказал: " + Encoding.UTF8.GetString(ReadExactly(stream, length)));
    }

    static byte[] ReadExactly(NetworkStream stream, int count)
    {
        var buffer = new byte[count];
        // Stream.ReadExactly throws EndOfStreamException, an IOException, if the connection ends
        // early, so short replies count as retryable I/O errors.
        stream.ReadExactly(buffer, 0, count);
        return buffer;
    }

    /// <summary>
    /// A sync request: four letters, a little-endian number (the data length, or DONE's mtime) and the data.
    /// </summary>
    static void Send(NetworkStream stream, string id, byte[] data, int length)
    {
        // Eight-byte header: four ASCII id letters, then the number written by BitConverter in the
        // host's byte order.
        var header = new byte[8];
        Encoding.ASCII.GetBytes(id, 0, 4, header, 0);
        BitConverter.TryWriteBytes(header.AsSpan(4), length);
        stream.Write(header);
        // Data is written only for a non-empty array; DONE and QUIT pass an empty array, so their
        // length field carries the value alone.
        if (data.Length > 0) stream.Write(data, 0, length);
    }

    static (string Id, int Length) Header(NetworkStream stream)
    {
        byte[] header = ReadExactly(stream, 8);
        return (Encoding.ASCII.GetString(header, 0, 4), BitConverter.ToInt32(header, 4));
    }

    /// <summary>
    /// Reads the FAIL message of the given length and wraps it in the exception type that
    /// RetryableTransfer does not retry.
    /// </summary>
    static AdbTransferRejectedException Rejected(NetworkStream stream, int length)
        => new("ГУ отклонила передачу: " + Encoding.UTF8.GetString(ReadExactly(stream, length)));

    public void Push(string local, string remote, Action<long, long> progress)
    {
        using var client = Open();
        var stream = client.GetStream();
        // SEND carries the remote path, a comma and the fixed mode number 33188.
        byte[] target = Encoding.UTF8.GetBytes(remote + ",33188");
        Send(stream, "SEND", target, target.Length);
        using (var input = File.OpenRead(local))
        {
            long total = input.Length, sent = 0;
            var buffer = new byte[Chunk];
            // An empty file sends no DATA and never calls progress; DONE is still sent.
            for (int read; (read = input.Read(buffer, 0, buffer.Length)) > 0;)
            {
                Send(stream, "DATA", buffer, read);
                sent += read;
                progress?.Invoke(sent, total);
            }
        }
        // DONE carries the current Unix time, in seconds, as the file's mtime.
        Send(stream, "DONE", [], (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var (id, length) = Header(stream);
        // Only OKAY confirms the file. FAIL carries the unit's reason, and any other id is an
        // unexpected reply.
        if (id == "FAIL") throw Rejected(stream, length);
        if (id != "OKAY") throw new IOException("ГУ не подтвердила приём файла.");
        Send(stream, "QUIT", [], 0);
    }

    /// <summary>
    /// Writes exactly expectedBytes to local or throws. An exception from the progress callback propagates.
    /// </summary>
    public void Pull(string remote, string local, long expectedBytes, Action<long, long>? progress)
    {
        using var client = Open();
        var stream = client.GetStream();
        byte[] source = Encoding.UTF8.GetBytes(remote);
        // The reply is a series of DATA packets ended by DONE, or FAIL with a message.
        Send(stream, "RECV", source, source.Length);
        long received = 0;
        // CreateNew fails if the local path already exists; callers always pass a freshly
        // generated name.
        using (var output = new FileStream(local, FileMode.CreateNew, FileAccess.Write))
            while (true)
            {
                var (id, length) = Header(stream);
                if (id == "DONE") break;
                if (id == "FAIL") throw Rejected(stream, length);
                // A packet longer than a chunk, or one that would exceed the expected size, aborts
                // the pull. Example: expected 100000, already 65536 received, a further 65536
                // would make 131072 and throws.
                if (id != "DATA" || length < 0 || length > Chunk || received + length > expectedBytes)
                    throw new IOException("Некорректный ответ ГУ при скачивании файла.");
                output.Write(ReadExactly(stream, length));
                received += length;
                progress?.Invoke(received, expectedBytes);
            }
        // A file shorter than declared fails here after DONE, and the partial local file is left
        // for the caller to delete.
        if (received != expectedBytes)
            throw new IOException("Размер скачанного файла не совпал: " + received + " из " + expectedBytes + " байт.");
        Send(stream, "QUIT", [], 0);
    }
}

/// <summary>
/// Removes a stage on the unit before any backup exists, but only the files this run uploaded, each checked by its
/// SHA-256 with the helper in the stage. Every value goes into the shell through AdbTransport.ShellQuote.
/// </summary>
static class EarlyStageCleanup
{
    /// <summary>
    /// Every value placed in the generated shell text goes through this quoting.
    /// </summary>
    static string Quote(string value) => AdbTransport.ShellQuote(value);

    /// <summary>
    /// Uses $stage, which the Owned prefix sets earlier in the same shell.
    /// </summary>
    const string Hash = "CLASSPATH=\"$stage/WeltInstallerHelper.jar\" app_process / WeltInstallerHelper hash";

    /// <summary>
    /// Model, fingerprint, UID 0 and an owned stage that is a real directory, checked in the current shell.
    /// </summary>
    static string Owned(string stage, string owner, string fingerprint, string model) =>
        "stage=" + Quote(stage) + "; [ \"$(getprop ro.product.model)\" = " + Quote(model) + " ] && " +
        "[ \"$(getprop ro.build.fingerprint)\" = " + Quote(fingerprint) + " ] && [ \"$(id -u)\" = 0 ] && " +
        "[ -d \"$stage\" ] && [ ! -L \"$stage\" ] && [ -f \"$stage/.client-owner\" ] && " +
        "[ ! -L \"$stage/.client-owner\" ] && [ \"$(cat \"$stage/.client-owner\")\" = " + Quote(owner) + " ]";

    /// <summary>
    /// Prints WELT_EARLY_CLEANUP_READY only when the ownership checks pass and nothing, not even a
    /// dangling link, exists at the script's path; otherwise it prints a WELT_STAGE_PRESERVED line.
    /// Both paths end with exit code 0, so Shell does not throw.
    /// </summary>
    public static string PrepareCommand(string stage, string owner, string fingerprint, string model, string script) =>
        "( " + Owned(stage, owner, fingerprint, model) + " && [ ! -e \"$stage\"/" + Quote(script) + " ] && " +
        "[ ! -L \"$stage\"/" + Quote(script) + " ] && echo WELT_EARLY_CLEANUP_READY ) || echo 'WELT_STAGE_PRESERVED prepare'";

    /// <summary>
    /// The launch script: required files must be plain files with their hash, optional ones absent or with their
    /// hash. Only then exactly these files, the owner file and the script go, and the emptied folders with rmdir.
    /// </summary>
    public static string Command(string stage, string owner, string fingerprint, string model,
        Dictionary<string, string> required, Dictionary<string, string> optional, string script)
    {
        // Builds the launch script that EarlyStageCleanup.RunCommand runs later.
        var text = new StringBuilder("#!/system/bin/sh\n");
        // preserve prints its reason and exits with 0, so Shell returns normally and
        // CleanupBeforeBackup decides from the markers.
        text.Append("preserve() { echo \"WELT_STAGE_PRESERVED $1\"; exit 0; }\n");
        text.Append(Owned(stage, owner, fingerprint, model) + " || preserve identity\n");
        // check requires a plain file that is not a symlink, whose helper hash, the first word of
        // the output split by set --, equals the recorded value.
        text.Append("check() { f=$1; want=$2; [ -f \"$stage/$f\" ] && [ ! -L \"$stage/$f\" ] && " +
            "h=$(" + Hash + " \"$stage/$f\") && set -- $h && [ \"$1\" = \"$want\" ]; }\n");
        // absent is true only when the path neither exists nor is a dangling symlink.
        text.Append("absent() { [ ! -e \"$stage/$1\" ] && [ ! -L \"$stage/$1\" ]; }\n");
        foreach (var pair in required)
            text.Append("check " + Quote(pair.Key) + " " + Quote(pair.Value) + " || preserve " + Quote("required " + pair.Key) + "\n");
        // An optional file passes when it is absent or has its recorded hash; anything else
        // preserves the stage.
        foreach (var pair in optional)
            text.Append("absent " + Quote(pair.Key) + " || check " + Quote(pair.Key) + " " + Quote(pair.Value) +
                " || preserve " + Quote("optional " + pair.Key) + "\n");
        // One rm removes all recorded files, the owner file and the launch script itself.
        text.Append("rm -f");
        foreach (var name in required.Keys.Concat(optional.Keys).Append(".client-owner").Append(script))
            text.Append(" \"$stage\"/" + Quote(name));
        text.Append(" || preserve remove\n");
        // Parent folders of the recorded files are removed longest path first, so nested folders
        // go before their parents. Example: "scripts/lib/a.sh" and "scripts/b.sh" give
        // "scripts/lib", then "scripts". Path.GetDirectoryName uses backslashes on Windows, hence
        // the Replace.
        var folders = required.Keys.Concat(optional.Keys).Select(name => Path.GetDirectoryName(name)!.Replace('\\', '/'))
            .Where(folder => folder.Length > 0).Distinct(StringComparer.Ordinal).OrderByDescending(folder => folder.Length);
        // rmdir fails on a non-empty folder, so unknown files keep the folder and the stage in
        // place.
        foreach (var folder in folders)
            text.Append("[ ! -d \"$stage\"/" + Quote(folder) + " ] || rmdir \"$stage\"/" + Quote(folder) + " || preserve folders\n");
        // The stage itself must end up empty; only then is WELT_EARLY_STAGE_REMOVED printed.
        text.Append("rmdir \"$stage\" || preserve stage\necho WELT_EARLY_STAGE_REMOVED\n");
        return text.ToString();
    }

    /// <summary>
    /// Runs the launch script only if the ownership checks pass, the script is a plain non-symlink
    /// file, and the helper's hashes of the helper jar and the script match the recorded values. If
    /// the checks or the script itself exit non-zero, it prints "WELT_STAGE_PRESERVED run".
    /// </summary>
    public static string RunCommand(string stage, string owner, string fingerprint, string model, string script,
        string launchHash, string helperHash) =>
        "( " + Owned(stage, owner, fingerprint, model) + " && launch=\"$stage\"/" + Quote(script) + " && " +
        "[ -f \"$launch\" ] && [ ! -L \"$launch\" ] && [ ! -L \"$stage/WeltInstallerHelper.jar\" ] && " +
        "h=$(" + Hash + " \"$stage/WeltInstallerHelper.jar\") && set -- $h && [ \"$1\" = " + Quote(helperHash) + " ] && " +
        "h=$(" + Hash + " \"$launch\") && set -- $h && [ \"$1\" = " + Quote(launchHash) + " ] ) && " +
        "sh " + Quote(stage + "/" + script) + " || echo 'WELT_STAGE_PRESERVED run'";
}
