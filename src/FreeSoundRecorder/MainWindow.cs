/*
 * The one main window: hosts the editor page, served by LocalServer, in a WebView2 control, and
 * owns the recorder. Closing it disposes the recorder, the device watch and the server.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FreeSoundRecorder;

internal sealed class MainWindow : Form
{
    private readonly LocalServer _server;
    private readonly Recorder _recorder = new();
    private DeviceWatch? _watch;
    private CoreWebView2Environment? _environment;

    public WebView2 Web { get; } = new() { Dock = DockStyle.Fill };

    public MainWindow()
    {
        var brand = BrandSettings.Current;
        Text = brand.Name;
        var icon = Path.Combine(AppContext.BaseDirectory, brand.IconFile ?? "");
        if (brand.IconFile != null && File.Exists(icon)) Icon = new Icon(icon);
        ClientSize = new Size(1200, 760);
        WindowAppearance.Apply(this, Web);
        HandleCreated += (_, _) => WindowAppearance.Apply(this, Web);
        Controls.Add(Web);
        _server = new LocalServer(Path.Combine(AppContext.BaseDirectory, "web"), Path.Combine(AppContext.BaseDirectory, "overlay"))
        {
            OsLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
        };
        Load += async (_, _) => await StartAsync();
        FormClosed += (_, _) =>
        {
            _watch?.Dispose();
            _recorder.Dispose();
            _server.Dispose();
        };
    }

    private async Task StartAsync()
    {
        _environment = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(BrandSettings.Current.DataDirectory, "WebView2"));
        await Web.EnsureCoreWebView2Async(_environment);
        Web.CoreWebView2.Navigate(_server.Origin + "/");
    }
}
