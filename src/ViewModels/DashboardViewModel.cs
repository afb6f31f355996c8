/*
 * Collects servers from every enabled customer profile, keeps one selected, and fills observable
 * collections and chart series with the selected server's last hour of metrics and its other
 * sections. InitializeAsync loads the server list, restores the saved selection, runs one refresh
 * and then starts a timer that calls RefreshDataAsync on a thread-pool thread. Changing the
 * selection clears everything shown, saves the new id and asks for a refresh. Refreshes are
 * serialized through _isRefreshing under _refreshLock. A refresh whose server stops being the
 * selected one throws away its results and starts a new refresh for the current selection when it
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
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

public partial class DashboardViewModel : ViewModelBase
{
    private readonly MultiCustomerApiClient _apiClient;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Created by StartAutoRefresh and disposed by StartAutoRefresh or StopAutoRefresh; each tick
    /// runs RefreshDataAsync off the UI thread.
    /// </summary>
    private System.Threading.Timer? _refreshTimer;
    /// <summary>
    /// True only while InitializeAsync loads servers and restores the selection, so
    /// OnSelectedServerChanged skips its own refresh; InitializeAsync runs one refresh itself once
    /// the flag is cleared.
    /// </summary>
    private bool _isInitializing;
    private bool _isRefreshing;  // Guard against concurrent refresh calls
    private readonly object _refreshLock = new();
    private string? _serversError;  // kept on screen across refreshes until the servers load again

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private CustomerServerInfo? _selectedServer;

    [ObservableProperty]
    private double _currentCpuPercent;

    [ObservableProperty]
    private double _currentCpuPeakPercent;

    [ObservableProperty]
    private double _currentMemoryPercent;

    [ObservableProperty]
    private double _currentMemoryPeakPercent;

    [ObservableProperty]
    private string _currentMemoryUsed = "0 GB";

    [ObservableProperty]
    private string _currentMemoryTotal = "0 GB";

    [ObservableProperty]
    private string _hostSummary = string.Empty;

    [ObservableProperty]
    private bool _isRebootPending;

    [ObservableProperty]
    private string _shutdownNoticeText = string.Empty;

    [ObservableProperty]
    private string _shutdownNoticeTip = string.Empty;

    [ObservableProperty]
    private bool _hasDiskIo;

    [ObservableProperty]
    private string _processesCaption = string.Empty;

    public ObservableCollection<CustomerServerInfo> Servers { get; } = new();
    public ObservableCollection<DiskUsage> DiskMetrics { get; } = new();
    public ObservableCollection<DateTimePoint> CpuDataPoints { get; } = new();
    public ObservableCollection<DateTimePoint> MemoryDataPoints { get; } = new();
    public ObservableCollection<DateTimePoint> CpuPeakDataPoints { get; } = new();
    public ObservableCollection<DateTimePoint> MemoryPeakDataPoints { get; } = new();
    public ObservableCollection<NetworkUsage> NetworkAdapters { get; } = new();
    public ObservableCollection<DateTimePoint> NetworkReceivedPoints { get; } = new();
    public ObservableCollection<DateTimePoint> NetworkSentPoints { get; } = new();
    public ObservableCollection<DateTimePoint> DiskLatencyPoints { get; } = new();

    // Most-recently-sampled snapshots. They reflect whichever server is
    // selected, so switching servers swaps them too.
    public ObservableCollection<ProcessUsage> TopProcesses { get; } = new();

    // Capped to the 20 most recent server-side — the dashboard only ever
    // shows this slice, so there's no point pulling the whole log.
    public ObservableCollection<EventLogEntry> RecentEvents { get; } = new();

    public ObservableCollection<CertificateInfo> Certificates { get; } = new();
    public ObservableCollection<CheckInfo> Checks { get; } = new();
    
    /// <summary>
    /// Each series wraps one of the collections above, so the charts redraw as those collections
    /// change; refreshes clear and refill the collections instead of replacing these arrays.
    /// </summary>
    public ISeries[] CpuSeries { get; }
    public ISeries[] MemorySeries { get; }
    public ISeries[] NetworkSeries { get; }
    public ISeries[] DiskLatencySeries { get; }
    // CPU/memory share a 0–100 percent axis, network a Mbit/s axis — they
    // can't share one. Latency gets its own (millisecond) axis for the same
    // reason.
    public Axis[] LatencyAxis { get; } = new[]
    {
        new Axis
        {
            // Only a minimum is set, so the latency axis grows with the largest value in the
            // window.
            Name = "ms (slowest drive)",
            MinLimit = 0,
            NamePaint = new SolidColorPaint(SKColors.Gray),
            LabelsPaint = new SolidColorPaint(SKColors.Gray)
        }
    };
    public Axis[] ThroughputAxis { get; } = new[]
    {
        new Axis
        {
            Name = "Mbit/s (all adapters)",
            MinLimit = 0,
            NamePaint = new SolidColorPaint(SKColors.Gray),
            LabelsPaint = new SolidColorPaint(SKColors.Gray)
        }
    };
    // Every chart shares one time axis instead of rendering its own date
    // labels — four separate labels were both redundant and, together,
    // more vertical space than the charts themselves needed at the
    // desktop app's default window size.
    public Axis[] TimeAxis { get; } = new[]
    {
        new DateTimeAxis(TimeSpan.FromMinutes(1), date => date.ToString("HH:mm"))
        {
            Name = "Time",
            NamePaint = new SolidColorPaint(SKColors.Gray),
            LabelsPaint = new SolidColorPaint(SKColors.Gray)
        }
    };
    /// <summary>
    /// The fixed 0–100 range keeps the scale steady whether the server is idle or saturated.
    /// </summary>
    public Axis[] PercentAxis { get; } = new[]
    {
        new Axis
        {
            Name = "Usage %",
            MinLimit = 0,
            MaxLimit = 100,
            NamePaint = new SolidColorPaint(SKColors.Gray),
            LabelsPaint = new SolidColorPaint(SKColors.Gray)
        }
    };

    /// <summary>
    /// Main lines are drawn 2 px wide; peak lines are drawn thinner and translucent with no fill.
    /// GeometrySize 0 hides the marker on each sample point.
    /// </summary>
    public DashboardViewModel(MultiCustomerApiClient apiClient, SettingsService settingsService)
    {
        _apiClient = apiClient;
        _settingsService = settingsService;

        CpuSeries = new ISeries[]
        {
            new LineSeries<DateTimePoint>
            {
                Values = CpuDataPoints,
                Name = "CPU",
                Stroke = new SolidColorPaint(SKColors.DodgerBlue, 2),
                Fill = new SolidColorPaint(SKColors.DodgerBlue.WithAlpha(50)),
                GeometrySize = 0
            },
            new LineSeries<DateTimePoint>
            {
                Values = CpuPeakDataPoints,
                Name = "CPU peak",
                Stroke = new SolidColorPaint(SKColors.DodgerBlue.WithAlpha(140), 1),
                Fill = null,
                GeometrySize = 0
            }
        };

        MemorySeries = new ISeries[]
        {
            new LineSeries<DateTimePoint>
            {
                Values = MemoryDataPoints,
                Name = "Memory",
                Stroke = new SolidColorPaint(SKColors.MediumPurple, 2),
                Fill = new SolidColorPaint(SKColors.MediumPurple.WithAlpha(50)),
                GeometrySize = 0
            },
            new LineSeries<DateTimePoint>
            {
                Values = MemoryPeakDataPoints,
                Name = "Memory peak",
                Stroke = new SolidColorPaint(SKColors.MediumPurple.WithAlpha(140), 1),
                Fill = null,
                GeometrySize = 0
            }
        };

        // Both directions use the shared throughput axis; only inbound traffic gets a filled area,
        // so the two lines stay easy to tell apart where they overlap.
        NetworkSeries = new ISeries[]
        {
            new LineSeries<DateTimePoint>
            {
                Values = NetworkReceivedPoints,
                Name = "In",
                Stroke = new SolidColorPaint(SKColors.SeaGreen, 2),
                Fill = new SolidColorPaint(SKColors.SeaGreen.WithAlpha(40)),
                GeometrySize = 0
            },
            new LineSeries<DateTimePoint>
            {
                Values = NetworkSentPoints,
                Name = "Out",
                Stroke = new SolidColorPaint(SKColors.Orange, 2),
                Fill = null,
                GeometrySize = 0
            }
        };

        DiskLatencySeries = new ISeries[]
        {
            new LineSeries<DateTimePoint>
            {
                Values = DiskLatencyPoints,
                Name = "Latency",
                Stroke = new SolidColorPaint(SKColors.IndianRed, 2),
                Fill = new SolidColorPaint(SKColors.IndianRed.WithAlpha(40)),
                GeometrySize = 0
            }
        };
    }

    /// <summary>
    /// Settings are read first because they supply both the saved server id and the refresh
    /// interval. If the client is not configured or no profile is enabled, it returns with no
    /// servers loaded and no timer started.
    /// </summary>
    public async Task InitializeAsync()
    {
        var settings = await _settingsService.LoadAsync();

        if (!_apiClient.IsConfigured)
        {
            return;
        }

        var enabledProfiles = settings.CustomerProfiles.Where(p => p.IsEnabled).ToList();
        if (enabledProfiles.Count == 0)
        {
            return;
        }

        // Suppresses the refresh that setting SelectedServer below would otherwise start; saving
        // the chosen id still happens.
        _isInitializing = true;
        
        try
        {
            await LoadServersAsync();
            
            // A saved id no longer in the list falls through to the first server. With an empty
            // list SelectedServer stays null, and RefreshDataAsync then returns at once.
            if (settings.SelectedServerId.HasValue)
            {
                SelectedServer = Servers.FirstOrDefault(s => s.Id == settings.SelectedServerId.Value);
            }
            
            if (SelectedServer == null)
            {
                SelectedServer = Servers.FirstOrDefault();
            }
        }
        finally
        {
            _isInitializing = false;
        }
        
        // The first refresh is awaited before the timer starts, and the timer's first tick comes
        // one full interval later. For example, 30 gives ticks at 30 s, 60 s, and so on.
        await RefreshDataAsync();
        StartAutoRefresh(settings.RefreshIntervalSeconds);
    }

    private void StartAutoRefresh(int intervalSeconds)
    {
        _refreshTimer?.Dispose();
        _refreshTimer = new System.Threading.Timer(async _ => await RefreshDataAsync(), null,
            TimeSpan.FromSeconds(intervalSeconds), TimeSpan.FromSeconds(intervalSeconds));
    }

    /// <summary>
    /// Disposing stops future ticks only; a refresh already running still completes.
    /// </summary>
    public void StopAutoRefresh()
    {
        _refreshTimer?.Dispose();
        _refreshTimer = null;
    }

    /// <summary>
    /// Runs from the generated SelectedServer setter. A null selection only clears the screen.
    /// </summary>
    partial void OnSelectedServerChanged(CustomerServerInfo? value)
    {
        // What is shown belongs to the server it was read for: a refresh that
        // fails or finds no samples for the new one must not leave it on screen.
        HostSummary = ShutdownNoticeText = ShutdownNoticeTip = ProcessesCaption = string.Empty;
        IsRebootPending = HasDiskIo = false;
        CurrentCpuPercent = CurrentCpuPeakPercent = CurrentMemoryPercent = CurrentMemoryPeakPercent = 0;
        CurrentMemoryUsed = CurrentMemoryTotal = "0 GB";
        // Viewing the collections as non-generic IList lets collections of different element types
        // be cleared in one loop.
        foreach (var shown in new System.Collections.IList[] { TopProcesses, RecentEvents, Certificates, Checks, DiskMetrics, NetworkAdapters,
                     CpuDataPoints, MemoryDataPoints, CpuPeakDataPoints, MemoryPeakDataPoints, NetworkReceivedPoints, NetworkSentPoints, DiskLatencyPoints })
        {
            shown.Clear();
        }
        if (value != null)
        {
            // Not awaited, so a failed save does not affect the selection or the refresh.
            _ = SaveSelectedServerAsync(value.Id);
            if (!_isInitializing)
            {
                // Not awaited. If a refresh for the previous server is still running, the guard
                // rejects this call, and the running refresh's finally block starts a new one for
                // the new selection.
                _ = RefreshDataAsync();
            }
        }
    }

    /// <summary>
    /// Profiles are queried one after another. A failure for one profile is recorded and the loop
    /// moves on, so servers from the other profiles still appear.
    /// </summary>
    [RelayCommand]
    private async Task LoadServersAsync()
    {
        try
        {
            IsLoading = true;
            // _serversError returns to null unless a profile fails below, so later refreshes stop
            // showing an old partial-failure message.
            ErrorMessage = _serversError = null;

            var settings = await _settingsService.LoadAsync();
            var enabledProfiles = settings.CustomerProfiles.Where(p => p.IsEnabled).ToList();

            Servers.Clear();

            var errors = new List<string>();
            
            foreach (var profile in enabledProfiles)
            {
                try
                {
                    var profileServers = await _apiClient.GetServersAsync(profile.Credential);
                    foreach (var server in profileServers)
                    {
                        // Each entry carries its profile's credential, which RefreshDataAsync uses
                        // for every request about that server.
                        Servers.Add(new CustomerServerInfo
                        {
                            Server = server,
                            CustomerProfileId = profile.Id,
                            CustomerName = profile.CustomerNameFor(server.CustomerName),
                            CustomerColor = profile.Color,
                            Credential = profile.Credential
                        });
                    }
                }
                catch (Exception exception)
                {
                    errors.Add($"{profile.Name}: {exception.Message}");
                }
            }

            if (errors.Count > 0)
            {
                // For example, two failing profiles produce "Could not load servers for some
                // customers: A: msg; B: msg", which each later refresh restores through
                // _serversError.
                ErrorMessage = _serversError = $"Could not load servers for some customers: {string.Join("; ", errors)}";
            }
        }
        catch (Exception exception)
        {
            // Reached when loading settings fails. The message is not kept in _serversError, so
            // the next refresh's reset of ErrorMessage removes it.
            ErrorMessage = $"Failed to load servers: {exception.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The selection is read once into a local, so every request and every later comparison refer
    /// to the same server even if the user switches servers during an await.
    /// </summary>
    [RelayCommand]
    private async Task RefreshDataAsync()
    {
        var server = SelectedServer;
        // These exits come before the guard is taken, so they never leave _isRefreshing set.
        if (server == null || !_apiClient.IsConfigured || string.IsNullOrEmpty(server.Credential))
        {
            return;
        }

        // Testing and setting the flag under the lock keeps timer ticks, selection changes and the
        // command from running two refreshes at once. A caller that finds a refresh running
        // returns instead of waiting.
        lock (_refreshLock)
        {
            if (_isRefreshing)
            {
                return;
            }
            _isRefreshing = true;
        }

        try
        {
            // Replaces a previous "Failed to refresh" message with the last server-load failure,
            // or with null when there was none.
            ErrorMessage = _serversError;

            // Requests the last hour of samples, at most 60 of them.
            var metrics = await _apiClient.GetMetricsAsync(
                server.Credential,
                server.Id,
                from: DateTime.UtcNow.AddHours(-1),
                to: null,
                limit: 60);

            // Nothing on screen is touched. After a server switch the view therefore stays as
            // OnSelectedServerChanged cleared it.
            if (metrics.Count == 0)
            {
                return;
            }

            // The first element becomes the current reading. The charts below sort by Timestamp on
            // their own, so only this line depends on the order the client returns.
            var latest = metrics.First();

            ServerInfo? serverInfo = null;
            // Only HttpRequestException is caught here. When it happens serverInfo stays null and
            // the host fields keep their current values.
            try
            {
                serverInfo = await _apiClient.GetServerAsync(server.Credential, server.Id);
            }
            catch (HttpRequestException)
            {
                // A failed hardware-summary fetch shouldn't leave the whole
                // refresh without its CPU/memory/network data too.
            }

            var apiKey = server.Credential;
            var serverId = server.Id;

            // Each TryGet call starts its request immediately, so all five run concurrently.
            // Failures of the handled kinds come back as empty fallbacks; any other exception
            // surfaces from Task.WhenAll into the outer catch.
            var processesTask = TryGet(() => _apiClient.GetProcessesAsync(apiKey, serverId), new ProcessSnapshot());
            var eventsTask = TryGet(() => _apiClient.GetEventLogAsync(apiKey, serverId, 20), new List<EventLogEntry>());
            var certificatesTask = TryGet(() => _apiClient.GetCertificatesAsync(apiKey, serverId), new List<CertificateInfo>());
            var checksTask = TryGet(() => _apiClient.GetChecksAsync(apiKey, serverId), new List<CheckInfo>());
            var forecastTask = TryGet(() => _apiClient.GetDiskForecastAsync(apiKey, serverId), new List<DiskForecastInfo>());

            await Task.WhenAll(processesTask, eventsTask, certificatesTask, checksTask, forecastTask);

            // Forecasts are matched to drives ignoring case, so a forecast for "c:" applies to
            // drive "C:". Reading .Result does not block here because WhenAll has already
            // completed.
            var forecasts = forecastTask.Result.ToDictionary(f => f.DriveName, StringComparer.OrdinalIgnoreCase);
            var processes = processesTask.Result;

            // Another server was chosen meanwhile: its own refresh follows below.
            if (SelectedServer != server)
            {
                return;
            }

            // All collection and property updates run on the UI thread, because this method is
            // often called from a timer thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                TopProcesses.Clear();
                foreach (var process in processes.Processes)
                {
                    TopProcesses.Add(process);
                }

                // The time is shown in local time. For example, 14:05 UTC on a UTC+2 machine
                // becomes "at 16:05".
                ProcessesCaption = processes.Timestamp is { } processTimestamp
                    ? $"at {processTimestamp.ToLocalTime():HH:mm}"
                    : string.Empty;

                RecentEvents.Clear();
                foreach (var entry in eventsTask.Result)
                {
                    RecentEvents.Add(entry);
                }

                Certificates.Clear();
                foreach (var cert in certificatesTask.Result)
                {
                    Certificates.Add(cert);
                }

                Checks.Clear();
                foreach (var check in checksTask.Result)
                {
                    Checks.Add(check);
                }

                CurrentCpuPercent = latest.CpuPercent;
                CurrentCpuPeakPercent = latest.CpuPeakOrAverage;
                CurrentMemoryPercent = latest.MemoryPercent;
                CurrentMemoryPeakPercent = latest.MemoryPeakOrAverage;
                CurrentMemoryUsed = FormatBytes(latest.MemoryUsed);
                CurrentMemoryTotal = FormatBytes(latest.MemoryTotal);

                DiskMetrics.Clear();
                // Keeps the first entry for each drive name within the latest sample. This
                // grouping is case-sensitive, unlike the forecast lookup.
                var disks = latest.DiskMetrics
                    .GroupBy(d => d.DriveName)
                    .Select(g => g.First())
                    .ToList();
                foreach (var disk in disks)
                {
                    if (forecasts.TryGetValue(disk.DriveName, out var f))
                    {
                        // null gives "Not growing", 4000 gives "Not full within 10 years", and
                        // 12.4 gives "Full in ~12 days". Drives with no forecast entry keep
                        // whatever Forecast they already carry.
                        disk.Forecast = f.DaysUntilFull is { } d
                            ? d > 3650 ? "Not full within 10 years" : $"Full in ~{d:0} days at the current growth"
                            : "Not growing";
                        // Urgency is 100 − 2 × (days − 7), clamped to 0–100. Seven days or fewer
                        // gives 100, 30 days gives 54, and 57 days or more gives 0; a drive that
                        // is not growing gives 0.
                        disk.ForecastUrgency = f.DaysUntilFull is { } dd ? Math.Clamp(100 - ((dd - 7) * 2), 0, 100) : 0;
                    }

                    DiskMetrics.Add(disk);
                }

                // True when any drive in the latest sample reports I/O.
                HasDiskIo = disks.Any(d => d.HasIo);

                if (serverInfo != null)
                {
                    HostSummary = serverInfo.HostSummary;
                    IsRebootPending = serverInfo.IsRebootPending;
                    ShutdownNoticeText = serverInfo.ShutdownNoticeText;
                    ShutdownNoticeTip = serverInfo.ShutdownNoticeTip;
                }

                NetworkAdapters.Clear();
                foreach (var adapter in latest.NetworkMetrics.OrderBy(a => a.AdapterName))
                {
                    NetworkAdapters.Add(adapter);
                }

                // The charts are rebuilt from the whole fetched window on every refresh instead of
                // being appended to, so the window only covers the last hour.
                NetworkReceivedPoints.Clear();
                NetworkSentPoints.Clear();
                DiskLatencyPoints.Clear();
                CpuDataPoints.Clear();
                MemoryDataPoints.Clear();
                CpuPeakDataPoints.Clear();
                MemoryPeakDataPoints.Clear();

                // Points are added oldest first and converted to local time to match the HH:mm
                // time axis.
                foreach (var metric in metrics.OrderBy(m => m.Timestamp))
                {
                    CpuDataPoints.Add(new DateTimePoint(metric.Timestamp.ToLocalTime(), metric.CpuPercent));
                    MemoryDataPoints.Add(new DateTimePoint(metric.Timestamp.ToLocalTime(), metric.MemoryPercent));
                    CpuPeakDataPoints.Add(new DateTimePoint(metric.Timestamp.ToLocalTime(), metric.CpuPeakOrAverage));
                    MemoryPeakDataPoints.Add(new DateTimePoint(metric.Timestamp.ToLocalTime(), metric.MemoryPeakOrAverage));

                    // A storage-only server has no I/O samples; chart the
                    // worst drive's latency at this point when there is one.
                    if (metric.DiskMetrics.Any(d => d.HasIo))
                    {
                        // The maximum is taken over every drive in the sample. For example, drives
                        // at 3 ms and 12 ms plot 12.
                        DiskLatencyPoints.Add(new DateTimePoint(metric.Timestamp.ToLocalTime(),
                            metric.DiskMetrics.Max(d => d.LatencyMs)));
                    }

                    // Traffic is summed across adapters; for example, 10 and 5 Mbit/s inbound plot
                    // 15. A sample with no adapters adds no point, so the line has a gap there
                    // instead of a zero.
                    if (metric.NetworkMetrics.Count > 0)
                    {
                        NetworkReceivedPoints.Add(new DateTimePoint(metric.Timestamp.ToLocalTime(),
                            metric.NetworkMetrics.Sum(n => n.ReceivedMbps)));
                        NetworkSentPoints.Add(new DateTimePoint(metric.Timestamp.ToLocalTime(),
                            metric.NetworkMetrics.Sum(n => n.SentMbps)));
                    }
                }
            });
        }
        catch (Exception exception)
        {
            // Covers a failed main metrics fetch and any unhandled error from the sections. Data
            // already on screen is left in place.
            ErrorMessage = $"Failed to refresh data: {exception.Message}";
        }
        finally
        {
            _isRefreshing = false;
            // A choice made while this refresh ran was dropped by the guard above.
            if (SelectedServer != server)
            {
                await RefreshDataAsync();
            }
        }
    }

    /// <summary>
    /// Settings are reloaded just before saving, so only SelectedServerId differs from what is
    /// currently stored.
    /// </summary>
    private async Task SaveSelectedServerAsync(int serverId)
    {
        var settings = await _settingsService.LoadAsync();
        settings.SelectedServerId = serverId;
        await _settingsService.SaveAsync(settings);
    }

    // The main metrics fetch can fail hard — nothing else can show without
    // it — but every other section is best-effort, so one failed request
    // (a server version that predates that endpoint, a transient blip)
    // leaves just that section's card empty instead of blanking the whole
    // refresh. Only this can't-reach-the-server / bad-response class of
    // failure is swallowed; anything unexpected still propagates.
    private static async Task<T> TryGet<T>(Func<Task<T>> load, T fallback)
    {
        try
        {
            // The load is started inside the try, so an exception thrown before the task is
            // returned is filtered the same way. TaskCanceledException is also how HttpClient
            // reports a request timeout.
            return await load();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches TB, then prints up to two
    /// decimals using the current culture. For example, 1536 gives "1.5 KB" and 17179869184 gives
    /// "16 GB"; values above 1024 TB stay in TB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        int suffixIndex = 0;

        while (size >= 1024 && suffixIndex < suffix.Length - 1)
        {
            size /= 1024;
            suffixIndex++;
        }

        return $"{size:0.##} {suffix[suffixIndex]}";
    }
}
