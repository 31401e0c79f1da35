using System.Drawing;

namespace AppGuard.SessionHelper;

internal static class AppGuardIcon
{
    /// <summary>
    /// A plain drawn placeholder: no icon art ships with the helper.
    /// </summary>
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
