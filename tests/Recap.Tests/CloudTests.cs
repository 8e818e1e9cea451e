/*
 * Each test gets a connected account and uploader from TestSetup.ConnectAsync, drives an upload or
 * an account call, and then checks the uploader's per-file state (RemoteFor, ErrorFor) or the
 * account's properties. Upload tests seed uploader.Remote, which is keyed by file name, to reach
 * the resume, re-link and forgotten-video branches. The error test also starts a second local web
 * app whose error bodies have shapes CloudApi does not read, so the generic message is covered.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Recap.Cloud;
using Xunit;

namespace Recap.Tests;

public class CloudTests
{
    [Fact]
    public async Task UploadSharesTheVideoInChunks()
    {
        var (_, _, uploader) = await TestSetup.ConnectAsync();
        // 2,500 bytes against the stand-in's 1,000-byte chunks: three chunks.
        var path = TestSetup.VideoFile("Upload", 2500);
        string? link = null;

        await uploader.UploadAsync(path, url => link = url);

        Assert.Null(uploader.ErrorFor(path));
        Assert.True(uploader.RemoteFor(path)!.IsReady);
        Assert.Equal(uploader.RemoteFor(path)!.ShareUrl, link);
        using var http = new HttpClient();
        // Downloading the share link and comparing bytes shows that the chunks were joined in
        // order and that none is missing.
        Assert.Equal(await File.ReadAllBytesAsync(path), await http.GetByteArrayAsync(link));
    }

    [Fact]
    public async Task ReadyVideoGivesItsLinkWithoutUploadingAgain()
    {
        var (_, account, uploader) = await TestSetup.ConnectAsync();
        var path = TestSetup.VideoFile("Again", 1500);
        string? first = null, second = null;
        await uploader.UploadAsync(path, url => first = url);

        // A token the server refuses: any request would fail, so the link must come from the index.
        account.Token = "not-a-token";
        await uploader.UploadAsync(path, url => second = url);

        // An equal link and no error show that the second call never sent the refused token.
        Assert.Equal(first, second);
        Assert.Null(uploader.ErrorFor(path));
    }

    [Fact]
    public async Task UnfinishedUploadResumesOnlyForTheSameSize()
    {
        var (_, account, uploader) = await TestSetup.ConnectAsync();
        var resumed = TestSetup.VideoFile("Resume", 1200);
        var changed = TestSetup.VideoFile("Changed", 1200);
        var api = account.Api!;
        // The video is registered directly on the server so that the seeded entry below has a real
        // id to resume.
        var create = api.Request(HttpMethod.Post, "api/videos");
        create.Content = new MultipartFormDataContent { { new StringContent("Resume"), "title" }, { new StringContent("1200"), "size" } };
        var id = (await api.SendAsync(create))!["data"]!["id"]!.GetValue<string>();
        uploader.Remote["Resume.mp4"] = new RemoteVideo { Id = id, ShareUrl = "kept", Size = 1200, ChunkSize = 1000 };
        // An id the server never issued: resuming it would fail with a 404.
        uploader.Remote["Changed.mp4"] = new RemoteVideo { Id = "unknown", ShareUrl = "old", Size = 999, ChunkSize = 1000 };

        await uploader.UploadAsync(resumed);
        await uploader.UploadAsync(changed);

        Assert.Equal(id, uploader.RemoteFor(resumed)!.Id);
        Assert.True(uploader.RemoteFor(resumed)!.IsReady);
        // The seeded size of 999 differs from the file's 1,200 bytes, so the uploader must create
        // a new video rather than resume "unknown".
        Assert.NotEqual("unknown", uploader.RemoteFor(changed)!.Id);
        Assert.True(uploader.RemoteFor(changed)!.IsReady);
        Assert.Null(uploader.ErrorFor(changed));
    }

    [Fact]
    public async Task VideoTheServerForgotIsDroppedWithItsError()
    {
        var (_, _, uploader) = await TestSetup.ConnectAsync();
        var path = TestSetup.VideoFile("Forgotten", 800);
        uploader.Remote["Forgotten.mp4"] = new RemoteVideo { Id = "unknown", ShareUrl = "old", Size = 800, ChunkSize = 1000 };

        await uploader.UploadAsync(path);

        // Here the size matches the 800-byte file, so a resume of "unknown" is tried. The server's
        // 404 text is kept as the error and the entry is dropped.
        Assert.Null(uploader.RemoteFor(path));
        Assert.Equal("No such video.", uploader.ErrorFor(path));
    }

    [Fact]
    public async Task ErrorBodiesBecomeTheServersTextOrAGenericOne()
    {
        var (_, account, _) = await TestSetup.ConnectAsync();
        var api = account.Api!;
        await using var odd = WebApplication.Create();
        // Port 0 lets the system pick a free port. After StartAsync, Urls holds the bound address
        // used as the CloudApi base.
        odd.Urls.Add("http://127.0.0.1:0");
        // Here errors is an array and message is a number. Neither has the expected shape, so the
        // assertions expect the generic text with the status code.
        odd.MapGet("array", () => Results.Text("""{"errors":["first"]}""", "application/json", statusCode: 422));
        odd.MapGet("number", () => Results.Text("""{"message":5}""", "application/json", statusCode: 500));
        await odd.StartAsync();
        var oddApi = new CloudApi(new Uri(odd.Urls.First() + "/"), "t");

        async Task<string> MessageOf(CloudApi with, HttpMethod method, string path, HttpContent? content = null)
        {
            var request = with.Request(method, path);
            request.Content = content;
            return (await Assert.ThrowsAsync<CloudException>(() => with.SendAsync(request))).Message;
        }

        // A 422 with an errors map yields the field's first message. A 404 yields its message
        // string.
        Assert.Equal("The title field is required.",
            await MessageOf(api, HttpMethod.Post, "api/videos", new MultipartFormDataContent { { new StringContent("1"), "size" } }));
        Assert.Equal("No such video.", await MessageOf(api, HttpMethod.Put, "api/videos/unknown/chunks/0", new ByteArrayContent([1])));
        Assert.Equal("The server returned an error (422).", await MessageOf(oddApi, HttpMethod.Get, "array"));
        Assert.Equal("The server returned an error (500).", await MessageOf(oddApi, HttpMethod.Get, "number"));
    }

    [Fact]
    public async Task AccountDetailsComeFromTheServer()
    {
        var (_, account, _) = await TestSetup.ConnectAsync();

        await account.RefreshUserAsync();

        Assert.Equal("Ada Lovelace", account.UserName);
        Assert.Equal("ada@example.com", account.UserEmail);
    }

    [Fact]
    public async Task ExpiredSessionDisconnects()
    {
        var (_, account, _) = await TestSetup.ConnectAsync();
        // The server never issued this token, so the user request is refused with 401.
        account.Token = "expired";

        await account.RefreshUserAsync();

        Assert.False(account.IsConnected);
        Assert.StartsWith("Your session expired", account.LastError);
    }

    [Fact]
    public async Task SignInThisCopyDidNotStartIsRejected()
    {
        var (_, account, _) = await TestSetup.ConnectAsync();
        account.Disconnect();

        // The state "guess" was not produced by this account, so the callback is refused and an
        // error is recorded instead of the token being used.
        Assert.False(account.HandleCallback(new Uri("recap://auth?token=stolen&state=guess")));
        Assert.False(account.IsConnected);
        Assert.NotNull(account.LastError);
    }
}
