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
