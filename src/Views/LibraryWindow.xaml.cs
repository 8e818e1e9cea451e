/*
 * Shows the recordings of a LibraryStore in a grid and switches to a detail view for one
 * recording. The detail view plays the recording, renames it, and shares it through the
 * CloudUploader and CloudAccount. The selected field is the state the detail actions share:
 * OpenDetail sets it and starts the position timer, and CloseDetail stops the player and the timer
 * and clears it. RefreshCloud redraws the upload controls whenever the uploader raises
 * PropertyChanged. Closing is cancelled so the window only hides and ShowLibrary can bring it
 * back.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Recap.Cloud;
using Recap.Core;
using Recap.Library;

namespace Recap.Views;

public partial class LibraryWindow : Window
{
    private readonly LibraryStore library;
    private readonly CloudUploader uploader;
    private readonly CloudAccount account;
    /// <summary>
    /// Runs only while the detail view is open: OpenDetail starts it and CloseDetail stops it.
    /// </summary>
    private readonly DispatcherTimer position = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Null while the grid shows, and every detail handler returns early on null.
    /// </summary>
    private Recording? selected;
    /// <summary>
    /// True only while UpdatePosition writes the slider, so OnSeek can ignore changes that come
    /// from playback rather than the user.
    /// </summary>
    private bool seeking;

    /// <summary>Raised when the user picks "Record or import" from the library.</summary>
    public event Action? NewVideoRequested;

    public LibraryWindow(LibraryStore library, CloudUploader uploader, CloudAccount account)
    {
        this.library = library;
        this.uploader = uploader;
        this.account = account;
        ThemeMode = ThemeMode.System;
        InitializeComponent();
        Items.ItemsSource = library.Recordings;
        library.Recordings.CollectionChanged += (_, _) => UpdateCount();
        // Dispatcher.Invoke runs RefreshCloud on the window's thread, whichever thread raised the
        // event.
        uploader.PropertyChanged += (_, _) => Dispatcher.Invoke(RefreshCloud);
        position.Tick += (_, _) => UpdatePosition();
        Closing += OnClosing;
    }

    /// <summary>Shows the library, optionally opening <paramref name="focusPath"/>.</summary>
    public void ShowLibrary(string? focusPath = null)
    {
        // Refresh runs before the focusPath lookup so the lookup can find a file that was just
        // added.
        library.Refresh();
        // Not awaited, so the window shows at once and thumbnails fill in afterwards.
        LoadThumbnailsAsync();
        UpdateCount();
        // If focusPath isn't in the refreshed list, the window keeps whichever view it last
        // showed.
        if (focusPath != null && library.Recordings.FirstOrDefault(r => r.Path == focusPath) is { } recording)
        {
            OpenDetail(recording);
        }
        if (!IsVisible)
        {
            Show();
        }
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    private async Task LoadThumbnailsAsync()
    {
        // ToList takes a snapshot, so the collection can change during an await without breaking
        // the loop.
        foreach (var recording in library.Recordings.ToList())
        {
            // Only recordings without a thumbnail are loaded, one after another.
            recording.Thumbnail ??= await LibraryStore.ThumbnailAsync(recording.Path);
        }
        // Refresh re-reads every item so the grid picks up the thumbnails assigned above.
        Items.Items.Refresh();
    }

    private void UpdateCount()
    {
        CountText.Text = library.Recordings.Count.ToString();
        EmptyText.Visibility = library.Recordings.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OpenDetail(Recording recording)
    {
        selected = recording;
        TitleBox.Text = recording.Title;
        // "f" gives the long date with a short time in the current culture.
        DateText.Text = recording.Created.ToString("f");
        Player.Source = new Uri(recording.Path);
        Player.Play();
        // The button's content doubles as the playing state that OnPlayPause checks.
        PlayButton.Content = "\uE769"; // pause
        position.Start();
        GridView.Visibility = Visibility.Collapsed;
        DetailView.Visibility = Visibility.Visible;
        RefreshCloud();
    }

    private void CloseDetail()
    {
        Player.Stop();
        Player.Source = null;
        position.Stop();
        selected = null;
        DetailView.Visibility = Visibility.Collapsed;
        GridView.Visibility = Visibility.Visible;
        // Reloads thumbnails for any recordings added while the detail view was open.
        LoadThumbnailsAsync();
    }

    private void RefreshCloud()
    {
        if (selected == null) return;
        var remote = uploader.RemoteFor(selected.Path);
        var progress = uploader.ProgressFor(selected.Path);
        ErrorText.Text = uploader.ErrorFor(selected.Path) is { } error ? "Upload failed: " + error : "";

        UploadProgress.Visibility = progress == null ? Visibility.Collapsed : Visibility.Visible;
        UploadProgress.Value = progress ?? 0;
        UploadStatus.Text = progress is { } p ? $"Uploading {p:P0}" : "";
        // The link button has four labels. A remote that is ready or still uploading gives "Copy
        // link", and a remote that is neither gives "Resume upload". With no remote, the label
        // depends on the account: "Upload & copy link" if connected, "Connect to share" if not.
        OpenWebButton.Visibility = remote?.IsReady == true ? Visibility.Visible : Visibility.Collapsed;
        LinkButton.Content = remote != null
            ? (remote.IsReady || progress != null ? "Copy link" : "Resume upload")
            : account.IsConnected ? "Upload & copy link" : "Connect to share";
    }

    // -- Grid actions ---------------------------------------------------------------

    private void OnOpenRecording(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is Recording recording)
        {
            OpenDetail(recording);
        }
    }

    private void OnBack(object sender, RoutedEventArgs e) => CloseDetail();

    private void OnNewVideo(object sender, RoutedEventArgs e)
    {
        Hide();
        NewVideoRequested?.Invoke();
    }

    // -- Detail actions -------------------------------------------------------------

    private void OnLink(object sender, RoutedEventArgs e)
    {
        if (selected == null) return;
        // Uses the same test as RefreshCloud, so a click does what the label shows.
        if (uploader.RemoteFor(selected.Path) is { } remote && (remote.IsReady || uploader.ProgressFor(selected.Path) != null))
        {
            CloudUploader.CopyLink(remote.ShareUrl);
            UploadStatus.Text = "Link copied!";
        }
        else if (account.IsConnected)
        {
            // Not awaited; the callback copies the link on the window's thread once the uploader
            // supplies it.
            uploader.UploadAsync(selected.Path, link => Dispatcher.Invoke(() => CloudUploader.CopyLink(link)));
        }
        else
        {
            account.Connect();
        }
    }

    private void OnOpenWeb(object sender, RoutedEventArgs e)
    {
        if (selected != null && uploader.RemoteFor(selected.Path) is { } remote)
        {
            SystemIntegration.Open(remote.ShareUrl);
        }
    }

    private void OnCopyFile(object sender, RoutedEventArgs e)
    {
        if (selected != null) LibraryStore.CopyFile(selected.Path);
    }

    private void OnShowInFolder(object sender, RoutedEventArgs e)
    {
        // The quotes keep paths with spaces whole for the /select switch.
        if (selected != null) Process.Start("explorer.exe", $"/select,\"{selected.Path}\"");
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (selected == null) return;
        if (System.Windows.MessageBox.Show(this, "Move this video to the Recycle Bin?", "Delete video",
            System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.OK) return;
        // The path is saved first because CloseDetail sets selected to null.
        var path = selected.Path;
        CloseDetail();
        // The uploader's entry for the path is dropped as well as the file itself.
        uploader.Forget(path);
        library.Delete(path);
    }

    private void OnTitleKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter commits the title the same way as the other trigger bound to OnTitleCommit.
        if (e.Key == Key.Enter) OnTitleCommit(sender, e);
    }

    private void OnTitleCommit(object sender, RoutedEventArgs e)
    {
        // An unchanged title returns before the player is touched, so playback goes on.
        if (selected == null || TitleBox.Text == selected.Title) return;
        // Release the file before renaming it.
        Player.Stop();
        Player.Source = null;
        var oldPath = selected.Path;
        if (library.Rename(oldPath, TitleBox.Text) is { } newPath)
        {
            // Uploader entries are keyed by path, so the entry follows the renamed file.
            uploader.MoveEntry(oldPath, newPath);
            // Reload the renamed recording so the player points at the new file.
            if (library.Recordings.FirstOrDefault(r => r.Path == newPath) is { } renamed)
            {
                // OpenDetail reloads the player and starts playback from the beginning.
                OpenDetail(renamed);
                return;
            }
        }
        else
        {
            // The rename failed, so the box goes back to the stored title and the player reloads
            // the original file it released above, stopped, so the button offers play.
            TitleBox.Text = selected.Title;
            Player.Source = new Uri(oldPath);
            PlayButton.Content = "\uE768";
        }
    }

    // -- Player ---------------------------------------------------------------------

    private void OnPlayPause(object sender, RoutedEventArgs e)
    {
        // The button's content is the only record of whether playback is running.
        if (PlayButton.Content as string == "\uE769")
        {
            Player.Pause();
            PlayButton.Content = "\uE768";
        }
        else
        {
            Player.Play();
            PlayButton.Content = "\uE769";
        }
    }

    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        // The maximum stays 0 when the media reports no duration.
        Seek.Maximum = Player.NaturalDuration.HasTimeSpan ? Player.NaturalDuration.TimeSpan.TotalSeconds : 0;
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        // Stop puts the position back at the start, and the button changes back so the next click
        // plays.
        Player.Stop();
        PlayButton.Content = "\uE768";
    }

    private void OnSeek(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only changes made by the user move the player.
        if (!seeking) Player.Position = TimeSpan.FromSeconds(e.NewValue);
    }

    private void UpdatePosition()
    {
        seeking = true;
        Seek.Value = Player.Position.TotalSeconds;
        seeking = false;
        // An unknown duration shows as zero.
        var duration = Player.NaturalDuration.HasTimeSpan ? Player.NaturalDuration.TimeSpan : TimeSpan.Zero;
        // The control bar's format, so hours show from the first hour on; m:ss alone would drop them.
        TimeText.Text = $"{ControlBarWindow.FormatTime(Player.Position)} / {ControlBarWindow.FormatTime(duration)}";
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Cancelling keeps the window and the handlers wired in the constructor alive, so
        // ShowLibrary can show it again.
        e.Cancel = true;
        if (selected != null) CloseDetail();
        Hide();
    }
}
