/*
 * Matches a form and its WebView2 background to the saved theme, near-black for dark and
 * near-white otherwise, then sets DWM window attribute 20 to 1 for dark or 0 for light.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.WinForms;
using WinForms = System.Windows.Forms;

namespace FreeSoundRecorder;

internal static class WindowAppearance
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    public static void Apply(WinForms.Form form, WebView2 web)
    {
        var dark = AppearanceSettings.Theme == "dark";
        form.BackColor = dark ? Color.FromArgb(7, 8, 10) : Color.FromArgb(248, 250, 252);
        web.DefaultBackgroundColor = form.BackColor;
        // The attribute needs a native handle; before one exists only the colours change.
        if (!form.IsHandleCreated) return;
        int enabled = dark ? 1 : 0;
        try { DwmSetWindowAttribute(form.Handle, 20, ref enabled, sizeof(int)); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
}
