/*
 * Tracks one backup attempt through four ordered flags: remote started, remote confirmed, local
 * started, local verified. BeginRemote, ConfirmRemote, BeginLocal and ConfirmLocal each throw
 * InvalidOperationException when called out of that order, so LocalVerified can only become true
 * after all four calls in sequence. No method clears a flag. Describe reports the furthest stage
 * reached, and cleanup-only or skipped instances override every flag.
 */
namespace WeltInstaller;

// State machine for the external backup: nothing may be reported as saved until
// the remote step and a verified local copy completed.
public sealed class BackupStatus(string place)
{
    /// <summary>
    /// Used only inside the Describe messages to name where the local copy is kept.
    /// </summary>
    readonly string localPlace = place;
    readonly bool skipped;
    readonly bool cleanupOnly;
    public bool RemoteStarted { get; private set; }
    public bool RemoteComplete { get; private set; }
    public bool LocalStarted { get; private set; }
    public bool LocalVerified { get; private set; }
    public string? RemoteDirectory { get; private set; }
    public string? LocalDirectory { get; private set; }
    /// <summary>
    /// Skipped and cleanup-only instances come only from this constructor; the public one leaves
    /// both flags false.
    /// </summary>
    internal BackupStatus(string place, bool skipped, bool cleanupOnly)
        : this(place) { this.skipped = skipped; this.cleanupOnly = cleanupOnly; }
    public void BeginRemote(string directory)
    {
        // A second call is rejected, so RemoteDirectory is set once and never replaced.
        if (RemoteStarted || string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException("Неверное начало резервного копирования.");
        RemoteDirectory = directory; RemoteStarted = true;
    }
    public void ConfirmRemote()
    {
        // Repeated confirmation is allowed and has no further effect.
        if (!RemoteStarted) throw new InvalidOperationException("Резервное копирование на ГУ не запускалось.");
        RemoteComplete = true;
    }
    public void BeginLocal(string directory)
    {
        // The local stage cannot open before the remote copy is confirmed, and it opens only once.
        if (!RemoteComplete || LocalStarted || string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException("Копия ГУ не подтверждена.");
        LocalDirectory = directory; LocalStarted = true;
    }
    public void ConfirmLocal()
    {
        if (!RemoteComplete || !LocalStarted) throw new InvalidOperationException("Локальная копия не подготовлена.");
        LocalVerified = true;
    }
    /// <summary>
    /// Checks run from the highest priority down: cleanupOnly wins even if skipped is also true,
    /// then the most advanced flag picks the message.
    /// </summary>
    public string Describe()
        => cleanupOnly ? "Резервная копия для очистки /data/local/tmp не создаётся." :
        skipped ? "Резервная копия отключена для этой установки. Сценарий отката не создан." :
            LocalVerified ? "Резервная копия " + localPlace + " сохранена и проверена: " + LocalDirectory + "." :
            LocalStarted ? "Локальный комплект возврата " + localPlace + " не прошёл полную проверку. Каталог подготовки: " + LocalDirectory + ". Исходная копия на ГУ: " + RemoteDirectory + "." :
            RemoteComplete ? "Резервная копия создана на ГУ: " + RemoteDirectory + ". Проверенная копия " + localPlace + " ещё не готова." :
            RemoteStarted ? "Создание резервной копии на ГУ не подтверждено. Рабочий каталог: " + RemoteDirectory + ". Проверенная копия " + localPlace + " отсутствует." :
            "В этой попытке резервная копия ещё не создавалась; системные изменения не начинались.";
}
