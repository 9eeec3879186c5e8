/*
 * Connects to the service's named pipe the way the app does, then lets tests send commands and
 * poll the recorded events. ConnectAsync retries until the pipe accepts the connection.
 * WaitForAsync looks for the first matching message after a given count of earlier ones.
 * RequestAsync takes that count before sending, so any reply to its command is found.
 */
using System.Collections.Concurrent;
using H.Pipes;
using LordaNia.Common.Ipc.Client;
using LordaNia.Common.Ipc.Dtos;
using Microsoft.Extensions.Logging.Abstractions;

namespace LordaNia.Tests.Support;

/// <summary>
/// The app's side of the pipe, as the app joins it: a ClientIpcTransport over a PipeClient,
/// recording every event the service sends.
/// </summary>
internal sealed class CoreClient : IAsyncDisposable
{
    /// <summary>
    /// Every connect and wait gives up after this long unless the caller gives its own timeout.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The transport adds messages from its own thread while tests read them, so a concurrent queue
    /// is used.
    /// </summary>
    private readonly ConcurrentQueue<FromCoreMessageDto> _received = new();
    private readonly IDisposable _subscription;

    private CoreClient(string pipeName)
    {
        Transport = new ClientIpcTransport(new PipeClient<string>(pipeName), NullLogger<ClientIpcTransport>.Instance);
        _subscription = Transport.IncomingMessages.Subscribe(_received.Enqueue);
    }

    public ClientIpcTransport Transport { get; }

    /// <summary>
    /// Each read returns a snapshot array, so counts and indexes stay stable while more messages
    /// arrive.
    /// </summary>
    public IReadOnlyList<FromCoreMessageDto> Received => _received.ToArray();

    public static async Task<CoreClient> ConnectAsync(string pipeName)
    {
        var client = new CoreClient(pipeName);
        // The service process may still be starting, so connecting is retried until the deadline.
        var deadline = DateTime.UtcNow + DefaultTimeout;
        while (!client.Transport.IsConnectedNow)
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Could not connect to pipe {pipeName}.");
            await client.Transport.ConnectAsync();
            // Waits 200 ms before the next attempt only when the last attempt did not connect.
            if (!client.Transport.IsConnectedNow) await Task.Delay(200);
        }
        return client;
    }

    public Task SendAsync(ToCoreMessageDto command) => Transport.SendAsync(command);

    /// <summary>Waits for a message of type T (received after <paramref name="skip"/> messages) matching the predicate.</summary>
    public async Task<T> WaitForAsync<T>(Func<T, bool>? predicate = null, int skip = 0, TimeSpan? timeout = null)
        where T : FromCoreMessageDto
    {
        var deadline = DateTime.UtcNow + (timeout ?? DefaultTimeout);
        while (DateTime.UtcNow < deadline)
        {
            // The skip counts messages of every type, not only T. A null predicate matches the
            // first T.
            var match = Received.Skip(skip).OfType<T>().FirstOrDefault(m => predicate?.Invoke(m) ?? true);
            if (match is not null) return match;
            await Task.Delay(50);
        }
        // The timeout text lists everything received, which shows what did arrive instead.
        throw new TimeoutException($"No {typeof(T).Name} arrived. Received: {string.Join(", ", Received.Select(m => m.ToString()))}");
    }

    /// <summary>Sends a command and waits for the first message of type T it causes.</summary>
    public async Task<T> RequestAsync<T>(ToCoreMessageDto command, Func<T, bool>? predicate = null) where T : FromCoreMessageDto
    {
        // The count is taken before sending, so a fast reply is never missed and older matching
        // messages are ignored.
        var skip = Received.Count;
        await SendAsync(command);
        return await WaitForAsync(predicate, skip);
    }

    /// <summary>
    /// Lists the proxy states in arrival order, skipping the first skip messages of any type.
    /// </summary>
    public List<string> States(int skip = 0) =>
        Received.Skip(skip).OfType<FromCoreMessageDto.ProxyStateChanged>().Select(m => m.ProxyState).ToList();

    public async ValueTask DisposeAsync()
    {
        // The subscription is removed before the transport it listens to is disposed.
        _subscription.Dispose();
        await Transport.DisposeAsync();
    }
}
