using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeltInstaller.Tests;

/// <summary>Where the head-unit stand-in that stubs/headunit/start.sh brought up lives.</summary>
static class Unit
{
    public static readonly string Repo = FindRepo();
    public static string Run => Path.Combine(Repo, "stubs", "headunit", ".run");
    public static string Root => Path.Combine(Run, "root");
    public static string Address => File.ReadAllText(Path.Combine(Run, "address")).Trim();
    static string Props => Path.Combine(Root, "data", "welt", "props");

    /// <summary>
    /// Lines have the form name=value. The last matching line wins, and a missing name gives "".
    /// For example, a=1 followed by a=2 yields "2".
    /// </summary>
    public static string Prop(string name) =>
        File.ReadAllLines(Props).Where(line => line.StartsWith(name + "=", StringComparison.Ordinal))
            .Select(line => line[(name.Length + 1)..]).LastOrDefault() ?? "";

    /// <summary>
    /// Every line for the name is removed and a single new line is appended at the end.
    /// </summary>
    public static void SetProp(string name, string value) =>
        File.WriteAllLines(Props, File.ReadAllLines(Props)
            .Where(line => !line.StartsWith(name + "=", StringComparison.Ordinal)).Append(name + "=" + value));

    static string FindRepo()
    {
        // Walks up from the test output folder to the first folder that contains
        // WeltInstaller.csproj, and throws if the filesystem root is reached first.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
            if (File.Exists(Path.Combine(directory.FullName, "WeltInstaller.csproj"))) return directory.FullName;
        throw new DirectoryNotFoundException("WeltInstaller.csproj");
    }
}
