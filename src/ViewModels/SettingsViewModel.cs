/*
 * Backs the settings screen, loading stored settings into bindable properties and writing them
 * back through the settings service. InitializeAsync fills the properties and the profile list
 * under an initializing flag, so the change hooks and profile handlers stay quiet while values
 * load. Profile edits go to a separate set of edit fields and are applied only by
 * SaveProfileEditAsync. That method may sign in, then copies the edit fields onto the selected
 * profile and saves. Each save reloads the stored settings, overwrites the fields this model owns,
 * recomputes the connection state and then awaits the OnConnectionChanged callback.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;

namespace WindowsMonitor.Desktop.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    private readonly MultiCustomerApiClient _apiClient;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// True only inside InitializeAsync, where it stops the On...Changed hooks and profile handlers
    /// from marking changes or saving.
    /// </summary>
    private bool _isInitializing;
    private bool _suppressProfileSave; // prevents profile IsEnabled changes from triggering auto-save during Disconnect

    [ObservableProperty]
    private string _apiEndpoint = "https://localhost:5001";

    [ObservableProperty]
    private int _refreshIntervalSeconds = 10;

    [ObservableProperty]
    private string _selectedTheme = "Dark";

    [ObservableProperty]
    private bool _minimizeToTray = true;

    [ObservableProperty]
    private bool _enableDesktopNotifications = true;

    public ObservableCollection<CustomerProfileViewModel> CustomerProfiles { get; } = new();

    /// <summary>
    /// Set by every change hook outside initialization; cleared by SaveAsync and at the end of
    /// InitializeAsync.
    /// </summary>
    [ObservableProperty]
    private bool _hasUnsavedChanges;

    /// <summary>
    /// True only when at least one profile is enabled and the API client reports itself configured;
    /// see UpdateConnectionState.
    /// </summary>
    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private int _enabledProfilesCount;

    public UpdateViewModel? Update { get; init; }
    /// <summary>
    /// Invoked by DisconnectAsync after all profiles are disabled and before the settings are
    /// saved.
    /// </summary>
    public Action? OnDisconnectRequested { get; set; }
    /// <summary>
    /// Awaited at the end of every SaveAsync, after the connection state has been recomputed.
    /// </summary>
    public Func<Task>? OnConnectionChanged { get; set; }

    /// <summary>
    /// Holds the same three names that ApplyTheme maps; any other name falls back to Dark there.
    /// </summary>
    public static List<string> AvailableThemes { get; } = new() { "Light", "Dark", "System" };

    public SettingsViewModel(MultiCustomerApiClient apiClient, SettingsService settingsService)
    {
        _apiClient = apiClient;
        _settingsService = settingsService;
    }

    public async Task InitializeAsync()
    {
        // Set before any property is assigned so that the generated change hooks do not flag these
        // loaded values as unsaved edits.
        _isInitializing = true;
        try
        {
            var s = await _settingsService.LoadAsync();
            ApiEndpoint = s.ApiEndpoint;
            RefreshIntervalSeconds = s.RefreshIntervalSeconds;
            SelectedTheme = s.Theme ?? "Dark";
            MinimizeToTray = s.MinimizeToTray;
            EnableDesktopNotifications = s.EnableDesktopNotifications;

            CustomerProfiles.Clear();
            foreach (var profile in s.CustomerProfiles)
                CustomerProfiles.Add(TrackProfile(new CustomerProfileViewModel(profile)));

            UpdateConnectionState();

            // Sync static tray setting
            App.MinimizeToTray = MinimizeToTray;
        }
        finally
        {
            _isInitializing = false;
            // Runs in finally, so the flags are reset even if loading throws.
            HasUnsavedChanges = false;
        }
    }

    /// <summary>
    /// Subscribes a handler that saves whenever the profile's IsEnabled changes, which makes a
    /// toggle in the list persist at once. Every profile entering CustomerProfiles goes through
    /// here.
    /// </summary>
    private CustomerProfileViewModel TrackProfile(CustomerProfileViewModel profile)
    {
        profile.PropertyChanged += async (_, e) =>
        {
            // Auto-save when a profile's enable state changes. Skipped while
            // disconnecting: that path saves once after all profiles are off.
            if (e.PropertyName == nameof(CustomerProfileViewModel.IsEnabled) && !_isInitializing && !_suppressProfileSave)
                await SaveAsync();
        };
        return profile;
    }

    private void UpdateConnectionState()
    {
        // Example: with three profiles, two of them enabled, and an unconfigured client, the count
        // is 2 and IsConnected is false.
        var enabled = CustomerProfiles.Where(p => p.IsEnabled).ToList();
        EnabledProfilesCount = enabled.Count;
        IsConnected = enabled.Count > 0 && _apiClient.IsConfigured;
    }

    public static void ApplyTheme(string themeName)
    {
        if (Application.Current == null) return;
        // The unmatched arm maps an unknown name, such as a stored value outside AvailableThemes,
        // to Dark. "System" maps to Default, which lets the platform decide.
        Application.Current.RequestedThemeVariant = themeName switch
        {
            "Light" => ThemeVariant.Light,
            "Dark" => ThemeVariant.Dark,
            "System" => ThemeVariant.Default,
            _ => ThemeVariant.Dark
        };
    }

    // ===== Profile Management =====

    [ObservableProperty]
    private CustomerProfileViewModel? _selectedProfile;

    [ObservableProperty]
    private bool _isEditingProfile;

    // Editing state: false = key mode, true = account mode
    [ObservableProperty]
    private bool _editProfileUsesAccount;

    [ObservableProperty]
    private string _editProfileName = string.Empty;

    [ObservableProperty]
    private string _editProfileApiKey = string.Empty;

    [ObservableProperty]
    private bool _editProfileIsEnabled = true;

    [ObservableProperty]
    private string _editProfileUsername = string.Empty;

    [ObservableProperty]
    private string _editProfilePassword = string.Empty;

    [ObservableProperty]
    private string? _editProfileError;

    [ObservableProperty]
    private bool _isSigningIn;

    [RelayCommand]
    private void AddProfile()
    {
        // The profile joins the list and starts in edit mode at once. HasUnsavedChanges marks it
        // as unsaved, and cancelling the edit leaves it in the list.
        var profile = new CustomerProfile
        {
            Name = "New Profile",
            ApiKey = string.Empty,
            IsEnabled = true
        };
        var vm = TrackProfile(new CustomerProfileViewModel(profile));
        CustomerProfiles.Add(vm);
        SelectedProfile = vm;
        StartEditingProfile(vm);
        HasUnsavedChanges = true;
    }

    /// <summary>
    /// Begins inline editing for a profile. No-op for null.
    /// </summary>
    [RelayCommand]
    private void EditProfile(CustomerProfileViewModel? profile)
    {
        if (profile == null) return;

        SelectedProfile = profile;
        StartEditingProfile(profile);
    }

    private void StartEditingProfile(CustomerProfileViewModel profile)
    {
        EditProfileName = profile.Name;
        EditProfileApiKey = profile.ApiKey;
        EditProfileIsEnabled = profile.IsEnabled;
        EditProfileUsesAccount = profile.AuthType == ProfileAuthType.User;
        EditProfileUsername = profile.Username ?? string.Empty;
        // The password is never loaded back from the profile, so an empty field means "keep the
        // current sign-in".
        EditProfilePassword = string.Empty;
        EditProfileError = null;
        IsEditingProfile = true;
    }

    [RelayCommand]
    private async Task SaveProfileEditAsync()
    {
        if (SelectedProfile == null) return;
        var profile = SelectedProfile;
        EditProfileError = null;

        if (EditProfileUsesAccount)
        {
            var username = EditProfileUsername.Trim();
            // Re-sign-in when the credentials changed or the connection was cut.
            var needsSignIn = EditProfilePassword.Length > 0
                           || username != profile.Username
                           || string.IsNullOrEmpty(profile.Token);

            if (username.Length == 0)
            {
                EditProfileError = "Enter your user name on the hub.";
                return;
            }

            if (needsSignIn)
            {
                if (EditProfilePassword.Length == 0)
                {
                    EditProfileError = "Enter your password to sign in.";
                    return;
                }

                IsSigningIn = true;
                try
                {
                    _apiClient.SetBaseUrl(ApiEndpoint);
                    // Sign-in runs before the old session is signed out. If it throws one of the
                    // caught types, control leaves before SignOutAsync and SetSignIn, so the
                    // profile keeps its previous session.
                    var result = await _apiClient.SignInAsync(username, EditProfilePassword, Environment.MachineName);
                    // Retire the previous connection's session before switching over.
                    await _apiClient.SignOutAsync(profile.Credential);
                    profile.SetSignIn(username, result);
                }
                catch (Exception ex) when (ex is HttpRequestException
                                              or TaskCanceledException
                                              or System.Text.Json.JsonException)
                {
                    EditProfileError = "Sign-in failed: " + ex.Message;
                    return;
                }
                finally
                {
                    IsSigningIn = false;
                    // Clears the typed password whether sign-in succeeded or failed.
                    EditProfilePassword = string.Empty;
                }
            }

            profile.AuthType = ProfileAuthType.User;
        }
        else
        {
            var wasAccount = profile.AuthType == ProfileAuthType.User;
            // Switching back to key mode ends any account session. save is false because SaveAsync
            // runs once at the end of this method.
            if (wasAccount) await EndSignInAsync(profile, save: false);
            profile.AuthType = ProfileAuthType.ApiKey;
            profile.ApiKey = EditProfileApiKey.Trim();
        }

        profile.Name = EditProfileName;
        profile.TestResult = null;

        // Without this flag, setting IsEnabled would fire the TrackProfile handler and save before
        // IsEditingProfile is reset. The single save at the end then covers every change.
        _suppressProfileSave = true;
        try { profile.IsEnabled = EditProfileIsEnabled; }
        finally { _suppressProfileSave = false; }

        IsEditingProfile = false;
        await SaveAsync();
    }

    [RelayCommand]
    private void CancelProfileEdit()
    {
        // Only leaves edit mode. The edit fields are discarded and the profile itself is not
        // touched.
        IsEditingProfile = false;
    }

    [RelayCommand]
    private async Task DeleteProfileAsync(CustomerProfileViewModel? profile)
    {
        if (profile == null)
            return;

        // Signs out the profile's credential before the profile is removed and the shortened list
        // is persisted.
        await _apiClient.SignOutAsync(profile.Credential);
        CustomerProfiles.Remove(profile);
        await SaveAsync();
    }

    [RelayCommand]
    private async Task SignOutProfileAsync(CustomerProfileViewModel? profile)
    {
        await EndSignInAsync(profile, save: true);
    }

    private async Task EndSignInAsync(CustomerProfileViewModel? profile, bool save)
    {
        // Returns without a server call when there is no token, which covers API-key profiles and
        // profiles that are already signed out.
        if (profile == null || string.IsNullOrEmpty(profile.Token))
            return;

        await _apiClient.SignOutAsync(profile.Credential);
        profile.ClearSignIn();
        if (save) await SaveAsync();
    }

    [RelayCommand]
    private async Task TestProfileConnectionAsync(CustomerProfileViewModel? profile)
    {
        if (profile == null)
            return;

        // An empty credential is reported locally with a message that fits the auth type, and no
        // request is made.
        if (string.IsNullOrEmpty(profile.Credential))
        {
            profile.LastTestSuccess = false;
            profile.TestResult = profile.AuthType == ProfileAuthType.User
                ? "Not signed in: edit the profile and sign in"
                : "No API key";
            return;
        }

        profile.IsTesting = true;
        try
        {
            _apiClient.SetBaseUrl(ApiEndpoint);
            var (success, message) = await _apiClient.TestConnectionAsync(profile.Credential);
            profile.LastTestSuccess = success;
            // LastTestedAt is only stamped when the call returns; the catch path leaves it at its
            // previous value.
            profile.LastTestedAt = DateTime.Now;
            profile.TestResult = message;
        }
        catch (Exception ex)
        {
            profile.LastTestSuccess = false;
            profile.TestResult = $"Error: {ex.Message}";
        }
        finally
        {
            profile.IsTesting = false;
        }
    }

    // ===== Connection =====

    [RelayCommand]
    private async Task DisconnectAsync()
    {
        // Disable all profiles and notify MainWindow
        _suppressProfileSave = true;
        try
        {
            foreach (var profile in CustomerProfiles)
                profile.IsEnabled = false;
        }
        finally
        {
            _suppressProfileSave = false;
        }
        // Set directly so the UI updates before the callback and the save run.
        // UpdateConnectionState in SaveAsync then recomputes the same values.
        IsConnected = false;
        EnabledProfilesCount = 0;
        OnDisconnectRequested?.Invoke();
        await SaveAsync();
    }

    // ===== Save =====

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Loads the stored settings first and overwrites only the fields this model owns, so any
        // other stored fields are written back as they were.
        var s = await _settingsService.LoadAsync();
        s.ApiEndpoint = ApiEndpoint;
        s.RefreshIntervalSeconds = RefreshIntervalSeconds;
        s.Theme = SelectedTheme;
        s.MinimizeToTray = MinimizeToTray;
        s.EnableDesktopNotifications = EnableDesktopNotifications;
        s.ApiKey = string.Empty; // clear legacy flat key
        // Profiles are written in list order, each converted back to its model through ToModel.
        s.CustomerProfiles = CustomerProfiles.Select(vm => vm.ToModel()).ToList();
        await _settingsService.SaveAsync(s);

        // Points the client at the endpoint that was just saved, before the connection state and
        // the callback use it.
        _apiClient.SetBaseUrl(ApiEndpoint);

        HasUnsavedChanges = false;
        UpdateConnectionState();

        if (OnConnectionChanged != null)
            await OnConnectionChanged();
    }

    partial void OnApiEndpointChanged(string value) { if (!_isInitializing) HasUnsavedChanges = true; }
    partial void OnRefreshIntervalSecondsChanged(int value) { if (!_isInitializing) HasUnsavedChanges = true; }
    /// <summary>
    /// Outside initialization the theme is applied at once, before it is saved.
    /// </summary>
    partial void OnSelectedThemeChanged(string value)
    {
        if (!_isInitializing)
        {
            HasUnsavedChanges = true;
            ApplyTheme(value);
        }
    }
    partial void OnMinimizeToTrayChanged(bool value)
    {
        if (!_isInitializing)
        {
            HasUnsavedChanges = true;
            // Keeps the static App setting in step with the edit right away, as InitializeAsync
            // does after loading.
            App.MinimizeToTray = value;
        }
    }
    partial void OnEnableDesktopNotificationsChanged(bool value) { if (!_isInitializing) HasUnsavedChanges = true; }
}
