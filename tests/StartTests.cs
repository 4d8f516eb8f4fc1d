/*
 * Tests startup behaviour through the shared harness. The opened window and its served page must
 * carry the brand name and load each overlay script and stylesheet. Brand values fall back to
 * defaults one field at a time, and the theme choice persists across loads. The local server must
 * answer 404 for unknown take tokens and for encoded path traversal.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace FreeSoundRecorder.Tests;

public class StartTests : Harness
{
    [Fact]
    public async Task WindowShowsTheBrandedEditorWithTheOverlay()
    {
        var window = Open();
        try
        {
            var brand = BrandSettings.Current;
            Assert.Equal(brand.Name, window.Text);
            Assert.Equal(brand.Name, window.Web.CoreWebView2.DocumentTitle);
            var page = await Http.GetStringAsync(window.Web.CoreWebView2.Source);
            foreach (var tag in new[] { "/overlay/brand.js", "/overlay/record.css", "/overlay/i18n.js", "/overlay/icons.js", "/overlay/record.js", "/overlay/theme.css", "/overlay/theme.js", "/welcome.js" })
                Assert.Contains($"\"{tag}\"", page);
            // The name is JSON-encoded first, so a name with quotes or other escaped characters
            // still matches the form injected into the page.
            Assert.Contains("window.__FSR_BRAND={\"name\":" + JsonValue.Create(brand.Name).ToJsonString(), page);
        }
        finally { Close(window); }
    }

    [Fact]
    public void BadBrandValuesFallBackOneByOne()
    {
        // A unique file name keeps repeated or parallel runs from reading each other's ini.
        var ini = Path.Combine(Root, "brand-" + Guid.NewGuid().ToString("N") + ".ini");
        Directory.CreateDirectory(Root);
        // A 101-character Name, ProductId "..", and a .png IconFile are rejected, while "LIGHT" is
        // accepted as "light". Loading a missing file supplies the defaults to compare against.
        File.WriteAllLines(ini, new[] { "[Brand]", "Name=" + new string('x', 101), "Website=http://site.example/a", "ProductId=..", "IconFile=logo.png", "[Appearance]", "DefaultTheme=LIGHT" });
        var loaded = BrandSettings.Load(ini);
        var defaults = BrandSettings.Load(Path.Combine(Root, "missing.ini"));
        Assert.Equal(defaults.Name, loaded.Name);
        Assert.Equal("http://site.example/a", loaded.WebsiteUrl);
        Assert.Equal(defaults.ProductId, loaded.ProductId);
        Assert.Null(loaded.IconFile);
        Assert.Equal("light", loaded.DefaultTheme);

        // Name, ProductId and a .ico icon are kept here, while the ftp URL falls back to the
        // default and theme "blue" yields "dark".
        File.WriteAllLines(ini, new[] { "[Brand]", "Name=Mine", "WebsiteUrl=ftp://site.example/", "ProductId=My_Id-2", "IconFile=my.ico", "[Appearance]", "DefaultTheme=blue" });
        loaded = BrandSettings.Load(ini);
        Assert.Equal(("Mine", defaults.WebsiteUrl, "My_Id-2", "my.ico", "dark"), (loaded.Name, loaded.WebsiteUrl, loaded.ProductId, loaded.IconFile, loaded.DefaultTheme));
    }

    [Fact]
    public void ThemeSurvivesAReloadAndABadFileGivesTheBrandDefault()
    {
        // The theme is saved so the finally block can restore the shared appearance file.
        var start = AppearanceSettings.Theme;
        try
        {
            AppearanceSettings.SetTheme("dark");
            Assert.Equal("dark", AppearanceSettings.Load());
            AppearanceSettings.SetTheme("light");
            Assert.Equal("light", AppearanceSettings.Load());
            // A capitalised "Dark" is not accepted on load, so the brand default is returned
            // instead.
            File.WriteAllText(Path.Combine(BrandSettings.Current.DataDirectory, "appearance.json"), "{\"theme\":\"Dark\"}");
            Assert.Equal(BrandSettings.Current.DefaultTheme, AppearanceSettings.Load());
        }
        finally { AppearanceSettings.SetTheme(start); }
    }

    [Fact]
    public async Task ServerRoutes()
    {
        var web = Path.Combine(Root, "site", "web");
        var overlay = Path.Combine(Root, "site", "overlay");
        Directory.CreateDirectory(web);
        Directory.CreateDirectory(overlay);
        File.WriteAllText(Path.Combine(Root, "site", "secret.txt"), "secret");
        using var server = new LocalServer(web, overlay);

        async Task<HttpStatusCode> Status(string path) => (await Http.GetAsync(server.Origin + path)).StatusCode;
        Assert.Equal(HttpStatusCode.NotFound, await Status("/take?token=" + Guid.NewGuid().ToString("N")));
        // With the slash encoded as %2f, the path would resolve to site/secret.txt, one level
        // above the web root.
        Assert.Equal(HttpStatusCode.NotFound, await Status("/..%2fsecret.txt"));
    }
}
