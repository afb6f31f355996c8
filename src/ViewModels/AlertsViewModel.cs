using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;

namespace WindowsMonitor.Desktop.ViewModels;

/// <summary>
/// Drives the Alerts view: firing and resolved alert events grouped across
/// all customers, with per-row acknowledge buttons and a read-only list of
/// the rules each server evaluates. Firing/resolved state itself comes from
/// the shared <see cref="AlertService"/> snapshot -- this view just listens
/// for its <c>AlertsUpdated</c> event, which may fire on a background
/// thread, so every UI-collection update is marshaled back to the Avalonia
/// UI thread via <see cref="Dispatcher.UIThread"/>.
/// </summary>
public partial class AlertsViewModel : ViewModelBase
{
    private const int MaxResolvedShown = 50;

    private readonly AlertService _alertService;
    private readonly MultiCustomerApiClient _apiClient;
    private readonly SettingsService _settingsService;

    public ObservableCollection<AlertEvent> FiringAlerts { get; } = new();

    public ObservableCollection<AlertEvent> ResolvedAlerts { get; } = new();

    public ObservableCollection<ServerAlertRule> Rules { get; } = new();

    /// <summary>
    /// Raised to ask the owner to refresh the alert data.
    /// </summary>
    public Func<Task>? RefreshRequested { get; set; }

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isRefreshing;

    public AlertsViewModel(
        AlertService alertService,
        MultiCustomerApiClient apiClient,
        SettingsService settingsService)
    {
        _alertService = alertService;
        _apiClient = apiClient;
        _settingsService = settingsService;
        _alertService.AlertsUpdated += (_, _) => Dispatcher.UIThread.Post(UpdateCollections);
    }

    private void UpdateCollections()
    {
        var source = _alertService.Alerts;

        // Preserve any unsubmitted note text the operator has typed against
        // an alert that's still firing across a refresh, so a poll landing
        // mid-typing doesn't wipe input that hasn't been pushed to the
        // server yet.
        var pendingDrafts = FiringAlerts
            .Where(a => !string.IsNullOrEmpty(a.AckNoteDraft))
            .ToDictionary(a => a.Key, a => a.AckNoteDraft);

        FiringAlerts.Clear();
        foreach (var alert in source.Where(a => a.IsFiring))
        {
            // Drafts are matched by Key, so a draft is carried over only while the same key is
            // still firing. Drafts on alerts that have since resolved are dropped.
            if (pendingDrafts.TryGetValue(alert.Key, out var draft))
            {
                alert.AckNoteDraft = draft;
            }

            FiringAlerts.Add(alert);
        }

        ResolvedAlerts.Clear();
        // Only the first 50 non-firing entries are kept, in the order the service supplies them.
        // Firing alerts are never capped.
        foreach (var alert in source.Where(a => !a.IsFiring).Take(MaxResolvedShown))
        {
            ResolvedAlerts.Add(alert);
        }

        Rules.Clear();
        foreach (var rule in _alertService.Rules)
        {
            Rules.Add(rule);
        }

        ErrorMessage = _alertService.Errors.Count == 0
            ? null
            : "Could not load alerts for some customers: " +
              string.Join("; ", _alertService.Errors.Values.Distinct());
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // With no owner hooked up, the command does nothing and IsRefreshing stays false.
        if (RefreshRequested is null)
        {
            return;
        }

        IsRefreshing = true;
        try
        {
            await RefreshRequested();
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    [RelayCommand]
    private async Task AcknowledgeAsync(AlertEvent? alert)
    {
        if (alert is null || !alert.CanAcknowledge)
        {
            return;
        }

        var settings = await _settingsService.LoadAsync();
        var profile = settings.CustomerProfiles.FirstOrDefault(p => p.Id == alert.ProfileId);
        // If the alert's profile is no longer in the saved settings, the acknowledge is silently
        // skipped with no message.
        if (profile is null)
        {
            return;
        }

        try
        {
            // A null draft stays null. Otherwise surrounding whitespace is trimmed before sending.
            await _alertService.AcknowledgeAsync(_apiClient, profile, alert, alert.AckNoteDraft?.Trim());
            ErrorMessage = null;
        }
        catch (HttpRequestException exception)
        {
            ErrorMessage = $"Could not acknowledge the alert: {exception.Message}";
            // Returning before the refresh keeps this message visible until the next AlertsUpdated
            // rebuild overwrites ErrorMessage.
            return;
        }

        await RefreshAsync();
    }
}
