/*
 * Checks a zip payload against an expected SHA-256 hash, unpacks it into a new private per-session
 * directory, and deletes only what it created when disposed. The constructor does the work in
 * order. It checks the hash, then creates the directory and its owner marker. It scans every entry
 * for unsafe names, links, duplicates and total size before writing anything. It then extracts the
 * files, recording each file and directory it creates, and finally checks every file against the
 * manifest inside the archive. SafeDestination, RejectLinks and the permission helpers guard paths
 * for extraction, lookup and cleanup. CoreCli handles a restore command line.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WeltInstaller;

/// <summary>
/// One manifest entry, deserialized from manifest.json with property names matching the JSON keys.
/// The constructor checks only id, file, sha256 and bytes.
/// </summary>
public sealed class Payload
{
    public string id { get; set; } = "";
    public string? file { get; set; }
    public string? sha256 { get; set; }
    public string? package { get; set; }
    public string? target { get; set; }
    /// <summary>
    /// Stays an empty array when the key is absent from the JSON.
    /// </summary>
    public string[] originalHashes { get; set; } = [];
    public string? blockedReason { get; set; }
    public string? warning { get; set; }
    public bool signatureMismatch { get; set; }
    public string? version { get; set; }
    public string? displayVersion { get; set; }
    public int versionCode { get; set; }
    public long bytes { get; set; }
    public string? activity { get; set; }
}

/// <summary>
/// Root object of manifest.json. Its files list must be non-empty and must match the extracted
/// files exactly, not counting manifest.json itself.
/// </summary>
public sealed class PayloadManifest
{
    public string bundleVersion { get; set; } = "";
    public List<Payload> files { get; set; } = [];
}

public sealed class Bundle : IDisposable
{
    /// <summary>
    /// Set only after the session directory and its owner marker exist. While it is false, Dispose
    /// deletes nothing.
    /// </summary>
    private bool ownsRoot;
    private bool disposed;
    public readonly string Root;
    public readonly PayloadManifest Manifest;
    /// <summary>
    /// Relative, forward-slash names of the extracted files in archive order. Directory entries are
    /// skipped, so this holds files only.
    /// </summary>
    public readonly string[] Entries;

    /// <summary>
    /// Uses the packaged payload and the build-time hash, and places the session under the default
    /// per-user parent directory.
    /// </summary>
    public Bundle(Action<string>? progress) : this(OpenPayload(), BuildInfo.BundleSha256, null, progress) { }

    public Bundle(Stream payload, string expectedHash, string? parent, Action<string>? progress)
    {
        try
        {
            // The stream must be seekable because it is read twice: once for hashing, then rewound
            // for ZipArchive. The expected hash must be exactly 64 hex digits in either case.
            if (payload == null || !payload.CanSeek
                || !Regex.IsMatch(expectedHash ?? "", "^[a-fA-F0-9]{64}$"))
                throw new InvalidDataException("Не найден проверенный набор ресурсов.");
            // Hash returns lowercase hex, so the comparison ignores case to accept an uppercase
            // expected value.
            if (!string.Equals(Hash(payload), expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Контрольная сумма ресурсов не совпала.");
            // The default parent is keyed by the expected hash, so different payloads never share
            // a parent directory.
            var executionParent = parent ?? Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile), "Library", "Application Support",
                "WeltInstaller", "payloads", expectedHash);
            SafeDirectory(executionParent);
            // A random 32-hex-digit session name. Dispose refuses to delete any root whose name is
            // not exactly in this form.
            Root = Path.Combine(executionParent,
                "session-" + Guid.NewGuid().ToString("N"));
            // Refuses to proceed if anything already exists at the generated path.
            if (Directory.Exists(Root) || File.Exists(Root))
                throw new IOException("Каталог ресурсов уже существует.");
            SafeDirectory(Root);
            // The marker holds this instance's random owner token. Dispose compares the marker's
            // contents with the token before it deletes anything.
            WritePrivate(Path.Combine(Root, ".welt-owner"), Encoding.ASCII.GetBytes(owner));
            // From here on, a failure makes Dispose remove the session directory.
            ownsRoot = true;
            // Hashing left the stream at its end, so it is rewound before the archive is read.
            payload.Position = 0;
            // leaveOpen is true because the stream is disposed in the finally block whatever
            // happens.
            using (var zip = new ZipArchive(payload, ZipArchiveMode.Read, true))
            {
                // The first pass only validates entries. The name set ignores case on Windows and
                // macOS, so two entries that differ only in case are rejected as duplicates there.
                long total = 0; var names = new HashSet<string>(
                    OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                        ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
                foreach (var entry in zip.Entries)
                {
                    var name = entry.FullName.Replace('\\', '/');
                    SafeDestination(Root, name);
                    // The upper 16 bits of the external attributes carry the Unix mode. 0xF000
                    // keeps the file-type bits, and 0xA000 is the symbolic-link type.
                    var mode = (entry.ExternalAttributes >> 16) & 0xF000;
                    if (mode == 0xA000) throw new InvalidDataException("Ссылки в ресурсах запрещены.");
                    // A trailing slash is trimmed, so a directory entry "dir/" and a file entry
                    // "dir" count as the same name.
                    if (!names.Add(name.TrimEnd('/'))) throw new InvalidDataException("Повтор имени в ресурсах: " + name);
                    // Sums uncompressed sizes. checked makes an overflow throw instead of
                    // wrapping.
                    total = checked(total + entry.Length);
                }
                // The free-space check needs the total uncompressed size plus
                // LocalStorage.ReserveBytes.
                LocalStorage.RequireSpace(Root, checked(total + LocalStorage.ReserveBytes),
                    "распаковка ресурсов", progress);
                var extracted = new List<string>();
                foreach (var entry in zip.Entries)
                {
                    var relative = entry.FullName.Replace('\\', '/');
                    var destination = SafeDestination(Root, relative);
                    // Creates any missing parent directories and records only the ones it made.
                    EnsureOwnedDirectory(Path.GetDirectoryName(destination)!);
                    // Directory entries create their directory and write no file.
                    if (relative.EndsWith("/", StringComparison.Ordinal)) { EnsureOwnedDirectory(destination); continue; }
                    using (var source = entry.Open())
                    using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write)) source.CopyTo(output);
                    PrivateMode(destination, false);
                    // Recorded as soon as it is written, so Dispose removes it even if a later
                    // entry fails.
                    ownedFiles.Add(relative);
                    extracted.Add(relative);
                    if (progress != null) progress("Подготовка: " + relative);
                }
                Entries = extracted.ToArray();
            }
            // The manifest path also goes through FilePath and SafeDestination.
            Manifest = JsonSerializer.Deserialize<PayloadManifest>(File.ReadAllText(FilePath("manifest.json"), Encoding.UTF8))!;
            if (Manifest?.files == null || Manifest.files.Count == 0) throw new InvalidDataException("Пустой манифест ресурсов.");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var files = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in Manifest.files)
            {
                // Each record needs a non-empty unique id, a unique file name and a lowercase
                // 64-digit sha256. A missing file counts as the empty name, which FilePath then
                // rejects.
                if (string.IsNullOrEmpty(item.id) || !ids.Add(item.id) || !files.Add(item.file ?? "") || !Regex.IsMatch(item.sha256 ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("Некорректная запись манифеста.");
                var path = FilePath(item.file!);
                // HashFile returns lowercase hex, so the exact comparison fits the lowercase-only
                // pattern. Both the hash and the byte size must match.
                if (!File.Exists(path) || HashFile(path) != item.sha256 || new FileInfo(path).Length != item.bytes) throw new InvalidDataException("Ресурс повреждён: " + item.file);
            }
            // Two-way check: an archive file the manifest does not list fails, for example an
            // extra scripts/x.sh. A listed file that was not extracted fails too.
            if (!files.SetEquals(Entries.Where(name => name != "manifest.json"))) throw new InvalidDataException("Состав ресурсов отличается от манифеста.");
            // Requires a record whose id and file are both "adb".
            if (!Manifest.files.Any(item => item.id == "adb" && item.file == "adb"))
                throw new InvalidDataException("В наборе нет ADB для macOS.");
            // Gives the owner read, write and execute on the tool.
            PrivateExecutable(FilePath("adb"));
        }
        catch
        {
            // Errors during cleanup are swallowed so the original exception is the one rethrown.
            try { Dispose(); } catch { }
            throw;
        }
        finally { payload?.Dispose(); }
    }

    /// <summary>
    /// Wraps an existing tools directory without owning it. ownsRoot stays false, so Dispose never
    /// deletes it. The manifest is empty, so Get throws for any id.
    /// </summary>
    private Bundle(string recoveryTools)
    {
        Root = Path.GetFullPath(recoveryTools);
        // Checks the whole path up to the filesystem root for links.
        RejectLinks(Root);
        Manifest = new PayloadManifest { files = [] };
        Entries = [];
        if (!File.Exists(FilePath("adb"))) throw new IOException("В копии нет ADB.");
    }

    internal static Bundle ForRecoveryTools(string directory) => new(directory);

    /// <summary>
    /// Search order: Resources next to the executable's parent directory, then the executable's own
    /// directory, then the embedded resource "PayloadBundle". A file found with a link anywhere in
    /// its path causes an error; it is not skipped.
    /// </summary>
    private static Stream OpenPayload()
    {
        var relative = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "..", "Resources", "payload-bundle.zip"));
        var compatible = Path.Combine(AppContext.BaseDirectory, "payload-bundle.zip");
        foreach (var path in new[] { relative, compatible })
            if (File.Exists(path)) { RejectLinks(path); return File.OpenRead(path); }
        return Assembly.GetExecutingAssembly().GetManifestResourceStream("PayloadBundle")
            ?? throw new FileNotFoundException("Не найден встроенный набор ресурсов.");
    }

    /// <summary>
    /// Works recursively: it climbs to the nearest existing ancestor, then creates directories
    /// downward. For example, with only Root present, Root/a/b creates a, then b, and records both.
    /// Directories that already existed are never recorded, so Dispose leaves them.
    /// </summary>
    private void EnsureOwnedDirectory(string directory)
    {
        var full = Path.GetFullPath(directory);
        // Appending the separator stops a sibling such as "Root-x" from passing the prefix test.
        if (full != Root && !full.StartsWith(Root + Path.DirectorySeparatorChar, PathComparison))
            throw new IOException("Каталог вне ресурсов.");
        if (Directory.Exists(full)) { RejectLinks(full); return; }
        EnsureOwnedDirectory(Path.GetDirectoryName(full)!);
        SafeDirectory(full);
        ownedDirectories.Add(full);
    }
    /// <summary>
    /// "adb.exe" is mapped to "adb", so callers using the Windows name get the same file.
    /// </summary>
    public string FilePath(string relative) => SafeDestination(Root, relative == "adb.exe" ? "adb" : relative);
    public Payload Get(string id) => Manifest.files.Find(item => item.id == id) ?? throw new InvalidDataException("Нет компонента: " + id);
    public static string HashFile(string path) { using (var stream = File.OpenRead(path)) return Hash(stream); }
    /// <summary>
    /// Lowercase hex SHA-256 of the stream from its current position to its end.
    /// </summary>
    public static string Hash(Stream input) => Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();

    /// <summary>
    /// Rejects empty, rooted or colon-containing paths and any empty, "." or ".." segment. A
    /// trailing slash is ignored for the segment test. Example: "scripts/x.sh" resolves under root,
    /// while "a//b" has an empty segment and throws.
    /// </summary>
    public static string SafeDestination(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':'))
            throw new InvalidDataException("Недопустимый путь ресурса.");
        var value = relative.Replace('\\', '/');
        foreach (var part in value.TrimEnd('/').Split('/'))
            if (part == ".." || part == "." || part.Length == 0)
                throw new InvalidDataException("Недопустимый путь ресурса.");
        // Trimming before adding one separator gives the same prefix whether or not root ends with
        // one. Because of the separator, root itself can never be returned.
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var destination = Path.GetFullPath(Path.Combine(root, value.Replace('/', Path.DirectorySeparatorChar)));
        if (!destination.StartsWith(prefix, PathComparison))
            throw new InvalidDataException("Ресурс выходит за каталог.");
        return destination;
    }
    /// <summary>
    /// Walks from the path up to the filesystem root and throws on any symbolic link or reparse
    /// point. A missing path is still checked through its ancestors, and LinkTarget also catches
    /// links whose target is missing.
    /// </summary>
    public static void RejectLinks(string path)
    {
        FileSystemInfo node = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        while (node != null)
        {
            if (node.LinkTarget != null || node.Exists && (node.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Недопустимая ссылка: " + node.FullName);
            var parent = Path.GetDirectoryName(node.FullName);
            // Stops when there is no parent, or the parent equals the node, which happens at the
            // filesystem root.
            node = string.IsNullOrEmpty(parent) || parent == node.FullName ? null! : new DirectoryInfo(parent);
        }
    }
    /// <summary>
    /// Links are checked before and after creation and the 700 mode change, so a link that appears
    /// at the path meanwhile is still caught.
    /// </summary>
    public static void SafeDirectory(string path)
    {
        RejectLinks(path);
        Directory.CreateDirectory(path);
        PrivateMode(path, true);
        RejectLinks(path);
    }
    /// <summary>
    /// Does nothing on Windows. Elsewhere it sets mode 700 for directories and 600 for files.
    /// </summary>
    public static void PrivateMode(string path, bool directory)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, directory
                ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                : UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
    public static void PrivateExecutable(string path)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path,
                UnixFileMode.UserWrite | UnixFileMode.UserRead | UnixFileMode.UserExecute);
    }
    /// <summary>
    /// Overwrites any existing file, then restricts it to the owner.
    /// </summary>
    public static void WritePrivate(string path, byte[] value)
    {
        RejectLinks(path);
        File.WriteAllBytes(path, value);
        PrivateMode(path, false);
    }

    /// <summary>
    /// Order: check the name pattern and the marker's contents, check every owned file path for
    /// links, delete those files, then delete owned directories without recursion. If any entry
    /// other than the marker remains, it throws and keeps everything. disposed is set only on
    /// success, so a failed call can be repeated.
    /// </summary>
    public void Dispose()
    {
        if (disposed || !ownsRoot || string.IsNullOrEmpty(Root)) return;
        RejectLinks(Root);
        var marker = Path.Combine(Root, ".welt-owner");
        RejectLinks(marker);
        // A root that is already gone counts as cleaned up.
        if (!Directory.Exists(Root)) { disposed = true; return; }
        if (!Regex.IsMatch(Path.GetFileName(Root), "^session-[a-f0-9]{32}$")
            || !File.Exists(marker) || File.ReadAllText(marker) != owner)
            throw new IOException("Каталог ресурсов не принадлежит этой сессии.");
        foreach (var relative in ownedFiles)
            RejectLinks(SafeDestination(Root, relative));
        foreach (var relative in ownedFiles)
        {
            var path = SafeDestination(Root, relative);
            if (File.Exists(path)) File.Delete(path);
        }
        // Deleting the longest paths first removes children before parents, for example Root/a/b
        // before Root/a. A non-recursive delete throws if the directory still holds anything.
        foreach (var directory in ownedDirectories.OrderByDescending(path => path.Length))
        {
            RejectLinks(directory);
            if (Directory.Exists(directory)) Directory.Delete(directory, false);
        }
        // Unrecorded entries are kept, and the marker is kept as well, so a later call still
        // recognizes the directory as owned.
        if (Directory.GetFileSystemEntries(Root).Any(path => path != marker))
            throw new IOException("Посторонние файлы в каталоге ресурсов сохранены.");
        File.Delete(marker);
        Directory.Delete(Root, false);
        disposed = true;
    }

    private readonly List<string> ownedFiles = [];
    private readonly List<string> ownedDirectories = [];
    /// <summary>
    /// Random for each instance, so no other Bundle's marker can match it.
    /// </summary>
    private readonly string owner = Guid.NewGuid().ToString("N");
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}

public static class CoreCli
{
    /// <summary>
    /// Returns false without touching the console unless the first argument is --restore. Otherwise
    /// it returns true, with exitCode 0 on success or 1 on any exception, and the session log is
    /// closed in both cases.
    /// </summary>
    public static bool TryRun(string[] arguments, out int exitCode)
    {
        exitCode = 0;
        if (arguments.Length == 0 || arguments[0] != "--restore") return false;
        Console.OutputEncoding = Encoding.UTF8;
        try
        {
            if (arguments.Length < 2)
                throw new ArgumentException("Укажите папку резервной копии после --restore.");
            var directory = Path.GetFullPath(arguments[1]);
            string? expectedIp = null;
            var validateOnly = false;
            // Options after the directory are --validate-only and "--ip <address>". An --ip with
            // no value after it falls through to the unknown-parameter error.
            for (var index = 2; index < arguments.Length; index++)
            {
                if (arguments[index] == "--validate-only") validateOnly = true;
                else if (arguments[index] == "--ip" && index + 1 < arguments.Length)
                    expectedIp = AdbTransport.ValidateIp(arguments[++index]);
                else throw new ArgumentException("Неизвестный параметр возврата: " + arguments[index]);
            }
            if (validateOnly)
            {
                var config = RecoveryService.Validate(directory);
                Console.WriteLine("Комплект проверен. ГУ: " + config.device.model
                    + "; выбранные пункты: " + string.Join(", ", config.selected));
            }
            else
            {
                var result = RecoveryService.Restore(directory, expectedIp, Console.WriteLine, null);
                Console.WriteLine(RestoreOutcome(result));
            }
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("ВОССТАНОВЛЕНИЕ ОСТАНОВЛЕНО: " + exception.Message);
            if (SessionLog.FilePath != null) Console.Error.WriteLine("Журнал: " + SessionLog.FilePath);
            exitCode = 1;
        }
        finally { SessionLog.Close(); }
        return true;
    }

    internal static string RestoreOutcome(InstallResult result) => result.ManualRebootRequired
        ? "Состояние возвращено на диск. Перезагрузите ГУ вручную."
        : "Возврат завершён. Проверьте интерфейс и функции ГУ.";
}

/// <summary>
/// Of these flags, only ManualRebootRequired is read here, and it picks the restore message.
/// </summary>
public sealed class InstallResult
{
    public string? BackupDirectory { get; set; }
    public bool ActionRequired { get; set; }
    public bool ManualRebootRequired { get; set; }
}
