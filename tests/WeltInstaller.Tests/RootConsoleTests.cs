using Xunit;

namespace WeltInstaller.Tests;

public class RootConsoleTests
{
    [Fact]
    public void CommandOutputAndExitCodeComeBackFromTheUnit()
    {
        using var bundle = new Bundle(null);
        using var console = new AdbRootConsole(bundle, _ => { });
        console.Connect(Unit.Address);
        // EnsureRoot has to come first; Uid must then report 0.
        console.EnsureRoot();
        Assert.Equal("0", console.Uid());

        var listing = console.Execute("ls /system");
        Assert.Equal(0, listing.ExitCode);
        Assert.Contains("xbin", listing.Output);

        // A comment or quote in the command cannot swallow the marker line.
        Assert.Equal("it's", console.Execute("echo \"it's\" # a comment").Output.Trim());
        // The error text from ls follows the echo's output, and exit 3 becomes ExitCode.
        var failing = console.Execute("echo \"it's\"; ls /welt-missing; exit 3");
        Assert.Equal(3, failing.ExitCode);
        Assert.StartsWith("it's", failing.Output);
        Assert.Contains("/welt-missing", failing.Output);
    }

    [Fact]
    public void InvalidCommandIsRefusedBeforeItRuns()
    {
        using var bundle = new Bundle(null);
        using var console = new AdbRootConsole(bundle, _ => { });
        console.Connect(Unit.Address);
        string marker = Path.Combine(Unit.Root, "data", "local", "tmp", "welt-refused");

        // A NUL, or a command pushed past MaximumLength by trailing spaces, must raise
        // ArgumentException. The missing marker file then shows that touch never ran.
        Assert.Throws<ArgumentException>(() => console.Execute("touch /data/local/tmp/welt-refused\0"));
        Assert.Throws<ArgumentException>(() =>
            console.Execute("touch /data/local/tmp/welt-refused;" + new string(' ', RootConsole.MaximumLength)));
        Assert.False(File.Exists(marker));
    }

    [Theory]
    [InlineData("", 1, true)]
    [InlineData(" \t\n", 1, true)]
    [InlineData("ls\0", 1, true)]
    [InlineData("a", RootConsole.MaximumLength + 1, true)]
    [InlineData("a", RootConsole.MaximumLength, false)]
    public void ValidateCommandRefusesEmptyNulAndOverlong(string part, int count, bool refused)
    {
        // For example, "a" repeated MaximumLength times passes and one more is refused. An empty
        // or whitespace-only command is refused too.
        string command = string.Concat(Enumerable.Repeat(part, count));
        var error = Record.Exception(() => RootConsole.ValidateCommand(command));
        Assert.Equal(refused, error is ArgumentException);
    }

    [Fact]
    public void RunReturnsOutputBeforeTheMarkerAndTheCodeBehindIt()
    {
        string nonce = Guid.NewGuid().ToString("N");
        var result = RootConsoleProcess.Run("/bin/sh",
            new[] { "-c", RootConsole.RemoteScript("echo \"it's\"; echo oops >&2; exit 5", nonce) }, nonce);
        // Standard error is merged after standard output and the trailing newline is dropped,
        // which gives "it's\noops".
        Assert.Equal("it's\noops", result.Output);
        Assert.Equal(5, result.ExitCode);
    }

    [Theory]
    [InlineData("echo hello")]
    [InlineData("printf '__WELT_CONSOLE_{0}__=0\\nmore\\n'")]
    [InlineData("printf '__WELT_CONSOLE_other__=0\\n'")]
    public void AnswerWithoutTheFinalMarkerIsAnIOException(string script)
    {
        // None of these scripts ends with this nonce's marker: one prints plain output, one prints
        // the right marker followed by more lines, and one prints a marker with another nonce. Run
        // must throw IOException for each.
        string nonce = Guid.NewGuid().ToString("N");
        Assert.Throws<IOException>(() =>
            RootConsoleProcess.Run("/bin/sh", new[] { "-c", string.Format(script, nonce) }, nonce));
    }
}
