using System.Drawing;

namespace AppGuard.SessionHelper;

/// <summary>
/// A placeholder tray icon, a plain drawn square: no icon art ships with the helper.
/// </summary>
internal static class AppGuardIcon
{
    public static Icon Create()
    {
        using var bitmap = new Bitmap(16, 16);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.SteelBlue);
        }

        return Icon.FromHandle(bitmap.GetHicon());
    }
}
