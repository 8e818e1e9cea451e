using System.Text.Json;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Recap.Core;

/// <summary>
/// The user's choices, kept as settings.json in <see cref="Folder"/>. Every change is saved at
/// once, so nothing is lost when the app is quit from the tray or crashes.
/// </summary>
public partial class AppSettings : ObservableObject
{
    /// <summary>Where Recap keeps its own files: settings, the cloud token and index, the log.</summary>
    public static string Folder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Recap");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>The Recap Cloud server; empty until the user sets it.</summary>
    [ObservableProperty] private string serverUrl = "";
    /// <summary>How far the activity feed has been read; null before the first poll.</summary>
    [ObservableProperty] private string? notificationsSince;
    [ObservableProperty] private bool activityNotifications = true;
    [ObservableProperty] private bool autoUpload = true;
    [ObservableProperty] private bool openLibraryAfterRecording = true;
    [ObservableProperty] private bool showRecorderOnLaunch = true;
    /// <summary>
    /// Shortcuts the user changed, as <see cref="Shortcut.Display"/> text; a null value unbinds
    /// the action. A new dictionary is assigned on every change, so App sees it and registers the
    /// keys again.
    /// </summary>
    [ObservableProperty] private Dictionary<ShortcutAction, string?> shortcutOverrides = [];

    [ObservableProperty] private RecordingMode mode = RecordingMode.ScreenAndCamera;
    [ObservableProperty] private CaptureArea area = CaptureArea.FullScreen;
    /// <summary>Null picks the first camera.</summary>
    [ObservableProperty] private string? cameraId;
    [ObservableProperty] private bool useMicrophone = true;
    /// <summary>Null picks the first microphone.</summary>
    [ObservableProperty] private string? microphoneId;
    [ObservableProperty] private bool systemAudio;
    [ObservableProperty] private bool highlightClicks = true;
    [ObservableProperty] private VideoQuality quality = VideoQuality.High;
    [ObservableProperty] private BubbleSize bubbleSize = BubbleSize.Medium;
    [ObservableProperty] private bool mirrorCamera = true;

    /// <summary>Reads the settings file; a missing or malformed file gives the defaults.</summary>
    public static AppSettings Load()
    {
        AppSettings settings;
        try
        {
            settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            settings = new();
        }
        // Attached only after loading, so reading the file doesn't write it back.
        settings.PropertyChanged += (_, _) => settings.Save();
        return settings;
    }

    /// <summary>The user's override when there is one (null when unbound), else the default.</summary>
    public Shortcut? ShortcutFor(ShortcutAction action) =>
        ShortcutOverrides.TryGetValue(action, out var text) ? Shortcut.Parse(text) : DefaultShortcut(action);

    private static Shortcut DefaultShortcut(ShortcutAction action) => new(ModifierKeys.Alt | ModifierKeys.Shift, action switch
    {
        ShortcutAction.StartStop => Key.L,
        ShortcutAction.PauseResume => Key.P,
        ShortcutAction.Restart => Key.R,
        _ => Key.C,
    });

    private void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Indented));
    }
}
