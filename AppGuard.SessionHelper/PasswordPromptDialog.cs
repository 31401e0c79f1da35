/*
 * Shows a fixed-size modal dialog with a prompt and a masked text box, and lets the caller read
 * the typed password after it closes. OK and Cancel close the dialog through their DialogResult,
 * and Enter and Escape press them because they are the accept and cancel buttons.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AppGuard.SessionHelper;

/// <summary>
/// Shows a prompt and asks for the parent password.
/// </summary>
public class PasswordPromptDialog : Form
{
    private readonly TextBox _passwordBox;

    public PasswordPromptDialog(string prompt)
    {
        Text = "AppGuard";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(400, 170);

        // With AutoSize off, the label keeps its 376 by 90 size. A long prompt, such as
        // AuthDialog's, wraps inside that area and is cut off there instead of growing the form.
        var label = new Label
        {
            AutoSize = false,
            Size = new Size(376, 90),
            Location = new Point(12, 12),
            Text = prompt
        };

        _passwordBox = new TextBox
        {
            Location = new Point(12, 106),
            Size = new Size(376, 23),
            UseSystemPasswordChar = true
        };

        var okButton = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            Location = new Point(232, 136),
            Size = new Size(75, 27)
        };

        var cancelButton = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Location = new Point(313, 136),
            Size = new Size(75, 27)
        };

        AcceptButton = okButton;
        CancelButton = cancelButton;
        Controls.AddRange([label, _passwordBox, okButton, cancelButton]);
    }

    public string Password => _passwordBox.Text;
}
