using System.Windows;
using System.Windows.Threading;
using Recap.Capture;
using Recap.Cloud;
using Recap.Core;

namespace Recap.Views;

/// <summary>
/// The panel above the tray icon where a recording is set up and started. Every choice is bound
/// to <see cref="AppSettings"/>, so the next take and the next launch use it.
/// </summary>
public partial class RecorderFlyout : Window
{
    private readonly AppSettings settings;
    private readonly CloudAccount account;
    private readonly RecordingCoordinator coordinator;

    /// <summary>Raised on every show and hide, with the new visibility.</summary>
    public event Action<bool>? VisibilityChangedTo;
    public event Action? OpenLibraryRequested;
    /// <summary>Raised with the settings pane to open, or null for the first.</summary>
    public event Action<string?>? OpenSettingsRequested;

    public RecorderFlyout(AppSettings settings, DeviceCatalog devices, CloudAccount account, RecordingCoordinator coordinator)
    {
        this.settings = settings;
        this.account = account;
        this.coordinator = coordinator;
        ThemeMode = ThemeMode.System;
        InitializeComponent();
        DataContext = settings;
        CameraBox.ItemsSource = devices.Cameras;
        MicrophoneBox.ItemsSource = devices.Microphones;

        IsVisibleChanged += (_, e) => VisibilityChangedTo?.Invoke((bool)e.NewValue);
        // Deferred, so the window taking focus is known: the camera bubble, resized or closed
        // while it previews, keeps the flyout open.
        Deactivated += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (!System.Windows.Application.Current.Windows.OfType<CameraBubbleWindow>().Any(w => w.IsActive)) HideFlyout();
        }, DispatcherPriority.Input);
        settings.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppSettings.Mode)) Refresh(); };
        account.PropertyChanged += (_, _) => Dispatcher.Invoke(Refresh);
        Refresh();
    }

    /// <summary>Shows the flyout just above the tray, in the primary screen's bottom-right corner.</summary>
    public void ShowFlyout()
    {
        Show();
        UpdateLayout();
        var area = SystemParameters.WorkArea;
        Left = area.Right - ActualWidth - 12;
        Top = area.Bottom - ActualHeight - 12;
        Activate();
    }

    public void HideFlyout() => Hide();

    public void Toggle()
    {
        if (IsVisible) HideFlyout();
        else ShowFlyout();
    }

    private void Refresh()
    {
        AreaBox.Visibility = settings.Mode.UsesScreen() ? Visibility.Visible : Visibility.Collapsed;
        CameraBox.Visibility = settings.Mode == RecordingMode.ScreenOnly ? Visibility.Collapsed : Visibility.Visible;
        AccountText.Text = account.IsConnected ? account.UserName : null;
        ConnectButton.Visibility = account.IsConnected ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnStart(object sender, RoutedEventArgs e) => coordinator.Start();
    private void OnLibrary(object sender, RoutedEventArgs e) => OpenLibraryRequested?.Invoke();
    private void OnSettings(object sender, RoutedEventArgs e) => OpenSettingsRequested?.Invoke(null);
    private void OnConnect(object sender, RoutedEventArgs e) => OpenSettingsRequested?.Invoke("cloud");
}
