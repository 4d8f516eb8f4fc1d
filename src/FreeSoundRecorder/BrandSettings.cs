/*
 * Builds the branding record from an INI-style file beside the executable, checking every value
 * and replacing bad or missing ones with built-in defaults. Load flattens the file into
 * section-qualified keys. Each field is then read, checked and normalized on its own, so one bad
 * entry never discards the others. Current is loaded once per process, and DataDirectory, where
 * appearance settings are written, comes from the checked ProductId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace FreeSoundRecorder;

// Reads brand.ini (UTF-8, key=value per [section]) next to the exe. Missing or
// malformed files quietly fall back to the Free Sound Recorder defaults.
internal sealed record BrandSettings(
    string Name,
    string WebsiteUrl,
    string ProductId,
    string? IconFile,
    string DefaultTheme)
{
    /// <summary>
    /// ToString(3) gives major.minor.build. The literal is used only when the assembly has no
    /// version.
    /// </summary>
    public string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "8.1.0";
    public string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductId);

    public static BrandSettings Current { get; } = Load(Path.Combine(AppContext.BaseDirectory, "brand.ini"));

    public static BrandSettings Load(string path)
    {
        // Keys are stored as section.key and match case-insensitively. Entries before any section
        // header become .key, and a repeated key keeps its last value.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A read failure keeps whatever lines were parsed so far, and a missing file yields all
        // defaults.
        try
        {
            var section = "";
            foreach (var raw in File.ReadLines(path, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[' && line[^1] == ']') { section = line[1..^1].Trim(); continue; }
                var split = line.IndexOf('=');
                // Lines without '=' or with nothing before it (split 0) are skipped.
                if (split < 1) continue;
                values[section + "." + line[..split].Trim()] = line[(split + 1)..].Trim();
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        string Read(string key, string fallback) => values.GetValueOrDefault(key, fallback);

        var name = Read("Brand.Name", "Free Sound Recorder");
        if (string.IsNullOrWhiteSpace(name) || name.Length > 100 || name.Any(char.IsControl))
            name = "Free Sound Recorder";

        // WebsiteUrl takes priority over Website. Only absolute http or https URLs without user
        // info are kept, normalized to AbsoluteUri.
        var site = Read("Brand.WebsiteUrl", Read("Brand.Website", "https://www.product-site.example/"));
        if (!Uri.TryCreate(site, UriKind.Absolute, out var siteUri) ||
            (siteUri.Scheme != Uri.UriSchemeHttps && siteUri.Scheme != Uri.UriSchemeHttp) ||
            !string.IsNullOrEmpty(siteUri.UserInfo))
            site = "https://www.product-site.example/";
        else site = siteUri.AbsoluteUri;

        var productId = Read("Brand.ProductId", "FreeSoundRecorder");
        // ProductId becomes a folder name under LocalApplicationData, so it is limited to ASCII
        // letters, digits, '-' and '_', and may not be . or ..
        if (productId.Length is < 1 or > 80 || productId is "." or ".." ||
            productId.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
            productId = "FreeSoundRecorder";

        var iconFile = Read("Brand.IconFile", "");
        // An empty value fails the .ico check and ends up as null, as does any name containing
        // path separators or invalid characters.
        if (iconFile.Length > 120 || iconFile.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            !iconFile.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
            iconFile = "";
        var theme = Read("Appearance.DefaultTheme", "dark").ToLowerInvariant();
        // Any value other than light, in any case, becomes dark.
        if (theme != "light") theme = "dark";
        return new BrandSettings(name, site, productId, string.IsNullOrEmpty(iconFile) ? null : iconFile, theme);
    }
}
