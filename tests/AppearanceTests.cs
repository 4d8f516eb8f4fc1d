/*
 * Drives the main window as its page would. A theme message recolours the window and is saved to
 * appearance.json in the data directory, while an unknown theme is ignored. A window.open request
 * opens the about page in a popup that is sized and kept on screen, and a close request disposes
 * that popup.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FreeSoundRecorder.Tests;

public class AppearanceTests : Harness
{
    [Fact]
    public void ThemeMessageRecoloursTheWindowAndIsKept()
    {
        var window = Open();
        var start = AppearanceSettings.Theme;
        var file = Path.Combine(BrandSettings.Current.DataDirectory, "appearance.json");
        try
        {
            foreach (var theme in new[] { "dark", "light" })
            {
                window.Web.CoreWebView2.Receive("{\"cmd\":\"theme\",\"theme\":\"" + theme + "\"}");
                // These are the window's dark and light background colours.
                Until(() => window.BackColor == (theme == "dark" ? Color.FromArgb(7, 8, 10) : Color.FromArgb(248, 250, 252)));
                Assert.Equal(theme, AppearanceSettings.Theme);
                Assert.Contains(theme, File.ReadAllText(file));
            }
            // Theme names are matched case-sensitively, so "Dark" is rejected and light stays.
            window.Web.CoreWebView2.Receive("{\"cmd\":\"theme\",\"theme\":\"Dark\"}");
            // The theme message gets no reply, and page lines are handled in order on the UI
            // thread, so the status reply proves that the theme line has been handled.
            Ask(window, "status");
            Assert.Equal("light", AppearanceSettings.Theme);
            Assert.Equal(Color.FromArgb(248, 250, 252), window.BackColor);
            Assert.Contains("light", File.ReadAllText(file));
        }
        finally
        {
            // The starting theme is restored so that other tests see the same setting.
            AppearanceSettings.SetTheme(start);
            Close(window);
        }
    }

    [Fact]
    public async Task WindowOpenShowsTheBrandedAboutPageInAPopupThatClosesItself()
    {
        var window = Open();
        try
        {
            var about = new Uri(new Uri(window.Web.CoreWebView2.Source), "/about.html").AbsoluteUri;
            // The line asks for width 500, height 300, left 5000 and top 10. Left 5000 lies off
            // screen, so the popup is pulled back until its right edge meets the working area's
            // right edge: X = work.Right − 500.
            window.Web.CoreWebView2.Receive($"open {about} 500 300 5000 10");
            AppPopup? popup = null;
            // OpenForms is read through Invoke on the UI thread that owns the forms.
            Until(() => (popup = (AppPopup?)window.Invoke(new Func<AppPopup?>(() => Application.OpenForms.OfType<AppPopup>().FirstOrDefault()))) != null);
            Until(() => popup!.Web.CoreWebView2?.DocumentTitle is { Length: > 0 });
            var work = Screen.PrimaryScreen!.WorkingArea;
            Assert.Equal(new Size(500, 300), popup!.ClientSize);
            Assert.Equal(work.Right - 500, popup.Location.X);
            Assert.True(work.Contains(popup.Location));

            var brand = BrandSettings.Current;
            Assert.Equal(brand.Name, popup.Web.CoreWebView2.DocumentTitle);
            var page = await Http.GetStringAsync(about);
            Assert.Contains($"href=\"{brand.WebsiteUrl}\"", page);
            Assert.Contains("Version 8.1.0", page);

            // close goes to the newest view other than the main one, which here is this popup.
            window.Web.CoreWebView2.Receive("close");
            Until(() => popup.IsDisposed);
        }
        finally { Close(window); }
    }
}
