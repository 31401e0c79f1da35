namespace AppGuard.SessionHelper;

/// <summary>
/// Asks for the parent password to let a program that the service stopped start.
/// </summary>
public sealed class AuthDialog : PasswordPromptDialog
{
    public AuthDialog(string exeName, string exePath)
        : base($"This program wants to start:\n\n{exeName}\n{exePath}\n\nEnter parent password to allow it:")
    {
    }
}
