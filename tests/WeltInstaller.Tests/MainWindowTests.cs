using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Xunit;

namespace WeltInstaller.Tests;

public class MainWindowTests
{
    /// <summary>
    /// The window the app starts opens its bundle, and a wrong address shows ValidateIp's message.
    /// </summary>
    [Fact]
    public void WindowShowsWrongAddressMessage()
    {
        AppBuilder.Configure<MacApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithoutStarting();
        var window = new MainWindow(true);
        window.Show();
        var controls = window.GetLogicalDescendants().ToArray();
        var connect = controls.OfType<Button>().Single(button => button.Content as string == "Подключить");
        var copy = controls.OfType<Button>().Single(button => (button.Content as string ?? "").StartsWith("Скопировать"));
        Pump(() => connect.IsEnabled && copy.Content as string != "Скопировать установочные файлы");
        controls.OfType<TextBox>().Single(box => box.Watermark == "192.168.1.10").Text = "127.0.0.1";
        connect.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Pump(() => controls.OfType<TextBlock>().Any(text => text.Text == "Ошибка: Это не адрес доступной по сети ГУ."));
        window.Close();
    }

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
