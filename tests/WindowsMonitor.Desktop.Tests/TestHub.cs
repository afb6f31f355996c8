using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;
using WindowsMonitor.Hub;

namespace WindowsMonitor.Desktop.Tests;

/// <summary>The hub stand-in, started in the test on 127.0.0.1 with a free port.</summary>
public sealed class TestHub : IAsyncDisposable
{
    private readonly WebApplication _app;

    public static string DataFile => Path.Combine(AppContext.BaseDirectory, "hub-data.json");

    public string Url { get; }

    private TestHub(WebApplication app, string url)
    {
        _app = app;
        Url = url;
    }

    /// <summary>Starts the stand-in on the data file beside it, or on another one.</summary>
    public static async Task<TestHub> StartAsync(string? dataPath = null)
    {
        // Port 0 lets the system pick a free port; the listener is stopped so the hub can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // Same loopback address as the listener that found the port.
        var url = $"http://127.0.0.1:{port}";
        var app = HubServer.Create(dataPath ?? DataFile, url);
        await app.StartAsync();
        return new TestHub(app, url);
    }

    /// <summary>Starts the stand-in on its data with failingPaths: these paths answer 500.</summary>
    public static Task<TestHub> StartFailingAsync(TempConfig config, params string[] paths)
    {
        // A copy in the test's own folder, so the shared data file stays unchanged and the copy
        // goes with TempConfig.
        var data = Path.Combine(config.Folder, "hub-data.json");
        // Inserts the array just before the "offlineAfterMinutes" key, e.g. "failingPaths": ["/a",
        // "/b"], "offlineAfterMinutes"; without that key the data is unchanged.
        File.WriteAllText(data, File.ReadAllText(DataFile).Replace("\"offlineAfterMinutes\"",
            $"\"failingPaths\": [{string.Join(", ", paths.Select(p => $"\"{p}\""))}], \"offlineAfterMinutes\""));
        return StartAsync(data);
    }

    /// <summary>Saves settings with these profiles for this hub; returns a client pointed at it, as the program sets one up.</summary>
    public async Task<MultiCustomerApiClient> ConnectAsync(params CustomerProfile[] profiles)
    {
        await new SettingsService().SaveAsync(new AppSettings { ApiEndpoint = Url, CustomerProfiles = [.. profiles] });
        var api = new MultiCustomerApiClient();
        api.SetBaseUrl(Url);
        return api;
    }

    public async ValueTask DisposeAsync()
    {
        // The server is stopped before it is disposed.
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
