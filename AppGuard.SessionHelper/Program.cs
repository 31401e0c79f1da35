using System;
using System.Windows.Forms;

namespace AppGuard.SessionHelper;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // An elevated helper hands over to an unelevated copy; if that fails it goes on itself.
        if (ProcessLaunchHelper.IsElevated() && ProcessLaunchHelper.TryRelaunchUnelevated())
        {
            return;
        }

        // Null means a helper already runs in this session. The guard is held until the run ends.
        using var guard = SingleInstanceGuard.TryAcquire();
        if (guard is null)
        {
            return;
        }

        Application.EnableVisualStyles();
        Application.Run(new TrayApplicationContext());
    }
}
