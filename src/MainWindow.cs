/*
 * Builds the installer's single window in code and routes every button through Start, which runs
 * one job at a time and shows failures in the status line. Heavy work runs on the thread pool.
 * Log, Show and Progress post back to the UI thread, so those workers can call them. The bundle is
 * created lazily by Resources and the connection by Service. Connected requires a successful
 * Connect first. Refresh recomputes which buttons are enabled from the busy flag, the selected
 * volume, the bundle and the connected identity. RootConsoleWindow opens its own root connection,
 * separate from the main window's one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace WeltInstaller;

/// <summary>
/// The installer's only screen, built in code. With ownsSession the window owns the payload bundle, the
/// connection and the session log, and releases them when it closes.
/// </summary>
public sealed class MainWindow : Window
{
    readonly TextBox address = new() { Watermark = "192.168.1.10", Width = 180 };
    readonly TextBlock identity = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    readonly TextBlock status = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    readonly ProgressBar progress = new() { Minimum = 0, Maximum = 1, Height = 8 };
    readonly TextBox journal = new() { IsReadOnly = true, AcceptsReturn = true, Height = 200, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    readonly ComboBox zones = new() { MinWidth = 240 };
    /// <summary>
    /// Keyed by install option id. Audit rewrites the Content and IsEnabled of these checkboxes,
    /// and Install reads their IsChecked values.
    /// </summary>
    readonly Dictionary<string, CheckBox> choices = new(StringComparer.Ordinal);
    readonly ListBox volumes = new() { Height = 80 };
    readonly CheckBox includeApks = new() { Content = "Копировать APK (иначе только подготовить каталог myapps)", IsChecked = true };
    readonly Button copy = new() { Content = "Скопировать установочные файлы" };
    readonly Button format = new() { Content = "Форматировать в FAT32" };
    /// <summary>
    /// Disabled until Refresh finds a connected unit and a bundle that the experimental patch
    /// supports.
    /// </summary>
    readonly StackPanel experimental = new() { Spacing = 6, IsEnabled = false };
    /// <summary>
    /// Every job button. Refresh disables all of them while busy, then sets copy and format
    /// separately.
    /// </summary>
    readonly List<Button> buttons = [];
    readonly bool ownsSession;
    /// <summary>
    /// Created on first use by Resources and reused until the window closes.
    /// </summary>
    Bundle? bundle;
    InstallerService? service;
    /// <summary>
    /// Set only by Start, which checks it to keep a second job from starting.
    /// </summary>
    bool busy;

    public MainWindow(bool ownsSession)
    {
        this.ownsSession = ownsSession;
        Title = "WELT Installer " + BuildInfo.Version;
        Width = 760; Height = 900;
        var page = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
        page.Children.Add(Heading("Подключение к ГУ"));
        page.Children.Add(Row(address, Action("Подключить", Connect)));
        page.Children.Add(identity);
        page.Children.Add(Heading("Компоненты"));
        page.Children.Add(Action("Проверить компоненты", Audit));
        // One checkbox per install option, in InstallOptionIds order. The two install-only options
        // get their help text as a tooltip.
        foreach (string id in ComponentNames.InstallOptionIds)
        {
            var box = new CheckBox { Content = ComponentNames.Get(id) };
            if (id == ComponentNames.CleanTmpId) ToolTip.SetTip(box, ComponentNames.CleanTmpHelp);
            if (id == ComponentNames.SkipBackupId) ToolTip.SetTip(box, ComponentNames.SkipBackupHelp);
            choices[id] = box;
            // The timezone checkbox shares a row with the zone picker, which Audit fills.
            page.Children.Add(id == "timezone" ? Row(box, zones) : box);
        }
        page.Children.Add(Row(Action("Установить выбранное", Install), Action("Восстановить из копии…", Restore)));
        page.Children.Add(progress);
        page.Children.Add(status);
        page.Children.Add(Heading("Флешка"));
        page.Children.Add(volumes);
        // These two use their own handlers, not Action, because Refresh computes their enabled
        // state apart from the other buttons.
        copy.Click += (_, _) => Start(CopyToStick);
        format.Click += (_, _) => Start(FormatStick);
        buttons.Add(copy); buttons.Add(format);
        volumes.SelectionChanged += (_, _) => Refresh();
        page.Children.Add(Row(Action("Обновить список", ListVolumes), copy, format));
        page.Children.Add(includeApks);
        page.Children.Add(Heading("Экспериментальные патчи"));
        experimental.Children.Add(Row(Action("Патч recovery", () => ApplyPatch("recovery")),
            Action("Патч Bootmonitor", () => ApplyPatch("bootmonitor"))));
        experimental.Children.Add(Row(Action("Вернуть recovery из копии…", () => RestorePatch("recovery")),
            Action("Вернуть Bootmonitor из копии…", () => RestorePatch("bootmonitor"))));
        page.Children.Add(experimental);
        page.Children.Add(Heading("Консоль root"));
        var console = new Button { Content = "Открыть консоль root" };
        // The console opens its own connection from the address text. It is not run through Start,
        // so it stays open while jobs run, although the button itself is disabled while busy.
        console.Click += (_, _) => new RootConsoleWindow(Resources(), address.Text ?? "").Show(this);
        buttons.Add(console);
        page.Children.Add(console);
        var log = new StackPanel { Margin = new Thickness(16, 0, 16, 16), Spacing = 6, Children = { Heading("Журнал"), journal } };
        DockPanel.SetDock(log, Dock.Bottom);
        Content = new DockPanel { Children = { log, new ScrollViewer { Content = page } } };
        // Volumes are listed in the background when the window opens. Listing also loads the
        // bundle through Resources, which the copy button needs.
        Opened += (_, _) => Start(() => Task.Run(ListVolumes));
        Closed += (_, _) =>
        {
            // A window that does not own the session leaves the service, the bundle and the log to
            // whoever does own them.
            if (!this.ownsSession) return;
            service?.Dispose();
            // A failure while disposing the bundle is only logged, so SessionLog.Close still runs.
            try { bundle?.Dispose(); } catch (Exception error) { SessionLog.WriteDiagnostic(error.ToString()); }
            SessionLog.Close();
        };
        Refresh();
    }

    static TextBlock Heading(string text) => new() { Text = text, FontSize = 18, FontWeight = Avalonia.Media.FontWeight.SemiBold };

    static StackPanel Row(params Control[] controls)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.AddRange(controls);
        return row;
    }

    Button Action(string text, Func<Task> work)
    {
        var button = new Button { Content = text };
        button.Click += (_, _) => Start(work);
        buttons.Add(button);
        return button;
    }

    /// <summary>
    /// Synchronous work is moved to the thread pool, so the UI thread is not blocked while it runs.
    /// </summary>
    Button Action(string text, Action work) => Action(text, () => Task.Run(work));

    /// <summary>
    /// One job at a time; any failure is shown as its message and logged, never thrown at the user.
    /// </summary>
    async void Start(Func<Task> work)
    {
        // A click during a running job is ignored without any message.
        if (busy) return;
        busy = true; Refresh();
        // The job starts on the UI thread, and its own Task.Run calls move the slow parts off it.
        // The finally block re-enables the buttons even after a failure.
        try { await work(); }
        catch (Exception error)
        {
            Show("Ошибка: " + ProcessFailure.Summary(error));
            Log("Ошибка: " + error.Message);
        }
        finally { busy = false; Refresh(); }
    }

    void Refresh()
    {
        // This loop must run first, because copy and format are also in buttons and the lines
        // below then override them.
        foreach (var button in buttons) button.IsEnabled = !busy;
        var volume = volumes.SelectedItem as MacVolume;
        copy.IsEnabled = !busy && volume != null && bundle != null;
        format.IsEnabled = !busy && volume?.CanFormat == true;
        // Requires a connected identity, a loaded bundle, a unit that ExperimentalPatch supports,
        // and a bundle it can stage.
        experimental.IsEnabled = !busy && service?.Transport.Identity != null && bundle != null &&
            ExperimentalPatch.Supports(service.Transport.Identity) && ExperimentalPatch.CanStage(bundle);
    }

    void Log(string line) => Dispatcher.UIThread.Post(() =>
    {
        // Appended on the UI thread. Moving the caret to the end keeps the newest line in view.
        journal.Text += line.TrimEnd() + Environment.NewLine;
        journal.CaretIndex = journal.Text.Length;
    });

    void Show(string text) => Dispatcher.UIThread.Post(() => status.Text = text);

    void Progress(int index, int total, string text) => Dispatcher.UIThread.Post(() =>
    {
        // Keeps the range at least 1 and clamps the value. For example, total 0 with index 0 gives
        // a range of 1 and a value of 0, and index 5 with total 3 gives a value of 3.
        progress.Maximum = Math.Max(1, total);
        progress.Value = Math.Min(index, progress.Maximum);
        status.Text = text;
    });

    Bundle Resources()
    {
        if (bundle != null) return bundle;
        bundle = new Bundle(line => Show(line));
        // Posted because Resources can run on a worker thread, for example from ListVolumes.
        Dispatcher.UIThread.Post(() => copy.Content = UsbInstallFiles.CopyLabel(bundle));
        return bundle;
    }

    InstallerService Service() => service ??= new InstallerService(Resources(), Log, Progress);

    /// <summary>
    /// Identity is present only after Connect has succeeded, so every unit action other than
    /// Restore needs a connection first.
    /// </summary>
    InstallerService Connected() => service?.Transport.Identity != null ? service
        : throw new InvalidOperationException("Сначала подключитесь к ГУ.");

    async Task Connect()
    {
        string ip = address.Text ?? "";
        string text = await Task.Run(() =>
        {
            // The IP is validated before the old service is disposed, so a mistyped address leaves
            // the current connection in place.
            AdbTransport.ValidateIp(ip);
            // Each Connect drops the previous service and builds a new one, which Connected then
            // returns.
            service?.Dispose();
            service = null;
            return Service().Connect(ip);
        });
        identity.Text = text;
        Show("ГУ подключена.");
    }

    async Task Audit()
    {
        var snapshot = await Task.Run(() => Connected().Audit());
        foreach (string id in ComponentNames.OptionalIds)
        {
            var state = snapshot.States[id];
            // The bundle is set here, because Connected needs a service and Service builds that
            // service through Resources.
            var entry = bundle!.Manifest.files.Find(item => item.id == id);
            string text = ComponentNames.Get(id) + " — " + state.Explanation;
            if (!string.IsNullOrWhiteSpace(entry?.blockedReason)) text += ". " + entry.blockedReason;
            if (!string.IsNullOrWhiteSpace(entry?.warning)) text += ". " + entry.warning;
            choices[id].Content = text;
            // A component is disabled when the unit does not support it or the manifest gives a
            // blocked reason. Unchecking it keeps Install from selecting it.
            choices[id].IsEnabled = !state.Unsupported && string.IsNullOrWhiteSpace(entry?.blockedReason);
            if (!choices[id].IsEnabled) choices[id].IsChecked = false;
        }
        zones.ItemsSource = snapshot.TimeZones;
        zones.SelectedItem = RegionalSettings.PickerDefault(snapshot.TimeZones, snapshot.CurrentTimeZone);
        Show(snapshot.Completed ? "Проверка компонентов завершена."
            : "Проверка компонентов не завершена. Состояние неизвестно; подробности в журнале.");
    }

    async Task Install()
    {
        // The ticked ids in InstallOptionIds order, including clean-tmp and skip-backup, which
        // Install receives as they are.
        string[] selected = ComponentNames.InstallOptionIds.Where(id => choices[id].IsChecked == true).ToArray();
        string? zone = zones.SelectedItem as string;
        var installer = Connected();
        // Built only to validate the selection. A bad set throws here, before the telemetry
        // question, and Start shows the message.
        new InstallationOptions(selected);
        bool consent = await Ask(ComponentNames.TelemetryQuestion);
        // Errors are caught here rather than in Start, so the message can include the installer's
        // BackupDescription.
        try
        {
            var result = await Task.Run(() => installer.Install(selected, consent, zone));
            Show("Установка завершена." +
                (result.BackupDirectory != null ? " Копия: " + result.BackupDirectory + "." : "") +
                (result.ActionRequired ? " Требуется ваше действие: см. журнал." : "") +
                (result.ManualRebootRequired ? " Перезагрузите ГУ вручную." : "") + " " + installer.BackupDescription);
        }
        catch (Exception error)
        {
            Show("Ошибка: " + ProcessFailure.Summary(error) + " " + installer.BackupDescription);
            Log("Ошибка: " + error.Message);
        }
    }

    async Task<string?> PickFolder(string title, string? start = null)
    {
        var options = new FolderPickerOpenOptions { Title = title, AllowMultiple = false };
        // A suggested start is used only when that folder exists on this computer.
        if (start != null && Directory.Exists(start))
            options.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(start);
        var folders = await StorageProvider.OpenFolderPickerAsync(options);
        // Null when the picker is cancelled or the folder has no local path.
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }

    async Task Restore()
    {
        string? folder = await PickFolder("Папка резервной копии");
        if (folder == null) return;
        string ip = address.Text ?? "";
        // Uses Service, not Connected, so a restore works without a prior Connect and passes the
        // IP itself.
        var result = await Task.Run(() => Service().Restore(folder, ip));
        Show(CoreCli.RestoreOutcome(result));
    }

    void ListVolumes()
    {
        // Loads the bundle before listing, so the copy button can be enabled once a volume is
        // selected.
        Resources();
        var list = MacVolume.List();
        Dispatcher.UIThread.Post(() => volumes.ItemsSource = list);
    }

    async Task CopyToStick()
    {
        // The copy button is enabled only when a MacVolume is selected, which is why this cast
        // holds.
        var volume = (MacVolume)volumes.SelectedItem!;
        if (!volume.Fat32)
            throw new IOException("Флешка «" + volume.Name + "» не в формате FAT32 (" + volume.FileSystem + "). ГУ её не прочитает: отформатируйте её в FAT32.");
        bool apks = includeApks.IsChecked == true;
        // volume.Recheck is handed to the copy step along with the mount point.
        await Task.Run(() => UsbInstallFiles.Copy(volume.MountPoint, Resources(), apks, volume.Recheck, Log));
        Show("Файлы на флешке «" + volume.Name + "» готовы.");
    }

    async Task FormatStick()
    {
        var volume = (MacVolume)volumes.SelectedItem!;
        // Cancelling this confirmation leaves the stick untouched.
        if (!await Ask("Отформатировать «" + volume + "» в FAT32? Все данные на флешке будут удалены.")) return;
        await Task.Run(() => volume.Format("WELT"));
        Show("Флешка отформатирована.");
        // The list is rebuilt after formatting, so the volume's new file system is shown.
        await Task.Run(ListVolumes);
    }

    async Task ApplyPatch(string kind)
    {
        var installer = Connected();
        // The user confirms the change first and is asked about telemetry second. Declining the
        // change ends the job before any patch object is created.
        if (!await Ask("Экспериментальный патч " + kind + " меняет загрузочные разделы ГУ. Перед изменением будет сохранена и проверена полная копия на компьютере. Продолжить?")) return;
        bool consent = await Ask(ComponentNames.TelemetryQuestion);
        var patch = new ExperimentalPatch(installer.Transport, bundle!, Log, Show, kind);
        try { await Task.Run(() => patch.Apply(consent)); }
        finally { if (patch.BackupDirectory != null) Log("Папка копии: " + patch.BackupDirectory); }
        Show("Патч " + kind + " применён и проверен. Копия: " + patch.BackupDirectory);
    }

    async Task RestorePatch(string kind)
    {
        var installer = Connected();
        // The picker opens in this patch kind's backup root when that folder exists.
        string? folder = await PickFolder("Копия перед патчем " + kind, ExperimentalPatch.BackupRoot(kind));
        if (folder == null) return;
        var patch = new ExperimentalPatch(installer.Transport, bundle!, Log, Show, kind);
        await Task.Run(() => patch.Restore(folder));
        Show("Исходное состояние " + kind + " возвращено из " + patch.BackupDirectory);
    }

    /// <summary>
    /// A modal yes/no question.
    /// </summary>
    internal static Task<bool> Ask(Window owner, string question)
    {
        var dialog = new Window { Title = "WELT Installer", Width = 460, SizeToContent = SizeToContent.Height, CanResize = false };
        var yes = new Button { Content = "Да" };
        var no = new Button { Content = "Нет" };
        // The value passed to Close becomes the dialog's result. Closing the window without a
        // button gives the default, false.
        yes.Click += (_, _) => dialog.Close(true);
        no.Click += (_, _) => dialog.Close(false);
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 12,
            Children = { new TextBlock { Text = question, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, Row(yes, no) }
        };
        return dialog.ShowDialog<bool>(owner);
    }

    Task<bool> Ask(string question) => Ask(this, question);
}

/// <summary>
/// Runs commands as root on the unit through its own connection, disposed when the console closes.
/// </summary>
sealed class RootConsoleWindow : Window
{
    readonly TextBox command = new() { Watermark = "id", MinWidth = 420 };
    readonly TextBox output = new() { IsReadOnly = true, AcceptsReturn = true, Height = 360, FontFamily = "monospace" };
    /// <summary>
    /// Stays disabled until the first connection attempt ends. Attempt also disables it during
    /// every command.
    /// </summary>
    readonly Button run = new() { Content = "Выполнить", IsEnabled = false };
    readonly IRootConsoleConnection connection;

    public RootConsoleWindow(Bundle bundle, string ip)
    {
        Title = "Консоль root"; Width = 640; SizeToContent = SizeToContent.Height;
        // Output lines can arrive on worker threads, so they are posted to the UI thread before
        // being appended.
        connection = new AdbRootConsole(bundle, line => Dispatcher.UIThread.Post(() => Append(line)));
        run.Click += async (_, _) => await Execute();
        // The box takes the width left beside «Выполнить», so a long command scrolls inside it.
        var row = new DockPanel { HorizontalSpacing = 8, Children = { run, command } };
        DockPanel.SetDock(run, Dock.Right);
        Content = new StackPanel { Margin = new Thickness(16), Spacing = 8, Children = { row, output } };
        // The console's connection lives only as long as this window.
        Closed += (_, _) => connection.Dispose();
        // Connects, asks for root and prints the UID. Any failure is shown in the output, and the
        // run button is still enabled afterward.
        Opened += async (_, _) => await Attempt(() =>
        {
            connection.Connect(ip);
            connection.EnsureRoot();
            return "UID: " + connection.Uid();
        });
    }

    void Append(string text)
    {
        output.Text += text.TrimEnd() + Environment.NewLine;
        output.CaretIndex = output.Text.Length;
    }

    async Task Execute()
    {
        string text = command.Text ?? "";
        // Echoes the command before running it, so each output block follows its command.
        Append("# " + text);
        await Attempt(() =>
        {
            var result = connection.Execute(text);
            // Trailing whitespace is trimmed from the output before the exit code is added on a
            // separate line.
            return result.Output.TrimEnd() + Environment.NewLine + "Код завершения: " + result.ExitCode;
        });
    }

    async Task Attempt(Func<string> work)
    {
        // Disabling the button while the work runs keeps commands from overlapping on one
        // connection.
        run.IsEnabled = false;
        try { Append(await Task.Run(work)); }
        catch (Exception error) { Append("Ошибка: " + ProcessFailure.Summary(error)); }
        finally { run.IsEnabled = true; }
    }
}
