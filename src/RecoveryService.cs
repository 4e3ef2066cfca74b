/*
 * Builds, checks and replays a self-contained recovery kit for a head unit reached over ADB.
 * RecoveryWriter copies the running application, adb and the helper jar into a tools folder and
 * writes restore.json, a launcher script and a readme. The restore.sh script and backup.tar must
 * already be in the kit folder. RecoveryService.Validate checks that config against every local
 * file's SHA-256 and the tar layout. Restore then reconnects, confirms device identity, reuses or
 * rebuilds the remote staging directory, runs restore.sh, and optionally reboots and waits for a
 * new boot before post-boot cleanup.
 */
namespace WeltInstaller;

using System.Formats.Tar;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

public static class RecoveryService
{
    /// <summary>
    /// Accepts only lowercase 64-digit hex, the form every SHA-256 comparison in this file uses;
    /// null is treated as empty and fails.
    /// </summary>
    private static bool HashValue(string value) => Regex.IsMatch(value ?? "", "^[a-f0-9]{64}$");
    private static string Local(string directory, string relative)
    {
        // Resolves the relative name inside the directory through Bundle.SafeDestination and runs
        // Bundle.RejectLinks on the result, so every kit file is reached the same checked way.
        var path = Bundle.SafeDestination(directory, relative); Bundle.RejectLinks(path); return path;
    }
    /// <summary>
    /// Returns the parsed configuration only after every structural, address and hash check has
    /// passed; any failure throws IOException.
    /// </summary>
    public static RecoveryConfiguration Validate(string directory)
    {
        directory = Path.GetFullPath(directory); Bundle.RejectLinks(directory);
        var path = Local(directory, "restore.json");
        // The 2 MiB cap is checked on the file length before the JSON is read into memory.
        if (new FileInfo(path).Length > 2 * 1048576L) throw new IOException("Параметры возврата слишком велики.");
        var config = JsonSerializer.Deserialize<RecoveryConfiguration>(File.ReadAllText(path));
        // The file list must hold between 1 and 5000 entries.
        if (config is null || config.schemaVersion != 1 || config.platform != "macos" || config.device is null || config.files is null || config.bootstrapHashes is null || config.files.Count == 0 || config.files.Count > 5000) throw new IOException("Неизвестный формат комплекта возврата.");
        // The SelectionCsv result is discarded, so the call matters here only for whether it
        // throws.
        config.device.RequireComplete(); AdbTransport.SelectionCsv(config.selected);
        // The host must be the IP with ":5555" appended, and ValidateIp on the prefix must give
        // back exactly that prefix, so only a canonical form passes.
        var ip = config.hostSerial ?? ""; if (!ip.EndsWith(":5555", StringComparison.Ordinal) || AdbTransport.ValidateIp(ip[..^5]) + ":5555" != ip) throw new IOException("Неверный адрес в копии.");
        if (!Regex.IsMatch(config.originalStage ?? "", "^/data/local/tmp/welt-installer-[A-Za-z0-9-]+$") || !HashValue(config.archiveSha256) || !HashValue(config.restoreSha256) || config.largestMutationBytes < 0) throw new IOException("Неверные параметры возврата.");
        // Both hashes are checked before the tar is parsed, so ValidateArchive only ever reads the
        // archive the config names.
        if (Bundle.HashFile(Local(directory, "backup.tar")) != config.archiveSha256 || Bundle.HashFile(Local(directory, "restore.sh")) != config.restoreSha256) throw new IOException("Архив или сценарий возврата повреждены.");
        ValidateArchive(Local(directory, "backup.tar"));
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in config.files)
        {
            // Each name must match the character class, appear once (ordinal comparison) and carry
            // a well-formed hash.
            if (item is null || !Regex.IsMatch(item.file ?? "", "^[A-Za-z0-9_./-]+$") || !names.Add(item.file) || !HashValue(item.sha256)) throw new IOException("Неверный список файлов tools.");
            if (Bundle.HashFile(Local(Path.Combine(directory, "tools"), item.file)) != item.sha256) throw new IOException("Повреждён файл возврата: " + item.file);
        }
        // A null cliExecutable cannot pass the Contains check, because the regex above never
        // admits an empty name. So the later Contains('/') calls never run on null, and the
        // executable must sit directly in tools.
        if (!names.Contains("adb") || !names.Contains("WeltInstallerHelper.jar") || !names.Contains(config.cliExecutable ?? "") || config.cliExecutable.Contains('/') || config.cliExecutable.Contains('\\')) throw new IOException("Неполный автономный комплект возврата.");
        if (!config.bootstrapHashes.ContainsKey("WeltInstallerHelper.jar") || !config.bootstrapHashes.ContainsKey("scripts/lib.sh")) throw new IOException("Нет проверяемого runtime возврата.");
        // Runtime keys are limited to the helper jar or paths under scripts/, with no empty, "."
        // or ".." segments. Restore appends them to backups/runtime on the device.
        foreach (var pair in config.bootstrapHashes)
            if ((pair.Key != "WeltInstallerHelper.jar" && !pair.Key.StartsWith("scripts/", StringComparison.Ordinal)) || !Regex.IsMatch(pair.Key, "^[A-Za-z0-9_./-]+$") || pair.Key.Split('/').Any(part => part is "" or "." or "..") || !HashValue(pair.Value)) throw new IOException("Неверный путь runtime возврата.");
        return config;
    }
    /// <summary>
    /// Walks every tar header without extracting anything, and throws on the first entry that
    /// breaks a rule.
    /// </summary>
    internal static void ValidateArchive(string path)
    {
        // The summed payload may not exceed the tar file's own size, which bounds how much
        // extraction can write.
        var maxArchiveBytes = new FileInfo(path).Length; long total = 0; int count = 0;
        var names = new HashSet<string>(StringComparer.Ordinal);
        using var stream = File.OpenRead(path); using var reader = new TarReader(stream);
        for (TarEntry? entry; (entry = reader.GetNextEntry()) is not null;)
        {
            if (++count > 5000) throw new IOException("Слишком много записей архива возврата.");
            // A leading "./" and trailing slashes are removed before checking. For example,
            // "./runtime/" becomes "runtime", and the bare "./" root becomes empty and is skipped
            // on the next line.
            string name = entry.Name; if (name.StartsWith("./", StringComparison.Ordinal)) name = name[2..]; name = name.TrimEnd('/');
            if (name.Length == 0 && entry.EntryType == TarEntryType.Directory) continue;
            if (!Regex.IsMatch(name, "^[A-Za-z0-9_./-]+$") || name.StartsWith('/') || name.Split('/').Any(part => part is "" or "." or "..") || !names.Add(name)) throw new IOException("Небезопасный путь в архиве возврата.");
            // Only directories and regular files are allowed, so symlinks, hard links and device
            // nodes are rejected.
            if (entry.EntryType != TarEntryType.Directory && entry.EntryType != TarEntryType.RegularFile && entry.EntryType != TarEntryType.V7RegularFile) throw new IOException("Ссылки и специальные файлы в архиве возврата запрещены.");
            // checked makes an overflowing sum throw OverflowException rather than wrap past the
            // limit.
            total = checked(total + entry.Length); if (entry.Length < 0 || total > maxArchiveBytes) throw new IOException("Некорректный размер архива возврата.");
        }
        // The three names checked here are the ones the device-side status probe in Restore also
        // looks for after extraction.
        if (!names.Contains("restore.sh") || !names.Contains("runtime/WeltInstallerHelper.jar") || !names.Contains("complete")) throw new IOException("Архив возврата неполон.");
    }
    /// <summary>
    /// For example, a 100 MiB archive with a 300 MiB largest mutation needs 2×100 + max(100, 300) +
    /// 16 = 516 MiB. The uploaded tar and its extracted copy both exist on the device until the tar
    /// is removed.
    /// </summary>
    public static long RequiredData(long archiveBytes, long largestMutationBytes)
    {
        if (archiveBytes < 0 || largestMutationBytes < 0) throw new ArgumentOutOfRangeException();
        return checked(2L * archiveBytes + Math.Max(archiveBytes, largestMutationBytes) + 16L * 1048576L);
    }
    /// <summary>
    /// Runs the whole device-side recovery and rethrows any failure after logging which remote
    /// stage was left in place.
    /// </summary>
    public static InstallResult Restore(string directory, string ip, Action<string> logger, Action<int, int, string> progress)
    {
        void Log(string message) { SessionLog.WriteDiagnostic(message); logger?.Invoke(message); }
        void LogFailure(string description, Exception? error) { SessionLog.WriteDiagnostic(description + error); logger?.Invoke(description + ProcessFailure.Summary(error)); }
        SessionLog.Initialize(null); int index = 0;
        // The total passed to progress is always 7, but the upload and reboot steps only run on
        // some paths. A run that reuses the stage and needs no reboot ends at 5/7.
        void Next(string message) { index++; progress?.Invoke(index, 7, message); Log("Возврат " + index + "/7: " + message); }
        directory = Path.GetFullPath(directory); Next("Проверка локальной копии");
        // An empty or whitespace ip falls back to the saved host with its ":5555" suffix removed;
        // Validate guarantees that suffix.
        var config = Validate(directory); var host = AdbTransport.ValidateIp(string.IsNullOrWhiteSpace(ip) ? config.hostSerial![..^5] : ip);
        // Pulled copies for hash checks go into this uniquely named folder under the session log
        // directory. The finally block removes the folder only if it ended up empty.
        var readbackDirectory = Path.Combine(SessionLog.DirectoryPath, "restore-check-" + Guid.NewGuid().ToString("N"));
        Bundle.SafeDirectory(readbackDirectory);
        using var bundle = Bundle.ForRecoveryTools(Path.Combine(directory, "tools"));
        using var adb = new AdbTransport(bundle, Log, SessionLog.WriteDiagnostic);
        // helper starts at the copy inside the saved stage. It is repointed while a new stage is
        // being built, because the archive is not extracted yet.
        var stage = config.originalStage!; var helper = stage + "/backups/runtime/WeltInstallerHelper.jar";
        bool uploaded = false;
        try
        {
            Next("Подключение и проверка ГУ"); Log(adb.Connect(host)); config.device!.RequireComplete(); VerifyDevice();
            adb.EnsureRoot();
            Next("Проверка сохранённого каталога ГУ");
            // Prints exactly one word. A symlinked stage, or an existing one without runtime,
            // complete and restore.sh, or with symlinked backups/runtime folders, gives CORRUPT
            // rather than being rebuilt.
            string status = adb.Shell("if [ -L " + Quote(stage) + " ]; then echo CORRUPT; elif [ ! -e " + Quote(stage) + " ]; then echo MISSING; elif [ -d " + Quote(stage + "/backups/runtime") + " ] && [ ! -L " + Quote(stage + "/backups") + " ] && [ ! -L " + Quote(stage + "/backups/runtime") + " ] && [ -f " + Quote(stage + "/backups/complete") + " ] && [ -f " + Quote(stage + "/backups/restore.sh") + " ]; then echo EXISTS; else echo CORRUPT; fi", 15000).Trim();
            if (status == "CORRUPT") throw new IOException("Каталог возврата ГУ повреждён. Автоматическая подмена запрещена.");
            if (status == "EXISTS") VerifyRuntime();
            else if (status == "MISSING")
            {
                // A missing stage gets a fresh random name instead of originalStage, and the
                // helper jar is first placed at the stage root.
                stage = "/data/local/tmp/welt-installer-" + Guid.NewGuid().ToString("N"); helper = stage + "/WeltInstallerHelper.jar";
                adb.Shell("umask 077; mkdir " + Quote(stage) + " && mkdir " + Quote(stage + "/backups"), 15000);
                // The helper goes up as a bootstrap upload, checked by pulling it back, since it
                // cannot hash anything before it is on the device.
                Upload(bundle.FilePath("WeltInstallerHelper.jar"), helper, true);
                // The helper's space output must parse as a plain invariant-culture integer;
                // anything else throws FormatException before the archive is sent.
                long available = long.Parse(RunHelper("space", "/data"), System.Globalization.CultureInfo.InvariantCulture);
                string archive = Local(directory, "backup.tar");
                long archiveBytes = new FileInfo(archive).Length, required = RequiredData(archiveBytes, config.largestMutationBytes);
                Log("RECOVERY SPACE /data available=" + available + " required=" + required);
                if (available < required) throw new IOException("Недостаточно места на ГУ для безопасного возврата. Архив не передавался.");
                Next("Передача и проверка локального архива"); string remoteArchive = stage + "/restore-upload.tar";
                // uploaded stays true until the tar is deleted, so the catch block can report that
                // the transferred archive is still on the device.
                Upload(archive, remoteArchive, false); uploaded = true;
                if (RemoteHash(remoteArchive) != config.archiveSha256) throw new IOException("SHA-256 архива на ГУ не совпал.");
                // The extracted runtime is checked against the kit hashes before the tar is
                // deleted and before helper switches to the extracted jar.
                adb.Shell("cd " + Quote(stage + "/backups") + " && tar -xf " + Quote(remoteArchive), 300000); VerifyRuntime(); adb.Shell("rm -f " + Quote(remoteArchive), 15000); uploaded = false;
                helper = stage + "/backups/runtime/WeltInstallerHelper.jar";
            }
            else throw new IOException("Неоднозначное состояние каталога возврата.");
            Next("Возврат сохранённых файлов и настроек"); VerifyDevice(); string remoteScript = stage + "/backups/restore.sh";
            // The script runs from whichever stage is current, the reused original or the new
            // random one.
            string output = adb.Shell("sh " + Quote(remoteScript), 300000); Log(output);
            if (RebootSafety.IsBlocked(output)) RebootSafety.RequireSafe(output);
            // The success marker must be a whole line; a trailing carriage return is allowed for
            // CRLF shell output.
            if (!Regex.IsMatch(output, "(?m)^WELT_OK_RESTORE\\r?$")) throw new IOException("Сценарий не подтвердил завершение возврата.");
            bool manual = output.Contains("WELT_ADB_RESTORE_BOOTSTRAP_REQUIRED");
            if (manual)
            {
                // Manual mode runs the reboot safety check but never reboots, leaving that to the
                // user.
                RebootSafety.RequireSafe(adb.Shell(RebootSafety.Command(stage), 30000));
                Log("Файлы возвращены. Перезагрузите ГУ вручную; для следующего подключения может понадобиться подготовленная флешка.");
            }
            else if (output.Contains("WELT_REBOOT_REQUIRED"))
            {
                Next("Перезагрузка и проверка новой загрузки"); RebootSafety.RequireSafe(adb.Shell(RebootSafety.Command(stage), 30000));
                // The current boot_id is saved so that a later reading proves the unit really
                // restarted, not just that it reconnected.
                string oldBoot = adb.Shell("cat /proc/sys/kernel/random/boot_id", 10000).Trim(); if (!Regex.IsMatch(oldBoot, "^[a-fA-F0-9-]{36}$")) throw new IOException("Не найден идентификатор загрузки.");
                // An IOException from the reboot command is ignored, because the connection can
                // drop while the unit goes down.
                try { adb.Device(["reboot"], 15000); } catch (IOException) { }
                // After an initial 10 s pause, the loop polls every 3 s for up to 3 minutes.
                // Failed connects or shell calls count as not yet booted.
                Thread.Sleep(10000); var deadline = DateTime.UtcNow.AddMinutes(3); bool booted = false;
                while (DateTime.UtcNow < deadline)
                {
                    try
                    {
                        try { adb.Run(["disconnect", adb.Serial], 5000); } catch { }
                        adb.Run(["connect", adb.Serial], 6000);
                        var boot = adb.Shell("cat /proc/sys/kernel/random/boot_id; getprop sys.boot_completed", 6000).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
                        // Only two non-empty lines count: a boot_id different from the old one and
                        // sys.boot_completed equal to 1.
                        if (boot.Length == 2 && boot[0] != oldBoot && boot[1].Trim() == "1") { booted = true; break; }
                    }
                    catch { }
                    Thread.Sleep(3000);
                }
                if (!booted) throw new IOException("Возврат выполнен, но новая загрузка не подтверждена. Не повторяйте запись до проверки ГУ.");
                VerifyDevice(); adb.EnsureRoot();
                // Post-boot cleanup runs only when the local restore.sh contains the cleanup
                // marker, so scripts without that feature skip the step.
                if (File.ReadAllText(Local(directory, "restore.sh")).Contains(RebootSafety.CleanupFeature))
                {
                    var cleanup = adb.Shell("sh " + Quote(remoteScript) + " postboot-cleanup", 300000); Log(cleanup);
                    if (!Regex.IsMatch(cleanup, "(?m)^WELT_OK_POSTBOOT_CLEANUP\\r?$")) throw new IOException("Очистка после возврата не подтверждена.");
                }
                RebootSafety.RequireSafe(adb.Shell(RebootSafety.Command(stage), 30000));
            }
            Next("Сохранённое состояние возвращено");
            // ActionRequired and ManualRebootRequired are both set from the manual-bootstrap
            // marker.
            return new InstallResult { BackupDirectory = directory, ActionRequired = manual, ManualRebootRequired = manual };
        }
        catch (Exception exception)
        {
            // The remote stage is never removed on failure; its path is logged so the unit can be
            // inspected before any retry.
            SessionLog.WriteDiagnostic("RESTORE FAILED: " + exception); Log("Рабочий каталог ГУ сохранён: " + stage + (uploaded ? "; переданный архив сохранён" : ""));
            throw;
        }
        finally { try { Bundle.RejectLinks(readbackDirectory); if (!Directory.EnumerateFileSystemEntries(readbackDirectory).Any()) Directory.Delete(readbackDirectory, false); } catch (Exception e) { LogFailure("", e); } }
        void VerifyDevice() { adb.VerifyIdentity(); if (!config.device!.SameAs(adb.Identity)) throw new IOException("Копия относится к другой ГУ или прошивке."); }
        // Hashing gets a 300 s timeout because it reads large files; every other helper operation
        // gets 30 s.
        string RunHelper(string operation, string argument) => adb.Shell("CLASSPATH=" + Quote(helper) + " app_process / WeltInstallerHelper " + operation + " " + Quote(argument), operation == "hash" ? 300000 : 30000).Trim();
        string RemoteHash(string path)
        {
            // Only the first whitespace-separated token of the helper output is taken as the
            // digest, then checked for the strict hex form.
            string hash = RunHelper("hash", path).Split(' ', '\t', '\n', '\r')[0];
            if (!HashValue(hash)) throw new IOException("Служба возврата не вернула SHA-256.");
            return hash;
        }
        void VerifyRemote(string remote, string expected)
        {
            string copy = Path.Combine(readbackDirectory, Guid.NewGuid().ToString("N"));
            // The remote path is probed for a regular, non-symlink file before it is pulled. The
            // local copy is removed in the finally block whether hashing passes or not.
            try { adb.Shell("[ -f " + Quote(remote) + " ] && [ ! -L " + Quote(remote) + " ]", 10000); adb.Device(["pull", remote, copy], 120000); if (Bundle.HashFile(copy) != expected) throw new IOException("Удалённый runtime возврата повреждён: " + remote); }
            finally { adb.RemoveLocalTransferPart(copy); }
        }
        // Pushes to a uniquely named temporary file, checks its hash, then moves it into place, so
        // the target name only ever holds a verified file.
        void Upload(string local, string remote, bool bootstrap)
        {
            string expected = Bundle.HashFile(local);
            // Up to three attempts are made. The when filter lets the third failure escape, and it
            // is logged only after the finally block has tried to delete the temporary file.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                string temporary = remote + ".part-" + Guid.NewGuid().ToString("N"); bool committed = false, preserveTemporary = true;
                try
                {
                    VerifyDevice(); adb.Device(["push", local, temporary], 300000);
                    if (bootstrap) VerifyRemote(temporary, expected);
                    else if (RemoteHash(temporary) != expected) throw new IOException("Переданный файл возврата повреждён.");
                    adb.Shell("mv -f " + Quote(temporary) + " " + Quote(remote), 30000); committed = true; break;
                }
                catch (Exception transferFailure) when (attempt < 3)
                {
                    LogFailure("", transferFailure);
                    // The flag is cleared while reconnecting. If recovery itself fails, the
                    // finally block skips the remote rm on a link known to be broken; after a
                    // successful reconnect it is set again so the stale temporary file is deleted.
                    preserveTemporary = false;
                    try { adb.PrepareRecovery(); VerifyDevice(); }
                    catch (Exception recovery) { throw new IOException("Не удалось восстановить связь после сбоя передачи возврата. " + ProcessFailure.Summary(transferFailure) + ". " + ProcessFailure.Summary(recovery), new AggregateException(transferFailure, recovery)); }
                    preserveTemporary = true;
                }
                finally { if (!committed && preserveTemporary) try { VerifyDevice(); adb.Shell("rm -f " + Quote(temporary), 10000); } catch (Exception e) { LogFailure("", e); } }
            }
        }
        // Checks restore.sh plus every runtime file listed in bootstrapHashes by pulling each one
        // and comparing hashes locally.
        void VerifyRuntime()
        {
            VerifyRemote(stage + "/backups/restore.sh", config.restoreSha256);
            foreach (var item in config.bootstrapHashes!) VerifyRemote(stage + "/backups/runtime/" + item.Key, item.Value);
        }
    }
    /// <summary>
    /// All remote paths pass through this before being joined into shell command strings.
    /// </summary>
    internal static string Quote(string value) => AdbTransport.ShellQuote(value);
}

/// <summary>
/// Lowercase property names are the JSON keys as written and read by JsonSerializer with default
/// options.
/// </summary>
public sealed class RecoveryFile
{
    public string file { get; set; }
    public string sha256 { get; set; }
    /// <summary>
    /// Set at write time from the source file's user-execute bit, or true for the CLI and adb.
    /// </summary>
    public bool executable { get; set; }
}

public sealed class RecoveryConfiguration
{
    public int schemaVersion { get; set; }
    public string? installerVersion { get; set; }
    public string platform { get; set; }
    public string? hostSerial { get; set; }
    public DeviceIdentity? device { get; set; }
    public string[] selected { get; set; }
    public string archiveSha256 { get; set; }
    public string restoreSha256 { get; set; }
    public string originalStage { get; set; }
    /// <summary>
    /// Size of the largest selected file component, which feeds the free-space formula in
    /// RequiredData.
    /// </summary>
    public long largestMutationBytes { get; set; }
    public string cliExecutable { get; set; }
    public List<RecoveryFile> files { get; set; }
    public Dictionary<string, string> bootstrapHashes { get; set; }
}

internal static class RecoveryWriter
{
    /// <summary>
    /// Iteratively walks the application base directory and returns forward-slash relative paths of
    /// every file. The payload zip at the top level and the whole Resources tree are skipped, and
    /// each entry is passed to Bundle.RejectLinks.
    /// </summary>
    private static List<string> RuntimeFiles()
    {
        string baseDirectory = Path.GetFullPath(AppContext.BaseDirectory); Bundle.RejectLinks(baseDirectory);
        var result = new List<string>(); var pending = new Stack<string>(); pending.Push(baseDirectory);
        while (pending.Count != 0)
            foreach (string item in Directory.EnumerateFileSystemEntries(pending.Pop()))
            {
                string relative = Path.GetRelativePath(baseDirectory, item).Replace('\\', '/');
                if (relative is "payload-bundle.zip" or "Resources" || relative.StartsWith("Resources/", StringComparison.Ordinal)) continue;
                Bundle.RejectLinks(item);
                if (Directory.Exists(item)) pending.Push(item); else result.Add(relative);
            }
        return result;
    }
    public static long RequiredToolBytes(Bundle bundle)
    {
        long total = 0;
        // It sums the same file list RuntimeFiles gives Write, so the estimate tracks what will be
        // copied.
        foreach (string item in RuntimeFiles()) total = checked(total + new FileInfo(Bundle.SafeDestination(AppContext.BaseDirectory, item)).Length);
        // Adds adb, the helper jar and a 1 MiB margin; checked turns overflow into an exception.
        return checked(total + new FileInfo(bundle.FilePath("adb")).Length + new FileInfo(bundle.FilePath("WeltInstallerHelper.jar")).Length + 1048576L);
    }
    /// <summary>
    /// restore.sh must already be in the directory, because its hash is taken below. backup.tar is
    /// not written here, yet Validate requires it later.
    /// </summary>
    public static void Write(string directory, Bundle bundle, DeviceIdentity identity, string hostSerial, string[] selected, string archiveHash, string originalStage)
    {
        identity.RequireComplete(); AdbTransport.SelectionCsv(selected); string tools = Path.Combine(directory, "tools"); Bundle.SafeDirectory(tools);
        var records = new List<RecoveryFile>(); var names = new HashSet<string>(StringComparer.Ordinal);
        void Add(string source, string relative, bool executableFile)
        {
            // Duplicate relative names throw, and File.Copy with overwrite false also throws if
            // the destination exists. The hash is taken of the copy, not the source.
            if (!names.Add(relative)) throw new IOException("Повтор файла восстановления: " + relative);
            string destination = Bundle.SafeDestination(tools, relative); Bundle.SafeDirectory(Path.GetDirectoryName(destination));
            File.Copy(source, destination, false); Bundle.PrivateMode(destination, false); if (executableFile) Bundle.PrivateExecutable(destination);
            records.Add(new RecoveryFile { file = relative, sha256 = Bundle.HashFile(destination), executable = executableFile });
        }
        string cli = Path.GetFileName(Environment.ProcessPath ?? ""); var runtimeFiles = RuntimeFiles();
        // The running executable's file name must be one of the copied runtime files, because
        // Restore.command launches it from tools.
        if (!Regex.IsMatch(cli, "^[A-Za-z0-9_.-]+$") || !runtimeFiles.Contains(cli)) throw new IOException("Не найден автономный исполняемый файл восстановления. Установите полную сборку приложения.");
        foreach (string item in runtimeFiles)
        {
            string source = Bundle.SafeDestination(AppContext.BaseDirectory, item);
            // On Windows only the CLI itself is marked executable; elsewhere any file with the
            // user-execute bit keeps it.
            bool executableFile = item == cli || (!OperatingSystem.IsWindows() && (File.GetUnixFileMode(source) & UnixFileMode.UserExecute) != 0);
            Add(source, item, executableFile);
        }
        Add(bundle.FilePath("adb"), "adb", true); Add(bundle.FilePath("WeltInstallerHelper.jar"), "WeltInstallerHelper.jar", false);
        // Only the helper jar and scripts/ entries from the bundle manifest become runtime hashes,
        // matching the key rule Validate enforces.
        var hashes = bundle.Manifest.files.Where(item => item.file == "WeltInstallerHelper.jar" || item.file.StartsWith("scripts/", StringComparison.Ordinal)).ToDictionary(item => item.file, item => item.sha256, StringComparer.Ordinal);
        // DefaultIfEmpty(0) gives 0 when no file component was selected, so Max never throws on an
        // empty selection.
        long largest = selected.Where(ComponentNames.IsFileComponent).Select(id => new FileInfo(bundle.FilePath(bundle.Get(id).file)).Length).DefaultIfEmpty(0).Max();
        var config = new RecoveryConfiguration { schemaVersion = 1, installerVersion = BuildInfo.Version, platform = "macos", hostSerial = hostSerial, device = identity,
            selected = selected, archiveSha256 = archiveHash, restoreSha256 = Bundle.HashFile(Path.Combine(directory, "restore.sh")), originalStage = originalStage,
            largestMutationBytes = largest, cliExecutable = cli, files = records, bootstrapHashes = hashes };
        Bundle.WritePrivate(Path.Combine(directory, "restore.json"), JsonSerializer.SerializeToUtf8Bytes(config, new JsonSerializerOptions { WriteIndented = true }));
        // The launcher resolves its own folder with pwd -P, then replaces itself with the tools
        // CLI in --restore mode, forwarding any extra arguments.
        string script = "#!/bin/sh\nset -eu\nHERE=$(CDPATH= cd -- \"$(dirname -- \"$0\")\" && pwd -P)\nexec \"$HERE/tools/" + cli + "\" --restore \"$HERE\" \"$@\"\n";
        Bundle.WritePrivate(Path.Combine(directory, "Restore.command"), Encoding.UTF8.GetBytes(script)); Bundle.PrivateExecutable(Path.Combine(directory, "Restore.command"));
        Bundle.WritePrivate(Path.Combine(directory, "ВОССТАНОВЛЕНИЕ.txt"), Encoding.UTF8.GetBytes("WELT Installer " + BuildInfo.Version + " — macOS\n\nОткройте Restore.command в Finder. Возвращаются изменения выбранной сессии. Для проверки комплекта без подключения запустите Restore.command --validate-only. Если адрес ГУ изменился, добавьте --ip 192.168.1.10.\n\nСохраняйте всю папку, включая tools, backup.tar, restore.sh и restore.json. Комплект автономен и не требует установленного .NET. Проверяются устройство, прошивка и контрольные суммы. При отсутствии доступа ADB сначала восстановите подключение. Если перезагрузка заблокирована, не перезагружайте ГУ вручную.\n"));
    }
}
