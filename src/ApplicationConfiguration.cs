/*
 * Sets process-wide Windows Forms defaults (visual styles, GDI text rendering, per-monitor DPI
 * scaling) before any window exists.
 */
using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
