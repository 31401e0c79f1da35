// Stand-in for the AppGuard Windows service, which is not part of this project and cannot be had
// here. It answers the session helper on the service's pipe from a config file and an in-memory
// allow-list, and reads `launch <path>` lines on standard input in place of the service's watch on
// program starts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using AppGuard.Core.AllowList;
using AppGuard.Core.Config;
using AppGuard.Core.Ipc;

internal static class Program
{
    private static readonly TimeSpan ApprovalTimeout = TimeSpan.FromMinutes(2);
    private static readonly List<AllowListEntry> AllowList = new();
    private static readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> PendingRequests = new();
    private static string _configPath = string.Empty;
    private static AppGuardConfig _config = null!;
    private static int _helperSessionId = 1;

    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: AppGuard.ServiceStub.exe <config-path> <parent-password>");
            Console.WriteLine("The password is used only to create the config file when it is missing.");
            return 1;
        }

        _configPath = args[0];
        if (!File.Exists(_configPath))
        {
            ConfigStore.Save(AppGuardConfig.CreateDefault(args[1]), _configPath);
        }

        _config = ConfigStore.Load(_configPath);
        var server = NamedPipeMessenger.RunServerAsync(IpcConstants.GetServicePipeName(), HandleAsync, CancellationToken.None);
        Console.WriteLine($"Serving {IpcConstants.GetServicePipeName()} with {_configPath}; type 'launch <path>'.");

        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.StartsWith("launch ", StringComparison.Ordinal))
            {
                Console.WriteLine(LaunchAsync(line.Substring(7).Trim()).Result ? "allowed" : "blocked");
            }
        }

        // Without standard input the stand-in goes on serving the helper.
        server.Wait();
        return 0;
    }

    private static Task<IpcMessage?> HandleAsync(IpcMessage message)
    {
        Console.WriteLine($"{message.Type} received");
        var passwordOk = message.Password is not null && _config.VerifyPassword(message.Password);
        switch (message.Type)
        {
            case IpcMessageType.Ping:
                return Reply(IpcMessageType.Pong, true);
            case IpcMessageType.VerifyPassword:
                return Reply(IpcMessageType.VerifyPasswordResult, passwordOk);
            case IpcMessageType.GetConfig:
                return Reply(IpcMessageType.GetConfigResult, passwordOk, reply => reply.ConfigJson = ConfigStore.Serialize(_config));
            case IpcMessageType.SaveConfig:
                return Reply(IpcMessageType.SaveConfigResult, passwordOk, _ => File.WriteAllText(_configPath, message.ConfigJson));
            case IpcMessageType.ConfigUpdated:
                _config = ConfigStore.Load(_configPath);
                Console.WriteLine($"Config reloaded: MatchBy {_config.MatchBy}, blocked: {string.Join(", ", _config.BlockedApps)}");
                break;
            case IpcMessageType.GetAllowList:
                lock (AllowList)
                {
                    return Reply(IpcMessageType.GetAllowListResult, passwordOk, reply => reply.AllowListJson = AllowListSerializer.Serialize(AllowList));
                }
            case IpcMessageType.ClearAllowList:
                lock (AllowList)
                {
                    return Reply(IpcMessageType.ClearAllowListResult, passwordOk, _ => AllowList.Clear());
                }
            case IpcMessageType.HelperReady:
                _helperSessionId = message.SessionId;
                Console.WriteLine($"Helper ready in session {_helperSessionId}");
                break;
            case IpcMessageType.AuthResponse:
                if (PendingRequests.TryGetValue(message.RequestId ?? string.Empty, out var pending))
                {
                    pending.TrySetResult(message.Success);
                }

                break;
        }

        return Task.FromResult<IpcMessage?>(null);
    }

    /// <summary>
    /// A reply of the given type; the action runs only when the password was right.
    /// </summary>
    private static Task<IpcMessage?> Reply(IpcMessageType type, bool success, Action<IpcMessage>? onSuccess = null)
    {
        var reply = new IpcMessage { Type = type, Success = success };
        if (success)
        {
            onSuccess?.Invoke(reply);
        }
        else
        {
            reply.ErrorMessage = "Incorrect password.";
        }

        return Task.FromResult<IpcMessage?>(reply);
    }

    private static async Task<bool> LaunchAsync(string path)
    {
        var key = _config.MatchBy switch
        {
            MatchBy.Name => Path.GetFileName(path),
            MatchBy.Path => path,
            _ => HashFile(path)
        };

        lock (AllowList)
        {
            if (!_config.BlockedApps.Contains(key, StringComparer.OrdinalIgnoreCase)
                || AllowList.Any(entry => string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase) && entry.ExpiresAtUtc > DateTimeOffset.UtcNow))
            {
                return true;
            }
        }

        var requestId = Guid.NewGuid().ToString("N");
        var approval = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        PendingRequests[requestId] = approval;
        try
        {
            await NamedPipeMessenger.SendAsync(
                IpcConstants.GetHelperPipeName(_helperSessionId),
                new IpcMessage
                {
                    Type = IpcMessageType.AuthRequired,
                    RequestId = requestId,
                    SessionId = _helperSessionId,
                    ExecutableName = Path.GetFileName(path),
                    ExecutablePath = path
                }).ConfigureAwait(false);

            if (await Task.WhenAny(approval.Task, Task.Delay(ApprovalTimeout)).ConfigureAwait(false) != approval.Task || !approval.Task.Result)
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"No helper answered: {ex.Message}");
            return false;
        }
        finally
        {
            PendingRequests.TryRemove(requestId, out _);
        }

        lock (AllowList)
        {
            AllowList.Add(new AllowListEntry { Key = key, ExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(1) });
        }

        return true;
    }

    private static string HashFile(string path)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(path);
        return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
    }
}
