/*
 * Bridges the background service and the interactive desktop. PipeListenerService listens on a
 * pipe named for its session. For each AuthRequired message it shows a password dialog on the host
 * form's UI thread, checks the password with the service and reports approval or denial back;
 * other message types are ignored. ServiceClient sends every outbound request to the service pipe
 * as one IpcMessage, using SendAndReceiveAsync where a reply is read and SendAsync for one-way
 * notices. Start must run before any message is handled, and Dispose cancels the shared token
 * source and waits briefly for the listener task.
 */
using AppGuard.Core.AllowList;
using AppGuard.Core.Config;
using AppGuard.Core.Ipc;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AppGuard.SessionHelper;

/// <summary>
/// Listens on the per-session pipe for AuthRequired messages from the service.
/// When one arrives, shows the AuthDialog and sends back AuthResponse.
/// </summary>
public sealed class PipeListenerService : IDisposable
{
    /// <summary>
    /// The session id picks the helper pipe name; the host form owns the dialogs and is the control
    /// used to reach the UI thread.
    /// </summary>
    private readonly int _sessionId;
    private readonly Form _hostForm;
    /// <summary>
    /// Stays null until Start runs, which is why Dispose uses null-conditional calls on it and on
    /// the listener task.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _listenerTask;

    public PipeListenerService(int sessionId, Form hostForm)
    {
        _sessionId = sessionId;
        _hostForm = hostForm;
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        var pipeName = IpcConstants.GetHelperPipeName(_sessionId);

        // The task is stored rather than awaited, so Start returns at once and Dispose can later
        // wait on it.
        _listenerTask = NamedPipeMessenger.RunBroadcastListenerAsync(pipeName, HandleMessageAsync, _cts.Token);
    }

    private Task HandleMessageAsync(IpcMessage message)
    {
        // Returning a completed task lets the listener move on immediately for any
        // non-AuthRequired message.
        if (message.Type != IpcMessageType.AuthRequired)
        {
            return Task.CompletedTask;
        }

        // RunContinuationsAsynchronously stops the listener's continuation from running inline on
        // the UI thread when the result is set there.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Declared async void because BeginInvoke needs a delegate with no return value; every
        // exception is routed into tcs so it reaches the listener instead of escaping on the UI
        // thread.
        async void RunDialog()
        {
            try
            {
                // ConfigureAwait(true) keeps the rest of the dialog flow, including the message
                // box, on the UI thread.
                await ShowAuthDialogAsync(message).ConfigureAwait(true);
                tcs.SetResult(true);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        }

        // Marshal to UI thread; the pipe worker waits until the dialog completes.
        if (_hostForm.InvokeRequired)
        {
            // BeginInvoke queues the work and returns without blocking the pipe thread; the
            // waiting is done through tcs.Task.
            _hostForm.BeginInvoke(new Action(RunDialog));
        }
        else
        {
            // Already on the UI thread, RunDialog runs synchronously up to its first await.
            RunDialog();
        }

        return tcs.Task;
    }

    private async Task ShowAuthDialogAsync(IpcMessage message)
    {
        // A missing request id is sent back as an empty string rather than skipping the response.
        var exeName = message.ExecutableName ?? "Unknown";
        var exePath = message.ExecutablePath ?? string.Empty;
        var requestId = message.RequestId ?? string.Empty;

        DialogResult dialogResult;
        string? password;

        // The password is copied out before the dialog is disposed, so the verification call runs
        // after the window is gone.
        using (var dialog = new AuthDialog(exeName, exePath))
        {
            dialogResult = dialog.ShowDialog(_hostForm);
            password = dialog.Password;
        }

        // Only OK leads to verification; Cancel or closing the dialog sends a denial.
        if (dialogResult == DialogResult.OK)
        {
            var isValid = await ServiceClient.VerifyPasswordAsync(password!).ConfigureAwait(true);

            if (!isValid)
            {
                // MessageBox.Show blocks, so the denial below reaches the service only after the
                // user dismisses this warning.
                MessageBox.Show(
                    _hostForm,
                    "Incorrect password. Access denied.",
                    "AppGuard",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            await ServiceClient.SendAuthResponseAsync(requestId, isValid).ConfigureAwait(true);
        }
        else
        {
            await ServiceClient.SendAuthResponseAsync(requestId, false).ConfigureAwait(true);
        }
    }

    public void Dispose()
    {
        // Cancelling the token signals the listener loop to stop.
        _cts?.Cancel();

        try
        {
            // Wait returns false after two seconds if the listener has not finished, and throws if
            // the task faulted or was cancelled; both cases fall through to disposing the token
            // source.
            _listenerTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // Best effort shutdown.
        }

        _cts?.Dispose();
    }
}

/// <summary>Sends control/verification messages to the Windows Service.</summary>
public static class ServiceClient
{
    /// <summary>
    /// Each call gets a fresh request id; format "N" gives 32 hex digits with no hyphens.
    /// </summary>
    public static async Task<bool> VerifyPasswordAsync(string password, CancellationToken cancellationToken = default)
    {
        var pipeName = IpcConstants.GetServicePipeName();
        var response = await NamedPipeMessenger.SendAndReceiveAsync(
            pipeName,
            new IpcMessage
            {
                Type = IpcMessageType.VerifyPassword,
                RequestId = Guid.NewGuid().ToString("N"),
                Password = password
            },
            cancellationToken);

        // No response counts as a failed check rather than an error.
        return response?.Success == true;
    }

    public static async Task SendAuthResponseAsync(string requestId, bool approved, CancellationToken cancellationToken = default)
    {
        var pipeName = IpcConstants.GetServicePipeName();
        var message = new IpcMessage
        {
            Type = IpcMessageType.AuthResponse,
            RequestId = requestId,
            Success = approved
        };

        // One-way send; no reply is read.
        await NamedPipeMessenger.SendAsync(pipeName, message, cancellationToken);
    }

    public static async Task<AppGuardConfig?> GetConfigAsync(string password, CancellationToken cancellationToken = default)
    {
        var response = await NamedPipeMessenger.SendAndReceiveAsync(
            IpcConstants.GetServicePipeName(),
            new IpcMessage
            {
                Type = IpcMessageType.GetConfig,
                RequestId = Guid.NewGuid().ToString("N"),
                Password = password
            },
            cancellationToken);

        // A failed reply, no reply and blank config JSON all return null, so callers cannot tell
        // these cases apart.
        if (response?.Success != true || string.IsNullOrWhiteSpace(response.ConfigJson))
        {
            return null;
        }

        return ConfigStore.Deserialize(response.ConfigJson);
    }

    public static async Task<(bool Success, string? Error)> SaveConfigAsync(
        string password,
        AppGuardConfig config,
        CancellationToken cancellationToken = default)
    {
        var response = await NamedPipeMessenger.SendAndReceiveAsync(
            IpcConstants.GetServicePipeName(),
            new IpcMessage
            {
                Type = IpcMessageType.SaveConfig,
                RequestId = Guid.NewGuid().ToString("N"),
                Password = password,
                ConfigJson = ConfigStore.Serialize(config)
            },
            cancellationToken);

        // With no response, Success is false and Error is null.
        return (response?.Success == true, response?.ErrorMessage);
    }

    public static async Task NotifyConfigUpdatedAsync(CancellationToken cancellationToken = default)
    {
        await NamedPipeMessenger.SendAsync(
            IpcConstants.GetServicePipeName(),
            new IpcMessage { Type = IpcMessageType.ConfigUpdated },
            cancellationToken);
    }

    public static async Task<bool> PingAsync(CancellationToken cancellationToken = default)
    {
        var response = await NamedPipeMessenger.SendAndReceiveAsync(
            IpcConstants.GetServicePipeName(),
            new IpcMessage { Type = IpcMessageType.Ping },
            cancellationToken);

        // Any reply other than Pong, including none, yields false.
        return response?.Type == IpcMessageType.Pong;
    }

    public static async Task NotifyHelperReadyAsync(int sessionId, CancellationToken cancellationToken = default)
    {
        try
        {
            await NamedPipeMessenger.SendAsync(
                IpcConstants.GetServicePipeName(),
                new IpcMessage { Type = IpcMessageType.HelperReady, SessionId = sessionId },
                cancellationToken);
        }
        catch
        {
            // Best effort; the service may not be up yet when the helper starts.
        }
    }

    public static async Task<(IReadOnlyList<AllowListEntry>? Entries, string? Error)> GetAllowListAsync(
        string password,
        CancellationToken cancellationToken = default)
    {
        var response = await NamedPipeMessenger.SendAndReceiveAsync(
            IpcConstants.GetServicePipeName(),
            new IpcMessage
            {
                Type = IpcMessageType.GetAllowList,
                RequestId = Guid.NewGuid().ToString("N"),
                Password = password
            },
            cancellationToken);

        // Failure returns null entries; the fixed text is used only when the service supplied no
        // error message.
        if (response?.Success != true)
        {
            return (null, response?.ErrorMessage ?? "Could not load temporary allows.");
        }

        // Success with blank JSON means an empty list, kept distinct from failure by returning an
        // empty array instead of null.
        if (string.IsNullOrWhiteSpace(response.AllowListJson))
        {
            return (Array.Empty<AllowListEntry>(), null);
        }

        return (AllowListSerializer.Deserialize(response.AllowListJson), null);
    }

    public static async Task<(bool Success, string? Error)> ClearAllowListAsync(
        string password,
        CancellationToken cancellationToken = default)
    {
        var response = await NamedPipeMessenger.SendAndReceiveAsync(
            IpcConstants.GetServicePipeName(),
            new IpcMessage
            {
                Type = IpcMessageType.ClearAllowList,
                RequestId = Guid.NewGuid().ToString("N"),
                Password = password
            },
            cancellationToken);

        return (response?.Success == true, response?.ErrorMessage);
    }
}
