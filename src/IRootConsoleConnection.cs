using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace WeltInstaller;

/// <summary>
/// Disposable, so the owner must dispose each connection after use.
/// </summary>
public interface IRootConsoleConnection : IDisposable
{
    void Connect(string ip);
    void EnsureRoot();
    string Uid();
    RootConsoleResult Execute(string command);
}

/// <summary>
/// The root console on the real transport. It owns its AdbTransport and its private adb server.
/// </summary>
public sealed class AdbRootConsole : IRootConsoleConnection
{
    readonly AdbTransport transport;
    readonly Action<string> log;

    public AdbRootConsole(Bundle bundle, Action<string> log)
    {
        this.log = log;
        transport = new AdbTransport(bundle, log);
    }

    public void Connect(string ip) => log(transport.Connect(ip));
    public void EnsureRoot() => transport.EnsureRoot();
    public string Uid() => transport.Shell("id -u", 10000).Trim();
    public RootConsoleResult Execute(string command) => transport.ExecuteConsole(command);
    public void Dispose() => transport.Dispose();
}

public sealed class RootConsoleResult
{
    public required string Output { get; init; }
    public required int ExitCode { get; init; }
}

public static class RootConsole
{
    public const int MaximumLength = 4096;

    public static void ValidateCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
            throw new ArgumentException("Введите команду для ГУ.");
        if (command.Contains('\0'))
            throw new ArgumentException("Команда содержит недопустимый символ NUL.");
        if (command.Length > MaximumLength)
            throw new ArgumentException("Команда длиннее " + MaximumLength + " символов.");
    }

    /// <summary>
    /// The command runs in its own sh, so an exit, a comment or an unbalanced quote in it cannot
    /// swallow the marker line. adb passes the whole script as one shell: argument.
    /// </summary>
    public static string RemoteScript(string command, string nonce) =>
        "sh -c " + AdbTransport.ShellQuote(command) + " </dev/null 2>&1; " +
        "printf '\\n__WELT_CONSOLE_" + nonce + "__=%s\\n' \"$?\"";
}

public static class RootConsoleProcess
{
    const int TimeoutMs = 60000;

    /// <summary>
    /// The marker line must be the last one; the output is everything before it.
    /// </summary>
    public static RootConsoleResult Run(string executable, string[] args, string nonce)
    {
        var start = new ProcessStartInfo(executable) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)
            ?? throw new IOException("Не удалось запустить ADB.");
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        // The exit and the end of both streams count against one limit.
        if (!Task.WaitAll(new[] { output, errors, process.WaitForExitAsync() }, TimeoutMs))
        {
            try { process.Kill(true); } catch { }
            throw new TimeoutException("Команда на ГУ не завершилась за " + TimeoutMs / 1000 +
                " с и остановлена.");
        }
        string text = output.Result;
        var marker = Regex.Match(text,
            @"(?:^|\r?\n)__WELT_CONSOLE_" + Regex.Escape(nonce) + @"__=(\d{1,3})\r?\n?\s*$");
        if (!marker.Success)
            throw new IOException("Нет подтверждения завершения команды на ГУ.\n" +
                (text + errors.Result).Trim());
        return new RootConsoleResult {
            Output = text[..marker.Index].TrimEnd('\r', '\n'),
            ExitCode = int.Parse(marker.Groups[1].Value)
        };
    }
}
