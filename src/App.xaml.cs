/*
 * Runs the tray-resident app. OnStartup builds the settings, device catalog, library, cloud
 * account, uploader and notifier, the recording coordinator, hotkeys, updates and the flyout, and
 * only then attaches the event handlers that link them. Tray clicks, the context menu, global
 * shortcuts and recap: URLs forwarded from later launches are all routed to the flyout, the
 * coordinator, the library window or the settings window. Changes to the coordinator's IsRecording
 * swap the tray icon and tooltip. A finished recording is either uploaded with its link copied, or
 * the file itself is copied, and the library can then be opened on it.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Recap.Capture;
using Recap.Cloud;
using Recap.Core;
using Recap.Library;
using Recap.Views;
using WinForms = System.Windows.Forms;

namespace Recap;

/// <summary>
/// Owns the tray icon and wires the recorder flyout, gallery, coordinator
/// and global hotkeys together.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Both icons are loaded once in SetUpTray, and OnCoordinatorChanged swaps between them.
    /// </summary>
    private Icon? idleIcon, recordingIcon;
    private readonly SingleInstance instance;
    private readonly string[] startArgs;

    /// <summary>
    /// Every null! field is assigned in OnStartup before any handler that reads it is attached.
    /// </summary>
    private AppSettings settings = null!;
    private DeviceCatalog devices = null!;
    private LibraryStore library = null!;
    private CloudAccount account = null!;
    private CloudUploader uploader = null!;
    private CloudNotifier notifier = null!;
    private RecordingCoordinator coordinator = null!;
    private HotKeyService hotKeys = null!;
    private UpdateService updates = null!;
    private TaskbarIcon tray = null!;
    private RecorderFlyout flyout = null!;
    /// <summary>
    /// These two windows are created on first request and reused after that.
    /// </summary>
    private LibraryWindow? libraryWindow;
    private SettingsWindow? settingsWindow;

    public App(SingleInstance instance, string[] args)
    {
        this.instance = instance;
        startArgs = args;
    }

    /// <summary>
    /// The device refresh is awaited before SetUpTray, so the tray icon appears only after the
    /// refresh has completed or failed.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Crash handlers are installed first, before any other startup work.
        Log.InstallCrashHandlers(this);
        base.OnStartup(e);
        SystemIntegration.RegisterUrlScheme();

        settings = AppSettings.Load();
        devices = new DeviceCatalog();
        library = new LibraryStore();
        account = new CloudAccount(settings);
        uploader = new CloudUploader(account);
        notifier = new CloudNotifier(account, settings);
        coordinator = new RecordingCoordinator(settings, devices, library);
        hotKeys = new HotKeyService();
        updates = new UpdateService();
        flyout = new RecorderFlyout(settings, devices, account, coordinator);
        // A failed refresh is ignored, and startup carries on with the catalog as it is.
        try { await devices.RefreshAsync(); } catch (Exception) { }

        SetUpTray();
        RegisterHotKeys();
        // Rebinding on ShortcutOverrides is safe to repeat, because RegisterHotKeys clears every
        // registration first.
        settings.PropertyChanged += (_, args) => { if (args.PropertyName == nameof(AppSettings.ShortcutOverrides)) RegisterHotKeys(); };

        // Showing the flyout turns previewing on and hiding it turns previewing off. The returned
        // task is not awaited.
        flyout.VisibilityChangedTo += visible => _ = coordinator.SetPreviewingAsync(visible);
        flyout.OpenLibraryRequested += () => ShowLibrary();
        flyout.OpenSettingsRequested += ShowSettings;

        coordinator.WillStart += flyout.HideFlyout;
        coordinator.Finished += OnRecordingFinished;
        coordinator.Message += message => tray.ShowNotification("Recap", message, NotificationIcon.None);
        coordinator.PropertyChanged += OnCoordinatorChanged;

        // A second launch's arguments arrive off the UI thread and are marshalled through
        // Dispatcher.Invoke, because HandleArguments opens windows. Passing launched false means a
        // plain relaunch always shows the flyout.
        instance.ArgumentsReceived += args => Dispatcher.Invoke(() => HandleArguments(args, launched: false));
        // The handler is attached before Listen, so no forwarded arguments can arrive without one.
        instance.Listen();

        notifier.Start();
        // Startup arguments are handled last, once the tray, hotkeys and forwarding are all in
        // place.
        HandleArguments(startArgs, launched: true);

        _ = CheckForUpdatesQuietlyAsync();
    }

    private static Icon LoadTrayIcon(string name)
    {
        // A missing asset throws instead of producing a null icon. The stream is disposed once the
        // Icon has been built at the system small-icon size.
        using var stream = (GetResourceStream(new Uri($"pack://application:,,,/Assets/{name}"))
            ?? throw new InvalidOperationException($"Missing tray icon {name}")).Stream;
        return new Icon(stream, WinForms.SystemInformation.SmallIconSize);
    }

    private void SetUpTray()
    {
        idleIcon = LoadTrayIcon("tray-idle.ico");
        recordingIcon = LoadTrayIcon("tray-recording.ico");

        var menu = new System.Windows.Controls.ContextMenu();
        menu.Items.Add(MenuItem("New recording…", () => flyout.ShowFlyout()));
        menu.Items.Add(MenuItem("My Videos", () => ShowLibrary()));
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(MenuItem("Settings…", () => ShowSettings()));
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(MenuItem("Quit Recap", Shutdown));

        // NoLeftClickDelay lets the left-click handler run without waiting to rule out a
        // double-click.
        tray = new TaskbarIcon
        {
            ToolTipText = "Recap",
            Icon = idleIcon,
            ContextMenu = menu,
            NoLeftClickDelay = true
        };
        tray.TrayLeftMouseUp += (_, _) =>
        {
            // IsRecording is checked first. While recording, a click finishes the recording, and
            // when idle it toggles the flyout. In any other phase the click does nothing.
            if (coordinator.IsRecording) _ = coordinator.FinishAsync();
            else if (coordinator.Phase == RecordingPhase.Idle) flyout.Toggle();
        };
        // Forces the icon to be created now, rather than waiting for it to be shown some other
        // way.
        tray.ForceCreate();
    }

    private static System.Windows.Controls.MenuItem MenuItem(string header, Action action)
    {
        var item = new System.Windows.Controls.MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    private void OnCoordinatorChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only IsRecording notifications change the tray, and all other property changes are
        // ignored.
        if (e.PropertyName != nameof(RecordingCoordinator.IsRecording)) return;
        tray.Icon = coordinator.IsRecording ? recordingIcon : idleIcon;
        tray.ToolTipText = coordinator.IsRecording ? "Recap — click to finish recording" : "Recap";
    }

    // MARK: Launch behaviour

    private void HandleArguments(string[] args, bool launched)
    {
        // Only the first argument that starts with "recap:" is used, matched without regard to
        // case. A string that fails to parse falls through to the plain-launch handling below.
        var url = args.FirstOrDefault(a => a.StartsWith("recap:", StringComparison.OrdinalIgnoreCase));
        if (url is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            switch (uri.Host)
            {
                case "auth":
                    account.HandleCallback(uri);
                    ShowSettings("cloud");
                    break;
                case "connect":
                    ShowSettings("cloud");
                    // The Cloud pane opens first, and Connect is called only when no account is
                    // connected yet.
                    if (!account.IsConnected) account.Connect();
                    break;
                case "settings":
                    var pane = uri.AbsolutePath.Trim('/');
                    // A path that is empty after trimming its slashes passes null, which opens the
                    // default pane.
                    ShowSettings(string.IsNullOrEmpty(pane) ? null : pane);
                    break;
                default:
                    flyout.ShowFlyout();
                    break;
            }
            // URL launches end here, so neither --background nor ShowRecorderOnLaunch is consulted
            // for them.
            return;
        }

        // A plain relaunch from the shortcut means "open", like any app would.
        if (args.Contains("--background")) return;
        // A forwarded launch always shows the flyout, while the first launch shows it only when
        // the setting is on.
        if (!launched || settings.ShowRecorderOnLaunch) flyout.ShowFlyout();
    }

    // MARK: Recording completion

    private void OnRecordingFinished(string path)
    {
        // Uploading needs both a connected account and AutoUpload. Otherwise the file itself goes
        // to the clipboard.
        if (account.IsConnected && settings.AutoUpload)
        {
            // UploadAsync is not awaited. Its link callback is marshalled to the UI thread to copy
            // the link and show the notice.
            uploader.UploadAsync(path, link => Dispatcher.Invoke(() =>
            {
                CloudUploader.CopyLink(link);
                tray.ShowNotification("Link copied", "Your video is uploading. Paste the link anywhere.", NotificationIcon.None);
            }));
        }
        else
        {
            LibraryStore.CopyFile(path);
        }
        // The library is opened whichever branch ran, focused on the new file.
        if (settings.OpenLibraryAfterRecording) ShowLibrary(focus: path);
    }

    // MARK: Global shortcuts

    private void RegisterHotKeys()
    {
        // Clearing first means a shortcut that was removed or changed does not stay bound.
        hotKeys.UnregisterAll();
        foreach (var action in Enum.GetValues<ShortcutAction>())
        {
            var shortcut = settings.ShortcutFor(action);
            // A null shortcut leaves that action unbound. Each foreach iteration captures its own
            // action, so every hotkey runs its own action.
            if (shortcut is not null) hotKeys.Register(shortcut, () => Run(action));
        }
    }

    private void Run(ShortcutAction action)
    {
        switch (action)
        {
            case ShortcutAction.StartStop:
                // The same key starts a recording or finishes one, depending on IsRecording. The
                // async results of these calls are discarded.
                if (coordinator.IsRecording) _ = coordinator.FinishAsync();
                else coordinator.Start();
                break;
            case ShortcutAction.PauseResume:
                coordinator.TogglePause();
                break;
            case ShortcutAction.Restart:
                _ = coordinator.RestartAsync();
                break;
            case ShortcutAction.Cancel:
                _ = coordinator.CancelAsync();
                break;
        }
    }

    // MARK: Windows

    private void ShowLibrary(string? focus = null)
    {
        // NewVideoRequested is subscribed only when the window is created, so repeated calls never
        // add duplicate handlers.
        if (libraryWindow is null)
        {
            libraryWindow = new LibraryWindow(library, uploader, account);
            libraryWindow.NewVideoRequested += () => flyout.ShowFlyout();
        }
        libraryWindow.ShowLibrary(focus);
    }

    private void ShowSettings(string? pane = null)
    {
        // The window is created once and reused, and each request just switches to the pane that
        // was asked for.
        settingsWindow ??= new SettingsWindow(settings, account, coordinator, hotKeys, updates);
        settingsWindow.ShowPane(pane);
    }

    // MARK: Updates

    /// <summary>
    /// Looks for a newer build in the background, and says so once it has one ready to
    /// install. Downloaded but not started: restarting a build someone is looking at would
    /// be unkind, and the Settings panel has the restart-to-update button once they're ready.
    /// </summary>
    private async Task CheckForUpdatesQuietlyAsync()
    {
        // The check is skipped when updates cannot be applied, and it waits 15 seconds to stay out
        // of startup. Failures are swallowed silently, and a notice appears only when CheckAsync
        // returns a version.
        if (!updates.CanUpdate) return;
        await Task.Delay(TimeSpan.FromSeconds(15));
        try
        {
            var version = await updates.CheckAsync();
            if (version is not null)
                tray.ShowNotification("Update ready", $"Recap {version} will be installed when you restart it from Settings › General.",
                    NotificationIcon.None);
        }
        catch (Exception) { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Hotkeys and the tray icon are disposed before the base exit handling runs.
        hotKeys.Dispose();
        tray.Dispose();
        base.OnExit(e);
    }
}
