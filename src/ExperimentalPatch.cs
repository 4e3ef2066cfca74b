/*
 * Runs an experimental patch, or its restore, on a connected head unit over ADB, for the kind
 * "recovery" or "bootmonitor". Apply stages the bundle and runs the device script's prepare step.
 * It then downloads the backup files that step lists into a new timestamped local folder, checks
 * them against a SHA-256 index and writes a receipt, then runs apply, verify and cleanup. Restore
 * reads that receipt from an existing folder, re-checks every local file, pushes the files back
 * and compares remote hashes before running restore. Device output counts only through the marker
 * lines parsed by ParsePrepare and RequireSuccess, and FileRecord limits which names and sizes are
 * accepted.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WeltInstaller {
    internal sealed class ExperimentalPatch {
        /// <summary>
        /// One checked backup entry. The constructor rejects any name outside BackupNames plus the
        /// index, any size that is not a positive integer within a per-name limit, and any hash
        /// that is not 64 lowercase hex digits.
        /// </summary>
        internal sealed class FileRecord {
            public readonly string Name;
            public readonly string Hash;
            public readonly long Size;
            public FileRecord(string name, string size, string hash, string kind) {
                RequireKindName(kind);
                if (name != IndexPath && !BackupNames.Contains(name))
                    throw InvalidBackup();
                // The limit is chosen by name. The recovery reserved patch may be 14680064 bytes
                // (14 MiB), .img files 64 MiB, other .bin files 2 MiB, and anything else 64 KiB.
                // For example, "experimental/plan.txt" with size "70000" exceeds 65536 and throws.
                long limit = name == "experimental/reserved.patch.bin" && kind == "recovery" ? 14680064L
                    : name.EndsWith(".img", StringComparison.Ordinal) ? 64 * MiB
                    : name.EndsWith(".bin", StringComparison.Ordinal) ? 2 * MiB : 64L * 1024L;
                // NumberStyles.None rejects signs, spaces and separators, so "+5" or " 5" fails.
                // Size is filled through the out parameter before the range checks read it.
                if (!Int64.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out Size) || Size <= 0 || Size > limit || !Sha256.IsMatch(hash))
                    throw InvalidBackup();
                // Before-images must have an exact size: the reserved image is 14680064 bytes and
                // the rootfs images are 67108864 bytes, whatever the kind.
                if (name.EndsWith(".before.img", StringComparison.Ordinal)) {
                    long required = name.EndsWith("reserved.before.img", StringComparison.Ordinal) ? 14680064L : 67108864L;
                    if (Size != required) throw InvalidBackup();
                }
                if (name == "experimental/reserved.patch.bin") {
                    // For bootmonitor the reserved patch must be exactly 1 byte. For recovery it
                    // must be the full 14 MiB, which is also its limit above.
                    long required = kind == "recovery" ? 14680064L : 1L;
                    if (Size != required) throw InvalidBackup();
                }
                if (name == "experimental/rootfs.patch.bin" || name == "experimental/rootfs.original.bin" ||
                    name == "experimental/rootfsb.patch.bin" || name == "experimental/rootfsb.original.bin") {
                    // The four rootfs patch and original files must be exactly 4 bytes for
                    // recovery and 2296 bytes for bootmonitor.
                    int required = kind == "recovery" ? 4 : 2296;
                    if (Size != required) throw InvalidBackup();
                }
                Name = name;
                Hash = hash;
            }
        }

        const string ScriptPath = "scripts/experimental-patches.sh";
        /// <summary>
        /// The index is not in BackupNames. RequireComplete adds it only when the listing being
        /// checked should contain it.
        /// </summary>
        const string IndexPath = "experimental/backup-index.txt";
        readonly string kind;
        const long MiB = 1024 * 1024;
        /// <summary>
        /// These are the files a backup must hold besides the index. RequireComplete requires each
        /// to appear exactly once.
        /// </summary>
        static readonly string[] BackupNames = {
            "experimental/kind.txt", "experimental/identity.txt", "experimental/backup/identity.txt",
            "experimental/backup/hashes.txt", "experimental/backup/rootfs.before.img",
            "experimental/backup/rootfsb.before.img", "experimental/backup/reserved.before.img",
            "experimental/rootfs.patch.bin", "experimental/rootfs.original.bin",
            "experimental/rootfsb.patch.bin", "experimental/rootfsb.original.bin",
            "experimental/reserved.patch.bin", "experimental/plan.txt"
        };
        /// <summary>
        /// CanStage requires all of these bundle entries.
        /// </summary>
        static readonly string[] StagedFiles = {
            "WeltInstallerHelper.jar", "scripts/experimental-patches.sh", "scripts/payload-rules.sh"
        };
        const string BuildFingerprint = "HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/";
        /// <summary>
        /// \A and \z anchor the whole string, so a value with a trailing newline fails to match.
        /// </summary>
        static readonly Regex Sha256 = new Regex("\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant);
        readonly AdbTransport adb;
        readonly Bundle bundle;
        readonly Action<string> log;
        readonly Action<string> progress;
        /// <summary>
        /// This receipt is written only after a fully verified download. Its content is the index
        /// hash, which Restore reads back as the acknowledgement.
        /// </summary>
        string ReadyReceipt { get { return kind + "-verified.sha256"; } }
        string Title { get { return kind == "recovery" ? "recovery" : "Bootmonitor"; } }

        public string BackupDirectory { get; private set; }
        public bool LocalBackupVerified { get; private set; }

        public ExperimentalPatch(AdbTransport adb, Bundle bundle, Action<string> log, Action<string> progress, string kind) {
            RequireKindName(kind);
            this.kind = kind;
            this.adb = adb;
            this.bundle = bundle;
            this.log = log;
            this.progress = progress;
        }

        /// <summary>
        /// The kind check limits the last path segment to one of two fixed values.
        /// </summary>
        public static string BackupRoot(string kind) {
            RequireKindName(kind);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "WeltInstallerBackups", "Experimental", kind);
        }

        public static bool CanStage(Bundle bundle) {
            return bundle != null && StagedFiles.All(name => Array.IndexOf(bundle.Entries, name) >= 0);
        }

        /// <summary>
        /// Both the model and the full fingerprint must match exactly; only builds 29 and 66 pass.
        /// </summary>
        public static bool Supports(DeviceIdentity identity) {
            return identity != null && (identity.model == "CQ1301" || identity.model == "CQ1301-AA") &&
                (identity.fingerprint == "HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/29:user/dev-keys" ||
                 identity.fingerprint == "HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/66:user/dev-keys");
        }

        public void Apply(bool sendTelemetry) {
            RequireTarget();
            // The folder name is a local timestamp plus 8 hex characters of a GUID, so two runs
            // within the same second still get different folders.
            BackupDirectory = Path.Combine(BackupRoot(kind), DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" +
                Guid.NewGuid().ToString("N").Substring(0, 8));
            TelemetryReport report = sendTelemetry ? new TelemetryReport(new[] { kind + "-experimental" }, log, null, false, false) : null;
            Run("apply", report);
        }

        public void Restore(string backupDirectory) {
            RequireTarget();
            // Restore normalizes the given path and sends no telemetry.
            BackupDirectory = Path.GetFullPath(backupDirectory);
            Run("restore", null);
        }

        void RequireTarget() {
            if (adb.Serial == null || !Supports(adb.Identity) || !CanStage(bundle))
                throw new IOException("Подключитесь к совместимой ГУ. Проверены профили CQ1301 и CQ1301-AA с прошивками 29 и 66.");
        }

        void Run(string action, TelemetryReport report) {
            // step always holds the last progress label, so the finally block can report where a
            // failure happened. stage keeps the ADB stage before the run; a different value after
            // a failure means a stage was created and left on the unit. started marks that the
            // changing command was sent.
            string step = "Проверка ГУ и локального места";
            string stage = adb.Stage;
            string failure = null;
            bool started = false;
            log(Title + ": " + action + ", ГУ " + adb.Serial + ", папка копии " + BackupDirectory);
            try {
                progress(step);
                FileRecord[] backupFiles = null;
                string acknowledgement = null;
                if (action == "apply") {
                    // Apply refuses an existing folder, so an earlier backup is never written
                    // over.
                    LocalStorage.RequireSpace(BackupDirectory, 300L * MiB, "резервная копия " + Title, log);
                    if (Directory.Exists(BackupDirectory)) throw new IOException("Папка текущей копии уже существует.");
                    Bundle.SafeDirectory(BackupDirectory);
                    SessionLog.AttachBackup(BackupDirectory);
                } else {
                    RequireDirectory(BackupDirectory);
                    string ackPath = LocalPath(ReadyReceipt);
                    // A valid receipt is 64 hex digits plus a line break, so anything over 80
                    // bytes is rejected before it is read.
                    if (new FileInfo(ackPath).Length > 80L) throw InvalidBackup();
                    acknowledgement = File.ReadAllText(ackPath).TrimEnd('\r', '\n');
                    backupFiles = ReadLocalIndex(acknowledgement);
                    // Every file's size and hash, and the recorded kind, are checked before
                    // anything is staged on the unit.
                    foreach (FileRecord entry in backupFiles) VerifyLocal(entry);
                    RequireKind();
                    LocalBackupVerified = true;
                }
                progress(step = "Подготовка проверенных файлов " + Title);
                adb.StageExperimentalBundle(bundle);
                if (report != null) report.Capture(adb, bundle);
                if (action == "apply") {
                    progress(step = "Проверка прошивки и резервное копирование на ГУ");
                    // The prepare output supplies the file list and the index hash. The second
                    // space check covers the actual total size plus the reserve.
                    backupFiles = ParsePrepare(Invoke("prepare", null), kind, out acknowledgement);
                    progress(step = "Скачивание и проверка резервной копии на компьютере");
                    LocalStorage.RequireSpace(BackupDirectory, backupFiles.Sum(entry => entry.Size) + LocalStorage.ReserveBytes,
                        "скачивание копии " + Title, log);
                    // The index is downloaded first and checked against the hash from prepare.
                    // Every entry must then agree in size and hash with prepare's listing, so both
                    // sources must match before the bulk download starts.
                    Download(backupFiles.First(entry => entry.Name == IndexPath));
                    FileRecord[] indexed = ReadLocalIndex(acknowledgement);
                    foreach (FileRecord entry in indexed.Where(entry => entry.Name != IndexPath))
                        if (entry.Size != backupFiles.First(file => file.Name == entry.Name).Size ||
                            entry.Hash != backupFiles.First(file => file.Name == entry.Name).Hash)
                            throw InvalidBackup();
                    foreach (FileRecord entry in indexed.Where(entry => entry.Name != IndexPath)) Download(entry);
                    RequireKind();
                    // CreateNew fails if a receipt already exists, and Flush(true) forces the
                    // bytes to disk. Because the receipt comes last, its presence marks a complete
                    // backup.
                    using (var ready = new FileStream(LocalPath(ReadyReceipt), FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        byte[] data = Encoding.ASCII.GetBytes(acknowledgement + "\n");
                        ready.Write(data, 0, data.Length);
                        ready.Flush(true);
                    }
                    LocalBackupVerified = true;
                    log("Копия " + Title + " проверена по SHA-256 и сохранена. Индекс " + acknowledgement);
                } else {
                    progress(step = "Передача проверенной копии на ГУ " + Title);
                    // The unit needs the backup's total size plus 16 MiB of headroom.
                    RequireRemoteSpace(backupFiles.Sum(entry => entry.Size) + 16L * MiB);
                    foreach (FileRecord entry in backupFiles) {
                        string target = adb.Stage + "/" + entry.Name;
                        // This creates the parent directory of each target, cut at its last '/'.
                        // After the push, the remote hash is compared case-insensitively with the
                        // indexed one.
                        adb.Shell("mkdir -p " + AdbTransport.ShellQuote(target.Substring(0, target.LastIndexOf('/'))), 10000);
                        adb.Push(LocalPath(entry.Name), target);
                        if (!String.Equals(adb.RemoteHash(target), entry.Hash, StringComparison.OrdinalIgnoreCase))
                            throw InvalidBackup();
                    }
                }
                // The identity is checked again just before the first changing command.
                adb.VerifyIdentity();
                progress(step = action == "apply" ? "Применение патча " + Title : "Возврат исходного " + Title);
                // started is set before the call, so a failure inside it still logs the warning
                // that the result is unconfirmed.
                started = true;
                RequireSuccess(Invoke(action, acknowledgement), action, kind);
                if (action == "apply") {
                    progress(step = "Проверка результата и режима чтения " + Title);
                    RequireSuccess(Invoke("verify", acknowledgement), "verify", kind);
                }
                log(Title + ": проверка завершилась успешно. ГУ не перезагружалось.");
                progress(step = "Удаление временных файлов " + Title);
                // Cleanup errors are only logged, so a patch that applied and verified is not
                // reported as failed.
                try {
                    RequireSuccess(Invoke("cleanup", acknowledgement), "cleanup", kind);
                    adb.RemoveOwnedExperimentalStage();
                } catch (Exception cleanupError) {
                    log("Не удалось подтвердить очистку временных файлов " + Title + ": " + cleanupError.Message);
                }
            } catch (Exception error) {
                if (error.Message.Contains("WELT_EXPERIMENTAL_PRECHECK result=failed action=prepare backup_started=0 changes_started=0"))
                    log("Проверка совместимости остановлена. Резервное копирование и изменения не начинались.");
                failure = error.Message;
                log(Title + ": операция остановлена. " + error);
                adb.CaptureCrashLog(error);
                if (stage != adb.Stage) log("Временные файлы экспериментального патча сохранены на ГУ: " + adb.Stage);
                if (started) log("Результат экспериментального патча не подтверждён. Каталог на ГУ сохранён. Не перезагружайте ГУ до проверки.");
                // The bare throw keeps the stack. The finally block still sends telemetry with the
                // message and the last step.
                throw;
            } finally {
                if (report != null) report.Finish(failure == null ? "success" : "failed", failure, step);
            }
        }

        string Invoke(string action, string acknowledgement) {
            // The command is "sh <script> <action> <stage> <kind> [ack]". Paths and the
            // acknowledgement are quoted, while action and kind come from fixed strings in this
            // class. The 600000 ms timeout allows up to ten minutes.
            string command = "sh " + AdbTransport.ShellQuote(adb.Stage + "/scripts/experimental-patches.sh") + " " +
                action + " " + AdbTransport.ShellQuote(adb.Stage) + " " + kind;
            if (acknowledgement != null) command += " " + AdbTransport.ShellQuote(acknowledgement);
            string output = adb.Shell(command, 600000);
            if (!String.IsNullOrWhiteSpace(output)) log(output);
            return output;
        }

        void RequireRemoteSpace(long needed) {
            string stage = AdbTransport.ShellQuote(adb.Stage);
            long available;
            // The helper jar runs through app_process and prints the free byte count. After
            // trimming, the output must be plain digits, otherwise this throws.
            if (!Int64.TryParse(adb.Shell("CLASSPATH=" + AdbTransport.ShellQuote(adb.Stage + "/WeltInstallerHelper.jar") +
                    " app_process / WeltInstallerHelper space " + stage, 15000).Trim(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out available))
                throw new IOException("Не удалось определить свободное место на ГУ для возврата " + Title + ".");
            log("Возврат " + Title + ": на ГУ доступно " + available + " байт, требуется " + needed + " байт.");
            if (available < needed)
                throw new IOException("На ГУ недостаточно свободного места для передачи копии " + Title + ".");
        }

        internal static void RequireSuccess(string output, string action, string kind) {
            RequireKindName(kind);
            string expected = "WELT_EXPERIMENTAL_OK action=" + action + " patch=" + kind;
            // Exactly one line may start with the OK marker, and it must match in full, e.g.
            // "WELT_EXPERIMENTAL_OK action=verify patch=recovery". Two OK lines, or one for
            // another action, fail.
            string[] results = Lines(output).Where(line => line.StartsWith("WELT_EXPERIMENTAL_OK", StringComparison.Ordinal)).ToArray();
            if (results.Length != 1 || results[0] != expected)
                throw new IOException("ГУ не подтвердила результат экспериментальной операции.");
        }

        internal static FileRecord[] ParsePrepare(string output, string kind, out string acknowledgement) {
            RequireKindName(kind);
            string[] lines = Lines(output);
            string[] ready = lines.Where(line => line.StartsWith("WELT_EXPERIMENTAL_READY", StringComparison.Ordinal)).ToArray();
            // Exactly one READY line is allowed. The second test requires a space after the
            // marker, so "WELT_EXPERIMENTAL_READYX" is counted but then rejected.
            if (ready.Length != 1 || !ready[0].StartsWith("WELT_EXPERIMENTAL_READY ", StringComparison.Ordinal))
                throw InvalidBackup();
            acknowledgement = ready[0].Substring("WELT_EXPERIMENTAL_READY ".Length);
            if (!Sha256.IsMatch(acknowledgement)) throw InvalidBackup();
            var result = new List<FileRecord>();
            foreach (string line in lines.Where(value => value.StartsWith("WELT_EXPERIMENTAL_FILE", StringComparison.Ordinal))) {
                // The expected form is "WELT_EXPERIMENTAL_FILE <name> <size> <hash>". The split is
                // on single spaces, so a doubled space adds an empty field and fails the count.
                string[] fields = line.Split(' ');
                if (fields.Length != 4 || fields[0] != "WELT_EXPERIMENTAL_FILE") throw InvalidBackup();
                result.Add(new FileRecord(fields[1], fields[2], fields[3], kind));
            }
            RequireComplete(result, true);
            // RequireComplete has already ensured exactly one index record; its hash must equal
            // the READY hash.
            if (result.Single(record => record.Name == IndexPath).Hash != acknowledgement) throw InvalidBackup();
            return result.ToArray();
        }

        FileRecord[] ReadLocalIndex(string acknowledgement) {
            if (!Sha256.IsMatch(acknowledgement)) throw InvalidBackup();
            string indexPath = LocalPath(IndexPath);
            // The index's size comes from the file on disk and its hash from the acknowledgement,
            // and VerifyLocal checks both before any line is trusted.
            var index = new FileRecord(IndexPath, new FileInfo(indexPath).Length.ToString(CultureInfo.InvariantCulture),
                acknowledgement, kind);
            VerifyLocal(index);
            var result = new List<FileRecord>();
            foreach (string line in Lines(File.ReadAllText(indexPath))) {
                string[] fields = line.Split('|');
                if (fields.Length != 3) throw InvalidBackup();
                // Index lines are "hash|size|name", the reverse of the FILE line order, so the
                // fields are passed in reverse.
                result.Add(new FileRecord(fields[2], fields[1], fields[0], kind));
            }
            RequireComplete(result, false);
            // The index is added only after the completeness check, because it does not list
            // itself.
            result.Add(index);
            return result.ToArray();
        }

        static void RequireComplete(List<FileRecord> records, bool includesIndex) {
            var expected = new HashSet<string>(BackupNames, StringComparer.Ordinal);
            if (includesIndex) expected.Add(IndexPath);
            // Remove returns false for a name that is not expected or was already seen, which
            // catches unknown and duplicate names. A nonzero remaining count means a file is
            // missing.
            if (records.Any(record => !expected.Remove(record.Name)) || expected.Count != 0) throw InvalidBackup();
        }

        internal static void RequireKindName(string kind) {
            if (kind != "recovery" && kind != "bootmonitor") throw new ArgumentException("Неизвестный экспериментальный патч.");
        }

        static string[] Lines(string value) {
            // Empty entries are dropped, so CRLF endings and blank lines produce no records.
            return value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static IOException InvalidBackup() {
            return new IOException("Резервная копия или её индекс экспериментального патча повреждены. Запись на ГУ остановлена.");
        }

        void Download(FileRecord entry) {
            string destination = LocalPath(entry.Name);
            Bundle.SafeDirectory(Path.GetDirectoryName(destination));
            // Pull receives the expected hash and size for its own checks.
            adb.Pull(adb.Stage + "/" + entry.Name, destination, entry.Hash, entry.Size);
        }

        void RequireKind() {
            if (File.ReadAllText(LocalPath("experimental/kind.txt")).TrimEnd('\r', '\n') != kind)
                throw InvalidBackup();
        }

        void VerifyLocal(FileRecord entry) {
            string path = LocalPath(entry.Name);
            if (new FileInfo(path).Length != entry.Size || Bundle.HashFile(path) != entry.Hash) throw InvalidBackup();
        }

        string LocalPath(string name) {
            // A reparse point (symlink or junction) is rejected at the file itself or at any
            // existing ancestor, up to the root.
            string destination = Bundle.SafeDestination(BackupDirectory, name);
            if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
                throw InvalidBackup();
            for (DirectoryInfo parent = new DirectoryInfo(Path.GetDirectoryName(destination)); parent != null; parent = parent.Parent)
                if (parent.Exists && (parent.Attributes & FileAttributes.ReparsePoint) != 0) throw InvalidBackup();
            return destination;
        }

        static void RequireDirectory(string path) {
            if (!Directory.Exists(path)) throw InvalidBackup();
            // The backup folder and every ancestor up to the root must be free of reparse points.
            for (DirectoryInfo current = new DirectoryInfo(path); current != null; current = current.Parent)
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0) throw InvalidBackup();
        }
    }
}
