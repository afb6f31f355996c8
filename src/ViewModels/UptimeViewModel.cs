/*
 * Loads the uptime history of every enabled customer profile for the chosen range, merges the
 * servers and sites into sorted observable lists, and computes the summary figures shown above
 * them. RefreshAsync reads the settings and asks each profile for its server report and its site
 * report at the same time. A failing profile adds an error message instead of failing the whole
 * load. All results are applied on the UI thread, and a shared version counter makes results from
 * an overtaken refresh get dropped. The selected row survives a refresh, and any change of
 * selection refills Incidents from the newly selected item.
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

public partial class UptimeViewModel : ViewModelBase
{
    /// <summary>The ranges offered for the uptime history.</summary>
    public static readonly IReadOnlyList<(string Key, string Label, string Phrase)> Ranges = new[]
    {
        ("1h", "Last hour", "the last hour"),
        ("24h", "24 hours", "the last 24 hours"),
        ("7d", "7 days", "the last 7 days"),
        ("30d", "30 days", "the last 30 days"),
    };

    private readonly MultiCustomerApiClient _apiClient;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Raised once per refresh. Only the refresh whose captured number still equals it may write
    /// results, errors or the loading flag.
    /// </summary>
    private int _version;

    public UptimeViewModel(MultiCustomerApiClient apiClient, SettingsService settingsService)
    {
        _apiClient = apiClient;
        _settingsService = settingsService;
    }

    public ObservableCollection<ServerUptime> Servers { get; } = new();
    public ObservableCollection<SiteUptime> Sites { get; } = new();
    /// <summary>
    /// Computed from Sites, so RefreshAsync raises its change by hand after refilling the
    /// collection.
    /// </summary>
    public bool HasSites => Sites.Count > 0;

    /// <summary>Incidents of the selected item.</summary>
    public ObservableCollection<UptimeIncident> Incidents { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string _selectedRange = "24h";
    [ObservableProperty] private string _lastUpdated = "Never";
    [ObservableProperty] private string _subtitle = string.Empty;
    [ObservableProperty] private string _averageUptime = "–";
    [ObservableProperty] private int _downNow;
    [ObservableProperty] private int _outageCount;
    [ObservableProperty] private string _totalDowntime = "0 min";

    /// <summary>The row whose detail is shown.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedItem), nameof(IncidentsTitle))]
    private UptimeItem? _selectedItem;

    public bool HasSelectedItem => SelectedItem is not null;

    /// <summary>An item is selected and has no incidents.</summary>
    public bool HasNoIncidents => SelectedItem is not null && Incidents.Count == 0;

    /// <summary>
    /// First throws when no key matches, so SelectedRange must always hold one of the Ranges keys.
    /// The default "24h" does, and SelectRangeAsync accepts no other.
    /// </summary>
    public string RangeLabel => Ranges.First(r => r.Key == SelectedRange).Label;

    public string IncidentsTitle =>
        SelectedItem is null ? string.Empty
        : SelectedItem.DisplayName + ": downtime and maintenance in " +
          Ranges.First(r => r.Key == SelectedRange).Phrase;

    [RelayCommand]
    private async Task SelectRangeAsync(string range)
    {
        // Skips the current range, so no needless reload, and skips unknown keys, which would make
        // the label lookups throw.
        if (range == SelectedRange || Ranges.All(r => r.Key != range))
        {
            return;
        }

        SelectedRange = range;
        // RangeLabel is computed, so the view learns of the new value only through this call.
        OnPropertyChanged(nameof(RangeLabel));
        await RefreshAsync();
    }

    [RelayCommand]
    private void SelectItem(UptimeItem? item) => SelectedItem = item;

    /// <summary>
    /// Runs after SelectedItem takes a new value. It moves the IsSelected flag from the old row to
    /// the new one and copies the new row's incidents. A null item leaves Incidents empty, and
    /// HasNoIncidents is raised because it depends on that count.
    /// </summary>
    partial void OnSelectedItemChanged(UptimeItem? oldValue, UptimeItem? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.IsSelected = false;
        }
        if (newValue is not null)
        {
            newValue.IsSelected = true;
        }
        Incidents.Clear();
        foreach (var incident in newValue?.Incidents ?? new List<UptimeIncident>())
        {
            Incidents.Add(incident);
        }
        OnPropertyChanged(nameof(HasNoIncidents));
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Without a configured client nothing changes: the old lists stay and IsLoading is not
        // touched.
        if (!_apiClient.IsConfigured)
        {
            return;
        }

        // Captured before any await, so later steps can tell whether a newer refresh has started
        // since.
        var version = Interlocked.Increment(ref _version);
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // The range is copied so every request of this refresh uses the same range, even if
            // the selection changes meanwhile.
            var range = SelectedRange;
            var settings = await _settingsService.LoadAsync();
            var targets = settings.CustomerProfiles.Where(p => p.IsEnabled).ToList();
            var errors = new List<string>();

            // The profiles are asked in parallel; the sites of a profile are loaded
            // alongside its server history.
            var servers = new List<ServerUptime>();
            var sites = new List<SiteUptime>();
            UptimeReport? anyReport = null;
            var results = await Task.WhenAll(targets.Select(async profile =>
            {
                // Started before the server report is awaited, so both requests run together.
                // LoadSitesAsync catches its own exceptions, so awaiting it inside the catch below
                // cannot throw.
                var sitesTask = LoadSitesAsync(profile, range);
                try
                {
                    var report = await _apiClient.GetUptimeAsync(profile.Credential, range);
                    return (Profile: profile, Report: report, Sites: await sitesTask, Error: (string?)null);
                }
                catch (Exception ex)
                {
                    return (Profile: profile, Report: (UptimeReport?)null, Sites: await sitesTask, Error: ex.Message);
                }
            }));
            // Task.WhenAll returns the results in profile order. Sites are added before any error
            // check, so a profile whose server report failed still shows its sites.
            foreach (var (profile, report, (profileSites, siteError), error) in results)
            {
                sites.AddRange(profileSites);
                if (error is not null)
                {
                    errors.Add($"{profile.Name}: {error}");
                    continue;
                }
                // Only reached when the server report worked, so a profile with both failures
                // reports just the server error.
                if (siteError is not null)
                {
                    errors.Add($"{profile.Name} (sites): {siteError}");
                }
                // A null report without an exception counts as a hub that has no history yet. Its
                // sites are still kept.
                if (report is null)
                {
                    errors.Add($"{profile.Name}: the hub has no uptime history yet (update the hub)");
                    continue;
                }
                // The first usable report in profile order supplies the bar size and offline
                // threshold quoted in the subtitle.
                anyReport ??= report;
                foreach (var server in report.Servers)
                {
                    // Each server gets its profile id so that a selection can later be matched per
                    // profile.
                    server.CustomerProfileId = profile.Id;
                    server.CustomerDisplayName = profile.CustomerNameFor(server.CustomerName);
                    server.PrepareBars(report.BucketSeconds);
                    servers.Add(server);
                }
            }

            // Descending on a bool puts down servers (true) first, then sorts by customer and
            // machine name.
            var sortedServers = servers
                .OrderByDescending(s => s.IsDown)
                .ThenBy(s => s.CustomerDisplayName)
                .ThenBy(s => s.MachineName)
                .ToList();
            // Down sites first, then enabled before disabled, then by customer and name.
            var sortedSites = sites
                .OrderByDescending(s => s.IsDown)
                .ThenByDescending(s => s.IsEnabled)
                .ThenBy(s => s.CustomerDisplayName)
                .ThenBy(s => s.Name)
                .ToList();

            // Servers come before sites. This order decides which row the selection fallbacks
            // pick.
            var all = sortedServers.Cast<UptimeItem>().Concat(sortedSites).ToList();
            // Items without a percent are left out of the average. For example, 100, 99 and none
            // average to 99.5.
            var percents = all.Where(s => s.UptimePercent is not null).Select(s => s.UptimePercent!.Value).ToList();
            // Counts both down and unreachable seconds as lost time.
            var lost = all.Sum(s => s.DownSeconds + s.UnreachableSeconds);

            // The bound collections and properties are changed on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (version != _version)
                {
                    // A newer refresh has started; its values are the right ones.
                    return;
                }
                // The selection is brought over from the previous list, so a refreshed
                // list does not close the detail.
                var previous = SelectedItem;
                Servers.Clear();
                foreach (var server in sortedServers)
                {
                    Servers.Add(server);
                }
                Sites.Clear();
                foreach (var site in sortedSites)
                {
                    Sites.Add(site);
                }
                OnPropertyChanged(nameof(HasSites));
                // Prefers the row with the same key and the same profile id, since a key alone can
                // repeat across profiles. Otherwise it takes the first row with outages, then the
                // first row, and null when nothing loaded.
                SelectedItem = all.FirstOrDefault(s => previous is not null && s.Key == previous.Key
                                                       && s.CustomerProfileId == previous.CustomerProfileId)
                               ?? all.FirstOrDefault(s => s.OutageCount > 0)
                               ?? all.FirstOrDefault();
                // With no percentages at all, Percent receives null.
                AverageUptime = UptimeFormat.Percent(percents.Count > 0 ? percents.Average() : null);
                DownNow = all.Count(s => s.IsDown);
                OutageCount = all.Sum(s => s.OutageCount);
                // Zero lost seconds shows "0 min" without formatting.
                TotalDowntime = lost > 0 ? UptimeFormat.Duration(lost) : "0 min";
                var subjects = sortedSites.Count > 0 ? "all monitored servers and sites" : "all monitored servers";
                Subtitle = anyReport is null
                    ? $"Availability history of {subjects}"
                    : $"Availability of {subjects}, " +
                      $"{UptimeFormat.Duration(anyReport.BucketSeconds)} per bar. " +
                      $"Down after {anyReport.OfflineAfterMinutes} minutes without a report" +
                      (sortedSites.Count > 0 ? ", a site from a failed check until the next successful one" : "") +
                      "; maintenance windows are not counted.";
                ErrorMessage = errors.Count > 0
                    ? "Could not load uptime for some profiles: " + string.Join("; ", errors)
                    : null;
                // Local wall-clock time.
                LastUpdated = DateTime.Now.ToString("HH:mm:ss");
            });
        }
        catch (Exception ex)
        {
            // Failures outside the per-profile handling, such as loading settings, land here. They
            // are shown only if no newer refresh has started.
            if (version == _version)
            {
                ErrorMessage = "Failed to load uptime: " + ex.Message;
            }
        }
        finally
        {
            // An older refresh finishing late must not clear the loading flag of a newer one still
            // running.
            if (version == _version)
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Reports failures through the returned message instead of throwing. Each site is tagged with
    /// its profile so that sorting, naming and selection match the servers.
    /// </summary>
    private async Task<(List<SiteUptime> Sites, string? Error)> LoadSitesAsync(
        CustomerProfile profile, string range)
    {
        try
        {
            var report = await _apiClient.GetSiteUptimeAsync(profile.Credential, range);
            // A null report yields an empty list, so the loop never reaches report! when the
            // report is null.
            var sites = report?.Sites ?? new List<SiteUptime>();
            foreach (var site in sites)
            {
                site.CustomerProfileId = profile.Id;
                site.CustomerDisplayName = profile.CustomerNameFor(site.CustomerName);
                site.PrepareBars(report!.BucketSeconds);
            }
            return (sites, null);
        }
        catch (Exception ex)
        {
            return (new List<SiteUptime>(), ex.Message);
        }
    }
}
