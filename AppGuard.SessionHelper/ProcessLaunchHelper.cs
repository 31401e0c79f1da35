/*
 * Checks whether the helper holds the Administrator role and can restart itself by asking
 * explorer.exe to open its own executable, so the new copy is started by the shell rather than by
 * this process.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace AppGuard.SessionHelper;

internal static class ProcessLaunchHelper
{
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        // With UAC on, a filtered token reports false here until the process is elevated.
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static bool TryRelaunchUnelevated()
    {
        var appPath = Application.ExecutablePath;

        if (string.IsNullOrWhiteSpace(appPath))
        {
            return false;
        }

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\explorer.exe",
                Arguments = $"\"{appPath}\"",
                UseShellExecute = true
            };

            Process.Start(startInfo);

            // True only means Process.Start did not throw; it says nothing about whether the new
            // copy started.
            return true;
        }
        catch (Exception ex)
        {
            SessionHelperLog.Write($"Failed to relaunch unevelevated via explorer.exe: {ex.Message}");
            return false;
        }
    }
}
