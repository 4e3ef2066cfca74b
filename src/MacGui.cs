/*
 * Starts the program: CoreCli.TryRun sees the arguments first, and only when it returns false does
 * an Avalonia desktop app start with a light Fluent theme. Any exception that escapes is printed
 * to standard error and becomes exit code 1.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace WeltInstaller;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            if (CoreCli.TryRun(args, out var exitCode)) return exitCode;
            CreateApp().StartWithClassicDesktopLifetime(args);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            return 1;
        }
    }

    public static AppBuilder CreateApp() =>
        AppBuilder.Configure<MacApp>().UsePlatformDetect().WithInterFont();
}

public sealed class MacApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Light;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a main window; any other lifetime starts with none.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow(true);
        base.OnFrameworkInitializationCompleted();
    }
}
