/*
 * Classifies failures of remote steps that were killed by a signal or that left marker strings in
 * their output. ProcessInterruptedException records a signal status, preferring one reported on a
 * WELT_PROCESS_INTERRUPTED line over the raw exit status. Its message wording depends on whether
 * the step may have changed state. ProcessFailure decides whether a status counts as an
 * interruption and whether a read-only step may be retried. MustPreserve decides whether anything
 * in an exception chain requires keeping the remote working directory.
 */
using System.Text.RegularExpressions;

namespace WeltInstaller;

// A signal kill leaves the result of a remote step unconfirmed; only read-only
// checks may be retried.
public sealed class ProcessInterruptedException : IOException
{
    public readonly string Operation;
    public readonly int ExitStatus;
    public readonly string Output;
    public readonly bool MayHaveChanged;
    /// <summary>
    /// True when the output already carries the interruption marker from the helper itself; Retry
    /// then refuses another attempt.
    /// </summary>
    public readonly bool HelperRetriesExhausted;
    public ProcessInterruptedException(string operation, int status, string output,
        bool mayHaveChanged, Exception? inner = null) : base(MessageFor(operation,
            ProcessFailure.SignalStatus(status, output), mayHaveChanged), inner)
    { Operation = operation; ExitStatus = ProcessFailure.SignalStatus(status, output); Output = output ?? ""; MayHaveChanged = mayHaveChanged; HelperRetriesExhausted = Output.Contains("WELT_PROCESS_INTERRUPTED"); }
    /// <summary>
    /// Statuses 129–192 are read as 128 plus a signal number; 143 and 137 get names, so 130 yields
    /// "(сигнал, код 130)" and 1 adds nothing.
    /// </summary>
    static string MessageFor(string operation, int status, bool changed)
        => "WELT_PROCESS_INTERRUPTED: операция «" + operation + "» прервана на ГУ" +
        (status == 143 ? " (SIGTERM, код 143)" : status == 137 ? " (SIGKILL, код 137)" : status is >= 129 and <= 192 ? " (сигнал, код " + status + ")" : "") + ". " +
        (changed ? "Результат изменения не подтверждён. Автоповтор, автовозврат и перезагрузка остановлены; рабочий каталог ГУ сохранён для проверки." :
            "Проверка не завершена. Автовозврат и перезагрузка остановлены; рабочий каталог ГУ сохранён для проверки.");
}

public static class ProcessFailure
{
    public const string Marker = "WELT_PROCESS_INTERRUPTED";
    public const string PostBootMarker = "WELT_POSTBOOT_CHECK_FAILED";
    public const string HomeUnconfirmedMarker = "WELT_HOME_UNCONFIRMED";
    internal static string Summary(Exception error)
    {
        string message = error.Message;
        // Summary keeps only the first line of a multi-line message.
        int line = message.IndexOfAny(['\r', '\n']);
        return line < 0 ? message : message[..line];
    }
    // Prefer the terminal marker: quoted command fragments can contain --status=N.
    public static int SignalStatus(int status, string output)
    {
        // Only 129–192 match: "status=143" on a marker line returns 143, while "status=200" is
        // ignored and the raw status is returned.
        var found = Regex.Match(output ?? "", @"(?m)^WELT_PROCESS_INTERRUPTED\b[^\r\n]*\bstatus=(1[3-8][0-9]|12[9]|19[0-2])\b");
        return found.Success ? int.Parse(found.Groups[1].Value) : status;
    }
    public static bool Interrupted(int status, string output)
        => status is >= 129 and <= 192 || (output ?? "").Contains(Marker);
    // Only a line starting with the logcat block marker counts.
    public static bool HasCrashLog(string output)
        => Regex.IsMatch(output ?? "", @"(?m)^WELT_LOGCAT_BEGIN(?: [^\r\n]*)?\r?$");
    public static bool ReadOnlyStep(string step) => step is "whitelist-check" or "mic-gain-verify" or "reboot-check" or "plan-space" or "carservice-verify" or "assistant-verify" or "hide-apps-verify" or "open-headunit-verify" or "adb-autostart-verify" or "hide-activation-verify";
    /// <summary>
    /// Retries only named read-only steps, only for SIGKILL or SIGTERM, and only for attempt values
    /// below 3.
    /// </summary>
    public static bool Retry(ProcessInterruptedException failure, string step, int attempt)
        => ReadOnlyStep(step) && !failure.HelperRetriesExhausted && attempt < 3 && (failure.ExitStatus is 137 or 143);
    public static bool MustPreserve(Exception failure)
    {
        // Walks at most 32 levels of InnerException, matching either the typed exception or any of
        // the three markers in a message.
        for (int i = 0; failure is not null && i < 32; i++, failure = failure.InnerException)
            if (failure is ProcessInterruptedException || (failure.Message ?? "").Contains(Marker) || (failure.Message ?? "").Contains(PostBootMarker) || (failure.Message ?? "").Contains(HomeUnconfirmedMarker))
                return true;
        return false;
    }
}
