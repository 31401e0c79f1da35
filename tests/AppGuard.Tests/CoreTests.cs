/*
 * Tests the core library without the helper. One test writes a config to a temp file and reads it
 * back, one round-trips the allow-list JSON, and two cover the pipe messenger's reply, no-listener
 * and failing-handler cases. Each pipe test uses a fresh pipe name, then cancels its server and
 * awaits it so the loop has stopped.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AppGuard.Core.AllowList;
using AppGuard.Core.Config;
using AppGuard.Core.Ipc;
using Xunit;

namespace AppGuard.Tests;

public class CoreTests
{
    [Fact]
    public void SetupWritesAConfigThatVerifiesOnlyTheParentPassword()
    {
        var path = Path.GetTempFileName();
        try
        {
            ConfigStore.Save(AppGuardConfig.CreateDefault("parent-secret"), path);
            var config = ConfigStore.Load(path);

            Assert.True(config.VerifyPassword("parent-secret"));
            Assert.False(config.VerifyPassword("child-guess"));
            // The saved file must not hold the password as plain text, only its salted hash.
            Assert.DoesNotContain("parent-secret", File.ReadAllText(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void AllowListRoundTripsInCamelCaseAndReadsNullAsEmpty()
    {
        var expires = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);
        var json = AllowListSerializer.Serialize([new AllowListEntry { Key = "game.exe", ExpiresAtUtc = expires }]);

        // Finding this property name in the text shows that the camelCase naming was applied.
        Assert.Contains("\"expiresAtUtc\"", json);
        var entry = Assert.Single(AllowListSerializer.Deserialize(json));
        Assert.Equal("game.exe", entry.Key);
        Assert.Equal(expires, entry.ExpiresAtUtc);
        Assert.Empty(AllowListSerializer.Deserialize("null"));
        Assert.ThrowsAny<JsonException>(() => AllowListSerializer.Deserialize("[{"));
    }

    [Fact]
    public async Task ServerAnswersARequestAndNobodyListeningGivesNull()
    {
        var pipe = "AppGuard.Tests." + Guid.NewGuid().ToString("N");
        using var cts = new CancellationTokenSource();
        var server = NamedPipeMessenger.RunServerAsync(
            pipe,
            request => Task.FromResult<IpcMessage?>(new IpcMessage { Type = IpcMessageType.Pong, RequestId = request.RequestId }),
            cts.Token);

        var reply = await NamedPipeMessenger.SendAndReceiveAsync(pipe, new IpcMessage { Type = IpcMessageType.Ping, RequestId = "r1" });
        cts.Cancel();
        await server;

        Assert.Equal(IpcMessageType.Pong, reply!.Type);
        Assert.Equal("r1", reply.RequestId);
        // The server loop has ended, so nobody listens. The connect times out after five seconds,
        // and SendAndReceiveAsync returns null instead of throwing.
        Assert.Null(await NamedPipeMessenger.SendAndReceiveAsync(pipe, new IpcMessage { Type = IpcMessageType.Ping }));
    }

    [Fact]
    public async Task BroadcastListenerGoesOnAfterAHandlerThrows()
    {
        var pipe = "AppGuard.Tests." + Guid.NewGuid().ToString("N");
        var second = new TaskCompletionSource<IpcMessage>();
        using var cts = new CancellationTokenSource();
        var listener = NamedPipeMessenger.RunBroadcastListenerAsync(
            pipe,
            message =>
            {
                if (message.RequestId == "first")
                {
                    // RunServerAsync catches this exception, so only the first message is lost and
                    // the loop goes on to accept the second.
                    throw new InvalidOperationException("handler failed");
                }

                second.TrySetResult(message);
                return Task.CompletedTask;
            },
            cts.Token);

        await NamedPipeMessenger.SendAsync(pipe, new IpcMessage { RequestId = "first" });
        await NamedPipeMessenger.SendAsync(pipe, new IpcMessage { RequestId = "second" });

        // WhenAny returns the delay task if the second message has not arrived within five
        // seconds, and that fails the check.
        Assert.Same(second.Task, await Task.WhenAny(second.Task, Task.Delay(5000)));
        cts.Cancel();
        await listener;
    }
}
