using System.Text.Json;

namespace FreeSoundRecorder;

internal static partial class AppearanceSettings
{
    // The saved theme, else the brand's default when the file is missing, unreadable or holds
    // anything but light or dark.
    internal static string Load()
    {
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            if (json.RootElement.TryGetProperty("theme", out var theme) && theme.GetString() is "light" or "dark")
                return theme.GetString()!;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
        catch (InvalidOperationException) { }
        return BrandSettings.Current.DefaultTheme;
    }
}
