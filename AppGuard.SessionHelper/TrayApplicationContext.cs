/*
 * Runs a per-session tray icon that shows whether the AppGuard service answers pings, and puts
 * settings and exit behind a parent password. The constructor finds the session id and builds a
 * hidden host form that serves as MainForm. That form's handle lets background continuations
 * marshal onto the UI thread. The constructor then starts the pipe listener, announces readiness
 * to the service with retries, and starts a health timer. Ping results go to
 * UpdateTrayHealthStatus or ShowTrayServiceError, which share _serviceWasHealthy so that a warning
 * balloon appears only when the service goes from healthy to unhealthy. A verified exit password
 * runs Cleanup and then ExitThread.
 */
using System.Diagnostics;
using System.Drawing;
using AppGuard.Core.Native;

namespace AppGuard.SessionHelper;

public sealed class TrayApplicationContext : ApplicationContext
{
    private const string HealthyTrayText = "AppGuard - Running";
    private const string UnhealthyTrayText = "AppGuard - Service not running (blocking disabled)";

    private readonly Form _hostForm;
    private readonly NotifyIcon _trayIcon;
    private readonly ContextMenuStrip _trayMenu;
    private readonly PipeListenerService _pipeListener;
    private readonly System.Windows.Forms.Timer _healthTimer;
    private readonly int _sessionId;
    /// <summary>
    /// Starts as true, so the first failed check counts as a transition. The first check passes
    /// showNotification false, though. If the service is already down at startup, that check sets
    /// this to false, and later failing ticks show no balloon until the service recovers and fails
    /// again.
    /// </summary>
    private bool _serviceWasHealthy = true;
    private readonly System.ComponentModel.Container _components = new();

    public TrayApplicationContext()
    {
        // Process.SessionId works on .NET 8 (ProcessIdToSessionId). Fall back to
        // kernel32 ProcessIdToSessionId, then console session 1 — the helper is
        // only meaningful in the login session, never session 0 (Services).
        _sessionId = Process.GetCurrentProcess().SessionId;
        // The native lookup is tried only when Process reports session 0, and any exception from
        // it leaves session 1.
        if (_sessionId == 0)
        {
            try
            {
                _sessionId = ProcessNative.GetSessionId(Process.GetCurrentProcess().Id);
            }
            catch
            {
                _sessionId = 1;
            }
        }

        // A zero here still ends startup with an exception rather than a tray icon nobody can see.
        // Mono's Environment.UserInteractive is always false, so under Mono the session counts as
        // interactive.
        if (_sessionId == 0 || !(Environment.UserInteractive || Type.GetType("Mono.Runtime") != null))
        {
            throw new InvalidOperationException(
                "AppGuard Session Helper must run in an interactive user session to show the tray icon.");
        }

        // Zero opacity, a 1x1 size and a far off-screen location keep the form unseen even if it
        // is briefly shown, and both Load and Shown hide it again.
        _hostForm = new Form
        {
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.FixedToolWindow,
            Opacity = 0,
            Width = 1,
            Height = 1,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-32000, -32000),
        };

        _hostForm.Load += (_, _) => _hostForm.Hide();
        _hostForm.Shown += (_, _) => _hostForm.Hide();
        // The handle is made here, on the UI thread, so InvokeRequired marshals pipe and health
        // work that arrives before the message loop starts.
        _ = _hostForm.Handle;

        // Making the host form MainForm ties the context's message loop to it, so closing that
        // form ends the loop.
        MainForm = _hostForm;

        // The listener gets the session id and the host form, and it starts before the tray icon
        // exists.
        _pipeListener = new PipeListenerService(_sessionId, _hostForm);
        _pipeListener.Start();

        // The task is not awaited; it catches and logs its own failures.
        _ = NotifyServiceHelperReadyAsync();

        _trayIcon = new NotifyIcon(_components)
        {
            Icon = AppGuardIcon.Create(),
            Text = HealthyTrayText,
            Visible = true,
        };

        _trayMenu = new ContextMenuStrip();
        _trayMenu.Items.Add("Settings...", null, OnSettingsClick);
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add("Exit", null, OnExitClick);

        _trayIcon.ContextMenuStrip = _trayMenu;
        _trayIcon.MouseUp += OnTrayIconMouseUp;

        // 30000 ms gives one ping every 30 seconds. The call right after Start sets the tooltip at
        // once without showing a balloon.
        _healthTimer = new System.Windows.Forms.Timer(_components) { Interval = 30000 };
        _healthTimer.Tick += OnHealthTimerTick;
        _healthTimer.Start();
        _ = CheckServiceHealthAsync(showNotification: false);

        SessionHelperLog.Write($"Tray icon created in session {_sessionId}");
    }

    private void OnTrayIconMouseUp(object? sender, MouseEventArgs e)
    {
        // The menu is shown at the cursor only when the right button is released.
        if (e.Button == MouseButtons.Right)
        {
            _trayMenu.Show(Cursor.Position);
        }
    }

    private void OnHealthTimerTick(object? sender, EventArgs e)
    {
        _ = CheckServiceHealthAsync(showNotification: true);
    }

    private void UpdateTrayHealthStatus(bool healthy, bool showNotification)
    {
        // The host form's handle must exist for BeginInvoke; the constructor creates it before this
        // can run.
        if (_hostForm.InvokeRequired)
        {
            // This re-runs the same method with the same arguments on the UI thread and returns at
            // once, so the tray icon is only touched from that thread.
            _hostForm.BeginInvoke(() => UpdateTrayHealthStatus(healthy, showNotification));
            return;
        }

        _trayIcon.Text = healthy ? HealthyTrayText : UnhealthyTrayText;

        // For example, a healthy-to-false ping on a timer tick shows the balloon once. The next
        // false tick finds _serviceWasHealthy already false and stays silent.
        if (!healthy && _serviceWasHealthy && showNotification)
        {
            _trayIcon.ShowBalloonTip(
                10000,
                "AppGuard",
                "The AppGuard service is not running. Blocked apps will not be stopped until the service is repaired.",
                ToolTipIcon.Warning);
        }

        _serviceWasHealthy = healthy;
    }

    private void ShowTrayServiceError(bool showNotification)
    {
        if (_hostForm.InvokeRequired)
        {
            _hostForm.BeginInvoke(() => ShowTrayServiceError(showNotification));
            return;
        }

        // This is reached when the ping threw rather than returned false, so the state is always
        // marked unhealthy, with the same rule for a single balloon.
        _trayIcon.Text = UnhealthyTrayText;

        if (_serviceWasHealthy && showNotification)
        {
            _trayIcon.ShowBalloonTip(
                10000,
                "AppGuard",
                "The AppGuard service is not responding. Run Repair-AppGuard.bat as Administrator.",
                ToolTipIcon.Warning);
        }

        _serviceWasHealthy = false;
    }

    private async Task NotifyServiceHelperReadyAsync()
    {
        // The helper may start before the service publishes the session prompt pipe at startup.
        const int maxAttempts = 6;

        // Each failure, including the sixth, is followed by a 5-second delay, so a helper that
        // never gets through gives up after six attempts and six waits. A success returns at once.
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                await ServiceClient.NotifyHelperReadyAsync(_sessionId).ConfigureAwait(true);
                SessionHelperLog.Write($"Notified service that session {_sessionId} helper is ready");
                return;
            }
            catch (Exception ex)
            {
                SessionHelperLog.Write($"HelperReady notification attempt {attempt + 1} failed: {ex.Message}");
            }

            await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(true);
        }
    }

    private async Task CheckServiceHealthAsync(bool showNotification)
    {
        try
        {
            // ConfigureAwait(false) lets the rest run on a pool thread, which is why both update
            // methods check InvokeRequired.
            var healthy = await ServiceClient.PingAsync().ConfigureAwait(false);
            UpdateTrayHealthStatus(healthy, showNotification);
        }
        catch (Exception ex)
        {
            SessionHelperLog.Write($"Service health check failed: {ex}");
            ShowTrayServiceError(showNotification);
        }
    }

    private void OnSettingsClick(object? sender, EventArgs e)
    {
        // The dialog is disposed when this handler returns; only its Password string is passed on.
        using var dlg = new PasswordPromptDialog("Enter parent password to open settings:");

        if (dlg.ShowDialog(_hostForm) != DialogResult.OK)
        {
            return;
        }

        // The task is not awaited; OpenSettingsAsync reports its own errors in a message box.
        _ = OpenSettingsAsync(dlg.Password);
    }

    private async Task OpenSettingsAsync(string password)
    {
        try
        {
            var config = await ServiceClient.GetConfigAsync(password).ConfigureAwait(true);
            // A null config gets one combined warning, because it cannot tell a wrong password
            // from a missing reply.
            if (config is null)
            {
                MessageBox.Show(
                    _hostForm,
                    "Incorrect password or AppGuard service is not responding.",
                    "AppGuard",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The password is also given to ConfigForm, and the form is shown modally over the
            // host form.
            using var form = new ConfigForm(config, password);
            form.ShowDialog(_hostForm);
        }
        catch (Exception ex)
        {
            SessionHelperLog.Write($"Settings failed: {ex}");
            MessageBox.Show(
                _hostForm,
                $"Could not open settings:\n\n{ex.Message}",
                "AppGuard",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void OnExitClick(object? sender, EventArgs e)
    {
        using var dlg = new PasswordPromptDialog("Enter parent password to exit AppGuard:");

        if (dlg.ShowDialog(_hostForm) != DialogResult.OK)
        {
            return;
        }

        _ = VerifyAndExitAsync(dlg.Password);
    }

    private async Task VerifyAndExitAsync(string password)
    {
        try
        {
            // An exception here lands in the catch, which leaves the helper running.
            var isCorrect = await ServiceClient.VerifyPasswordAsync(password).ConfigureAwait(true);

            if (!isCorrect)
            {
                MessageBox.Show(
                    _hostForm,
                    "Incorrect password.",
                    "AppGuard",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Cleanup hides and disposes the icon before ExitThread ends the message loop.
            Cleanup();
            ExitThread();
        }
        catch (Exception ex)
        {
            SessionHelperLog.Write($"Exit failed: {ex}");
            MessageBox.Show(
                _hostForm,
                $"Could not verify password:\n\n{ex.Message}",
                "AppGuard",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void Cleanup()
    {
        // The timer is stopped first so that no tick fires during teardown, and the icon is hidden
        // before it is disposed. _components also owns the timer and the icon, so it is disposed
        // last.
        _healthTimer.Stop();
        _trayIcon.MouseUp -= OnTrayIconMouseUp;
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _pipeListener.Dispose();
        _hostForm.Close();
        _hostForm.Dispose();
        _components.Dispose();
    }
}
