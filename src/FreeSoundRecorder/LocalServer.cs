/*
 * Runs a loopback HTTP server that serves a web audio editor from one folder and extra overlay
 * files from another, rewriting the editor's pages as they are sent. The constructor binds a port
 * and starts an accept loop, and Serve routes each request to a file, a registered recording, an
 * injected script or a rebranded page. Text passes through Brand, which swaps names and links for
 * the current BrandSettings, and InjectAppearance, which adds brand, theme and language globals.
 * Register hands out tokens that let a page fetch a local file through /take.
 */
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FreeSoundRecorder;

internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly string _web;
    private readonly string _overlay;
    /// <summary>
    /// Maps tokens from Register to file paths; it is locked on every access because requests run
    /// on pool threads.
    /// </summary>
    private readonly Dictionary<string, string> _files = new(StringComparer.Ordinal);
    public string Origin { get; }
    /// <summary>
    /// Serialized into each injected page, so a change shows on the next page load.
    /// </summary>
    public string OsLanguage { get; set; } = "en";

    /// <summary>
    /// Appended to the index page; it retries mute every 50 ms and stops after the 41st tick, about
    /// two seconds, which covers an editor object created after this script runs.
    /// </summary>
    private const string WelcomeScript = "(function (w) {\n\tfunction mute() {\n\t\ttry {\n\t\t\tif (w.PKAudioEditor && w.PKAudioEditor._deps) w.PKAudioEditor._deps.Wlc = function () {};\n\t\t} catch (e) {}\n\t}\n\tmute();\n\ttry { localStorage.setItem('k', '1'); } catch (e) {}\n\tvar n = 0;\n\tvar t = setInterval(function () { mute(); if (++n > 40) clearInterval(t); }, 50);\n})(window);";
    public LocalServer(string web, string overlay)
    {
        _web = web; _overlay = overlay;
        // Tries ports 49720 through 49800 in turn: a taken port makes Start throw, that listener
        // is closed and the next port is tried, and failing on 49800 rethrows out of the
        // constructor.
        var port = 49720;
        while (true)
        {
            var listener = new HttpListener();
            try { listener.Prefixes.Add($"http://127.0.0.1:{port}/"); listener.Start(); _listener = listener; break; }
            catch { listener.Close(); if (++port > 49800) throw; }
        }
        // No trailing slash, so callers append paths such as /take.
        Origin = $"http://127.0.0.1:{port}";
        _ = Task.Run(Loop);
    }
    /// <summary>
    /// Each call makes a fresh 32-hex token, so registering one path twice gives two valid tokens;
    /// entries are never removed.
    /// </summary>
    public string Register(string path)
    { var token = Guid.NewGuid().ToString("N"); lock (_files) _files[token] = path; return token; }
    private async Task Loop()
    {
        while (!_stop.IsCancellationRequested)
        {
            // Dispose closes the listener, which fails the pending wait and ends the loop here.
            HttpListenerContext ctx; try { ctx = await _listener.GetContextAsync(); } catch { break; }
            // Each request runs on the thread pool so a slow response does not hold up the next
            // accept.
            _ = Task.Run(() => Serve(ctx));
        }
    }
    private void Serve(HttpListenerContext ctx)
    {
        try
        {
            var path = ctx.Request.Url?.AbsolutePath ?? "/";
            if (path.StartsWith("/overlay/", StringComparison.Ordinal))
            {
                SendAsset(ctx, _overlay, path["/overlay/".Length..], false);
                return;
            }
            if (path == "/take")
            {
                var token = ctx.Request.QueryString["token"] ?? ""; string? file;
                lock (_files) _files.TryGetValue(token, out file);
                // An unknown or absent token, or a file deleted since Register, gives 404.
                if (file is null || !File.Exists(file)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }
                SendFile(ctx, file, false);
                return;
            }
            if (path.Equals("/welcome.js", StringComparison.OrdinalIgnoreCase))
            {
                SendText(ctx, WelcomeScript, "text/javascript; charset=utf-8");
                return;
            }
            if (path.Equals("/about.html", StringComparison.OrdinalIgnoreCase))
            {
                var settings = BrandSettings.Current;
                var about = File.ReadAllText(Path.Combine(_overlay, "about.html"))
                    .Replace("__FSR_NAME__", WebUtility.HtmlEncode(settings.Name), StringComparison.Ordinal)
                    .Replace("__FSR_WEBSITE__", WebUtility.HtmlEncode(settings.WebsiteUrl), StringComparison.Ordinal)
                    .Replace("__FSR_VERSION__", WebUtility.HtmlEncode(settings.Version), StringComparison.Ordinal);
                SendText(ctx, InjectAppearance(about), "text/html; charset=utf-8");
                return;
            }
            if (path == "/" || path == "/index.html")
            {
                var html = Brand(File.ReadAllText(Path.Combine(_web, "index.html")), false);
                // Overlay tags are added only when the page does not already reference record.js;
                // welcome.js is appended either way.
                if (!html.Contains("record.js", StringComparison.Ordinal))
                {
                    html = html.Replace("</head>", "<script src=\"/overlay/brand.js\"></script><link rel=\"stylesheet\" href=\"/overlay/record.css\"></head>", StringComparison.Ordinal);
                    html = html.Replace("</body>", "<script src=\"/overlay/i18n.js\"></script><script src=\"/overlay/icons.js\"></script><script src=\"/overlay/record.js\"></script></body>", StringComparison.Ordinal);
                }
                html = html.Replace("</body>", "<script src=\"/welcome.js\"></script></body>", StringComparison.Ordinal);
                SendText(ctx, InjectAppearance(html), "text/html; charset=utf-8");
                return;
            }
            // Anything else is looked up under the editor folder with branding on, so its HTML and
            // JS are rewritten too.
            SendAsset(ctx, _web, path.TrimStart('/'), true);
        }
        catch { try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { } }
    }
    private void SendAsset(HttpListenerContext ctx, string root, string relative, bool brand)
    {
        // The trailing separator stops a sibling folder sharing the prefix, such as root web and a
        // file under webx, from passing the check.
        var fullRoot = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        // Percent-escapes are decoded before GetFullPath resolves .. segments, so a request for
        // %2e%2e/x resolves outside fullRoot and gets 404.
        var file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(relative).Replace('/', Path.DirectorySeparatorChar)));
        if (!file.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }
        SendFile(ctx, file, brand);
    }
    private void SendFile(HttpListenerContext ctx, string path, bool brand)
    {
        if (!File.Exists(path)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }
        var e = Path.GetExtension(path).ToLowerInvariant();
        if (brand && (e is ".html" or ".js")) { var text = Brand(File.ReadAllText(path), e == ".js"); if (e == ".html") text = InjectAppearance(text); SendText(ctx, text, e == ".html" ? "text/html; charset=utf-8" : "text/javascript; charset=utf-8"); return; }
        // Unbranded files go out as raw bytes; extensions not listed are sent as
        // application/octet-stream.
        ctx.Response.ContentType = e switch { ".html" => "text/html; charset=utf-8", ".js" => "text/javascript; charset=utf-8", ".css" => "text/css; charset=utf-8", ".wav" => "audio/wav", ".png" => "image/png", ".svg" => "image/svg+xml", ".json" => "application/json", _ => "application/octet-stream" };
        var bytes = File.ReadAllBytes(path); ctx.Response.ContentLength64 = bytes.Length; ctx.Response.OutputStream.Write(bytes); ctx.Response.Close();
    }
    /// <summary>
    /// no-store keeps the browser from reusing a page built with older brand or theme settings.
    /// </summary>
    private static void SendText(HttpListenerContext ctx, string text, string type)
    { var bytes = System.Text.Encoding.UTF8.GetBytes(text); ctx.Response.ContentType = type; ctx.Response.Headers["Cache-Control"] = "no-store"; ctx.Response.ContentLength64 = bytes.Length; ctx.Response.OutputStream.Write(bytes); ctx.Response.Close(); }
    private static string Brand(string text, bool javascript)
    {
        static string Fragment(string value)
        {
            // Serializing and dropping the outer quotes yields the value escaped for a JavaScript
            // string literal, e.g. a"b becomes a\"b.
            var json = JsonSerializer.Serialize(value);
            return json[1..^1];
        }
        var settings = BrandSettings.Current;
        var visibleName = javascript ? Fragment(settings.Name) : WebUtility.HtmlEncode(settings.Name);
        var visibleUrl = javascript ? Fragment(settings.WebsiteUrl) : WebUtility.HtmlEncode(settings.WebsiteUrl);
        var replacements = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["https://audiomass.co/icon.jpg"] = "",
            ["https://audiomass.co/icon-app.png"] = "",
            ["https://repo.example/editor-author/audiomass"] = visibleUrl,
            ["https://audiomass.co/"] = visibleUrl,
            ["https://audiomass.co"] = visibleUrl,
            ["https://www.freesoundrecorder.net/"] = visibleUrl,
            ["@editor-author"] = "",
            ["AudioMass - Audio Editor"] = visibleName,
            ["AudioMass - About"] = visibleName,
            ["AudioMass - Spectrum Analyzer"] = "Spectrum Analyzer",
            ["AudioMass - Frequency Analysis"] = "Frequency Analysis",
            ["AudioMass - Multitrack Mixer"] = "Multitrack Mixer",
            ["Please allow pop-ups for AudioMass!"] = "Please allow pop-ups for " + visibleName + ".",
            ["audiomass-output.mp3"] = "recording.mp3",
            ["audiomass.mp3"] = "recording.mp3",
            ["AudioMass"] = visibleName,
            ["Free Sound Recorder"] = visibleName
        };
        // Keys are joined longest first because regex alternation takes the first alternative that
        // matches at a position, so a URL ending in a slash wins over its shorter prefix and full
        // titles win over the bare name; one pass means replaced text is never rescanned.
        return Regex.Replace(text, string.Join("|", replacements.Keys.OrderByDescending(static k => k.Length).Select(Regex.Escape)), match => replacements[match.Value]);
    }
    private string InjectAppearance(string html)
    {
        var b = BrandSettings.Current;
        var script = "<script>window.__FSR_BRAND=" + JsonSerializer.Serialize(new { name = b.Name, website = b.WebsiteUrl, version = b.Version }) + ";window.__FSR_THEME=" + JsonSerializer.Serialize(AppearanceSettings.Theme) + ";window.__FSR_OS_LANG=" + JsonSerializer.Serialize(OsLanguage) + ";</script>";
        // Matching is case-insensitive; a page without a literal <head> gets no globals, and
        // without </head> no theme files.
        html = html.Replace("<head>", "<head>" + script, StringComparison.OrdinalIgnoreCase);
        return html.Replace("</head>", "<link rel=\"stylesheet\" href=\"/overlay/theme.css\"><script src=\"/overlay/theme.js\"></script></head>", StringComparison.OrdinalIgnoreCase);
    }
    public void Dispose() { _stop.Cancel(); _listener.Close(); }
}
