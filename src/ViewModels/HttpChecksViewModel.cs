/*
 * Loads HTTP check statuses from every enabled customer profile and merges and sorts them into one
 * list with summary counts. It also shows the response-time history of the selected check as a
 * chart and a failure list. RefreshAsync fetches all profiles in parallel, applies the results on
 * the UI thread, restores the previous selection and then calls LoadHistoryAsync, which also runs
 * when the range or selection changes. Two version counters let only the latest refresh or history
 * load write its results, so slower overlapping calls cannot overwrite newer data. Subclasses
 * supply the page texts, the noun and the two fetch methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;

namespace WindowsMonitor.Desktop.ViewModels;

/// <summary>
/// Shared logic of every page that lists checks with a detail panel — the Endpoints and
/// Sites pages share it. Subclasses supply the endpoints that read the items and their history.
/// </summary>
public abstract partial class HttpChecksViewModel : ViewModelBase
{
    protected readonly MultiCustomerApiClient ApiClient;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Bumped at the start of each RefreshAsync, and _historyVersion at the start of each
    /// LoadHistoryAsync. A run writes its results only if its captured value still matches the
    /// counter.
    /// </summary>
    private int _version;
    private int _historyVersion;
    /// <summary>
    /// Most points the response chart gets. Longer histories are averaged into this many time
    /// buckets by Downsample.
    /// </summary>
    private const int ChartPoints = 300;

    protected HttpChecksViewModel(MultiCustomerApiClient apiClient, SettingsService settingsService)
    {
        ApiClient = apiClient;
        _settingsService = settingsService;

        ResponseSeries =
        [
            new LineSeries<DateTimePoint>
            {
                // The series hold the ResponsePoints and FailurePoints collections themselves, so
                // clearing and refilling those collections redraws the chart without rebuilding
                // the series.
                Values = ResponsePoints,
                Name = "Response time",
                Stroke = new SolidColorPaint(SKColors.DodgerBlue, 2),
                Fill = new SolidColorPaint(SKColors.DodgerBlue.WithAlpha(40)),
                GeometrySize = 0,
                LineSmoothness = 0,
            },
            new ScatterSeries<DateTimePoint>
            {
                Values = FailurePoints,
                Name = "Failed checks",
                Fill = new SolidColorPaint(SKColors.IndianRed),
                Stroke = null,
                GeometrySize = 7,
            },
        ];

        MillisecondsAxis =
        [
            new Axis
            {
                Name = "Response time (ms)",
                MinLimit = 0,
                NamePaint = new SolidColorPaint(SKColors.Gray),
                LabelsPaint = new SolidColorPaint(SKColors.Gray),
            },
        ];
    }

    public abstract string Title { get; }
    public abstract string Description { get; }
    public abstract string EmptyText { get; }

    /// <summary>"endpoints" or "sites" — what the page's messages call what we show.</summary>
    protected abstract string Noun { get; }
    /// <summary>
    /// Used when FetchItemsAsync returns null for a profile. The refresh reports that profile as
    /// lacking this kind of check rather than as a failed request.
    /// </summary>
    protected virtual string MissingMessage => $"the hub does not check {Noun} yet (update the hub)";

    protected abstract Task<IEnumerable<HttpCheckStatus>?> FetchItemsAsync(string credential);

    protected abstract Task<List<EndpointResult>> FetchHistoryAsync(string credential, int id, DateTime from);

    public ObservableCollection<HttpCheckStatus> Items { get; } = [];
    public ObservableCollection<EndpointResult> Failures { get; } = [];

    public ObservableCollection<DateTimePoint> ResponsePoints { get; } = [];
    public ObservableCollection<DateTimePoint> FailurePoints { get; } = [];
    public ISeries[] ResponseSeries { get; }

    public Axis[] MillisecondsAxis { get; }

    [ObservableProperty]
    public partial string SelectedRange { get; set; } = "24h";

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    [ObservableProperty]
    public partial string LastUpdated { get; set; } = "Never";

    [ObservableProperty]
    public partial int TotalCount { get; set; }

    [ObservableProperty]
    public partial int DownCount { get; set; }

    [ObservableProperty]
    public partial string AverageResponse { get; set; } = "–";

    public bool HasSelectedItem => SelectedItem != null;
    /// <summary>
    /// Depends on Failures, which the generator does not track, so it is raised by hand each time
    /// Failures is refilled or cleared.
    /// </summary>
    public bool HasNoFailures => SelectedItem != null && Failures.Count == 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedItem))]
    public partial HttpCheckStatus? SelectedItem { get; set; }

    /// <summary>
    /// Moves the IsSelected flag from the old item to the new one, so only the current selection is
    /// marked in the list.
    /// </summary>
    partial void OnSelectedItemChanged(HttpCheckStatus? oldValue, HttpCheckStatus? newValue)
    {
        if (oldValue != null)
            oldValue.IsSelected = false;
        if (newValue != null)
            newValue.IsSelected = true;
    }

    [ObservableProperty]
    public partial string SelectedSummary { get; set; } = string.Empty;

    [ObservableProperty]
    public partial Axis[] TimeAxis { get; set; } = [CreateTimeAxis("24h")];

    /// <summary>
    /// The 7d range gets one-day steps labelled with weekday and day of month. Every other range
    /// gets hourly steps labelled HH:mm.
    /// </summary>
    private static Axis CreateTimeAxis(string range) =>
        new DateTimeAxis(
            range == "7d" ? TimeSpan.FromDays(1) : TimeSpan.FromHours(1),
            date => date.ToString(range == "7d" ? "ddd dd" : "HH:mm"))
        {
            NamePaint = new SolidColorPaint(SKColors.Gray),
            LabelsPaint = new SolidColorPaint(SKColors.Gray),
        };

    [RelayCommand]
    private async Task SelectRangeAsync(string? range)
    {
        // Ignores any range other than 24h or 7d, and ignores a click on the current range, so no
        // history load is wasted.
        if (range == SelectedRange || range is not ("24h" or "7d"))
            return;
        SelectedRange = range;
        // The axis is replaced rather than edited because its step and label format are fixed when
        // it is built.
        TimeAxis = [CreateTimeAxis(range)];
        await LoadHistoryAsync();
    }

    [RelayCommand]
    private async Task SelectItemAsync(HttpCheckStatus? item)
    {
        SelectedItem = item;
        await LoadHistoryAsync();
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        if (!ApiClient.IsConfigured)
            return;

        var version = Interlocked.Increment(ref _version);
        try
        {
            IsLoading = true;
            ErrorMessage = null;

            var settings = await _settingsService.LoadAsync();
            var profiles = settings.CustomerProfiles.Where(p => p.IsEnabled).ToList();
            // Profiles are fetched concurrently. A failing profile is caught here and turned into
            // an error entry, so Task.WhenAll does not throw and the other profiles still show.
            var results = await Task.WhenAll(profiles.Select(async profile =>
            {
                try
                {
                    var items = await FetchItemsAsync(profile.Credential);
                    return (profile, items, error: (string?)null);
                }
                catch (Exception ex)
                {
                    return (profile, items: (IEnumerable<HttpCheckStatus>?)null, error: ex.Message);
                }
            }));

            var errors = new List<string>();
            var all = new List<HttpCheckStatus>();
            foreach (var (profile, items, error) in results)
            {
                if (error != null)
                {
                    errors.Add($"{profile.Name}: {error}");
                    continue;
                }
                if (items == null)
                {
                    errors.Add($"{profile.Name}: {MissingMessage}");
                    continue;
                }
                foreach (var item in items)
                {
                    // Stamps the owning profile on each item. Ids are only matched together with
                    // CustomerProfileId, both when restoring the selection and when loading
                    // history.
                    item.CustomerProfileId = profile.Id;
                    item.CustomerDisplayName = profile.CustomerNameFor(item.CustomerName);
                    all.Add(item);
                }
            }

            // Down checks come first because true sorts after false and the order is descending.
            // Next come enabled before disabled checks, then customer, server (null as empty) and
            // name.
            var sorted = all.OrderByDescending(e => e.IsDown).ThenBy(e => !e.IsEnabled)
                .ThenBy(e => e.CustomerDisplayName).ThenBy(e => e.ServerDisplayName ?? "").ThenBy(e => e.Name)
                .ToList();
            // Only Up checks that report a response time count toward the average.
            var upTimes = sorted.Where(e => e.Status == "Up" && e.ResponseMs.HasValue)
                .Select(e => e.ResponseMs!.Value).ToList();

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A newer refresh began while this one was fetching, so its results are dropped.
                if (version != _version)
                    return;
                var previous = SelectedItem;
                Items.Clear();
                foreach (var item in sorted)
                    Items.Add(item);
                // Items now holds new objects, so the previous selection is found again by Id and
                // profile. Otherwise the first item is selected, or null when the list is empty.
                SelectedItem = Items.FirstOrDefault(e =>
                        previous != null && e.Id == previous.Id && e.CustomerProfileId == previous.CustomerProfileId)
                    ?? Items.FirstOrDefault();

                // The list includes disabled checks, but the total counts only enabled ones.
                TotalCount = sorted.Count(e => e.IsEnabled);
                DownCount = sorted.Count(e => e.IsDown);
                AverageResponse = upTimes.Count > 0 ? $"{upTimes.Average():0} ms" : "–";
                ErrorMessage = errors.Count > 0
                    ? $"Could not load {Noun} for some profiles: " + string.Join("; ", errors)
                    : null;
                LastUpdated = DateTime.Now.ToString("HH:mm:ss");
            });

            // The selection may now point at a new object or a different check, so its history is
            // reloaded.
            if (version == _version)
                await LoadHistoryAsync();
        }
        catch (Exception ex)
        {
            if (version == _version)
                ErrorMessage = $"Failed to load {Noun}: " + ex.Message;
        }
        finally
        {
            // Only the latest refresh clears IsLoading, so an older run that finishes late does
            // not hide the indicator of a newer one.
            if (version == _version)
                IsLoading = false;
        }
    }

    private async Task LoadHistoryAsync()
    {
        // The selection is captured and the version bumped before any await. A later selection
        // change then supersedes this load, even when this call only clears.
        var item = SelectedItem;
        var version = Interlocked.Increment(ref _historyVersion);
        if (item == null)
        {
            ClearHistory();
            return;
        }

        try
        {
            var profile = (await _settingsService.LoadAsync()).CustomerProfiles.FirstOrDefault(p => p.Id == item.CustomerProfileId);
            // If the profile is no longer in the settings, the method returns and leaves the
            // current chart as it is.
            if (profile == null)
                return;
            var to = DateTime.UtcNow;
            // Any range other than 7d is treated as the last 24 hours.
            var from = SelectedRange == "7d" ? to.AddDays(-7) : to.AddHours(-24);
            var history = await FetchHistoryAsync(profile.Credential, item.Id, from);
            // Only successful checks with a response time are plotted as the line. Failures go to
            // the scatter series at height 0.
            var points = Downsample(history.Where(r => r.Success && r.ResponseMs != null).ToList(), from, to);
            var failures = history.Where(r => !r.Success).ToList();
            var passed = history.Count(r => r.Success);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (version != _historyVersion)
                    return;
                ResponsePoints.Clear();
                foreach (var point in points)
                    ResponsePoints.Add(point);

                FailurePoints.Clear();
                foreach (var failure in failures)
                    FailurePoints.Add(new DateTimePoint(failure.CheckedAt.ToLocalTime(), 0));

                Failures.Clear();
                // The failure list shows at most the first 20 failures, in the order the fetch
                // returned them.
                foreach (var failure in failures.Take(20))
                    Failures.Add(failure);
                OnPropertyChanged(nameof(HasNoFailures));

                // For example, 50 checks with 2 failures gives passed = 48 and 48 * 100.0 / 50 =
                // 96, which UptimeFormat.Percent formats.
                SelectedSummary = history.Count == 0
                    ? "No checks in this period yet."
                    : $"{history.Count} checks, {failures.Count} failed ({UptimeFormat.Percent(passed * 100.0 / history.Count)} passed)";
            });
        }
        catch (Exception ex)
        {
            // Only the latest history load reports its error, so a stale failure does not
            // overwrite the summary of a newer load.
            if (version == _historyVersion)
            {
                await Dispatcher.UIThread.InvokeAsync(() => SelectedSummary = "Could not load the history: " + ex.Message);
            }
        }
    }

    private void ClearHistory()
    {
        ResponsePoints.Clear();
        FailurePoints.Clear();
        Failures.Clear();
        SelectedSummary = string.Empty;
        OnPropertyChanged(nameof(HasNoFailures));
    }

    private static List<DateTimePoint> Downsample(List<EndpointResult> results, DateTime from, DateTime to)
    {
        // Histories of at most 300 results are plotted point by point, in chronological order, at
        // local time.
        if (results.Count <= ChartPoints)
            return results.OrderBy(r => r.CheckedAt).Select(r => new DateTimePoint(r.CheckedAt.ToLocalTime(), r.ResponseMs)).ToList();

        // Larger histories are cut into 300 equal slices, and each bucket becomes one point at its
        // midpoint with the average response. For 7d a slice is 604800 s / 300 = 2016 s. The
        // bucket index is clamped to 0..299, so results just outside the window land in the edge
        // buckets. Empty buckets give no point.
        var slice = (to - from).Ticks / ChartPoints;
        return results.GroupBy(r => Math.Clamp((r.CheckedAt.ToUniversalTime() - from).Ticks / slice, 0, ChartPoints - 1))
            .OrderBy(g => g.Key)
            .Select(g => new DateTimePoint(new DateTime(from.Ticks + g.Key * slice + slice / 2, DateTimeKind.Utc).ToLocalTime(), g.Average(r => r.ResponseMs!.Value)))
            .ToList();
    }
}
