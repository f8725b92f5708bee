/*
 * Sets a form's icon to the one associated with the running executable, leaving the default icon
 * if extraction fails or throws.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WordDupCheck;

public static class AppIconHelper
{
    /// <summary>窗口使用程序自身的图标；取不到图标时保持默认。</summary>
    public static void Apply(Form form)
    {
        try
        {
            var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (icon != null) form.Icon = icon;
        }
        catch
        {
        }
    }
}
