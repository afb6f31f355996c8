/*
 * Acts as the application shell. It builds one API client, one alert service and one settings
 * service, passes them to every screen's view model, and switches CurrentView as navigation
 * commands run. InitializeAsync loads settings, applies the API endpoint and works out the
 * connection state from the enabled customer profiles. It then initializes the overview, metrics
 * and settings screens in that order, and starts alert polling only when connected. Callbacks from
 * the settings screen either tear down dashboard state and polling on disconnect, or rerun the
 * connection check on change. A timer polls alerts under an interlocked guard, and triggered
 * alerts go to desktop notifications when they are enabled.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;

namespace WindowsMonitor.Desktop.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        private readonly MultiCustomerApiClient _apiClient;
        private readonly AlertService _alertService;
        private readonly SettingsService _settingsService;
        /// <summary>
        /// Not readonly because it is supplied after construction through SetNotificationService;
        /// it stays null until then, and OnAlertTriggered checks for that.
        /// </summary>
        private NotificationService _notificationService;
        private Timer? _alertPollTimer;
        /// <summary>
        /// Overlap guard for PollAlertsAsync: 0 means idle and 1 means a poll is in progress, and
        /// it is only changed through Interlocked.Exchange.
        /// </summary>
        private int _alertPollRunning;

        /// <summary>
        /// The toolkit generates a CurrentView property with change notification from this field,
        /// and the window's content binds to it.
        /// </summary>
        [ObservableProperty]
        private ViewModelBase _currentView;

        public OverviewDashboardViewModel OverviewDashboardViewModel { get; }
        public DashboardViewModel MetricsViewModel { get; }
        public ServicesViewModel ServicesViewModel { get; }
        public UpdatesViewModel UpdatesViewModel { get; }
        public UptimeViewModel UptimeViewModel { get; }
        public EndpointsViewModel EndpointsViewModel { get; }
        public SitesViewModel SitesViewModel { get; }
        public AlertsViewModel AlertsViewModel { get; }
        public SettingsViewModel SettingsViewModel { get; }
        public UpdateViewModel Update { get; }

        [ObservableProperty]
        private string _currentViewName = "Dashboard";

        [ObservableProperty]
        private bool _isConnected;

        [ObservableProperty]
        private int _enabledProfilesCount;

        public MainWindowViewModel()
        {
            _apiClient = new MultiCustomerApiClient();
            _alertService = new AlertService();
            _settingsService = new SettingsService();

            // Update lives at the shell level so the badge that surfaces an
            // available release is visible from any screen.
            Update = new UpdateViewModel(() => _apiClient.IsConfigured ? _apiClient.BaseUrl : null);

            // Every screen receives the same client and settings service instances, so the base
            // URL set in InitializeAsync applies to all of them.
            OverviewDashboardViewModel = new OverviewDashboardViewModel(_apiClient, _alertService, _settingsService);
            MetricsViewModel = new DashboardViewModel(_apiClient, _settingsService);
            ServicesViewModel = new ServicesViewModel(_apiClient, _settingsService);
            UpdatesViewModel = new UpdatesViewModel(_apiClient, _settingsService);
            UptimeViewModel = new UptimeViewModel(_apiClient, _settingsService);
            EndpointsViewModel = new EndpointsViewModel(_apiClient, _settingsService);
            SitesViewModel = new SitesViewModel(_apiClient, _settingsService);
            // Manual refresh from the alerts screen goes through PollAlertsAsync, so it shares the
            // timer's overlap guard instead of running a second concurrent poll.
            AlertsViewModel = new AlertsViewModel(_alertService, _apiClient, _settingsService)
            {
                RefreshRequested = PollAlertsAsync
            };
            // Gives the settings screen the same UpdateViewModel instance the shell uses, so both
            // see one update state.
            SettingsViewModel = new SettingsViewModel(_apiClient, _settingsService)
            {
                Update = Update
            };

            // Writes the backing field directly, so no change notification is raised during
            // construction; it matches the "Dashboard" default of CurrentViewName.
            _currentView = OverviewDashboardViewModel;

            // Wire up navigation from overview to metrics
            OverviewDashboardViewModel.OnNavigateToServer = NavigateToMetricsWithServer;
            OverviewDashboardViewModel.OnNavigateToSites = NavigateToSites;

            // Wire up settings events
            SettingsViewModel.OnDisconnectRequested = () =>
            {
                // Disconnect resets the shell's counters, stops both dashboards' auto-refresh and
                // empties their collections, then stops polling before clearing the stored alerts.
                IsConnected = false;
                EnabledProfilesCount = 0;
                OverviewDashboardViewModel.StopAutoRefresh();
                OverviewDashboardViewModel.ServerSummaries.Clear();
                OverviewDashboardViewModel.ClearSites();
                MetricsViewModel.StopAutoRefresh();
                MetricsViewModel.Servers.Clear();
                MetricsViewModel.SelectedServer = null;
                StopAlertPolling();
                _alertService.Clear();
            };
            SettingsViewModel.OnConnectionChanged = async () =>
            {
                await RefreshConnectionStateAsync();
            };

            _alertService.AlertTriggered += OnAlertTriggered;
        }

        /// <summary>
        /// Unlike InitializeAsync, this neither reapplies the API endpoint nor initializes the
        /// settings screen, and it initializes the dashboards only when connected.
        /// </summary>
        private async Task RefreshConnectionStateAsync()
        {
            var settings = await _settingsService.LoadAsync();
            var enabledProfiles = settings.CustomerProfiles.Where(p => p.IsEnabled).ToList();
            EnabledProfilesCount = enabledProfiles.Count;
            // Both conditions must hold. For example, two enabled profiles with an unconfigured
            // client gives EnabledProfilesCount 2 but IsConnected false.
            IsConnected = enabledProfiles.Count > 0 && _apiClient.IsConfigured;

            if (IsConnected)
            {
                await OverviewDashboardViewModel.InitializeAsync();
                await MetricsViewModel.InitializeAsync();
                StartAlertPolling(settings.RefreshIntervalSeconds);
            }
            else
            {
                StopAlertPolling();
            }
        }

        private void StartAlertPolling(int intervalSeconds)
        {
            // Any earlier timer is disposed first, so repeated connection changes replace the
            // poller instead of stacking several.
            _alertPollTimer?.Dispose();
            // Poll no more frequently than every 5 seconds to avoid hammering the API.
            var interval = TimeSpan.FromSeconds(Math.Max(5, intervalSeconds));
            // A due time of zero fires the first poll at once. The interval is clamped to at least
            // 5 seconds: a setting of 2 or 0 becomes 5 s, while 30 stays 30 s. The async lambda is
            // effectively async void, which is why PollAlertsAsync swallows its own exceptions.
            _alertPollTimer = new Timer(async _ => await PollAlertsAsync(), null, TimeSpan.Zero, interval);
        }

        private void StopAlertPolling()
        {
            // Disposing stops future ticks, but a callback that is already running still
            // completes.
            _alertPollTimer?.Dispose();
            _alertPollTimer = null;
        }

        private async Task PollAlertsAsync()
        {
            // Exchange returns the previous value. If it was already 1, another poll owns the
            // flag, so this call returns without touching it.
            if (Interlocked.Exchange(ref _alertPollRunning, 1) == 1) return;
            try
            {
                // Settings are reloaded on every poll, so profile changes take effect without
                // restarting the timer.
                var settings = await _settingsService.LoadAsync();
                await _alertService.RefreshAsync(_apiClient, settings.CustomerProfiles);
            }
            catch
            {
                // ignore polling failures
            }
            finally
            {
                // Reset in finally so that a failed or thrown poll never leaves the guard stuck
                // and blocks every later poll.
                Interlocked.Exchange(ref _alertPollRunning, 0);
            }
        }

        /// <summary>
        /// Must be called for alerts to reach the desktop; until then, triggered alerts are
        /// silently dropped.
        /// </summary>
        public void SetNotificationService(NotificationService notificationService)
        {
            _notificationService = notificationService;
        }

        public async Task InitializeAsync()
        {
            var settings = await _settingsService.LoadAsync();

            // A null or empty endpoint leaves the client's base URL as it was, which can leave
            // IsConfigured false below.
            if (!string.IsNullOrEmpty(settings.ApiEndpoint))
            {
                _apiClient.SetBaseUrl(settings.ApiEndpoint);
            }

            var enabledProfiles = settings.CustomerProfiles.Where(p => p.IsEnabled).ToList();
            EnabledProfilesCount = enabledProfiles.Count;
            IsConnected = enabledProfiles.Count > 0 && _apiClient.IsConfigured;

            // Initialize the overview dashboard first
            await OverviewDashboardViewModel.InitializeAsync();

            // Also initialize the metrics view
            await MetricsViewModel.InitializeAsync();

            // The settings screen is initialized after both dashboards have loaded, regardless of
            // the connection state.
            await SettingsViewModel.InitializeAsync();

            // When not connected, no timer is created here; a later connection change starts
            // polling through RefreshConnectionStateAsync.
            if (IsConnected)
            {
                StartAlertPolling(settings.RefreshIntervalSeconds);
            }

            // Kick off a silent background check so an available update is
            // surfaced shortly after launch.
            Update.Start();
        }

        /// <summary>
        /// The toolkit generates a NavigateToDashboardCommand for the view to bind; the other
        /// navigation methods with this attribute follow the same pattern.
        /// </summary>
        [RelayCommand]
        private void NavigateToDashboard()
        {
            CurrentView = OverviewDashboardViewModel;
            CurrentViewName = "Dashboard";
        }

        [RelayCommand]
        private void NavigateToMetrics()
        {
            CurrentView = MetricsViewModel;
            CurrentViewName = "Metrics";
        }

        /// <summary>
        /// A server counts as already present only when both its Id and its CustomerProfileId
        /// match. Otherwise it is appended, so SelectedServer always refers to an item inside
        /// Servers.
        /// </summary>
        private void NavigateToMetricsWithServer(CustomerServerInfo server)
        {
            var existingServer = MetricsViewModel.Servers
                .FirstOrDefault(s => s.Id == server.Id && s.CustomerProfileId == server.CustomerProfileId);

            if (existingServer != null)
            {
                MetricsViewModel.SelectedServer = existingServer;
            }
            else
            {
                MetricsViewModel.Servers.Add(server);
                MetricsViewModel.SelectedServer = server;
            }

            CurrentView = MetricsViewModel;
            CurrentViewName = "Metrics";
        }

        [RelayCommand]
        private void NavigateToServices()
        {
            CurrentView = ServicesViewModel;
            CurrentViewName = "Services";
            // The refresh is fire-and-forget: navigation returns at once and the discarded task's
            // result is not awaited here.
            _ = ServicesViewModel.RefreshAsync();
        }

        [RelayCommand]
        private void NavigateToUpdates()
        {
            CurrentView = UpdatesViewModel;
            CurrentViewName = "Updates";
            _ = UpdatesViewModel.RefreshAsync();
        }

        [RelayCommand]
        private void NavigateToUptime()
        {
            CurrentView = UptimeViewModel;
            CurrentViewName = "Uptime";
            _ = UptimeViewModel.RefreshAsync();
        }

        [RelayCommand]
        private void NavigateToEndpoints()
        {
            CurrentView = EndpointsViewModel;
            CurrentViewName = "Endpoints";
            _ = EndpointsViewModel.RefreshAsync();
        }

        [RelayCommand]
        private void NavigateToSites()
        {
            CurrentView = SitesViewModel;
            CurrentViewName = "Sites";
            _ = SitesViewModel.RefreshAsync();
        }

        /// <summary>
        /// Alerts and Settings, like Dashboard and Metrics, start no refresh when shown.
        /// </summary>
        [RelayCommand]
        private void NavigateToAlerts()
        {
            CurrentView = AlertsViewModel;
            CurrentViewName = "Alerts";
        }

        [RelayCommand]
        private void NavigateToSettings()
        {
            CurrentView = SettingsViewModel;
            CurrentViewName = "Settings";
        }

        /// <summary>
        /// Async void event handler. The setting is read on each alert, so turning notifications
        /// off applies immediately, and delivery errors are caught so they do not escape the
        /// handler.
        /// </summary>
        private async void OnAlertTriggered(object sender, AlertEvent e)
        {
            if (!SettingsViewModel.EnableDesktopNotifications)
                return;

            if (_notificationService != null)
            {
                try
                {
                    await _notificationService.ShowAlertAsync(e);
                }
                catch
                {
                    // OS notification delivery is best-effort.
                }
            }
        }
    }
}
