/*
 * Stages bundle APKs and an empty personal directory on a USB drive. Copy first keeps APKs that
 * already match their manifest SHA-256 and estimates the space the rest need. CopyOne writes each
 * remaining APK to a uniquely named temporary file, checks its hash, moves it over the target and
 * checks the hash again. Before each create, move or delete, the recheckVolume callback runs and
 * ValidateEntry rejects reparse points and entries of the wrong kind. Missing entries pass this
 * check.
 */
using System.Text.RegularExpressions;

namespace WeltInstaller;

internal static class UsbInstallFiles
{
    const string PayloadDirectory = "welt_installer";
    const string PersonalDirectory = "myapps";

    /// <summary>
    /// Accepts a plain file name that starts with a letter or digit and contains only letters,
    /// digits, underscore, dot and hyphen. For example, "app-1.0.apk" passes, while "sub/app.apk"
    /// and "a..apk" fail.
    /// </summary>
    internal static bool IsBundleApk(string entry)
        => entry is not null && !entry.Contains("..") &&
            Regex.IsMatch(entry, @"\A[A-Za-z0-9][A-Za-z0-9_.-]*\.apk\z", RegexOptions.CultureInvariant);
    static Payload[] Apks(Bundle bundle)
    {
        var result = bundle.Manifest.files.Where(item => IsBundleApk(item.file)).ToArray();
        // FAT32 ignores case, so "A.apk" and "a.apk" would land on the same file.
        if (result.Select(item => item.file).Distinct(StringComparer.OrdinalIgnoreCase).Count() != result.Length)
            throw new InvalidDataException("Имена APK совпадают на флешке FAT32.");
        return result;
    }
    internal static string CopyLabel(Bundle bundle)
    {
        // Sizes come from the bundle's local files, not from the drive.
        var bytes = Apks(bundle).Sum(item => new FileInfo(bundle.FilePath(item.file)).Length);
        const long Megabyte = 1_000_000;
        // Decimal megabytes rounded up: 1,500,001 bytes gives (1,500,001 + 999,999) / 1,000,000 =
        // 2 MB.
        return "Скопировать установочные файлы (нужно " + ((bytes + Megabyte - 1) / Megabyte) + " МБ)";
    }
    internal static bool MyAppsNeedsAttention(string output)
        => output.Split('\n').Any(line => line.StartsWith("WELT_ACTION_REQUIRED: ", StringComparison.Ordinal));
    static FileAttributes? ExistingAttributes(string path)
    {
        // Only an absent file or directory maps to null; access errors still propagate.
        try { return File.GetAttributes(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }
    static void ValidateEntry(string path, bool directory)
    {
        var attributes = ExistingAttributes(path);
        // An absent entry is accepted because callers create it afterwards.
        if (attributes is null) return;
        // A reparse point or an entry of the wrong kind is not a valid staging entry.
        if ((attributes.Value & FileAttributes.ReparsePoint) != 0 ||
            ((attributes.Value & FileAttributes.Directory) != 0) != directory)
            throw new IOException("На флешке обнаружен неподходящий путь: " + path);
    }
    static bool HashMatches(string path, string sha256)
        => File.Exists(path) && string.Equals(Bundle.HashFile(path), sha256, StringComparison.OrdinalIgnoreCase);
    internal static void Copy(string root, Bundle bundle, bool includeApks, Action recheckVolume, Action<string> log)
    {
        string personal = Path.Combine(root, PersonalDirectory);
        string payloads = Path.Combine(root, PayloadDirectory);
        // Revalidate at each filesystem boundary so a USB unplug/remount cannot
        // redirect a later create/truncate to the wrong directory.
        recheckVolume();
        ValidateEntry(personal, true);
        if (includeApks)
        {
            ValidateEntry(payloads, true);
            // Reuse verified completed APKs; partial/corrupt ones are replaced.
            var missing = Apks(bundle).Where(item =>
            {
                string path = Path.Combine(payloads, item.file);
                ValidateEntry(path, false);
                // The validation runs inside the lambda, and ToArray forces every entry to be
                // checked before space is calculated.
                return !HashMatches(path, item.sha256);
            }).ToArray();
            // Peak is an existing target plus its temporary replacement;
            // the space of a replaced target is reclaimed afterwards.
            long peak = 0, reclaimable = 0;
            // Example: A is 10 MB over an existing 4 MB file, then B is a new 5 MB file. For A,
            // peak = 10 and reclaimable = 6; for B, peak = max(10, 11) = 11. An overflow throws
            // OverflowException.
            foreach (var item in missing)
            {
                var source = new FileInfo(bundle.FilePath(item.file));
                var target = new FileInfo(Path.Combine(payloads, item.file));
                peak = Math.Max(peak, checked(reclaimable + source.Length));
                reclaimable = checked(checked(reclaimable + source.Length) - (target.Exists ? target.Length : 0));
            }
            // Data, directory entries and filesystem metadata need extra room.
            if (peak > 0) LocalStorage.RequireSpace(root, checked(peak + (1L << 20)), "копирование установочных файлов на флешку", log);
            recheckVolume();
            ValidateEntry(payloads, true);
            // Has no effect when the directory already exists.
            Directory.CreateDirectory(payloads);
            foreach (var item in missing)
                CopyOne(payloads, bundle.FilePath(item.file), item, recheckVolume, log);
        }
        recheckVolume();
        ValidateEntry(personal, true);
        Directory.CreateDirectory(personal);
    }
    static void CopyOne(string directory, string source, Payload item, Action recheckVolume, Action<string>? log)
    {
        string target = Path.Combine(directory, item.file);
        // Only remove the temporary file if this attempt created it.
        string temporary = Path.Combine(directory, ".welt-" + Guid.NewGuid().ToString("N") + ".tmp");
        bool removeTemporary = false;
        try
        {
            recheckVolume();
            ValidateEntry(directory, true);
            ValidateEntry(target, false);
            using (var input = File.OpenRead(source))
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only after the temporary was created, so a failed CreateNew never deletes
                // another file.
                removeTemporary = true;
                input.CopyTo(output);
                // Flushes to the device before the file is closed and hashed.
                output.Flush(true);
            }
            recheckVolume();
            ValidateEntry(directory, true);
            ValidateEntry(temporary, false);
            ValidateEntry(target, false);
            if (!HashMatches(temporary, item.sha256))
                throw new IOException("Не совпала контрольная сумма на флешке: " + item.file);
            Publish(temporary, target);
            // After the move the temporary path no longer exists, so the finally block must not
            // try to delete it.
            removeTemporary = false;
            // Hashes the target again, because the move replaced whatever file held that name.
            if (!HashMatches(target, item.sha256))
                throw new IOException("Не совпала контрольная сумма итогового файла: " + item.file);
            if (log is not null) log("Флешка: " + item.file + " — SHA-256 OK");
        }
        finally
        {
            if (removeTemporary)
                try
                {
                    // Revalidate the exact temporary entry before deleting it.
                    recheckVolume();
                    ValidateEntry(directory, true);
                    ValidateEntry(temporary, false);
                    File.Delete(temporary);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Overwrite is enabled so a stale or corrupt target is replaced.
    /// </summary>
    static void Publish(string temporary, string target) => File.Move(temporary, target, true);
}
