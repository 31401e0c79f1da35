/*
 * Builds the settings window from a config object and the parent password, and sends its edits to
 * the service. Save copies the combo box and the trimmed, non-empty lines of the text box into
 * that same config object. It then asks the service to store the config, and only after that
 * succeeds does it announce the update and close with OK. The two allow-list buttons call the
 * service with the same password and show the result either in a message box or in
 * TemporaryAllowsForm.
 */
using AppGuard.Core.Config;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AppGuard.SessionHelper;

/// <summary>
/// The settings window: edits MatchBy and BlockedApps, and reaches the temporary allows. Every
/// service call carries the parent password that opened it.
/// </summary>
public sealed class ConfigForm : Form
{
    private const string NotResponding = "The AppGuard service is not responding.";

    /// <summary>
    /// This is the caller's object. Save writes the edits into it before the service answers, so
    /// the object holds them even when the service refuses.
    /// </summary>
    private readonly AppGuardConfig _config;
    private readonly string _password;
    private readonly ComboBox _matchByBox;
    private readonly TextBox _blockedAppsBox;

    public ConfigForm(AppGuardConfig config, string password)
    {
        _config = config;
        _password = password;

        Text = "AppGuard — Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(540, 360);

        var matchByLabel = new Label { AutoSize = true, Location = new Point(12, 15), Text = "Match programs by:" };
        _matchByBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(160, 12),
            Size = new Size(150, 23)
        };
        // The list holds the enum's own boxed values, so SelectedItem can be set from
        // config.MatchBy and cast straight back to MatchBy on save.
        _matchByBox.Items.AddRange(Enum.GetValues(typeof(MatchBy)).Cast<object>().ToArray());
        _matchByBox.SelectedItem = config.MatchBy;

        var blockedLabel = new Label { AutoSize = true, Location = new Point(12, 48), Text = "Blocked programs (one a line):" };
        _blockedAppsBox = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Location = new Point(12, 70),
            Size = new Size(516, 240),
            Lines = config.BlockedApps.ToArray()
        };

        var allowsButton = new Button { Text = "Temporary allows...", Location = new Point(12, 321), Size = new Size(130, 27) };
        allowsButton.Click += OnTemporaryAllowsClick;
        var clearButton = new Button { Text = "Clear temporary allows", Location = new Point(148, 321), Size = new Size(150, 27) };
        clearButton.Click += OnClearAllowsClick;
        var saveButton = new Button { Text = "Save", Location = new Point(372, 321), Size = new Size(75, 27) };
        saveButton.Click += OnSaveClick;
        // Cancel closes the modal form through its DialogResult and sends nothing to the service.
        var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(453, 321), Size = new Size(75, 27) };

        CancelButton = cancelButton;
        Controls.AddRange([matchByLabel, _matchByBox, blockedLabel, _blockedAppsBox, allowsButton, clearButton, saveButton, cancelButton]);
    }

    private async void OnSaveClick(object? sender, EventArgs e)
    {
        _config.MatchBy = (MatchBy)_matchByBox.SelectedItem!;
        // Blank lines and surrounding spaces drop out. The lines game.exe, an empty line and "
        // chat.exe " become the list game.exe, chat.exe.
        _config.BlockedApps = _blockedAppsBox.Lines.Select(line => line.Trim()).Where(line => line.Length > 0).ToList();

        try
        {
            // ConfigureAwait(true) brings the continuation back to the UI thread, where message
            // boxes and DialogResult are handled.
            var (success, error) = await ServiceClient.SaveConfigAsync(_password, _config).ConfigureAwait(true);
            if (!success)
            {
                // A failed result that carries no error text is shown as the service not
                // responding.
                ShowMessage($"Could not save settings:\n\n{error ?? NotResponding}", MessageBoxIcon.Warning);
                return;
            }

            await ServiceClient.NotifyConfigUpdatedAsync().ConfigureAwait(true);
            // Setting DialogResult ends the modal loop. This line is reached only after both
            // calls, so a failure leaves the window open with the edits still in place.
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            ShowMessage($"Could not save settings:\n\n{ex.Message}", MessageBoxIcon.Error);
        }
    }

    private async void OnTemporaryAllowsClick(object? sender, EventArgs e)
    {
        var (entries, error) = await ServiceClient.GetAllowListAsync(_password).ConfigureAwait(true);
        if (entries is null)
        {
            ShowMessage(error!, MessageBoxIcon.Warning);
            return;
        }

        // The allow-list window is modal over this one and is disposed when it closes.
        using var form = new TemporaryAllowsForm(entries);
        form.ShowDialog(this);
    }

    private async void OnClearAllowsClick(object? sender, EventArgs e)
    {
        var (success, error) = await ServiceClient.ClearAllowListAsync(_password).ConfigureAwait(true);
        ShowMessage(
            success ? "Temporary allows cleared." : $"Could not clear temporary allows:\n\n{error ?? NotResponding}",
            success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private void ShowMessage(string text, MessageBoxIcon icon)
    {
        MessageBox.Show(this, text, "AppGuard", MessageBoxButtons.OK, icon);
    }
}
