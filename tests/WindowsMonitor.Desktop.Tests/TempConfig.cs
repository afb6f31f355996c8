/*
 * Redirects XDG_CONFIG_HOME for the lifetime of an instance; Dispose puts back the earlier value,
 * even null, and deletes the folder with everything in it.
 */
namespace WindowsMonitor.Desktop.Tests;

/// <summary>Points the settings file at a fresh folder for one test.</summary>
public sealed class TempConfig : IDisposable
{
    /// <summary>
    /// Read before the constructor changes the variable, since field initializers run first.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public string Folder { get; } = Directory.CreateTempSubdirectory("wm-config-").FullName;

    public TempConfig() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        Directory.Delete(Folder, recursive: true);
    }
}
