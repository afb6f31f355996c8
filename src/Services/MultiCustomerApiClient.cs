using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using WindowsMonitor.Desktop.Models;

namespace WindowsMonitor.Desktop.Services;

/// <summary>
/// The hub's answer to a sign-in: the device token, its expiry and the signed-in user.
/// </summary>
public class SignInResult
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;

    /// <summary>Expiry the hub stamped on the token; null when it sent none.</summary>
    [JsonPropertyName("expiresAt")]
    public DateTime? ExpiresAt { get; set; }

    [JsonPropertyName("user")]
    public HubUser User { get; set; } = new();
}

public class HubUser
{
    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("isAdmin")]
    public bool IsAdmin { get; set; }

    [JsonPropertyName("customers")]
    public List<HubCustomer> Customers { get; set; } = new();
}

public class HubCustomer
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// When Success is true, Data holds the result. Otherwise ErrorMessage and ErrorType say why it
/// failed.
/// </summary>
public class ProfileApiResult<T>
{
    public bool Success { get; set; }

    public T? Data { get; set; }

    public string? ErrorMessage { get; set; }

    public ProfileApiErrorType ErrorType { get; set; }

    public string ProfileId { get; set; } = string.Empty;

    public string ProfileName { get; set; } = string.Empty;
}

public class MultiCustomerApiClient : IDisposable
{
    private readonly HttpClient _httpClient;
    private string _baseUrl = string.Empty;

    /// <summary>
    /// Credentials the hub has 401'd, keyed by the exact credential sent (the key, or the
    /// device's own token - one credential drives every request). Parallel fetches can have a
    /// key in flight when one of them gets rejected, and every one of those then returns
    /// "API key invalid" too - without this each of them is sent and fails again.
    /// Cleared when the base URL changes or the credential is re-tested.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _rejectedKeys = new();

    public MultiCustomerApiClient()
    {
        // One HttpClient serves the client's whole lifetime. Its default timeout applies, and a
        // timeout surfaces as TaskCanceledException.
        _httpClient = new();
    }

    public void SetBaseUrl(string baseUrl)
    {
        // Trailing slashes are trimmed so "{base}/{path}" joins with a single slash. A new base
        // URL clears the rejected credentials, because a hub that rejected a key says nothing
        // about another hub.
        var next = baseUrl.TrimEnd('/');
        if (next != _baseUrl) _rejectedKeys.Clear();
        _baseUrl = next;
    }

    public string BaseUrl => _baseUrl;

    /// <summary>
    /// An empty base URL means unconfigured. AlertService skips its whole pass on that.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(_baseUrl);

    public async Task<(bool success, string message)> TestConnectionAsync(string apiKey)
    {
        // Un-pausing the credential makes the test actually reach the hub. If the hub answers 401
        // again, SendAsync records the credential again.
        _rejectedKeys.TryRemove(apiKey, out _);

        try
        {
            // Reading the server list doubles as the connection test. Only a success status counts
            // as connected.
            using var response = await SendAsync(HttpMethod.Get, "api/servers", apiKey);
            await EnsureSuccessAsync(response);
            return (true, "Connection successful!");
        }
        catch (HttpRequestException ex)
        {
            return (false, ex.Message);
        }
        catch (TaskCanceledException)
        {
            return (false, "Request timed out");
        }
    }

    public async Task<List<ServerInfo>> GetServersAsync(string apiKey)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/servers", apiKey);
        await EnsureSuccessAsync(response);
        // A JSON null body becomes an empty list rather than null.
        return await response.Content.ReadFromJsonAsync<List<ServerInfo>>() ?? new();
    }

    /// <summary>
    /// One profile's API failing, a 401 especially, must not blank out the servers the other
    /// profiles are serving - so each profile is asked independently and a miss comes back
    /// recorded, not thrown.
    /// </summary>
    public async Task<Dictionary<string, ProfileApiResult<List<ServerInfo>>>> GetServersFromAllProfilesAsync(
        IEnumerable<CustomerProfile> profiles)
    {
        var results = new Dictionary<string, ProfileApiResult<List<ServerInfo>>>();
        var enabledProfiles = profiles.Where(p => p.IsEnabled).ToList();

        // Catch order matters. Unauthorized must be filtered out before the general
        // HttpRequestException clause. Empty and already-rejected credentials are also thrown as
        // Unauthorized, so they land in AuthenticationFailed.
        async Task<ProfileApiResult<List<ServerInfo>>> FetchForProfile(CustomerProfile profile)
        {
            try
            {
                var servers = await GetServersAsync(profile.Credential);
                return new ProfileApiResult<List<ServerInfo>>
                {
                    ProfileId = profile.Id,
                    ProfileName = profile.Name,
                    Success = true,
                    Data = servers
                };
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new ProfileApiResult<List<ServerInfo>>
                {
                    ProfileId = profile.Id,
                    ProfileName = profile.Name,
                    Success = false,
                    ErrorMessage = ex.Message,
                    ErrorType = ProfileApiErrorType.AuthenticationFailed
                };
            }
            catch (TaskCanceledException)
            {
                return new ProfileApiResult<List<ServerInfo>>
                {
                    ProfileId = profile.Id,
                    ProfileName = profile.Name,
                    Success = false,
                    ErrorMessage = "Request timed out",
                    ErrorType = ProfileApiErrorType.Timeout
                };
            }
            catch (HttpRequestException ex)
            {
                return new ProfileApiResult<List<ServerInfo>>
                {
                    ProfileId = profile.Id,
                    ProfileName = profile.Name,
                    Success = false,
                    ErrorMessage = ex.Message,
                    ErrorType = ProfileApiErrorType.ConnectionFailed
                };
            }
            catch (Exception ex)
            {
                return new ProfileApiResult<List<ServerInfo>>
                {
                    ProfileId = profile.Id,
                    ProfileName = profile.Name,
                    Success = false,
                    ErrorMessage = ex.Message,
                    ErrorType = ProfileApiErrorType.Unknown
                };
            }
        }

        // Every enabled profile is fetched concurrently. Results are keyed by profile Id, so a
        // duplicated Id keeps only the last result.
        var tasks = enabledProfiles.Select(FetchForProfile);
        var allResults = await Task.WhenAll(tasks);

        foreach (var result in allResults)
        {
            results[result.ProfileId] = result;
        }

        return results;
    }

    public async Task<ServerInfo?> GetServerAsync(string apiKey, int serverId)
    {
        using var response = await SendAsync(HttpMethod.Get, $"api/servers/{serverId}", apiKey);

        // A missing server comes back as null instead of an error.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;

        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ServerInfo>();
    }

    public async Task<List<MetricsData>> GetMetricsAsync(string apiKey, int serverId,
        DateTime? from = null, DateTime? to = null, int limit = 100)
    {
        // limit is always in the query, so from and to can always be appended with "&". They use
        // the round-trip "O" format.
        var url = $"api/servers/{serverId}/metrics?limit={limit}";
        if (from.HasValue) url += $"&from={from.Value:O}";
        if (to.HasValue) url += $"&to={to.Value:O}";

        using var response = await SendAsync(HttpMethod.Get, url, apiKey);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<MetricsData>>() ?? new();
    }

    public async Task<AggregateData?> GetAggregateAsync(string apiKey, int serverId,
        DateTime? from = null, DateTime? to = null)
    {
        var url = $"api/servers/{serverId}/metrics/aggregate";
        var queryParams = new List<string>();
        if (from.HasValue) queryParams.Add($"from={from.Value:O}");
        if (to.HasValue) queryParams.Add($"to={to.Value:O}");
        // "?" is added only when at least one of from and to is given.
        if (queryParams.Count > 0) url += "?" + string.Join("&", queryParams);

        using var response = await SendAsync(HttpMethod.Get, url, apiKey);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<AggregateData>();
    }

    public async Task<List<ServiceStatus>> GetServiceStatusesAsync(string apiKey, int serverId)
    {
        using var response = await SendAsync(HttpMethod.Get, $"api/servers/{serverId}/services", apiKey);

        if (response.StatusCode == HttpStatusCode.NotFound) return new();

        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<ServiceStatus>>() ?? new();
    }

    public async Task<List<WindowsUpdate>> GetWindowsUpdatesAsync(string apiKey, int serverId)
    {
        using var response = await SendAsync(HttpMethod.Get, $"api/servers/{serverId}/updates", apiKey);

        if (response.StatusCode == HttpStatusCode.NotFound) return new();

        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<WindowsUpdate>>() ?? new();
    }

    public async Task<ProcessSnapshot> GetProcessesAsync(string apiKey, int serverId)
    {
        var snapshot = await GetOrDefaultAsync<ProcessSnapshot>(apiKey, $"api/servers/{serverId}/processes");
        return snapshot ?? new ProcessSnapshot();
    }

    public async Task<List<EventLogEntry>> GetEventLogAsync(string apiKey, int serverId, int limit = 20)
    {
        var events = await GetOrDefaultAsync<List<EventLogEntry>>(apiKey, $"api/servers/{serverId}/events?limit={limit}");
        return events ?? new();
    }

    public async Task<List<CertificateInfo>> GetCertificatesAsync(string apiKey, int serverId)
    {
        var certs = await GetOrDefaultAsync<List<CertificateInfo>>(apiKey, $"api/servers/{serverId}/certificates");
        return certs ?? new();
    }

    public async Task<List<CheckInfo>> GetChecksAsync(string apiKey, int serverId)
    {
        var checks = await GetOrDefaultAsync<List<CheckInfo>>(apiKey, $"api/servers/{serverId}/checks");
        return checks ?? new();
    }

    public async Task<List<DiskForecastInfo>> GetDiskForecastAsync(string apiKey, int serverId)
    {
        var forecast = await GetOrDefaultAsync<List<DiskForecastInfo>>(apiKey, $"api/servers/{serverId}/disk-forecast");
        return forecast ?? new();
    }

    /// <summary>Uptime for the given range.</summary>
    public Task<UptimeReport?> GetUptimeAsync(string apiKey, string range)
        => GetOrDefaultAsync<UptimeReport>(apiKey, $"api/uptime?range={Uri.EscapeDataString(range)}");

    /// <summary>
    /// A check's recorded results from <paramref name="from"/> on, up to 10000 of them.
    /// </summary>
    public async Task<List<EndpointResult>> GetEndpointHistoryAsync(string apiKey, int endpointId, DateTime from)
    {
        var history = await GetOrDefaultAsync<List<EndpointResult>>(apiKey,
            $"api/endpoints/{endpointId}/history?from={Uri.EscapeDataString(from.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture))}&limit=10000");
        return history ?? new();
    }

    /// <summary>The sites and their current status.</summary>
    public async Task<List<SiteStatus>> GetSitesAsync(string apiKey)
    {
        var sites = await GetOrDefaultAsync<List<SiteStatus>>(apiKey, "api/sites");
        return sites ?? new();
    }

    /// <summary>A site's recorded results from <paramref name="from"/> on.</summary>
    public async Task<List<EndpointResult>> GetSiteHistoryAsync(string apiKey, int siteId, DateTime from)
    {
        var history = await GetOrDefaultAsync<List<EndpointResult>>(apiKey,
            $"api/sites/{siteId}/history?from={Uri.EscapeDataString(from.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture))}&limit=10000");
        return history ?? new();
    }

    /// <summary>Site availability for the given range.</summary>
    public Task<SiteUptimeReport?> GetSiteUptimeAsync(string apiKey, string range)
        => GetOrDefaultAsync<SiteUptimeReport>(apiKey, $"api/sites/uptime?range={Uri.EscapeDataString(range)}");

    public Task<List<EndpointStatus>?> GetEndpointsAsync(string apiKey)
        => GetOrDefaultAsync<List<EndpointStatus>>(apiKey, "api/endpoints");

    /// <summary>
    /// A 404 means the hub has no data for this - not an error, so it comes back as the default.
    /// </summary>
    private async Task<T?> GetOrDefaultAsync<T>(string apiKey, string path)
    {
        using var response = await SendAsync(HttpMethod.Get, path, apiKey);
        // For the reference types used here, default is null. Each public caller turns that into
        // an empty object or list, except the uptime reports and GetEndpointsAsync, which pass
        // null on.
        if (response.StatusCode == HttpStatusCode.NotFound) return default;
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<T>();
    }

    /// <summary>The alerts, filtered by <paramref name="status"/> when one is given.</summary>
    public async Task<List<AlertEvent>> GetAlertsAsync(string apiKey, string? status = null)
    {
        var url = status == null ? "api/alerts" : "api/alerts?status=" + Uri.EscapeDataString(status);
        using var response = await SendAsync(HttpMethod.Get, url, apiKey);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<AlertEvent>>() ?? new();
    }

    /// <summary>
    /// The alert rules the hub returns for this credential.
    /// </summary>
    public async Task<List<ServerAlertRule>> GetAlertRulesAsync(string apiKey)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/alert-rules", apiKey);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<ServerAlertRule>>() ?? new();
    }

    /// <summary>Acknowledge one event, with an optional note and who acknowledged it.</summary>
    public async Task AcknowledgeAlertAsync(string apiKey, long alertId, string? note, string? by)
    {
        using var response = await SendAsync(HttpMethod.Post, $"api/alerts/{alertId}/ack", apiKey,
            JsonContent.Create(new { note, by }));
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// Exchanges an existing user's username + password for a device token. Anonymous
    /// (no Authorization header) - the typed credentials ARE the sign-in. A 401 comes back as a
    /// normal HttpRequestException with its StatusCode set, which the login view reads as a
    /// wrong username/password rather than a dropped connection.
    /// </summary>
    public async Task<SignInResult> SignInAsync(string username, string password, string deviceName)
    {
        // This goes straight to the HttpClient rather than through SendAsync. It therefore sends
        // no Authorization header and skips the rejected-credential check.
        using var response = await _httpClient.PostAsync($"{_baseUrl}/api/auth/token",
                JsonContent.Create(new { username, password, deviceName }));
        await EnsureSuccessAsync(response);
        // A success status with a JSON null body is turned into an error, so callers never see a
        // null sign-in.
        return await response.Content.ReadFromJsonAsync<SignInResult>()
            ?? throw new HttpRequestException("The hub did not return a sign-in");
    }

    /// <summary>
    /// Revokes this device's own token server-side - only done for a real token, not an API key.
    /// Best-effort: signing out locally must work whether the hub itself answers or not.
    /// </summary>
    public async Task SignOutAsync(string credential)
    {
        // Un-pausing first lets the DELETE go out even for a token the hub already rejected. The
        // removal after the call drops the entry that a 401 answer would record again.
        _rejectedKeys.TryRemove(credential, out _);

        // API keys are never revoked here. Only the local sign-out applies to them.
        if (!ApiCredential.IsToken(credential)) return;

        try
        {
            // The answer is disposed unread. A non-success status other than 401 is ignored, and a
            // 401 arrives as an HttpRequestException caught below.
            using var response = await SendAsync(HttpMethod.Delete, "api/auth/token", credential);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // The hub being unreachable must not stop the local sign-out.
        }

        _rejectedKeys.TryRemove(credential, out _);
    }

    /// <summary>One request, built and disposed here rather than by each caller - so a failed send can't leak it.</summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string path, string apiKey, HttpContent? content = null)
    {
        // Thrown with status Unauthorized so callers treat it like a rejected credential. It is
        // not recorded in _rejectedKeys.
        if (string.IsNullOrEmpty(apiKey))
        {
            // The profile has nothing to authenticate as; saying so here is clearer than the hub's own "API key invalid".
            throw new HttpRequestException(
                "No API key or sign-in for this profile: set it in Settings",
                null, HttpStatusCode.Unauthorized);
        }

        // The stored message is rethrown word for word, so a paused credential reports the same
        // reason as the request that paused it.
        if (_rejectedKeys.TryGetValue(apiKey, out var rejected))
        {
            // A credential the hub already rejected is not sent again; report the same
            // failure without a request happening.
            throw new HttpRequestException(rejected, null, HttpStatusCode.Unauthorized);
        }

        // The request, and with it any content passed in, is disposed when this method returns.
        // The response is not, so the caller must dispose it.
        using var request = new HttpRequestMessage(method, $"{_baseUrl}/{path}") { Content = content };
        var (headerName, headerValue) = ApiCredential.Header(apiKey);
        // TryAddWithoutValidation puts the value in as given, without header parsing that could
        // reject it.
        request.Headers.TryAddWithoutValidation(headerName, headerValue);

        var response = await _httpClient.SendAsync(request);

        // Only 401 pauses a credential. 403, 404 and other statuses go back to the caller
        // unchanged.
        if (response.StatusCode != HttpStatusCode.Unauthorized) return response;

        using (response)
        {
            rejected = await ErrorMessageAsync(response)
                + (ApiCredential.IsToken(apiKey)
                    ? ". Sign in again in Settings."
                    : ". Paused for this key until it is changed or tested in Settings.");
            // Parallel requests may each store a message here. The last write wins, and later
            // calls rethrow that one.
            _rejectedKeys[apiKey] = rejected;
            throw new HttpRequestException(rejected, null, HttpStatusCode.Unauthorized);
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(await ErrorMessageAsync(response), null, response.StatusCode);
    }

    /// <summary>
    /// The hub's own message ("error": "API key invalid") when there is one - it says why the
    /// request failed, which the bare status line alone does not.
    /// </summary>
    private static async Task<string> ErrorMessageAsync(HttpResponseMessage response)
    {
        // For example, "401 Unauthorized". TrimEnd drops the trailing space when there is no
        // reason phrase, leaving "401".
        var status = $"{(int)response.StatusCode} {response.ReasonPhrase}".TrimEnd();
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Only a non-blank string "error" property is used, e.g. "API key invalid (401
            // Unauthorized)". Arrays, numbers and empty strings fall through to the status line.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(error.GetString()))
            {
                return $"{error.GetString()} ({status})";
            }
        }
        catch (JsonException)
        {
            // Not JSON - the status line is all there is to say.
        }

        // An empty body ends up here too, since parsing an empty string throws JsonException.
        return "The hub answered " + status;
    }

    public void Dispose()
    {
        _httpClient.Dispose();
        GC.SuppressFinalize(this);
    }
}
