/*
 * The one main window: hosts the editor page, served by LocalServer, in a WebView2 control, and
 * owns the recorder. The page's web messages {id, cmd, ...} are Recorder calls, answered with
 * {id, ok, result} or {id, ok: false, error}; a device change posts {event: "devices", result}
 * unasked. {cmd: "theme", theme} switches the theme of this window and its popups, which host the
 * pages that the editor opens with window.open. Closing the window disposes the recorder, the
 * device watch and the server.
 */
using System.Drawing;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FreeSoundRecorder;

internal sealed class MainWindow : Form
{
    private readonly LocalServer _server;
    private readonly Recorder _recorder = new();
    /// <summary>
    /// This is created in StartAsync once the view exists, so a device push always has a
    /// CoreWebView2 to post to, and it is disposed on close.
    /// </summary>
    private DeviceWatch? _watch;
    /// <summary>
    /// This is kept so that each popup is initialised in the same environment and user data folder
    /// as the main view.
    /// </summary>
    private CoreWebView2Environment? _environment;

    public WebView2 Web { get; } = new() { Dock = DockStyle.Fill };

    public MainWindow()
    {
        var brand = BrandSettings.Current;
        Text = brand.Name;
        var icon = Path.Combine(AppContext.BaseDirectory, brand.IconFile ?? "");
        // The icon is set only when the brand names one and that file exists beside the exe.
        if (brand.IconFile != null && File.Exists(icon)) Icon = new Icon(icon);
        ClientSize = new Size(1200, 760);
        WindowAppearance.Apply(this, Web);
        // Apply runs again once the window handle exists, because the constructor runs before
        // there is one.
        HandleCreated += (_, _) => WindowAppearance.Apply(this, Web);
        Controls.Add(Web);
        _server = new LocalServer(Path.Combine(AppContext.BaseDirectory, "web"), Path.Combine(AppContext.BaseDirectory, "overlay"))
        {
            OsLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
        };
        // Setup waits for Load, so the view is initialised on the UI thread with its message loop
        // running.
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
        Web.CoreWebView2.WebMessageReceived += OnWebMessage;
        Web.CoreWebView2.NewWindowRequested += OnNewWindow;
        // Each device change posts the whole current list, not a difference; Post moves the post
        // onto the UI thread.
        _watch = new DeviceWatch(() => Post(new JsonObject { ["event"] = "devices", ["result"] = _recorder.ListDevices() }));
        Web.CoreWebView2.Navigate(_server.Origin + "/");
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonObject? message;
        // Malformed JSON, and JSON that isn't an object such as an array or a string, are dropped
        // without a reply.
        try { message = JsonNode.Parse(e.WebMessageAsJson) as JsonObject; }
        catch (System.Text.Json.JsonException) { return; }
        if (message == null) return;
        // A theme message is handled at once on the UI thread and gets no reply even if it carries
        // an id; an absent theme is passed as "".
        if ((string?)message["cmd"] == "theme")
        {
            AppearanceSettings.SetTheme((string?)message["theme"] ?? "");
            WindowAppearance.Apply(this, Web);
            // OpenForms is copied with ToList before the loop.
            foreach (var popup in Application.OpenForms.OfType<AppPopup>().ToList()) WindowAppearance.Apply(popup, popup.Web);
            return;
        }
        // The id is cloned because a JsonNode can have only one parent and this one already
        // belongs to message; an absent id gives a null id in the reply.
        var id = message["id"]?.DeepClone();
        // Off the UI thread, because Stop can wait seconds for the devices.
        _ = Task.Run(() =>
        {
            JsonObject reply;
            try
            {
                var result = Call(message);
                reply = new JsonObject { ["id"] = id, ["ok"] = true, ["result"] = result };
            }
            catch (Exception ex) { reply = new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = ex.Message }; }
            Post(reply);
        });
    }

    private async void OnNewWindow(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Handled stops WebView2 from opening a window of its own; the popup is built here
        // instead.
        e.Handled = true;
        var features = e.WindowFeatures;
        // Without features the popup is 800 by 600, and -1 is passed for each coordinate when no
        // position is given.
        var popup = new AppPopup(
            features.HasSize ? (int)features.Width : 800, features.HasSize ? (int)features.Height : 600,
            features.HasPosition ? (int)features.Left : -1, features.HasPosition ? (int)features.Top : -1);
        popup.Show(this);
        await popup.InitAsync(_environment!);
        // Popup pages share this handler, so they can call the recorder and switch the theme as
        // the editor does.
        popup.Web.CoreWebView2.WebMessageReceived += OnWebMessage;
        popup.Web.CoreWebView2.Navigate(e.Uri);
    }

    /// <summary>
    /// This runs on a pool thread. An absent or unknown cmd throws "Unknown command."; absent
    /// arguments default to no devices, warmup and listen off, and gain 1.
    /// </summary>
    private JsonNode Call(JsonObject message)
    {
        switch ((string?)message["cmd"])
        {
            case "devices": return _recorder.ListDevices();
            case "start": return _recorder.Start(message["devices"] as JsonArray ?? new JsonArray(), (bool?)message["warmup"] ?? false, (bool?)message["listen"] ?? false);
            case "commit": return _recorder.Commit();
            // Pause returns nothing itself, so the reply is the status after the call.
            case "pause": _recorder.Pause(); return _recorder.Status();
            case "gain": return _recorder.SetGain((string?)message["device"] ?? "", (double?)message["gain"] ?? 1);
            case "listen": return _recorder.SetListen((bool?)message["on"] ?? false);
            case "status": return _recorder.Status();
            // Register turns each take's file path into the token that the page fetches from
            // /take?token=.
            case "stop": return _recorder.Stop(_server.Register);
            case "cancel": return _recorder.Cancel();
            default: throw new InvalidOperationException("Unknown command.");
        }
    }

    /// <summary>
    /// BeginInvoke lets pool tasks and the device watch post from any thread without waiting on the
    /// UI thread.
    /// </summary>
    private void Post(JsonObject message) =>
        BeginInvoke(new Action(() => Web.CoreWebView2.PostWebMessageAsJson(message.ToJsonString())));
}
