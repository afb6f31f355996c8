using System.Text.Json;
using WindowsMonitor.Desktop.Models;

namespace WindowsMonitor.Desktop.Services;

/// <summary>
/// Everything the app remembers between runs.
/// </summary>
public class AppSettings
{
    public string ApiEndpoint { get; set; } = "https://localhost:5001";
    public int RefreshIntervalSeconds { get; set; } = 10;
    public string? Theme { get; set; } = "Dark";
    public bool MinimizeToTray { get; set; } = true;
    public bool EnableDesktopNotifications { get; set; } = true;

    /// <summary>Legacy single API key, from before customer profiles.</summary>
    public string ApiKey { get; set; } = string.Empty;

    public List<CustomerProfile> CustomerProfiles { get; set; } = new();
    public int? SelectedServerId { get; set; }
}

/// <summary>
/// Reads and writes the settings file (ApplicationData/WindowsMonitor/settings.json).
/// </summary>
public class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowsMonitor", "settings.json");

    /// <summary>A fresh copy of the saved settings, or the defaults when none are saved.</summary>
    public async Task<AppSettings> LoadAsync()
    {
        if (!File.Exists(SettingsPath))
            return new AppSettings();

        using var stream = File.OpenRead(SettingsPath);
        return await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions).ConfigureAwait(false) ?? new AppSettings();
    }

    /// <summary>Writes a new file and moves it over the old one, so a load that is reading it meanwhile doesn't stop the save.</summary>
    public async Task SaveAsync(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var staged = $"{SettingsPath}.{Guid.NewGuid():N}.tmp";
        using (var stream = File.Create(staged))
        {
            await JsonSerializer.SerializeAsync(stream, settings, JsonOptions).ConfigureAwait(false);
        }
        File.Move(staged, SettingsPath, overwrite: true);
    }
}
