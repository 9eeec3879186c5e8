/*
 * Runs the service-side pipe transport with two real clients on a named pipe. Commands from a
 * client reach IncomingCommands, and ClientConnected reports each client's name. A send targeted
 * by name must reach only that client, while a broadcast reaches both. Progress is awaited by
 * polling, because the transport delivers on its own threads.
 */
using System.Collections.Concurrent;
using H.Pipes;
using LordaNia.Common.Ipc.Dtos;
using LordaNia.Common.Ipc.Models;
using LordaNia.Common.Ipc.Service;
using LordaNia.Tests.Support;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LordaNia.Tests.Libraries;

public sealed class IpcTransportTests
{
    [Fact]
    public async Task Service_and_clients_exchange_messages_over_a_named_pipe_and_SendToAsync_reaches_one_client()
    {
        // A fresh name for each run keeps concurrent runs from sharing a pipe.
        var pipeName = "lordania-ipc-" + Guid.NewGuid().ToString("N")[..8];
        await using var service = new ServiceIpcTransport(new PipeServer<string>(pipeName), NullLogger<ServiceIpcTransport>.Instance);
        var commands = new ConcurrentQueue<ToCoreMessageDto>();
        var connected = new ConcurrentQueue<string>();
        using var s1 = service.IncomingCommands.Subscribe(commands.Enqueue);
        using var s2 = service.ClientConnected.Subscribe(connected.Enqueue);
        await service.StartAsync(CancellationToken.None);

        await using var first = await CoreClient.ConnectAsync(pipeName);
        await Eventually(() => connected.Count == 1);
        await using var second = await CoreClient.ConnectAsync(pipeName);
        await Eventually(() => connected.Count == 2);
        // The first client was confirmed connected before the second one connected, so the first
        // queued name is the first client's.
        var firstName = connected.First();

        await first.SendAsync(new ToCoreMessageDto.ChangeProtectionLevel(ProtectionLevel.Family));
        await Eventually(() => commands.Any(c => c is ToCoreMessageDto.ChangeProtectionLevel { Level: ProtectionLevel.Family }));

        await service.SendToAsync(firstName, new FromCoreMessageDto.DomainBlocked("only-first.test"));
        await service.SendAsync(new FromCoreMessageDto.StatsChanged());
        // The broadcast is sent after the targeted message. Once both clients have received it,
        // any DomainBlocked message bound for either of them has had its chance to arrive.
        await first.WaitForAsync<FromCoreMessageDto.StatsChanged>();
        await second.WaitForAsync<FromCoreMessageDto.StatsChanged>();

        Assert.Equal("only-first.test", Assert.Single(first.Received.OfType<FromCoreMessageDto.DomainBlocked>()).Domain);
        Assert.Empty(second.Received.OfType<FromCoreMessageDto.DomainBlocked>());
    }

    private static async Task Eventually(Func<bool> condition)
    {
        // Polls up to 200 times at 50 ms, about 10 seconds in total. The final assert makes a
        // timeout fail the test.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
