/*
 * Gathers pending Windows updates for every server of each enabled customer profile into one
 * sorted, observable list. Profiles are processed one after another, while a profile's servers are
 * queried concurrently, and each result becomes a ServerWindowsUpdate tagged with server and
 * customer. Failures are collected per server and per profile into a single ErrorMessage, and the
 * updates that did load are still shown. The list is replaced on the UI thread, after which the
 * computed counts are re-announced.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;

namespace WindowsMonitor.Desktop.ViewModels;

public partial class UpdatesViewModel : ViewModelBase
{
    private readonly MultiCustomerApiClient _apiClient;
    private readonly SettingsService _settingsService;

    public ObservableCollection<ServerWindowsUpdate> Updates { get; } = new();

    /// <summary>
    /// Computed on every read from Updates and raise no change notifications themselves;
    /// NotifyCountsChanged raises them after each reload.
    /// </summary>
    public int CriticalCount => Updates.Count(u => u.IsCritical);
    public int ImportantCount => Updates.Count(u => u.IsImportant);
    public int OtherCount => Updates.Count(u => !u.IsCritical && !u.IsImportant);
    public int TotalCount => Updates.Count;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string _lastUpdated = "Never";

    public UpdatesViewModel(MultiCustomerApiClient apiClient, SettingsService settingsService)
    {
        _apiClient = apiClient;
        _settingsService = settingsService;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Returns without touching IsLoading, ErrorMessage or any previously loaded updates.
        if (!_apiClient.IsConfigured)
        {
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;

            var settings = await _settingsService.LoadAsync();
            // Profiles whose IsEnabled is false are skipped entirely.
            var profiles = settings.CustomerProfiles.Where(p => p.IsEnabled).ToList();

            var errors = new List<string>();
            var allUpdates = new List<ServerWindowsUpdate>();

            foreach (var profile in profiles)
            {
                try
                {
                    var servers = await _apiClient.GetServersAsync(profile.Credential);

                    // Each server task catches its own exception and returns an empty list, so one
                    // failing server does not fault WhenAll and lose the other servers' results.
                    var updateResults = await Task.WhenAll(servers.Select(async server =>
                    {
                        try
                        {
                            var updates = await _apiClient.GetWindowsUpdatesAsync(profile.Credential, server.Id);
                            return updates.Select(u => new ServerWindowsUpdate
                            {
                                ServerId = server.Id,
                                MachineName = server.MachineName,
                                ServerAlias = server.Alias,
                                CustomerProfileId = profile.Id,
                                CustomerName = profile.CustomerNameFor(server.CustomerName),
                                KbArticleId = u.KbArticleId,
                                Title = u.Title,
                                Severity = u.Severity,
                                FirstSeenAt = u.FirstSeenAt,
                                LastSeenAt = u.LastSeenAt
                            }).ToList();
                        }
                        catch (Exception ex)
                        {
                            // The server tasks run concurrently and share this list, so adds are
                            // locked.
                            lock (errors) errors.Add($"{profile.Name} ({server.MachineName}): {ex.Message}");
                            return new List<ServerWindowsUpdate>();
                        }
                    }));

                    allUpdates.AddRange(updateResults.SelectMany(r => r));
                }
                catch (Exception ex)
                {
                    // Reached when listing servers fails, before any server task starts, so no
                    // lock is needed here.
                    errors.Add($"{profile.Name}: {ex.Message}");
                }
            }

            // Partial failures are reported while the collected updates are still sorted and
            // shown.
            if (errors.Count > 0)
            {
                ErrorMessage = $"Could not load updates for some customers: {string.Join("; ", errors)}";
            }

            // Sort by customer and machine, then critical first, then important, then by title.
            var sortedUpdates = allUpdates
                .OrderBy(u => u.CustomerName)
                .ThenBy(u => u.MachineName)
                .ThenByDescending(u => u.IsCritical)
                .ThenByDescending(u => u.IsImportant)
                .ThenBy(u => u.Title)
                .ToList();

            // Updates is bound to the UI, so it is cleared and refilled on the UI thread in one
            // step.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                Updates.Clear();
                foreach (var update in sortedUpdates)
                    Updates.Add(update);

                // Set only when the reload reached this point, including runs with partial errors.
                LastUpdated = DateTime.Now.ToString("HH:mm:ss");
                NotifyCountsChanged();
            });
        }
        catch (Exception ex)
        {
            // Reached when settings fail to load or the UI update throws; the previous Updates
            // stay visible.
            ErrorMessage = $"Failed to load updates: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// All four counts derive from Updates, so they are raised together after each replacement.
    /// </summary>
    private void NotifyCountsChanged()
    {
        OnPropertyChanged(nameof(CriticalCount));
        OnPropertyChanged(nameof(ImportantCount));
        OnPropertyChanged(nameof(OtherCount));
        OnPropertyChanged(nameof(TotalCount));
    }
}
