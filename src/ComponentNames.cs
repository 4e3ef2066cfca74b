/*
 * Holds the fixed component ids, their Russian display texts and help messages, and turns a user's
 * ticked ids into a checked InstallationOptions. OptionalIds fixes both which components exist and
 * the order they are reported and installed in. The Is… helpers split those ids into groups by
 * listing exclusions. InstallationOptions rejects unknown or repeated ids and three conflicting
 * pairs, then keeps the chosen components in OptionalIds order. Get maps step ids to display text,
 * and builds verify and rollback variants from the plain ids.
 */
namespace WeltInstaller;

internal static class ComponentNames
{
    /// <summary>
    /// The audit output must report exactly these ids, and progress follows this order.
    /// </summary>
    public static readonly string[] OptionalIds =
    {
        "whitelist", "adb-autostart", "launcher", "systemui", "vehicle", "settings", "dvr", "carservice",
        "time", "locale", "timezone", "assistant", "radio", "open-headunit", "mic-gain",
        "hide-apps", "hide-activation", "my-apps"
    };
    /// <summary>
    /// The two install-only options come before the optional ids.
    /// </summary>
    internal static readonly string[] InstallOptionIds = new[] { "clean-tmp", "skip-backup" }.Concat(OptionalIds).ToArray();
    /// <summary>
    /// InstallationOptions throws this as its message when my-apps and adb-autostart are both
    /// chosen.
    /// </summary>
    internal const string MyAppsFlashConflict = "Для установки из myapps оставьте флешку в ГУ. Проверка автозапуска ADB требует её извлечь. Запустите эти пункты отдельно.";
    internal const string CleanTmpId = "clean-tmp";
    internal const string SkipBackupId = "skip-backup";
    internal const string CleanTmpHelp = "Удаляет всё содержимое /data/local/tmp на ГУ, включая служебные файлы других программ, журналы и сохранённые на ГУ материалы восстановления. Копии на компьютере сохранятся. Удалённые файлы восстановить из установщика нельзя.";
    internal const string SkipBackupHelp = "Установщик не создаст резервную копию и сценарий отката для этой попытки. Автоматический откат при ошибке не выполняется. Для изменения разрешения установки приложений включите создание копии.";
    /// <summary>
    /// InstallationOptions throws this when skip-backup is chosen together with adb-autostart.
    /// </summary>
    internal const string SkipBackupConflict = "Для установки постоянного ADB необходима резервная копия. Снимите галочку «Не делать резервную копию» или запустите эти пункты отдельно.";
    /// <summary>
    /// Asked before Install and before an experimental patch, and the yes or no answer is passed on
    /// as telemetry consent.
    /// </summary>
    internal const string TelemetryQuestion = "Отправить разработчику данные о машине — VIN, комплектацию, телеметрию и результаты работы приложения? Если проверка обнаружит отличие, отчёт может включать один диагностический файл carService с ГУ. Это поможет сделать проект лучше.";
    /// <summary>
    /// These two ids are excluded from file components and from applications.
    /// </summary>
    public static bool IsVisibilityChange(string id) => id == "hide-apps" || id == "hide-activation";
    /// <summary>
    /// Like the visibility changes, these two ids are excluded from file components.
    /// </summary>
    public static bool IsRegionalSetting(string id) => id == "locale" || id == "timezone";
    /// <summary>
    /// File components are the optional ids other than whitelist, time, adb-autostart, my-apps, the
    /// visibility changes and the regional settings, e.g. launcher or carservice.
    /// </summary>
    public static bool IsFileComponent(string id) => id != "whitelist" && id != "time" && id != "adb-autostart" &&
        id != "my-apps" && !IsVisibilityChange(id) && !IsRegionalSetting(id) &&
        OptionalIds.Contains(id);
    /// <summary>
    /// Applications are my-apps plus file components other than carservice and mic-gain.
    /// </summary>
    public static bool IsApplication(string id) => id == "my-apps" ||
        (IsFileComponent(id) && id != "carservice" && id != "mic-gain");
    /// <summary>
    /// Besides the selectable ids, this also names step ids that never appear as checkboxes, such
    /// as preflight, backup and ntp-probe. Two keys, release-no-backup and release-staging, share
    /// the same text.
    /// </summary>
    static readonly Dictionary<string, string> Names = new()
    {
        ["clean-tmp"] = "Очистить /data/local/tmp",
        ["skip-backup"] = "Не делать резервную копию",
        ["whitelist"] = "Разрешение установки приложений",
        ["whitelist-check"] = "Проверка разрешения установки",
        ["launcher"] = "Лаунчер WELT V2 — основной экран",
        ["systemui"] = "Русский SystemUI", ["vehicle"] = "Русский VehicleCenter", ["settings"] = "Русский Settings",
        ["dvr"] = "Видеорегистратор", ["carservice"] = "Исправление времени от автомобиля", ["time"] = "Синхронизация времени",
        ["assistant"] = "Голосовой помощник", ["locale"] = "Русская локаль (ru-RU)", ["timezone"] = "Часовой пояс", ["radio"] = "Музыка",
        ["open-headunit"] = "Open HeadUnit", ["home"] = "Назначение главного экрана",
        ["mic-gain"] = "Микрофон Bluetooth · +6 дБ", ["adb-autostart"] = "Постоянный ADB без флешки",
        ["hide-apps"] = "Скрыть ненужные приложения", ["hide-activation"] = "Скрыть службу активации WM",
        ["my-apps"] = "Установить мои приложения из каталога myapps",
        ["preflight"] = "Проверка совместимости ГУ", ["plan-space"] = "Проверка свободного места и версий",
        ["plan-space-no-backup"] = "Проверка свободного места без резервной копии",
        ["prepare-no-backup"] = "Подготовка установки без резервной копии",
        ["release-no-backup"] = "Освобождение временных файлов",
        ["backup"] = "Резервная копия выбранных компонентов",
        ["release-staging"] = "Освобождение временных файлов", ["release-upload"] = "Освобождение незавершенной загрузки",
        ["postboot-cleanup"] = "Проверка после перезагрузки и очистка временных файлов",
        ["reboot-check"] = "Проверка готовности к перезагрузке", ["ntp-probe"] = "Проверка NTP", ["ntp-script"] = "Настройка NTP"
    };
    /// <summary>
    /// Unknown ids come back unchanged. Suffixes and prefixes nest, e.g. "rollback-launcher-verify"
    /// gives "Проверка: Возврат резервной копии: " plus the launcher name.
    /// </summary>
    public static string Get(string id)
    {
        // The exact match is tried first, so a mapped id that ends in -verify or starts with
        // rollback- keeps its own text and is not split.
        if (Names.TryGetValue(id, out var value)) return value;
        // Strips the 7-character "-verify" suffix.
        if (id.EndsWith("-verify", StringComparison.Ordinal)) return "Проверка: " + Get(id[..^7]);
        // Strips the 9-character "rollback-" prefix.
        if (id.StartsWith("rollback-", StringComparison.Ordinal)) return "Возврат резервной копии: " + Get(id[9..]);
        // An unknown remainder also comes back raw inside the prefix text, e.g. "rollback-foo"
        // gives "Возврат резервной копии: foo".
        return id;
    }
}

/// <summary>Collated UI consent. Do not add silent-only component ids here.</summary>
sealed class InstallationOptions
{
    /// <summary>
    /// Only ids from OptionalIds, kept in that array's order. clean-tmp and skip-backup are never
    /// in it and appear as the two flags below.
    /// </summary>
    internal readonly string[] Components;
    internal readonly bool CleanDataLocalTmp;
    internal readonly bool SkipBackup;

    internal InstallationOptions(string[] selected)
    {
        // Ordinal set that serves as both the duplicate check and the membership test for the
        // steps below.
        var chosen = new HashSet<string>(StringComparer.Ordinal);
        // A null selection counts as empty and is then rejected by the final check. An id outside
        // InstallOptionIds, or an id whose Add returns false because it is a repeat, throws with
        // that id in the message.
        foreach (string id in selected ?? [])
            if (!ComponentNames.InstallOptionIds.Contains(id) || !chosen.Add(id))
                throw new ArgumentException("Некорректный набор компонентов: " + id);
        CleanDataLocalTmp = chosen.Contains(ComponentNames.CleanTmpId);
        SkipBackup = chosen.Contains(ComponentNames.SkipBackupId);
        // Filtering OptionalIds, rather than the selection, fixes the order. For example, a
        // selection of {"dvr","launcher"} gives ["launcher","dvr"].
        Components = ComponentNames.OptionalIds.Where(chosen.Contains).ToArray();
        // The conflict checks run after the fields are set, but any throw aborts the constructor,
        // so the caller never receives an instance that breaks these rules.
        if (chosen.Contains("my-apps") && chosen.Contains("adb-autostart"))
            throw new ArgumentException(ComponentNames.MyAppsFlashConflict);
        if (SkipBackup && chosen.Contains("adb-autostart"))
            throw new ArgumentException(ComponentNames.SkipBackupConflict);
        if (SkipBackup && chosen.Contains("whitelist"))
            throw new ArgumentException("Для изменения разрешения установки приложений включите создание копии. Снимите галочку «Не делать резервную копию».");
        // clean-tmp on its own is accepted. skip-backup on its own is rejected, because it is
        // neither a component nor the cleanup.
        if (Components.Length == 0 && !CleanDataLocalTmp)
            throw new ArgumentException("Выберите хотя бы один компонент или очистку /data/local/tmp.");
    }

    /// <summary>
    /// The list of steps to report. For example, clean-tmp with launcher gives
    /// ["clean-tmp","launcher"], while without clean-tmp the Components array itself is returned.
    /// </summary>
    internal string[] ReportSteps()
    {
        // clean-tmp is listed first when it is chosen.
        return CleanDataLocalTmp
            ? new[] { "clean-tmp" }.Concat(Components).ToArray()
            : Components;
    }
}
