using System.IO.Pipes;
using System.Text.Json;

namespace Recap.Core;

/// <summary>
/// Keeps one copy of Recap per user. The first copy holds a named mutex and listens on a named
/// pipe; a later launch finds the mutex taken and hands its arguments over that pipe.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>Per user, so another account signed in on the same PC runs its own copy.</summary>
    private static readonly string Name = "Recap-" + Environment.UserName;

    private readonly Mutex mutex;
    private readonly CancellationTokenSource stop = new();

    public SingleInstance()
    {
        mutex = new Mutex(false, Name, out var created);
        IsFirst = created;
    }

    public bool IsFirst { get; }

    /// <summary>Raised on a background thread for every forwarded launch.</summary>
    public event Action<string[]>? ArgumentsReceived;

    /// <summary>Sends the arguments to the first copy.</summary>
    public static void Forward(string[] args)
    {
        using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
        pipe.Connect(TimeSpan.FromSeconds(5));
        JsonSerializer.Serialize(pipe, args);
    }

    /// <summary>Serves the pipe in the background until disposed, one launch at a time.</summary>
    public void Listen() => _ = Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(stop.Token);
                var args = await JsonSerializer.DeserializeAsync<string[]>(pipe, cancellationToken: stop.Token);
                ArgumentsReceived?.Invoke(args ?? []);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception e) when (e is IOException or JsonException)
            {
                // A launch that broke off or sent garbage is dropped; the next one is still served.
            }
        }
    });

    public void Dispose()
    {
        stop.Cancel();
        mutex.Dispose();
    }
}
