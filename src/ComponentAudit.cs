/*
 * Runs an audit script on the connected device over ADB and turns its marker lines into a state
 * for each optional component plus a list of time zones. Check confirms identity and root, then
 * pushes the helper jar and every scripts/ file from the bundle into a new private remote
 * directory. It verifies each upload's hash, runs audit-status.sh while streaming progress
 * markers, confirms identity again, and parses the output. Any failure yields an all-unknown
 * snapshot with Completed false instead of an exception. Cleanup removes only the exact uploaded
 * files and the two directories it created.
 */
using System.Text.RegularExpressions;

namespace WeltInstaller;

/// <summary>
/// Maps a status string to flags and a user-facing explanation. Only "current" and "unsupported"
/// set flags. "not-current" and any other value differ only in the explanation text. For "current",
/// the text depends on whether the component is an application and on the ids "time" and "locale".
/// </summary>
public sealed class ComponentState
{
    public bool Current { get; private set; }
    public bool Unsupported { get; private set; }
    public string Explanation { get; private set; }
    public string Status { get; private set; }

    public ComponentState(string status, bool application, string id)
    {
        Status = status;
        Current = status == "current";
        Unsupported = status == "unsupported";
        Explanation = Unsupported ? "Не совместимо с этой версией прошивки или системного файла" :
            Current ? (application ? "Текущая версия уже установлена" :
            id == "time" ? "Уже применено: автоматическая синхронизация включена" :
            id == "locale" ? "Уже установлена локаль ru-RU" : "Уже применено") :
            status == "not-current" ? "Изменение доступно для установки" : "Не удалось достоверно проверить состояние";
    }
}

/// <summary>
/// Completed is false only for the fallback snapshot built after a failed check.
/// </summary>
public sealed class ComponentAuditSnapshot
{
    public Dictionary<string, ComponentState> States { get; private set; }
    public string[] TimeZones { get; private set; }
    public string? CurrentTimeZone { get; private set; }
    public bool Completed { get; private set; }

    internal ComponentAuditSnapshot(Dictionary<string, ComponentState> states,
        string[] zones, string? currentZone, bool completed)
    {
        States = states; TimeZones = zones; CurrentTimeZone = currentZone; Completed = completed;
    }
}

internal static class RegionalSettings
{
    // POSIX timezone names include digits at the start of components, such as
    // Etc/GMT-0, so components must be unanchored tokens rather than letters.
    static readonly Regex TimeZoneId =
        new(@"\A[A-Za-z0-9_.+-]+(?:/[A-Za-z0-9_.+-]+)*\z", RegexOptions.CultureInvariant);

    public const string RussianLocale = "ru-RU";
    public const string DefaultTimeZone = "Europe/Moscow";

    /// <summary>
    /// The pattern allows dots, so "." and ".." segments are rejected separately, and the length is
    /// capped at 91. "Etc/GMT+3" passes; "../x" fails.
    /// </summary>
    internal static bool IsValidTimeZone(string value) =>
        value != null && value.Length <= 91 && TimeZoneId.IsMatch(value) &&
        !value.Split('/').Any(part => part == "." || part == "..");

    /// <summary>
    /// The locale id always gets ru-RU. The timezone id needs a valid name or it throws. Any other
    /// id gets null.
    /// </summary>
    internal static string? InstallationValue(string id, string? timeZone)
    {
        if (id == "locale") return RussianLocale;
        if (id != "timezone") return null;
        if (!IsValidTimeZone(timeZone ?? "")) throw new ArgumentException("Выберите часовой пояс из списка подключённой ГУ.");
        return timeZone;
    }

    /// <summary>
    /// Preference: the caller's selection if it is in the list, then Europe/Moscow if listed, then
    /// the first zone, or null when the list is empty.
    /// </summary>
    internal static string? PickerDefault(string[] zones, string? selected)
    {
        if (selected != null && zones.Contains(selected, StringComparer.Ordinal)) return selected;
        if (!zones.Contains(DefaultTimeZone, StringComparer.Ordinal)) return zones.FirstOrDefault();
        return DefaultTimeZone;
    }
}

public static class ComponentAudit
{
    /// <summary>
    /// One "unknown" state per optional id. It is the starting point for Parse and the whole result
    /// on failure.
    /// </summary>
    static Dictionary<string, ComponentState> Unknown()
    {
        return ComponentNames.OptionalIds.ToDictionary(id => id,
            id => new ComponentState("unknown", ComponentNames.IsApplication(id), id));
    }

    /// <summary>
    /// Lines other than status and completion lines are ignored. Each WELT_STATUS line must match
    /// the pattern, name a known id and appear once. Exactly one completion marker and a report for
    /// every id are also required, so output missing one id throws even when it is marked complete.
    /// </summary>
    public static Dictionary<string, ComponentState> Parse(string output)
    {
        if (output == null)
            throw new InvalidDataException("Проверка компонентов не вернула результат.");
        var result = Unknown();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int complete = 0;
        foreach (var line in output.Replace("\r", "").Split('\n'))
        {
            // Counted rather than flagged, so a repeated marker is rejected below.
            if (line == "WELT_STATUS_COMPLETE") { complete++; continue; }
            if (!line.StartsWith("WELT_STATUS ", StringComparison.Ordinal)) continue;
            var match = Regex.Match(line, @"^WELT_STATUS ([a-z0-9-]+) (current|not-current|unknown|unsupported)$");
            if (!match.Success || !result.ContainsKey(match.Groups[1].Value) || !seen.Add(match.Groups[1].Value))
                throw new InvalidDataException("Неоднозначный результат проверки компонентов.");
            string id = match.Groups[1].Value;
            result[id] = new ComponentState(match.Groups[2].Value, ComponentNames.IsApplication(id), id);
        }
        if (complete != 1 || seen.Count != result.Count)
            throw new InvalidDataException("Проверка компонентов завершилась не полностью.");
        return result;
    }

    /// <summary>
    /// The zone list is all-or-nothing. It is returned only with exactly one
    /// WELT_TIMEZONES_COMPLETE and every zone valid, unique and no more than 1500 in total;
    /// otherwise it is empty while the states are still kept. For the current zone, the last valid
    /// line wins and invalid ones are ignored.
    /// </summary>
    internal static ComponentAuditSnapshot ParseSnapshot(string output)
    {
        var result = Parse(output);
        var zones = new HashSet<string>(StringComparer.Ordinal);
        int timeComplete = 0;
        string? current = null;
        bool valid = true;
        foreach (var raw in output.Replace("\r", "").Split('\n'))
        {
            if (raw == "WELT_TIMEZONES_COMPLETE") { timeComplete++; continue; }
            if (raw.StartsWith("WELT_TIMEZONE ", StringComparison.Ordinal))
            {
                var value = raw["WELT_TIMEZONE ".Length..];
                if (!RegionalSettings.IsValidTimeZone(value) || !zones.Add(value) || zones.Count > 1500) valid = false;
            }
            else if (raw.StartsWith("WELT_CURRENT_TIMEZONE ", StringComparison.Ordinal))
            {
                var value = raw["WELT_CURRENT_TIMEZONE ".Length..];
                if (RegionalSettings.IsValidTimeZone(value)) current = value;
            }
        }
        return new ComponentAuditSnapshot(result,
            timeComplete == 1 && valid ? zones.OrderBy(zone => zone, StringComparer.Ordinal).ToArray() : Array.Empty<string>(), current, true);
    }

    /// <summary>
    /// Steps through a fixed marker sequence: -2 expects bootstrap, -1 expects timezones, and each
    /// index k expects ids[k]. Only the exact next marker advances; any other line is ignored.
    /// Position is max(0, next + 1), so bootstrap and timezones both report 0, and ids[0] reports 1
    /// of ids.Length.
    /// </summary>
    internal static void ReportProgress(string line, ref int next, Action<int, int, string>? progress)
    {
        var ids = ComponentNames.OptionalIds;
        if (next < -2 || next >= ids.Length) return;
        var expected = next == -2 ? "bootstrap" : next == -1 ? "timezones" : ids[next];
        if (!string.Equals(line, "WELT_AUDIT_PROGRESS " + expected, StringComparison.Ordinal)) return;
        int position = Math.Max(0, next + 1);
        string label = next == -2 ? "Проверка служебных файлов и прошивки ГУ" :
            next == -1 ? "Чтение списка часовых поясов" : "Проверка · " + ComponentNames.Get(expected);
        next++;
        progress?.Invoke(position, ids.Length, label);
    }

    public static ComponentAuditSnapshot Check(AdbTransport adb, Bundle bundle, Action<string>? log,
        Action<int, int, string>? progress = null, Action<string>? diagnostic = null)
    {
        // Random suffixes keep this run's remote and local directories apart from any other run.
        var remote = "/data/local/tmp/welt-audit-" + Guid.NewGuid().ToString("N");
        var local = Path.Combine(Path.GetTempPath(), "welt-audit-" + Guid.NewGuid().ToString("N"));
        var uploaded = new List<string>();
        bool remoteCreated = false;
        bool verified = false;
        int total = ComponentNames.OptionalIds.Length;
        try
        {
            progress?.Invoke(0, total, "Подтверждение устройства и доступа для проверки");
            // Identity and root are confirmed before anything is created or pushed.
            adb.VerifyIdentity();
            adb.EnsureRoot();
            Directory.CreateDirectory(local);
            // umask 077 makes the directories private to their owner. mkdir without -p fails on an
            // existing path, and remoteCreated is set only after this call returns.
            adb.Shell("umask 077; mkdir " + AdbTransport.ShellQuote(remote) +
                " && mkdir " + AdbTransport.ShellQuote(remote + "/scripts"), 15000);
            remoteCreated = true;
            // The helper jar comes first so it is already on the device when the scripts are
            // hashed with it.
            var source = new List<string> { "WeltInstallerHelper.jar" };
            source.AddRange(bundle.Manifest.files.Where(item => item.file.StartsWith("scripts/", StringComparison.Ordinal)).Select(item => item.file));
            var files = source.Distinct(StringComparer.Ordinal).ToArray();
            for (int n = 0; n < files.Length; n++)
            {
                string relative = files[n];
                // Only plain path characters and no "..", because the path is joined into remote
                // paths and shell commands.
                if (!Regex.IsMatch(relative, @"^[A-Za-z0-9_./-]+$") || relative.Contains(".."))
                    throw new InvalidDataException("Некорректный путь проверки.");
                string destination = remote + "/" + relative;
                // Recorded before the push so cleanup also covers a partly pushed file.
                uploaded.Add(destination);
                progress?.Invoke(0, total, "Подготовка файлов проверки · " + (n + 1) + " / " + files.Length);
                log?.Invoke("Проверка компонентов: подготовка " + Path.GetFileName(relative));
                adb.Device(new[] { "push", bundle.FilePath(relative), destination }, 120000);
                string expected = Bundle.HashFile(bundle.FilePath(relative));
                string actual;
                // The jar cannot check itself, so it is pulled back and hashed locally.
                if (relative == "WeltInstallerHelper.jar")
                {
                    string pulled = Path.Combine(local, "helper.jar");
                    adb.Device(new[] { "pull", destination, pulled }, 120000);
                    actual = Bundle.HashFile(pulled);
                }
                else
                {
                    // The first whitespace-separated token of the helper's output is taken as the
                    // hash.
                    actual = adb.Shell("CLASSPATH=" + AdbTransport.ShellQuote(remote + "/WeltInstallerHelper.jar") +
                        " app_process / WeltInstallerHelper hash " + AdbTransport.ShellQuote(destination), 30000).Split(' ', '\t', '\r', '\n')[0];
                }
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Контрольная сумма проверки не совпала.");
            }
            log?.Invoke("Проверка установленных версий и патчей на ГУ…");
            // Starts at -2 so the bootstrap marker is expected first.
            int nextProgressIndex = -2;
            var output = adb.Shell("sh " + AdbTransport.ShellQuote(remote + "/scripts/audit-status.sh") + " " +
                AdbTransport.ShellQuote(remote), 240000,
                line => ReportProgress(line, ref nextProgressIndex, progress));
            progress?.Invoke(total, total, "Подтверждение результатов проверки");
            // A second identity check confirms the same device answered the whole audit.
            adb.VerifyIdentity();
            var snapshot = ParseSnapshot(output);
            if (log != null)
                foreach (var pair in snapshot.States)
                    log(ComponentNames.Get(pair.Key) + ": " + pair.Value.Explanation);
            verified = true;
            return snapshot;
        }
        catch (Exception ex)
        {
            diagnostic?.Invoke("Состояние компонентов не подтверждено: " + ex);
            log?.Invoke("Состояние компонентов не подтверждено: " + ex.Message);
            // The full exception goes to diagnostic and only its message to log.
            return new ComponentAuditSnapshot(Unknown(), Array.Empty<string>(), null, false);
        }
        finally
        {
            // Remote cleanup runs only after the remote directory was created.
            if (remoteCreated)
                try
                {
                    progress?.Invoke(verified ? total : 0, total, "Очистка временных файлов проверки");
                    // Never remove recursively based on any audit output or
                    // carService path. Delete only the exact uploaded files
                    // and then the unique empty audit directories.
                    var exactFiles = string.Join(" ", uploaded.Concat(new[] { remote + "/last-check.txt" })
                        .Select(AdbTransport.ShellQuote));
                    // rm -f ignores files that do not exist. rmdir fails on a directory that still
                    // holds anything, and that failure is only logged.
                    adb.Shell("rm -f " + exactFiles + "; rmdir " + AdbTransport.ShellQuote(remote + "/scripts") +
                        "; rmdir " + AdbTransport.ShellQuote(remote), 20000);
                }
                catch (Exception cleanupEx)
                {
                    diagnostic?.Invoke("Временная папка проверки пока осталась на ГУ: " + cleanupEx);
                    log?.Invoke("Временная папка проверки пока осталась на ГУ: " + cleanupEx.Message);
                }
            try
            {
                // Local cleanup is non-recursive, and its errors are ignored.
                string pulled = Path.Combine(local, "helper.jar");
                if (File.Exists(pulled)) File.Delete(pulled);
                if (Directory.Exists(local)) Directory.Delete(local);
            }
            catch { }
            progress?.Invoke(verified ? total : 0, total, verified ? "Проверка компонентов завершена" : "Проверка компонентов не завершена");
        }
    }
}
