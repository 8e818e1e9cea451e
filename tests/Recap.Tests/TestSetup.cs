using System.Net;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Recap.Cloud;
using Recap.Core;
using Xunit;

// The tests share the settings folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Recap.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Points HOME at a fresh folder before any app type reads it, so AppSettings.Folder and the
    /// library folder never touch the real user's files.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        var home = Directory.CreateTempSubdirectory("recap-tests-").FullName;
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(home, "Videos"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        // VideoMetadata's WinRT calls fail here as they should, but leave a CsWinRT module whose finalizer
        // calls Windows' COM library; that DllNotFoundException must not kill the test host when a GC runs.
        System.Runtime.ExceptionServices.ExceptionHandling.SetUnhandledExceptionHandler(e => e is DllNotFoundException);
    }

    private static readonly Lazy<Task<string>> Cloud = new(async () =>
    {
        var app = RecapCloud.Server.Build(["--urls", "http://127.0.0.1:0", "--chunk-size", "1000",
            "--name", "Ada Lovelace", "--email", "ada@example.com"]);
        await app.StartAsync();
        return app.Urls.First();
    });

    /// <summary>The Recap Cloud stand-in, started once on a free loopback port.</summary>
    public static Task<string> CloudUrl => Cloud.Value;

    /// <summary>A token issued the way a browser sign-in gets one.</summary>
    public static async Task<string> SignInAsync(string server)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await http.GetAsync($"{server}/desktop/connect?state=s&device=test");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return System.Web.HttpUtility.ParseQueryString(response.Headers.Location!.Query)["token"]!;
    }

    /// <summary>The cloud parts joined as App joins them, signed in to the stand-in.</summary>
    public static async Task<(AppSettings Settings, CloudAccount Account, CloudUploader Uploader)> ConnectAsync()
    {
        var server = await CloudUrl;
        var settings = AppSettings.Load();
        settings.ServerUrl = server;
        var account = new CloudAccount(settings) { Token = await SignInAsync(server) };
        return (settings, account, new CloudUploader(account));
    }

    /// <summary>A file of distinct bytes in the library folder.</summary>
    public static string VideoFile(string name, int size)
    {
        Directory.CreateDirectory(Library.LibraryStore.Folder);
        var path = Path.Combine(Library.LibraryStore.Folder, name + ".mp4");
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray());
        return path;
    }
}
