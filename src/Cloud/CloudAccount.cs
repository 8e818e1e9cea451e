/*
 * Keeps the user's sign-in to a Recap Cloud server and makes the authenticated calls to it.
 * Connect opens the browser with a random state, HandleCallback accepts a token only when that
 * state comes back, and SaveToken encrypts the token to disk and fetches the user's name and
 * email. CloudApi attaches the bearer token to each request and turns failed responses into a
 * CloudException with a readable message. A 401 from the user lookup signs the account out.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using Recap.Core;

namespace Recap.Cloud;

/// <summary>
/// The user's account on the Recap Cloud server set in the settings.
/// </summary>
public partial class CloudAccount : ObservableObject
{
    /// <summary>
    /// The token is stored encrypted for the current Windows user, next to the app settings.
    /// </summary>
    static readonly string TokenFile = Path.Combine(AppSettings.Folder, "cloud-token.bin");

    readonly AppSettings settings;
    string? pendingState;

    /// <summary>
    /// Changing Token also raises IsConnected, and other code can watch Token to learn about
    /// sign-in and sign-out.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnected))]
    string? token;

    [ObservableProperty]
    string? userName;

    [ObservableProperty]
    string? userEmail;

    [ObservableProperty]
    string? lastError;

    public bool IsConnected => Token is not null;

    public CloudAccount(AppSettings settings)
    {
        this.settings = settings;
        // This sets the backing field, so no change notification fires while the object is still
        // being built. The user lookup runs in the background.
        token = ReadToken();
        if (IsConnected)
        {
            _ = RefreshUserAsync();
        }
    }

    public Uri? ServerUri => Uri.TryCreate(settings.ServerUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri)
        && uri.Scheme is "https" or "http"
            ? uri
            : null;

    /// <summary>
    /// A new CloudApi is built on each read. It is null while signed out or while the server
    /// address is invalid.
    /// </summary>
    public CloudApi? Api => Token is not null && ServerUri is { } uri ? new CloudApi(uri, Token) : null;

    public Uri? WebLibraryUri => ServerUri is { } server ? new Uri(server, "dashboard") : null;

    /// <summary>
    /// Opens the server's sign-in page in the browser. The server hands the account back at the
    /// deep link, with the state proving this Recap started the sign-in.
    /// </summary>
    public void Connect()
    {
        if (ServerUri is not { } server)
        {
            LastError = "The server address isn't valid.";
            return;
        }

        // Twenty-four random bytes encode to exactly 32 base64 characters with no padding. The '+'
        // and '/' swaps keep the state safe to place unescaped in the query.
        pendingState = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        var device = Uri.EscapeDataString(Environment.MachineName);
        LastError = null;
        // The state lives only in memory, so a callback that arrives after the app restarts is
        // rejected.
        SystemIntegration.Open(new Uri(server, $"desktop/connect?state={pendingState}&device={device}").ToString());
    }

    /// <summary>Completes a sign-in started by <see cref="Connect"/>.</summary>
    public bool HandleCallback(Uri uri)
    {
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        var token = query["token"];
        // Rejects a callback with no token, a callback when no sign-in is pending, and one whose
        // state differs.
        if (string.IsNullOrEmpty(token) || pendingState is null || query["state"] != pendingState)
        {
            LastError = "That sign-in link wasn't started from this PC. Try connecting again.";
            return false;
        }

        // Clearing the state makes each sign-in link usable only once.
        pendingState = null;
        SaveToken(token);
        return true;
    }

    /// <summary>An escape hatch for accounts that sign in some other way.</summary>
    public void UseManualToken(string value)
    {
        // Blank input is ignored without setting LastError.
        if (!string.IsNullOrWhiteSpace(value))
        {
            SaveToken(value.Trim());
        }
    }

    public void Disconnect()
    {
        File.Delete(TokenFile);
        // Setting Token to null also raises IsConnected.
        Token = null;
        UserName = null;
        UserEmail = null;
    }

    public async Task RefreshUserAsync()
    {
        // Does nothing while signed out or while the server address is invalid.
        if (Api is not { } api)
        {
            return;
        }

        try
        {
            var user = await api.SendAsync(api.Request(HttpMethod.Get, "api/user"));
            UserName = user?["name"]?.GetValue<string>();
            UserEmail = user?["email"]?.GetValue<string>();
            LastError = null;
        }
        catch (CloudException exception) when (exception.Status == HttpStatusCode.Unauthorized)
        {
            Disconnect();
            LastError = exception.Message;
        }
        catch (Exception exception)
        {
            // Other failures keep the token and the last known name and email.
            LastError = exception.Message;
        }
    }

    void SaveToken(string value)
    {
        Directory.CreateDirectory(AppSettings.Folder);
        // DPAPI with the CurrentUser scope means only the same Windows user on this machine can
        // decrypt the file.
        File.WriteAllBytes(TokenFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
        Token = value;
        LastError = null;
        // The name and email fill in later, once the background lookup finishes.
        _ = RefreshUserAsync();
    }

    static string? ReadToken()
    {
        try
        {
            return File.Exists(TokenFile)
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TokenFile), null, DataProtectionScope.CurrentUser))
                : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}

public sealed class CloudException(HttpStatusCode? status, string message) : Exception(message)
{
    public HttpStatusCode? Status { get; } = status;
}

public sealed class CloudApi
{
    /// <summary>
    /// One client serves every CloudApi instance, with a two-minute limit per request.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    readonly string token;

    public CloudApi(Uri baseUri, string token)
    {
        this.token = token;
        BaseUri = baseUri;
    }

    public Uri BaseUri { get; }

    /// <summary>
    /// The path is resolved against BaseUri, so it should not start with a slash.
    /// </summary>
    public HttpRequestMessage Request(HttpMethod method, string path) => new(method, new Uri(BaseUri, path))
    {
        Headers =
        {
            Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token),
            Accept = { new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json") },
        },
    };

    public async Task<JsonNode?> SendAsync(HttpRequestMessage request, CancellationToken cancellation = default)
    {
        using var response = await Http.SendAsync(request, cancellation);
        // The body is read before the status check so that error bodies can feed Message. A
        // successful empty body returns null, and a non-JSON success body throws JsonException.
        var body = await response.Content.ReadAsStringAsync(cancellation);
        if (!response.IsSuccessStatusCode)
        {
            throw new CloudException(response.StatusCode, Message(response.StatusCode, body));
        }

        return string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
    }

    static string Message(HttpStatusCode status, string body)
    {
        if (status == HttpStatusCode.Unauthorized)
        {
            return "Your session expired. Connect your account again.";
        }

        try
        {
            // Validation-style bodies are tried first, taking the first message of the first field
            // in "errors". The top-level "message" is tried next, then a generic text with the
            // numeric status. Bodies of an unexpected shape throw InvalidOperationException, which
            // falls through to that generic text too.
            var errors = JsonNode.Parse(body)?["errors"]?.AsObject().FirstOrDefault().Value;
            if (errors?.AsArray().FirstOrDefault()?.GetValue<string>() is { } detail)
            {
                return detail;
            }

            if (JsonNode.Parse(body)?["message"]?.GetValue<string>() is { } message)
            {
                return message;
            }
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        { }

        return $"The server returned an error ({(int)status}).";
    }
}
