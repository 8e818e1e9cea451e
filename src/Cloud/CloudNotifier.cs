/*
 * Polls the server's activity feed every 30 seconds and shows a Windows toast for each new entry.
 * The read position is stored in settings as NotificationsSince. Any change of account token
 * clears it, and the next poll then only records the server's time, so older activity is never
 * shown. Clicking a toast opens the URL carried in its arguments.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using Recap.Core;
using System.Text.Json.Nodes;

namespace Recap.Cloud;

/// <summary>
/// Shows a Windows toast when someone watches, comments on or reacts to a video.
/// The server keeps the feed; this polls it and remembers how far it has read.
/// </summary>
public sealed class CloudNotifier
{
    readonly CloudAccount account;
    readonly AppSettings settings;
    readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Holds the IDs shown in this session, so an entry returned again by an overlapping "since"
    /// query is not shown twice.
    /// </summary>
    readonly HashSet<string> shown = new();
    /// <summary>
    /// Stops a new poll from starting while a slow request is still running, since a request may
    /// take longer than the 30-second interval.
    /// </summary>
    bool polling;

    public CloudNotifier(CloudAccount account, AppSettings settings)
    {
        this.account = account;
        this.settings = settings;

        timer.Tick += async (_, _) => await PollAsync();
        account.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CloudAccount.Token))
            {
                settings.NotificationsSince = null;
            }
        };

        ToastNotificationManagerCompat.OnActivated += args =>
        {
            if (ToastArguments.Parse(args.Argument).TryGetValue("url", out var url))
            {
                SystemIntegration.Open(url);
            }
        };
    }

    public void Start()
    {
        timer.Start();
        // Polls once right away instead of waiting for the first tick.
        _ = PollAsync();
    }

    async Task PollAsync()
    {
        if (polling || !settings.ActivityNotifications || account.Api is not { } api)
        {
            return;
        }

        polling = true;
        try
        {
            var path = "api/notifications" + (settings.NotificationsSince is { } since
                ? $"?since={Uri.EscapeDataString(since)}"
                : "");
            var response = await api.SendAsync(api.Request(System.Net.Http.HttpMethod.Get, path));

            // The first poll only sets the point to read from
            if (settings.NotificationsSince is null)
            {
                // If the response has no server_time, the position stays null, and the next poll
                // tries to set it again.
                settings.NotificationsSince = response?["server_time"]?.GetValue<string>();
                return;
            }

            foreach (var item in response?["data"]?.AsArray() ?? new JsonArray())
            {
                var id = item?["id"]?.GetValue<string>();
                if (id is null || !shown.Add(id))
                {
                    continue;
                }

                Show(
                    item?["kind"]?.GetValue<string>(),
                    item?["message"]?.GetValue<string>() ?? "",
                    item?["excerpt"]?.GetValue<string>(),
                    item?["url"]?.GetValue<string>());

                // The position moves to each shown entry's created_at, so the last entry in the
                // array sets where the next poll starts. Entries without created_at leave the
                // position unchanged.
                settings.NotificationsSince = item?["created_at"]?.GetValue<string>() ?? settings.NotificationsSince;
            }
        }
        catch (Exception)
        {
            // Missing a poll is harmless; the next one catches up
        }
        finally
        {
            polling = false;
        }
    }

    static void Show(string? kind, string message, string? excerpt, string? url)
    {
        var toast = new ToastContentBuilder()
            .AddText(kind switch
            {
                "comment" => "New comment",
                "reaction" => "New reaction",
                _ => "Someone watched your video",
            })
            .AddText(message);

        if (!string.IsNullOrEmpty(excerpt))
        {
            toast.AddText($"“{excerpt}”");
        }

        if (url is not null)
        {
            // This is the "url" argument that the OnActivated handler reads when the toast is
            // clicked.
            toast.AddArgument("url", url);
        }

        toast.Show();
    }
}
