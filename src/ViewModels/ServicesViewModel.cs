/*
 * Collects Windows service statuses from every enabled customer profile and shows them in a list
 * that can be filtered. RefreshAsync loads the settings, asks the API for each profile's servers,
 * then fetches every server's services at the same time and flattens them into one sorted list.
 * Errors are gathered instead of stopping the refresh, so customers or servers that fail are
 * skipped and named in ErrorMessage. The sorted list is stored in _allServices on the UI thread,
 * and ApplyFilter rebuilds the bound Services collection from it whenever the list or
 * ShowRunningAutomaticServices changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;
using Avalonia.Threading;

namespace WindowsMonitor.Desktop.ViewModels;

/// <summary>
/// Holds a profile id, profile name and message describing one failed load.
/// </summary>
public class ProfileError
{
    public string ProfileId { get; set; } = string.Empty;
    public string ProfileName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public partial class ServicesViewModel : ViewModelBase
{
    private readonly MultiCustomerApiClient _apiClient;
    private readonly SettingsService _settingsService;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private string _lastUpdated = "Never";

    /// <summary>
    /// Full unfiltered result of the last successful refresh; the count properties read from this
    /// list, while Services holds only the filtered view.
    /// </summary>
    private List<ServerServiceStatus> _allServices = new();

    [ObservableProperty]
    private bool _showRunningAutomaticServices;

    /// <summary>
    /// Runs when the toggle changes, so the visible list updates without fetching again.
    /// </summary>
    partial void OnShowRunningAutomaticServicesChanged(bool value)
    {
        ApplyFilter();
    }

    public ObservableCollection<ServerServiceStatus> Services { get; } = new();

    public ServicesViewModel(MultiCustomerApiClient apiClient, SettingsService settingsService)
    {
        _apiClient = apiClient;
        _settingsService = settingsService;
    }

     [RelayCommand]
     public async Task RefreshAsync()
     {
         // With no configured client the refresh returns early, so the current list, error and
         // timestamp stay as they are.
         if (!_apiClient.IsConfigured) { return; }

         try
         {
             IsLoading = true;
             ErrorMessage = null;

             var settings = await _settingsService.LoadAsync();
             var profiles = settings.CustomerProfiles.Where(p => p.IsEnabled).ToList();

             var errors = new List<string>();
             var allServices = new List<ServerServiceStatus>();

             foreach (var profile in profiles)
             {
                 try
                  {
                       var servers = await _apiClient.GetServersAsync(profile.Credential);
                       // Each server's fetch returns its own list, so no shared list is written
                       // from inside the concurrent lambdas.
                       var results = await Task.WhenAll(servers.Select(async server =>
                       {
                           try
                           {
                               var services = await _apiClient.GetServiceStatusesAsync(profile.Credential, server.Id);
                               return services.Select(s => new ServerServiceStatus
                               {
                                   ServerId = server.Id,
                                   MachineName = server.MachineName,
                                   ServerAlias = server.Alias,
                                   CustomerProfileId = profile.Id,
                                   CustomerName = profile.CustomerNameFor(server.CustomerName),
                                   ServiceName = s.ServiceName,
                                   Status = s.Status,
                                   ChangedAt = s.ChangedAt,
                                   LastSeenAt = s.LastSeenAt,
                                   DisplayName = s.DisplayName,
                                   StartType = s.StartType,
                                   IsConfigured = s.IsConfigured
                               }).ToList();
                           }
                           catch (Exception ex)
                           {
                               // The lock guards errors because several server tasks can fail at
                               // the same time; a failed server yields an empty list, so its
                               // siblings' services are still kept.
                               lock (errors) errors.Add($"{profile.Name} ({server.MachineName}): {ex.Message}");
                               return new List<ServerServiceStatus>();
                           }
                      }));

                    allServices.AddRange(results.SelectMany(r => r));
                  }
                 catch (Exception ex)
                 {
                     // Reached when the server list for a profile can't be loaded; no server tasks
                     // for that profile are running by then, so the add needs no lock.
                     errors.Add($"{profile.Name}: {ex.Message}");
                 }
             }

             // A partial failure still shows the services that did load, for example one of two
             // servers failing leaves the other's services listed.
             if (errors.Count > 0)
             {
                 ErrorMessage = $"Could not load services for some customers: {string.Join("; ", errors)}";
             }

             // OrderBy on a bool puts false before true, so services that are not running come
             // first, then the list is ordered by customer, machine and service name.
             var sortedServices = allServices
                .OrderBy(s => s.IsRunning)
                .ThenBy(s => s.CustomerName)
                .ThenBy(s => s.MachineName)
                .ThenBy(s => s.ServiceName)
                .ToList();

              // Replacing the list and raising change events must happen on the UI thread because
              // Services is bound to the view.
              await Dispatcher.UIThread.InvokeAsync(() =>
              {
                    _allServices = sortedServices;
                    ApplyFilter();
                    LastUpdated = DateTime.Now.ToString("HH:mm:ss");
                    // These counts are computed from _allServices and have no backing fields, so
                    // they must be announced by hand after the list changes.
                    OnPropertyChanged(nameof(RunningCount));
                    OnPropertyChanged(nameof(StoppedCount));
                    OnPropertyChanged(nameof(OtherCount));
              });
          }
          catch (Exception ex)
          {
              ErrorMessage = $"Failed to load services: {ex.Message}";
         }
         finally
         {
             IsLoading = false;
         }
      }

      private void ApplyFilter()
      {
          Services.Clear();
          foreach (var s in _allServices)
          {
              // When the toggle is off, entries that are running and whose IsConfigured equals
              // false are left out, and all other entries are shown.
              if (!ShowRunningAutomaticServices && s.IsRunning && s.IsConfigured == false)
              {
                  continue;
              }
              Services.Add(s);
          }
          OnPropertyChanged(nameof(HiddenCount));
      }

    public int RunningCount => _allServices.Count(s => s.IsRunning);
    public int StoppedCount => _allServices.Count(s => s.IsStopped);
    public int OtherCount => _allServices.Count(s => !s.IsRunning && !s.IsStopped);
    /// <summary>
    /// Number of entries the filter left out, for example 40 loaded and 32 shown gives 8.
    /// </summary>
    public int HiddenCount => _allServices.Count - Services.Count;
}
