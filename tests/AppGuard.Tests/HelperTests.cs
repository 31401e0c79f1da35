/*
 * Drives the helper's real TrayApplicationContext while the test itself serves the service's pipe.
 * The constructor starts that server, queues a run for the one shared STA thread, and waits until
 * the thread has built a fresh context. The test code stays off the UI thread: it posts clicks
 * there, reads controls through OnUi, and polls with WaitFor for a form, a tray text or a recorded
 * message. Dispose closes leftover dialogs and ends the context so the next test can start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AppGuard.Core.AllowList;
using AppGuard.Core.Config;
using AppGuard.Core.Ipc;
using AppGuard.SessionHelper;
using Xunit;

namespace AppGuard.Tests;

/// <summary>
/// Runs the helper's tray context against a service served by the test. Mono posts every await's
/// continuation to the first UI thread, so all tests share one UI thread that runs one context
/// after another.
/// </summary>
public sealed class HelperTests : IDisposable
{
    private const string Password = "parent-secret";
    private static SynchronizationContext _uiContext = null!;
    /// <summary>
    /// Each pair is completed twice: Started once the UI thread has created the context, and Ended
    /// once Application.Run for that context has returned.
    /// </summary>
    private static readonly BlockingCollection<(TaskCompletionSource<TrayApplicationContext> Started, TaskCompletionSource<bool> Ended)> Runs = new();
    private readonly CancellationTokenSource _serviceCts = new();
    private readonly List<IpcMessage> _received = new();
    private readonly AppGuardConfig _config = AppGuardConfig.CreateDefault(Password);
    private readonly TaskCompletionSource<bool> _ended = new();
    private readonly TrayApplicationContext _context;
    private readonly Form _host;
    /// <summary>
    /// A test replaces this list before it asks for the allow-list, because ServeAsync serializes
    /// whatever list is current.
    /// </summary>
    private List<AllowListEntry> _allowList = new();
    /// <summary>
    /// When this is false, ServeAsync returns no reply to a Ping, so the helper's ping gets no
    /// reply message.
    /// </summary>
    private bool _answerPing = true;

    public HelperTests()
    {
        // The server runs until Dispose cancels the token; its task is never awaited.
        _ = NamedPipeMessenger.RunServerAsync(IpcConstants.GetServicePipeName(), ServeAsync, _serviceCts.Token);
        var started = new TaskCompletionSource<TrayApplicationContext>();
        Runs.Add((started, _ended));
        // The UI thread takes this run only after the previous test's Application.Run has
        // returned, so this wait also covers a helper that never ended.
        Assert.True(started.Task.Wait(15000), "The previous helper did not end.");
        _context = started.Task.Result;
        _host = _context.MainForm!;
    }

    [Fact]
    public void StartShowsTheTrayIconAndTellsTheServiceThatTheHelperIsReady()
    {
        Assert.Equal(1, WaitForMessage(IpcMessageType.HelperReady).SessionId);
        Assert.Equal("AppGuard - Running", OnUi(() => TrayIcon.Text));
        Assert.Equal(["Settings...", "", "Exit"], OnUi(() => TrayIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray()));
    }

    [Fact]
    public void HealthCheckFollowsThePingAnswer()
    {
        WaitForMessage(IpcMessageType.Ping);
        // Reads the private _healthTimer by name through reflection.
        Assert.Equal(30000, OnUi(() => GetField<System.Windows.Forms.Timer>(_context, "_healthTimer").Interval));

        _answerPing = false;
        // Calls the private tick handler directly instead of waiting out the 30-second interval.
        CheckHealthNow();
        WaitForTrayText("AppGuard - Service not running (blocking disabled)");
        WaitForMonoDialog("BalloonWindow");

        _answerPing = true;
        CheckHealthNow();
        WaitForTrayText("AppGuard - Running");

        // A reply that is no message at all is an error, which the tray shows too.
        _serviceCts.Cancel();
        // With the test's server cancelled, this raw pipe instance takes the helper's next
        // connection and answers with a line that is not JSON.
        using var garbled = new NamedPipeServerStream(IpcConstants.GetServicePipeName(), PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
        CheckHealthNow();
        garbled.WaitForConnection();
        garbled.Write(Encoding.UTF8.GetBytes("garbled\n"), 0, 8);
        WaitForTrayText("AppGuard - Service not running (blocking disabled)");
    }

    [Fact]
    public void ProgramApprovalSendsTheParentsAnswer()
    {
        Assert.True(Approve("r1", dialog => Answer(dialog, Password)).Success);

        // The test expects the helper to show a message box for the wrong password and still send
        // an AuthResponse, with Success false.
        var denied = Approve("r2", dialog => Answer(dialog, "wrong"), expectedMessage: "Incorrect password. Access denied.");
        Assert.False(denied.Success);

        // Cancelling the dialog also produces an AuthResponse, with Success false.
        Assert.False(Approve("r3", dialog => ((Button)dialog.CancelButton).PerformClick()).Success);
    }

    [Fact]
    public void SettingsOpenWithTheParentPasswordAndSaveTheEditedConfig()
    {
        ClickTrayItem("Settings...");
        Answer(WaitForForm<PasswordPromptDialog>(), "wrong");
        // ServeAsync answers Success false to the wrong password, the helper shows this box, and
        // no settings window opens.
        CloseMessageBox("Incorrect password or AppGuard service is not responding.");

        var form = OpenSettings();
        OnUi(() =>
        {
            form.Controls.OfType<ComboBox>().Single().SelectedItem = MatchBy.Path;
            form.Controls.OfType<TextBox>().Single().Text = "game.exe\r\n\r\n chat.exe ";
        });
        Click(form, "Save");

        var saved = ConfigStore.Deserialize(WaitForMessage(IpcMessageType.SaveConfig).ConfigJson!);
        Assert.Equal(MatchBy.Path, saved.MatchBy);
        Assert.Equal(["game.exe", "chat.exe"], saved.BlockedApps);
        WaitForMessage(IpcMessageType.ConfigUpdated);
        // WaitFor needs a non-null result, so the form itself is returned once it is hidden.
        WaitFor(() => form.Visible ? null : form);
    }

    [Fact]
    public void TemporaryAllowsShowTheServicesList()
    {
        // One entry expired five minutes ago and one expires 119.5 minutes ahead; the form is
        // expected to show them as Expired and 1h 59m.
        _allowList =
        [
            new AllowListEntry { Key = "old.exe", ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(-5) },
            new AllowListEntry { Key = "game.exe", ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(119.5) }
        ];
        var settings = OpenSettings();
        Click(settings, "Temporary allows...");
        var allows = WaitForForm<TemporaryAllowsForm>();
        var rows = OnUi(() => allows.Controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>()
            .Select(row => row.Cells[0].Value + " " + row.Cells[2].Value).ToArray());
        Assert.Equal(["old.exe Expired", "game.exe 1h 59m"], rows);
        OnUi(allows.Close);

        _allowList = new List<AllowListEntry>();
        Click(settings, "Temporary allows...");
        // Skips the first window in case it is still listed in Application.OpenForms after Close.
        var empty = WaitFor(() => Application.OpenForms.OfType<TemporaryAllowsForm>().FirstOrDefault(form => form != allows));
        Assert.Equal("No applications are currently on the temporary allow-list.", OnUi(() => empty.Controls.OfType<Label>().Single().Text));
    }

    [Fact]
    public void ClearTemporaryAllowsAsksTheService()
    {
        var settings = OpenSettings();
        Click(settings, "Clear temporary allows");

        Assert.Equal(Password, WaitForMessage(IpcMessageType.ClearAllowList).Password);
        CloseMessageBox("Temporary allows cleared.");
    }

    [Fact]
    public void ExitEndsTheHelperOnlyWithTheParentPassword()
    {
        ClickTrayItem("Exit");
        Answer(WaitForForm<PasswordPromptDialog>(), "wrong");
        CloseMessageBox("Incorrect password.");
        Assert.False(_ended.Task.IsCompleted);

        ClickTrayItem("Exit");
        Answer(WaitForForm<PasswordPromptDialog>(), Password);
        // With the right password, Application.Run returns on the UI thread, and that thread then
        // completes _ended.
        Assert.True(_ended.Task.Wait(10000));
    }

    public void Dispose()
    {
        // _ended is already complete when the test itself exited the helper.
        if (!_ended.Task.IsCompleted)
        {
            // Dialogs that a test left open close first, innermost first, each after its own loop
            // has ended: under Mono an exit asked for inside a dialog's loop is lost.
            foreach (var dialog in OnUi(() => OpenDialogs().Reverse().ToArray()))
            {
                CloseAndWait(dialog);
            }

            OnUi(() =>
            {
                // Calls the context's private Cleanup by name before ending its message loop.
                Invoke("Cleanup");
                _context.ExitThread();
            });
            _ended.Task.Wait(10000);
        }

        // Stops this test's server; the next test's constructor starts a new one on the same pipe
        // name.
        _serviceCts.Cancel();
    }

    static HelperTests()
    {
        // The helper logs to a relative folder under Mono; beside the project it would break the
        // next build's globs.
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // One background thread serves every test. For each queued run it creates a context,
        // records the thread's SynchronizationContext for Post, and then blocks in Application.Run
        // until that context exits.
        var thread = new Thread(() =>
        {
            foreach (var (started, ended) in Runs.GetConsumingEnumerable())
            {
                var context = new TrayApplicationContext();
                _uiContext = SynchronizationContext.Current!;
                started.SetResult(context);
                Application.Run(context);
                ended.SetResult(true);
            }
        }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment, and it must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Queues the action on the UI thread and returns at once. This suits actions that may open a
    /// modal dialog and block until it closes.
    /// </summary>
    private static void Post(Action action) => _uiContext.Post(_ => action(), null);

    private void CheckHealthNow() => OnUi(() => Invoke("OnHealthTimerTick", null, EventArgs.Empty));

    private void WaitForTrayText(string text) => WaitFor(() => TrayIcon.Text == text ? TrayIcon : null);

    /// <summary>
    /// A dialog of Mono's own, such as its MessageBox or the tray's balloon, found by type name.
    /// </summary>
    private Form WaitForMonoDialog(string typeName) => WaitFor(() => OpenDialogs().FirstOrDefault(form => form.GetType().Name == typeName));

    private IEnumerable<Form> OpenDialogs() => Application.OpenForms.Cast<Form>().Where(form => form != _host);

    private NotifyIcon TrayIcon => GetField<NotifyIcon>(_context, "_trayIcon");

    private Task<IpcMessage?> ServeAsync(IpcMessage message)
    {
        // Messages sent one way get a reply nobody reads. The reply is settled before the test
        // can see the message.
        var reply = message.Type == IpcMessageType.Ping
            ? (_answerPing ? new IpcMessage { Type = IpcMessageType.Pong } : null)
            : new IpcMessage
            {
                Success = message.Password == Password,
                ConfigJson = ConfigStore.Serialize(_config),
                AllowListJson = AllowListSerializer.Serialize(_allowList)
            };
        // The server adds to this list while WaitForMessage reads it from the test thread, so both
        // sides lock it.
        lock (_received)
        {
            _received.Add(message);
        }

        return Task.FromResult(reply);
    }

    private IpcMessage Approve(string requestId, Action<PasswordPromptDialog> answer, string? expectedMessage = null)
    {
        // This waits only for the send itself. The helper shows its dialog later on the UI thread,
        // and WaitForForm polls for it.
        NamedPipeMessenger.SendAsync(
            IpcConstants.GetHelperPipeName(1),
            new IpcMessage { Type = IpcMessageType.AuthRequired, RequestId = requestId, ExecutableName = "game.exe", ExecutablePath = @"C:\Games\game.exe" }).Wait();
        var dialog = WaitForForm<AuthDialog>();
        Assert.Contains(@"C:\Games\game.exe", OnUi(() => dialog.Controls.OfType<Label>().Single().Text));
        OnUi(() => answer(dialog));
        if (expectedMessage is not null)
        {
            CloseMessageBox(expectedMessage);
        }

        var response = WaitForMessage(IpcMessageType.AuthResponse);
        Assert.Equal(requestId, response.RequestId);
        return response;
    }

    private ConfigForm OpenSettings()
    {
        ClickTrayItem("Settings...");
        Answer(WaitForForm<PasswordPromptDialog>(), Password);
        return WaitForForm<ConfigForm>();
    }

    private void ClickTrayItem(string text)
    {
        // The item is found by its text; Single throws when the menu has none or more than one.
        Post(() => TrayIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == text).PerformClick());
    }

    private void Answer(PasswordPromptDialog dialog, string password)
    {
        Post(() =>
        {
            // Sets the text box and presses OK in one posted step, as a parent would.
            dialog.Controls.OfType<TextBox>().Single().Text = password;
            ((Button)dialog.AcceptButton).PerformClick();
        });
    }

    /// <summary>
    /// Posted: a click may open a modal dialog before it returns.
    /// </summary>
    private static void Click(Form form, string text)
    {
        Post(() => form.Controls.OfType<Button>().Single(button => button.Text == text).PerformClick());
    }

    /// <summary>
    /// Mono draws MessageBox in a form of its own and keeps the text in a private field.
    /// </summary>
    private void CloseMessageBox(string expectedText)
    {
        var box = WaitForMonoDialog("MessageBoxForm");
        // msgbox_text is a private field of Mono's form, read by reflection.
        Assert.Equal(expectedText, OnUi(() => GetField<string>(box, "msgbox_text")));
        Post(box.Close);
        // Waits until the box has left the open forms, so a later search does not find it again.
        WaitFor(() => OpenDialogs().Contains(box) ? null : box);
    }

    private void CloseAndWait(Form form)
    {
        Post(form.Close);
        WaitFor(() => form.IsDisposed ? form : null);
    }

    /// <summary>
    /// Only visible forms count, so a form that is already hidden is not returned.
    /// </summary>
    private T WaitForForm<T>() where T : Form => WaitFor(() => Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible));

    /// <summary>
    /// The first message of that type that no earlier call took.
    /// </summary>
    private IpcMessage WaitForMessage(IpcMessageType type) => WaitFor(
        () =>
        {
            // This runs on the test thread, not the UI thread, because recorded messages need no
            // controls.
            lock (_received)
            {
                var found = _received.FirstOrDefault(message => message.Type == type);
                // Removing the message lets the next call for the same type find a later one. When
                // nothing was found, Remove gets null and leaves the list as it was.
                _received.Remove(found!);
                return found;
            }
        },
        onUi: false);

    private T WaitFor<T>(Func<T?> find, bool onUi = true) where T : class
    {
        // 150 tries, 100 ms apart, make the 15 seconds named in the exception. Each try on the UI
        // thread can add up to OnUi's own 15-second wait.
        for (var attempt = 0; attempt < 150; attempt++)
        {
            var found = onUi ? OnUi(find) : find();
            if (found is not null)
            {
                return found;
            }

            Thread.Sleep(100);
        }

        throw new TimeoutException("Waited 15 s for " + typeof(T).Name);
    }

    /// <summary>
    /// Runs on the UI thread and waits a bounded time, so that a stuck UI fails the test.
    /// </summary>
    private static T OnUi<T>(Func<T> action)
    {
        var done = new TaskCompletionSource<T>();
        Post(() =>
        {
            try
            {
                done.SetResult(action());
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        });
        // A stuck UI thread fails the test here after 15 seconds instead of hanging the run.
        Assert.True(done.Task.Wait(15000), "The UI thread did not answer.");
        // If the action threw, Result rethrows its exception wrapped in an AggregateException.
        return done.Task.Result;
    }

    private static void OnUi(Action action) => OnUi(() =>
    {
        action();
        return true;
    });

    /// <summary>
    /// Finds a private instance method of the context by name and calls it on this test's context.
    /// </summary>
    private object? Invoke(string method, params object?[] arguments) =>
        typeof(TrayApplicationContext).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(_context, arguments);

    private static T GetField<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);
}
