/*
 * Drives MainWindow headlessly on one shared Avalonia session. Each test runs its body through
 * Session.Dispatch on that UI thread, finds controls by their text, watermark or read-only flag,
 * raises clicks or mouse input, and uses Pump to run UI jobs until an expected state appears. One
 * test checks the wrong-address message; the other opens the root console, clicks Run by its
 * on-screen position and checks the output and a marker file on the unit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Xunit;

namespace WeltInstaller.Tests;

public class MainWindowTests
{
    // One UI thread for every window test.
    static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(MacApp));

    /// <summary>
    /// The window the app starts opens its bundle, and a wrong address shows ValidateIp's message.
    /// </summary>
    [Fact]
    public Task WindowShowsWrongAddressMessage() => Session.Dispatch(() =>
    {
        var window = new MainWindow(true);
        window.Show();
        var controls = window.GetLogicalDescendants().ToArray();
        var connect = controls.OfType<Button>().Single(button => button.Content as string == "Подключить");
        var copy = controls.OfType<Button>().Single(button => (button.Content as string ?? "").StartsWith("Скопировать"));
        // Typing and clicking wait until Connect is enabled and the copy button has left its first
        // label, so they happen after the window's startup work.
        Pump(() => connect.IsEnabled && copy.Content as string != "Скопировать установочные файлы");
        controls.OfType<TextBox>().Single(box => box.Watermark == "192.168.1.10").Text = "127.0.0.1";
        connect.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Pump(() => controls.OfType<TextBlock>().Any(text => text.Text == "Ошибка: Это не адрес доступной по сети ГУ."));
        window.Close();
    }, CancellationToken.None);

    /// <summary>
    /// The root console opened from the window keeps «Выполнить» in view for a long command, and a click on it runs
    /// the command on the unit.
    /// </summary>
    [Fact]
    public Task ConsoleRunsLongCommand() => Session.Dispatch(() =>
    {
        string marker = Path.Combine(Unit.Root, "data", "local", "tmp", "welt-console.txt");
        // Deleted first, so the later read proves that this run wrote the file.
        File.Delete(marker);
        var window = new MainWindow(true);
        window.Show();
        var controls = window.GetLogicalDescendants().ToArray();
        controls.OfType<TextBox>().Single(box => box.Watermark == "192.168.1.10").Text = Unit.Address;
        controls.OfType<Button>().Single(button => button.Content as string == "Открыть консоль root")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The console is the only window owned by the main window; its read-only box is the
        // output, the editable box is the input, and it has a single button.
        var console = window.OwnedWindows.Single();
        var boxes = console.GetLogicalDescendants().OfType<TextBox>().ToArray();
        var output = boxes.Single(box => box.IsReadOnly);
        var run = console.GetLogicalDescendants().OfType<Button>().Single();
        // Run is enabled once the console has connected, and the output then shows the root UID.
        Pump(() => run.IsEnabled);
        Assert.Contains("UID: 0", output.Text);

        boxes.Single(box => !box.IsReadOnly).Text = "getprop persist.sys.timezone; ls /storage/usb0; " +
            "echo hi > /data/local/tmp/welt-console.txt; cat /data/local/tmp/welt-console.txt";
        // Layout is updated after the long text is set, so Bounds and TranslatePoint use the final
        // positions.
        console.UpdateLayout();
        // The button centre in console coordinates must lie within the client width, and a mouse
        // press and release there go through hit-testing; unlike RaiseEvent, the click only lands
        // if the button is really in view.
        var center = run.TranslatePoint(new Point(run.Bounds.Width / 2, run.Bounds.Height / 2), console)!.Value;
        Assert.InRange(center.X, 0, console.ClientSize.Width);
        console.MouseDown(center, MouseButton.Left);
        console.MouseUp(center, MouseButton.Left);
        Pump(() => (output.Text ?? "").Contains("Код завершения"));
        // The echoed line is followed by Environment.NewLine and then the exit code line.
        Assert.Contains("hi" + Environment.NewLine + "Код завершения: 0", output.Text);
        Assert.Equal("hi\n", File.ReadAllText(marker));
        window.Close();
    }, CancellationToken.None);

    /// <summary>
    /// Runs pending dispatcher jobs every 20 ms until done returns true and fails after 60 seconds;
    /// the tests already hold the UI thread, so without RunJobs the UI would never update.
    /// </summary>
    static void Pump(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "Окно не ответило вовремя.");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }
}
