/*
 * Runs the app's settings window on top of AppSettings, CloudAccount, UpdateService, HotKeyService
 * and the recording coordinator. Refresh redraws the update, restart and account controls, and it
 * runs again whenever the account changes or a recording starts or stops. Shortcut rows are built
 * at construction, one for each ShortcutAction value. While a row has focus all hotkeys are
 * unregistered and pressed keys are held in a pending map; leaving the row writes them into
 * settings.ShortcutOverrides. ShowPane is the way in: it picks the pane, refreshes, and brings the
 * window forward, even from minimized.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Recap.Capture;
using Recap.Cloud;
using Recap.Core;

namespace Recap.Views;

/// <summary>
/// General, recording, shortcut and cloud settings. Made once and reused: closing only hides it.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly AppSettings settings;
    private readonly CloudAccount account;
    private readonly RecordingCoordinator coordinator;
    private readonly HotKeyService hotKeys;
    private readonly UpdateService updates;
    /// <summary>Keys pressed in a shortcut row, saved when the row is left; a null value unbinds.</summary>
    private readonly Dictionary<ShortcutAction, string?> edits = [];

    public SettingsWindow(AppSettings settings, CloudAccount account, RecordingCoordinator coordinator,
        HotKeyService hotKeys, UpdateService updates)
    {
        this.settings = settings;
        this.account = account;
        this.coordinator = coordinator;
        this.hotKeys = hotKeys;
        this.updates = updates;
        ThemeMode = ThemeMode.System;
        InitializeComponent();
        DataContext = settings;
        VersionText.Text = $"Recap {typeof(SettingsWindow).Assembly.GetName().Version?.ToString(3)}";
        AddShortcutRows();

        // Dispatcher.Invoke runs Refresh on the window's thread, whichever thread raised the
        // account event.
        account.PropertyChanged += (_, _) => Dispatcher.Invoke(Refresh);
        coordinator.PropertyChanged += (_, e) =>
        {
            // Only IsRecording matters here, because it enables or disables the restart button.
            if (e.PropertyName == nameof(RecordingCoordinator.IsRecording)) Dispatcher.Invoke(Refresh);
        };
        Closing += OnClosing;
        Refresh();
    }

    /// <summary>Shows the pane named general, recording, shortcuts or cloud; anything else shows general.</summary>
    public void ShowPane(string? pane)
    {
        Panes.SelectedItem = pane switch
        {
            "recording" => RecordingPane,
            "shortcuts" => ShortcutsPane,
            "cloud" => CloudPane,
            _ => GeneralPane,
        };
        // Refreshed before showing, so an already created window does not show stale update or
        // account state.
        Refresh();
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void Refresh()
    {
        UpdatePanel.Visibility = updates.CanUpdate ? Visibility.Visible : Visibility.Collapsed;
        RestartButton.Visibility = updates.ReadyVersion is null ? Visibility.Collapsed : Visibility.Visible;
        // Restarting would throw away the take that is being recorded.
        RestartButton.IsEnabled = !coordinator.IsRecording;

        AccountText.Text = account.IsConnected ? $"Connected as {account.UserName} ({account.UserEmail})" : "Not connected";
        // A null LastError clears the text.
        ErrorText.Text = account.LastError;
        ConnectButton.Visibility = account.IsConnected ? Visibility.Collapsed : Visibility.Visible;
        DisconnectButton.Visibility = account.IsConnected ? Visibility.Visible : Visibility.Collapsed;
    }

    // -- General --------------------------------------------------------------------

    private async void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        UpdateText.Text = "Checking…";
        try
        {
            var version = await updates.CheckAsync();
            UpdateText.Text = version is null ? "Recap is up to date." : $"Recap {version} is ready.";
        }
        catch (Exception ex)
        {
            UpdateText.Text = ex.Message;
        }
        // Runs after success and after failure, so the restart button appears as soon as a check
        // leaves a ready version.
        Refresh();
    }

    private void OnRestartToUpdate(object sender, RoutedEventArgs e) => updates.RestartToUpdate();

    // -- Shortcuts ------------------------------------------------------------------

    private void AddShortcutRows()
    {
        foreach (var action in Enum.GetValues<ShortcutAction>())
        {
            // The new row's index is the current row count, so each action is appended below any
            // rows already defined.
            var row = ShortcutRows.RowDefinitions.Count;
            ShortcutRows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock { Text = Label(action), VerticalAlignment = VerticalAlignment.Center };
            // Tag carries the action for OnShortcutKey. Read-only stops typed keys from being
            // inserted as text.
            var box = new TextBox { Tag = action, IsReadOnly = true, Margin = new Thickness(0, 0, 0, 8), Text = Display(action) };
            // The current keys are released while a row has focus, so pressing them reaches the row.
            box.GotKeyboardFocus += (_, _) => hotKeys.UnregisterAll();
            box.PreviewKeyDown += OnShortcutKey;
            box.LostKeyboardFocus += (_, _) => SaveShortcuts();
            Grid.SetRow(label, row);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            ShortcutRows.Children.Add(label);
            ShortcutRows.Children.Add(box);
        }
    }

    /// <summary>
    /// Any action other than the three named ones is labelled "Cancel".
    /// </summary>
    private static string Label(ShortcutAction action) => action switch
    {
        ShortcutAction.StartStop => "Start or finish a recording",
        ShortcutAction.PauseResume => "Pause or resume",
        ShortcutAction.Restart => "Restart",
        _ => "Cancel",
    };

    private string Display(ShortcutAction action) => settings.ShortcutFor(action)?.Display ?? "Not set";

    private void OnShortcutKey(object sender, KeyEventArgs e)
    {
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey. For
        // example, Alt+F4 arrives as System with SystemKey F4.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        // Tab still moves on to the next row.
        if (key == Key.Tab && modifiers == ModifierKeys.None) return;
        // Marking the key handled keeps it from doing its usual job in the box or window, so it is
        // only recorded.
        e.Handled = true;
        // A modifier pressed alone records nothing yet. Pressing Ctrl and then S records Ctrl+S
        // when S arrives.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin) return;

        var box = (TextBox)sender;
        // The is-pattern binds tighter than &&, so only a bare Backspace or Delete clears the
        // binding. Ctrl+Delete, for example, becomes a shortcut.
        var shortcut = key is Key.Back or Key.Delete && modifiers == ModifierKeys.None ? null : new Shortcut(modifiers, key);
        // A later key in the same row replaces the pending one.
        edits[(ShortcutAction)box.Tag] = shortcut?.Display;
        box.Text = shortcut?.Display ?? "Not set";
    }

    /// <summary>
    /// Always assigns a new dictionary, even with no edit, because App registers the keys again
    /// only on that change and the row's focus released them.
    /// </summary>
    private void SaveShortcuts()
    {
        // Copying the current overrides keeps every action that was not edited, and it makes the
        // assigned dictionary a new object.
        var overrides = new Dictionary<ShortcutAction, string?>(settings.ShortcutOverrides);
        foreach (var (action, text) in edits) overrides[action] = text;
        // Cleared so the next row that gets focus starts with no leftover edits.
        edits.Clear();
        settings.ShortcutOverrides = overrides;
    }

    // -- Cloud ----------------------------------------------------------------------

    private void OnConnect(object sender, RoutedEventArgs e) => account.Connect();

    private void OnDisconnect(object sender, RoutedEventArgs e) => account.Disconnect();

    private void OnOpenWeb(object sender, RoutedEventArgs e)
    {
        // Does nothing when the account has no web library address.
        if (account.WebLibraryUri is { } uri) SystemIntegration.Open(uri.ToString());
    }

    private void OnUseToken(object sender, RoutedEventArgs e)
    {
        // The box is emptied after the hand-off, so the token does not stay on screen.
        account.UseManualToken(TokenBox.Text);
        TokenBox.Clear();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closing only hides, so App can show the same window again.
        e.Cancel = true;
        Hide();
    }
}
