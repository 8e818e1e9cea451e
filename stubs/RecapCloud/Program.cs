// Stand-in for the Recap Cloud server, which can't be had here. It serves exactly the routes the
// desktop app calls, for real: sign-in tokens, chunked uploads joined into the MP4, share links,
// a dashboard and the activity feed. Everything lives in memory and in a temp folder.
//
//   dotnet run --project stubs/RecapCloud -- --urls http://127.0.0.1:5080
//       [--chunk-size 8388608] [--name "Recap User"] [--email user@example.com]
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

RecapCloud.Server.Build(args).Run();

namespace RecapCloud
{
    public static class Server
    {
        private sealed record Video(string Id, string Title, long Size, string Folder)
        {
            public bool Ready { get; set; }
            public string File => Path.Combine(Folder, "video.mp4");
        }

        private sealed record Notification(string Id, string Kind, string Message, string? Excerpt, string Url, DateTimeOffset CreatedAt);

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var chunkSize = app.Configuration.GetValue("chunk-size", 8 * 1024 * 1024);
            var name = app.Configuration["name"] ?? "Recap User";
            var email = app.Configuration["email"] ?? "user@example.com";
            var folder = Directory.CreateTempSubdirectory("recap-cloud-").FullName;
            var tokens = new ConcurrentDictionary<string, string>();
            var videos = new ConcurrentDictionary<string, Video>();
            var notifications = new ConcurrentQueue<Notification>();

            string ShareUrl(HttpRequest request, string id) => $"{request.Scheme}://{request.Host}/v/{id}";
            IResult NotFound() => Results.Json(new { message = "No such video." }, statusCode: 404);
            IResult Invalid(string field, string message) =>
                Results.Json(new { errors = new Dictionary<string, string[]> { [field] = [message] } }, statusCode: 422);

            // The browser lands here from Connect; the token goes back to the app through its deep link.
            app.MapGet("desktop/connect", (string state, string? device) =>
            {
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20));
                tokens[token] = device ?? "";
                return Results.Redirect($"recap://auth?token={token}&state={Uri.EscapeDataString(state)}");
            });

            var api = app.MapGroup("api").AddEndpointFilter(async (context, next) =>
            {
                var header = context.HttpContext.Request.Headers.Authorization.ToString();
                return header.StartsWith("Bearer ") && tokens.ContainsKey(header["Bearer ".Length..])
                    ? await next(context)
                    : Results.Json(new { message = "Unauthenticated." }, statusCode: 401);
            });

            api.MapGet("user", () => Results.Json(new { name, email }));

            api.MapPost("videos", async (HttpRequest request) =>
            {
                var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
                if (string.IsNullOrWhiteSpace(form?["title"])) return Invalid("title", "The title field is required.");
                if (!long.TryParse(form["size"], out var size) || size < 0) return Invalid("size", "The size field is required.");
                var id = Guid.NewGuid().ToString("N")[..12];
                videos[id] = new Video(id, form["title"]!, size, Directory.CreateDirectory(Path.Combine(folder, id)).FullName);
                return Results.Json(new
                {
                    data = new { id, share_url = ShareUrl(request, id) },
                    upload = new { chunk_size = chunkSize },
                });
            });

            api.MapPut("videos/{id}/chunks/{index:int}", async (string id, int index, HttpRequest request) =>
            {
                if (!videos.TryGetValue(id, out var video)) return NotFound();
                await using var file = File.Create(Path.Combine(video.Folder, $"{index}.part"));
                await request.Body.CopyToAsync(file);
                return Results.NoContent();
            });

            api.MapPost("videos/{id}/complete", async (string id, HttpRequest request) =>
            {
                if (!videos.TryGetValue(id, out var video)) return NotFound();
                var chunks = (await JsonNode.ParseAsync(request.Body))?["chunks"]?.GetValue<int>() ?? 0;
                var parts = Enumerable.Range(0, chunks).Select(i => Path.Combine(video.Folder, $"{i}.part")).ToList();
                if (parts.FirstOrDefault(part => !File.Exists(part)) is { } missing)
                    return Invalid("chunks", $"Chunk {Path.GetFileNameWithoutExtension(missing)} was never uploaded.");
                await using (var file = File.Create(video.File))
                {
                    foreach (var part in parts)
                    {
                        await using var chunk = File.OpenRead(part);
                        await chunk.CopyToAsync(file);
                    }
                }
                video.Ready = true;
                return Results.Json(new { data = new { id, share_url = ShareUrl(request, id), status = "ready" } });
            });

            // A watch of a shared video is what the activity feed reports.
            app.MapGet("v/{id}", (string id, HttpRequest request) =>
            {
                if (!videos.TryGetValue(id, out var video) || !video.Ready) return NotFound();
                notifications.Enqueue(new Notification(Guid.NewGuid().ToString("N"), "view", $"Someone watched \"{video.Title}\"",
                    null, ShareUrl(request, id), DateTimeOffset.UtcNow));
                return Results.File(video.File, "video/mp4");
            });

            app.MapGet("dashboard", (HttpRequest request) => Results.Content(
                "<!doctype html><title>Recap Cloud</title><h1>Videos</h1><ul>" +
                string.Concat(videos.Values.Where(v => v.Ready).Select(v =>
                    $"<li><a href=\"{ShareUrl(request, v.Id)}\">{WebUtility.HtmlEncode(v.Title)}</a></li>")) +
                "</ul>", "text/html"));

            api.MapGet("notifications", (string? since) =>
            {
                var after = DateTimeOffset.TryParse(since, out var t) ? t : DateTimeOffset.MinValue;
                return Results.Json(new
                {
                    server_time = DateTimeOffset.UtcNow.ToString("O"),
                    data = notifications.Where(n => n.CreatedAt > after).Select(n => new
                    {
                        id = n.Id, kind = n.Kind, message = n.Message, excerpt = n.Excerpt, url = n.Url,
                        created_at = n.CreatedAt.ToString("O"),
                    }),
                });
            });

            return app;
        }
    }
}
