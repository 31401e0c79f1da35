using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AppGuard.Core.Ipc;

/// <summary>
/// One JSON message, written as one line, each way a connection.
/// </summary>
public static class NamedPipeMessenger
{
    private const int ConnectTimeoutMilliseconds = 5000;

    /// <summary>
    /// Connects, writes and closes; throws when nobody accepts within the connect timeout.
    /// </summary>
    public static async Task SendAsync(string pipeName, IpcMessage message, CancellationToken cancellationToken = default)
    {
        using var client = await ConnectAsync(pipeName, cancellationToken).ConfigureAwait(false);
        await WriteAsync(client, message, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The reply, or null when nobody answers.
    /// </summary>
    public static async Task<IpcMessage?> SendAndReceiveAsync(string pipeName, IpcMessage message, CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = await ConnectAsync(pipeName, cancellationToken).ConfigureAwait(false);
            await WriteAsync(client, message, cancellationToken).ConfigureAwait(false);
            return await ReadAsync(client).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Hands each message to the handler, one connection at a time, and sends no reply.
    /// </summary>
    public static Task RunBroadcastListenerAsync(string pipeName, Func<IpcMessage, Task> handler, CancellationToken cancellationToken)
    {
        return RunServerAsync(
            pipeName,
            async message =>
            {
                await handler(message).ConfigureAwait(false);
                return null;
            },
            cancellationToken);
    }

    /// <summary>
    /// Answers each message with what the handler returns (null: no reply), one connection at a
    /// time, until the token is cancelled. A handler that throws does not end the loop.
    /// </summary>
    public static async Task RunServerAsync(string pipeName, Func<IpcMessage, Task<IpcMessage?>> handler, CancellationToken cancellationToken)
    {
        var listening = CreateServer(pipeName);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Mono ignores the token in WaitForConnectionAsync; disposing the stream ends
                    // the wait.
                    using (cancellationToken.Register(listening.Dispose))
                    {
                        await listening.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    listening.Dispose();
                    listening = CreateServer(pipeName);
                    continue;
                }
                catch (Exception)
                {
                    break;
                }

                // The next instance exists before this one closes, so a caller that arrives
                // meanwhile waits for its turn instead of finding no pipe.
                using var connected = listening;
                listening = CreateServer(pipeName);
                try
                {
                    var request = await ReadAsync(connected).ConfigureAwait(false);
                    var reply = request is null ? null : await handler(request).ConfigureAwait(false);
                    if (reply is not null)
                    {
                        await WriteAsync(connected, reply, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                    // A broken connection or a failing handler costs only this message.
                }
            }
        }
        finally
        {
            listening.Dispose();
        }
    }

    private static NamedPipeServerStream CreateServer(string pipeName)
    {
        return new NamedPipeServerStream(
            pipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
    }

    private static async Task<NamedPipeClientStream> ConnectAsync(string pipeName, CancellationToken cancellationToken)
    {
        var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await client.ConnectAsync(ConnectTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private static async Task WriteAsync(PipeStream pipe, IpcMessage message, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message) + "\n");
        await pipe.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
        await pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<IpcMessage?> ReadAsync(PipeStream pipe)
    {
        var line = await new StreamReader(pipe, Encoding.UTF8).ReadLineAsync().ConfigureAwait(false);
        return line is null ? null : JsonSerializer.Deserialize<IpcMessage>(line);
    }
}
