/*
 * Keeps the user's light or dark theme in a small JSON file under the brand's data directory, and
 * builds popup windows that host WebView2 pages. SetTheme updates the in-memory value first and
 * then rewrites the file. AppPopup sizes and places itself within the primary work area. InitAsync
 * must finish before a page can ask to close its window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace FreeSoundRecorder;

// Theme option persists in %LocalAppData%\<ProductId>.
internal static partial class AppearanceSettings
{
    private static string SettingsPath => Path.Combine(BrandSettings.Current.DataDirectory, "appearance.json");

    public static string Theme { get; private set; } = Load();

    public static void SetTheme(string theme)
    {
        // Any other value, including null or a differently cased "Dark", is ignored and nothing is
        // written.
        if (theme != "light" && theme != "dark") return;
        // This is set before writing so the choice holds for this session even if saving fails
        // below.
        Theme = theme;
        try
        {
            Directory.CreateDirectory(BrandSettings.Current.DataDirectory);
            // Writing to a temp file and moving it over the old one means a failed write never
            // leaves a half-written settings file.
            var temp = SettingsPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new { theme }));
            File.Move(temp, SettingsPath, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

// Tool-window popup hosting a WebView2 page.
internal sealed class AppPopup : Form
{
    public WebView2 Web { get; } = new() { Dock = DockStyle.Fill };

    public AppPopup(int width, int height, int left, int top)
    {
        Text = BrandSettings.Current.Name;
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        ShowInTaskbar = false;
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        WindowAppearance.Apply(this, Web);
        HandleCreated += (_, _) => WindowAppearance.Apply(this, Web);
        ClientSize = new Size(Math.Clamp(width, 360, 1400), Math.Clamp(height, 160, 900));
        if (left >= 0 && top >= 0)
        {
            StartPosition = FormStartPosition.Manual;
            var work = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
            // Keeps the popup inside the work area. For example, left 1800 with width 400 on a
            // 1920-wide area gives x 1520. Math.Max stops the range from inverting when the popup
            // is wider than the area.
            var x = Math.Clamp(left, work.Left, Math.Max(work.Left, work.Right - ClientSize.Width));
            var y = Math.Clamp(top, work.Top, Math.Max(work.Top, work.Bottom - ClientSize.Height));
            Location = new Point(x, y);
        }
        Controls.Add(Web);
    }

    public async Task InitAsync(CoreWebView2Environment environment)
    {
        await Web.EnsureCoreWebView2Async(environment);
        // BeginInvoke queues Close on the UI thread instead of closing inside the WebView2 event
        // handler.
        Web.CoreWebView2.WindowCloseRequested += (_, _) => BeginInvoke(Close);
    }
}
