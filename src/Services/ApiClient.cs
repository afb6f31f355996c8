/*
 * Wraps one HttpClient that calls a monitoring API's server, metrics, service and update
 * endpoints, sending the API key as an X-API-Key header on every request. Configure must run
 * before the data calls; it sets the base address and key, and Disconnect swaps in a fresh
 * unconfigured client so IsConfigured turns false. The data calls throw HttpRequestException on a
 * failed status, except where a 404 maps to null or an empty list.
 */
using System.Net;
using System.Net.Http.Json;
using WindowsMonitor.Desktop.Models;

namespace WindowsMonitor.Desktop.Services;

public class ApiClient : IDisposable
{
    private HttpClient _httpClient;
    private string _apiKey = string.Empty;

    public ApiClient()
    {
        _httpClient = new HttpClient();
    }

    /// <summary>Drop the configured base URL and credentials without disposing this client.</summary>
    public void Disconnect()
    {
        _httpClient.Dispose();
        _httpClient = new HttpClient();
        _apiKey = string.Empty;
    }

    public void Configure(string baseUrl, string apiKey)
    {
        var uri = new Uri(baseUrl.TrimEnd('/') + "/");
        // An HttpClient's BaseAddress cannot be changed after it has sent a request, so an already
        // configured client is replaced.
        if (_httpClient.BaseAddress != null)
        {
            _httpClient.Dispose();
            _httpClient = new HttpClient();
        }
        _httpClient.BaseAddress = uri;
        _apiKey = apiKey;

        // Removing first keeps exactly one key value on the header.
        _httpClient.DefaultRequestHeaders.Remove("X-API-Key");
        _httpClient.DefaultRequestHeaders.Add("X-API-Key", apiKey);
    }

    public bool IsConfigured => _httpClient.BaseAddress != null && !string.IsNullOrEmpty(_apiKey);

    public async Task<List<ServerInfo>> GetServersAsync()
    {
        var response = await _httpClient.GetAsync("api/servers");
        response.EnsureSuccessStatusCode();
        // A JSON "null" body becomes an empty list rather than null.
        return await response.Content.ReadFromJsonAsync<List<ServerInfo>>() ?? new();
    }

    public async Task<ServerInfo?> GetServerAsync(int serverId)
    {
        var response = await _httpClient.GetAsync($"api/servers/{serverId}");
        // A 404 means the server id is unknown and yields null instead of an exception.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ServerInfo>();
    }

    public async Task<List<MetricsData>> GetMetricsAsync(int serverId, DateTime? from = null, DateTime? to = null, int limit = 100)
    {
        var url = $"api/servers/{serverId}/metrics?limit={limit}";
        // "O" writes round-trip ISO 8601 timestamps, e.g. 2024-01-02T03:04:05.0000000Z.
        if (from.HasValue) url += $"&from={from.Value:O}";
        if (to.HasValue) url += $"&to={to.Value:O}";

        var response = await _httpClient.GetAsync(url);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<MetricsData>>() ?? new();
    }

    public async Task<AggregateData?> GetAggregateAsync(int serverId, DateTime? from = null, DateTime? to = null)
    {
        var url = $"api/servers/{serverId}/metrics/aggregate";
        var queryParams = new List<string>();
        if (from.HasValue) queryParams.Add($"from={from.Value:O}");
        if (to.HasValue) queryParams.Add($"to={to.Value:O}");
        // The "?" is added only when at least one bound was given.
        if (queryParams.Count > 0) url += "?" + string.Join("&", queryParams);

        var response = await _httpClient.GetAsync(url);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<AggregateData>();
    }

    public async Task<List<ServiceStatus>> GetServiceStatusesAsync(int serverId)
    {
        var response = await _httpClient.GetAsync($"api/servers/{serverId}/services");
        // A 404 here yields an empty list rather than an error.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new();
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<ServiceStatus>>() ?? new();
    }

    public async Task<List<WindowsUpdate>> GetWindowsUpdatesAsync(int serverId)
    {
        var response = await _httpClient.GetAsync($"api/servers/{serverId}/updates");
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new();
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<WindowsUpdate>>() ?? new();
    }

    public async Task<bool> TestConnectionAsync()
    {
        // Any exception, including one from an unconfigured client, yields false.
        try
        {
            var response = await _httpClient.GetAsync("api/servers");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        _httpClient.Dispose();
        GC.SuppressFinalize(this);
    }
}
