/*
 * Gathers servers and sites from every enabled customer profile, builds one summary per server
 * from its latest metrics and firing alerts, and publishes the results to the dashboard's bound
 * collections. InitializeAsync runs a first refresh and then starts a timer that repeats
 * RefreshAllServersAsync, and a lock-guarded flag stops refreshes from overlapping. Each refresh
 * fetches sites and servers concurrently. On the UI thread it then replaces the master summary
 * list, syncs the tag options, reapplies the tag filter, and publishes profile errors and down
 * sites. Navigation is handed back to the host through two callback properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;

namespace WindowsMonitor.Desktop.ViewModels;

public partial class OverviewDashboardViewModel : ViewModelBase
{
    private readonly MultiCustomerApiClient _apiClient;
    private readonly AlertService _alertService;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Guards the check-and-set of _isRefreshing, because timer callbacks run on pool threads while
    /// the refresh command runs from the UI.
    /// </summary>
    private readonly object _refreshLock = new();
    private Timer? _refreshTimer;
    private bool _isRefreshing;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    public ObservableCollection<ServerMetricsSummary> ServerSummaries { get; } = new();

    /// <summary>
    /// The seeded AllTags entry stays at index 0, because a refresh skips the first entry when
    /// removing stale tags.
    /// </summary>
    public ObservableCollection<string> AvailableTags { get; } = new() { AllTags };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSites), nameof(SitesText))]
    private int _siteCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSites), nameof(HasSitesDown), nameof(SitesText))]
    private int _sitesDownCount;

    public ObservableCollection<SiteStatus> DownSites { get; } = new();
    public ObservableCollection<ProfileError> ProfileErrors { get; } = new();

    public const string AllTags = "All tags";
    [ObservableProperty]
    private string _selectedTag = AllTags;

    /// <summary>
    /// Unfiltered, sorted master list of summaries; ServerSummaries is rebuilt from it each time
    /// the filter is applied.
    /// </summary>
    private List<ServerMetricsSummary> _allSummaries = new();

    /// <summary>
    /// Computed rather than stored, so the refresh raises its change notice by hand after editing
    /// AvailableTags.
    /// </summary>
    public bool HasTagFilter => AvailableTags.Count > 1;

    partial void OnSelectedTagChanged(string value) => ApplyTagFilter();

    private void ApplyTagFilter()
    {
        ServerSummaries.Clear();
        // A null or AllTags selection shows every server; any other value keeps only servers whose
        // Tags contain that exact string.
        var filtered = _allSummaries.Where(s => SelectedTag is null or AllTags || s.Server.Tags.Contains(SelectedTag));
        foreach (var summary in filtered)
        {
            ServerSummaries.Add(summary);
        }
    }

    public bool HasSites => SiteCount > 0 || SitesDownCount > 0;
    public bool HasSitesDown => SitesDownCount > 0;
    /// <summary>
    /// For example, 5 enabled sites with 2 down gives "5 sites checked · 2 down", and 1 with none
    /// down gives "1 site checked · all up".
    /// </summary>
    public string SitesText => $"{SiteCount} {(SiteCount == 1 ? "site" : "sites")} checked · {(SitesDownCount == 0 ? "all up" : $"{SitesDownCount} down")}";

    public Action? OnNavigateToSites { get; set; }
    public Action<CustomerServerInfo>? OnNavigateToServer { get; set; }

    public OverviewDashboardViewModel(MultiCustomerApiClient apiClient, AlertService alertService, SettingsService settingsService)
    {
        _apiClient = apiClient;
        _alertService = alertService;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Returns without starting the timer when the client isn't configured or no profile is
    /// enabled, so auto-refresh begins only after a call that gets past both checks.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (!_apiClient.IsConfigured)
            return;

        var settings = await _settingsService.LoadAsync();
        var enabledProfiles = settings.CustomerProfiles.Where(p => p.IsEnabled).ToList();

        if (enabledProfiles.Count == 0)
            return;

        await RefreshAllServersAsync();

        StartAutoRefresh(settings.RefreshIntervalSeconds);
    }

    private void StartAutoRefresh(int intervalSeconds)
    {
        // Disposing any earlier timer keeps repeated calls from stacking timers; the first tick
        // comes one interval later because a refresh has just run.
        _refreshTimer?.Dispose();
        _refreshTimer = new Timer(async _ => await RefreshAllServersAsync(), null,
            TimeSpan.FromSeconds(intervalSeconds), TimeSpan.FromSeconds(intervalSeconds));
    }

    public void StopAutoRefresh()
    {
        _refreshTimer?.Dispose();
        _refreshTimer = null;
    }

    [RelayCommand]
    private async Task RefreshAllServersAsync()
    {
        if (!_apiClient.IsConfigured)
            return;

        // If a refresh is already running, this call returns at once instead of queuing.
        lock (_refreshLock)
        {
            if (_isRefreshing)
                return;
            _isRefreshing = true;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The spinner shows only when nothing is on screen yet; later refreshes keep the old
            // list visible while loading.
            IsLoading = ServerSummaries.Count == 0;
            ErrorMessage = null;
            ProfileErrors.Clear();
        });

        try
        {
            var settings = await _settingsService.LoadAsync();
            var profiles = settings.CustomerProfiles.Where(p => p.IsEnabled).ToList();

            if (profiles.Count == 0)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ServerSummaries.Clear();
                    ClearSites();
                    IsLoading = false;
                });
                return;
            }

            var errors = new List<ProfileError>();
            // Sites are started before servers are awaited so both fetches overlap. The errors
            // list is shared, and sitesTask is awaited before the loop below edits it.
            var sitesTask = LoadSitesAsync(profiles, errors);
            var serverResults = await _apiClient.GetServersFromAllProfilesAsync(profiles);

            var sites = await sitesTask;

            var summaries = new List<ServerMetricsSummary>();

            foreach (var profile in profiles)
            {
                // A profile absent from the results gets neither summaries nor an error entry.
                if (!serverResults.TryGetValue(profile.Id, out var result))
                    continue;

                if (!result.Success)
                {
                    errors.RemoveAll(e => e.ProfileId == profile.Id); // this error covers its sites too
                    errors.Add(new ProfileError
                    {
                        ProfileId = profile.Id,
                        ProfileName = profile.Name,
                        Message = result.ErrorMessage ?? "Unknown error",
                    });
                    continue;
                }

                var servers = result.Data ?? new List<ServerInfo>();

                foreach (var server in servers)
                {
                    // Summaries are built one at a time, and each awaits its own metrics request,
                    // so refresh time grows with the number of servers.
                    var summary = await CreateServerSummaryAsync(server, profile);
                    summaries.Add(summary);
                }
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Re-seed the master list and the dropdown's tag options, preserving
                // the currently selected tag when it still exists after the refresh.
                _allSummaries = summaries
                    .OrderBy(s => s.CustomerName)
                    .ThenBy(s => s.Server.MachineName)
                    .ToList();

                var allTags = _allSummaries
                    .SelectMany(s => s.Server.Tags)
                    .Distinct()
                    .Order()
                    .ToList();

                // Captured before the tag list is edited so the selection can be restored
                // afterwards.
                var previousTag = SelectedTag;
                // ToList snapshots the stale tags so removing them doesn't change the collection
                // being enumerated.
                foreach (var stale in AvailableTags.Skip(1).Except(allTags).ToList())
                    AvailableTags.Remove(stale);
                // New tags are appended rather than inserted in order, so existing [All, b] plus
                // new tags [a, b] becomes [All, b, a].
                foreach (var tag in allTags.Except(AvailableTags))
                    AvailableTags.Add(tag);
                // A selected tag that no longer exists falls back to AllTags. Setting an unchanged
                // value raises no change callback, which is why ApplyTagFilter is called
                // explicitly below.
                SelectedTag = AvailableTags.Contains(previousTag) ? previousTag : AllTags;
                OnPropertyChanged(nameof(HasTagFilter));

                ApplyTagFilter();

                ProfileErrors.Clear();
                foreach (var err in errors)
                {
                    ProfileErrors.Add(err);
                }

                ApplySites(sites);
            });
        }
        catch (Exception ex)
        {
            // On failure, the previous summaries, tags and sites stay on screen, with only the
            // message added.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ErrorMessage = $"Failed to refresh: {ex.Message}";
            });
        }
        finally
        {
            // Runs on every path past the lock, including the no-profile early return, so the next
            // tick can refresh again.
            _isRefreshing = false;
            await Dispatcher.UIThread.InvokeAsync(() => IsLoading = false);
        }
    }

    private async Task<List<SiteStatus>> LoadSitesAsync(List<CustomerProfile> profiles, List<ProfileError> errors)
    {
        // All profiles are queried concurrently. A failing profile becomes a "Sites:" error with
        // an empty list, so the other profiles still count. The lock is needed because the lambdas
        // may finish on different threads.
        var perProfile = await Task.WhenAll(profiles.Select(async profile =>
        {
            try
            {
                var sites = await _apiClient.GetSitesAsync(profile.Credential);
                foreach (var site in sites)
                {
                    site.CustomerProfileId = profile.Id;
                    site.CustomerDisplayName = profile.CustomerNameFor(site.CustomerName);
                }
                return sites;
            }
            catch (Exception ex)
            {
                lock (errors) errors.Add(new ProfileError { ProfileId = profile.Id, ProfileName = profile.Name, Message = "Sites: " + ex.Message });
                return new List<SiteStatus>();
            }
        }));
        return perProfile.SelectMany(s => s).ToList();
    }

    private void ApplySites(List<SiteStatus> sites)
    {
        // SiteCount counts only enabled sites, while the down count and the DownSites list take
        // every site flagged IsDown.
        SiteCount = sites.Count(s => s.IsEnabled);
        SitesDownCount = sites.Count(s => s.IsDown);
        DownSites.Clear();
        foreach (var s in sites.Where(s => s.IsDown).OrderBy(s => s.CustomerDisplayName).ThenBy(s => s.Name))
            DownSites.Add(s);
    }

    public void ClearSites()
    {
        ApplySites(new List<SiteStatus>());
    }

    [RelayCommand]
    private void NavigateToSites()
    {
        OnNavigateToSites?.Invoke();
    }

    /// <summary>
    /// A summary starts as Unknown with no data. If the metrics call fails or returns nothing, it
    /// stays that way but keeps its alert count.
    /// </summary>
    private async Task<ServerMetricsSummary> CreateServerSummaryAsync(ServerInfo server, CustomerProfile profile)
    {
        var summary = new ServerMetricsSummary
        {
            Server = server,
            CustomerProfileId = profile.Id,
            CustomerName = profile.CustomerNameFor(server.CustomerName),
            CustomerColor = profile.Color,
            LastSeen = server.LastSeen,
            HasData = false,
            Health = HealthStatus.Unknown,
        };

        var firing = _alertService.FiringFor(profile.Id, server.Id);
        summary.AlertCount = firing.Count;

        try
        {
            // Only one record is requested, and it is taken as the latest.
            var metrics = await _apiClient.GetMetricsAsync(profile.Credential, server.Id, limit: 1);
            if (metrics.Count > 0)
            {
                var latest = metrics[0];
                summary.HasData = true;
                summary.CpuPercent = latest.CpuPercent;
                summary.MemoryPercent = latest.MemoryPercent;
                summary.MemoryUsedFormatted = FormatBytes(latest.MemoryUsed);
                summary.DiskMetrics = latest.DiskMetrics;
                summary.DiskSummary = FormatDiskSummary(latest.DiskMetrics);
                summary.Health = CalculateHealth(latest, firing);
            }
        }
        catch { }

        return summary;
    }

    private static string FormatDiskSummary(List<DiskUsage>? disks)
    {
        if (disks == null || disks.Count == 0)
            return "No disks";

        // Keeps the first entry for each drive name, so disks C: at 40.4 and D: at 91 give "C: 40%
        // | D: 91%".
        var unique = disks.GroupBy(d => d.DriveName)
            .Select(g => g.First())
            .OrderBy(d => d.DriveName)
            .ToList();

        return string.Join(" | ", unique.Select(d => $"{d.DriveName} {d.UsagePercent:F0}%"));
    }

    private static HealthStatus CalculateHealth(MetricsData metrics, IReadOnlyList<AlertEvent> firingAlerts)
    {
        // Only an exact "Critical" severity forces Critical here, whatever the usage.
        if (firingAlerts.Any(a => a.Severity == "Critical"))
            return HealthStatus.Critical;

        var maxUsage = Math.Max(metrics.CpuPercent, metrics.MemoryPercent);
        if (metrics.DiskMetrics != null)
        {
            foreach (var disk in metrics.DiskMetrics)
            {
                maxUsage = Math.Max(maxUsage, disk.UsagePercent);
            }
        }

        // The highest of CPU, memory and disk percentages decides. For example, CPU 50, memory 80
        // and disk 92 give 92, which is Critical; a maximum of 80 is Warning, and 74.9 is Good.
        var fromUsage = maxUsage switch
        {
            >= 90 => HealthStatus.Critical,
            >= 75 => HealthStatus.Warning,
            _ => HealthStatus.Good,
        };

        // Alerts represent user-defined problems that aren't visible in raw
        // CPU/memory/disk percentages, so they can only push health *up*,
        // never down.
        return firingAlerts.Count > 0 && fromUsage == HealthStatus.Good
            ? HealthStatus.Warning
            : fromUsage;
    }

    [RelayCommand]
    private void NavigateToServer(ServerMetricsSummary? summary)
    {
        // Clicks on a null summary, or on one without a server, are ignored.
        if (summary?.Server == null)
            return;

        var info = new CustomerServerInfo
        {
            Server = summary.Server,
            CustomerProfileId = summary.CustomerProfileId,
            CustomerName = summary.CustomerName,
            CustomerColor = summary.CustomerColor,
            Credential = GetCredentialForProfile(summary.CustomerProfileId),
        };
        OnNavigateToServer?.Invoke(info);
    }

    private string GetCredentialForProfile(string profileId)
    {
        // Blocks the calling thread until the settings have loaded.
        var settings = _settingsService.LoadAsync().GetAwaiter().GetResult();
        var profile = settings.CustomerProfiles.FirstOrDefault(p => p.Id == profileId);
        return profile?.Credential ?? string.Empty;
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB, so 1536 gives "1.5
    /// KB", 0 gives "0 B", and negative values stay in bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }
}
