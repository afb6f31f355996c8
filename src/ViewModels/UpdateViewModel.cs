/*
 * Checks the hub for a newer desktop version, on a timer and on demand, and shows a banner
 * offering to install it. Start sets a timer that first fires one minute later and then every six
 * hours. Each check publishes its result on the UI thread, and an atomic flag stops timer and
 * manual checks from overlapping. Later hides the banner until a newer version appears, and
 * UpdateNow downloads, installs and exits. IsBusy disables both commands while an install runs.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WindowsMonitor.Desktop.Services;

namespace WindowsMonitor.Desktop.ViewModels;

/// <summary>
/// Drives the desktop's self-update: checks the configured API for a newer version
/// and, with the user's say-so, downloads it, swaps the executable and restarts.
/// </summary>
public partial class UpdateViewModel : ViewModelBase, IDisposable
{
    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// Read on each check and each update, so a changed endpoint takes effect without recreating
    /// the view model.
    /// </summary>
    private readonly Func<string> _hubAddress;
    private readonly UpdateService _updateService = new();
    private Timer? _timer;
    /// <summary>
    /// Version the user postponed with Later; timer checks only reshow the banner for a version
    /// newer than this.
    /// </summary>
    private string? _dismissedVersion;
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically in CheckAsync, so a second check that starts while
    /// one is running returns at once.
    /// </summary>
    private int _checking;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BannerText))]
    [NotifyCanExecuteChangedFor(nameof(UpdateNowCommand))]
    private DesktopUpdateOffer? _offer;

    [ObservableProperty]
    private bool _isBannerVisible;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateNowCommand))]
    [NotifyCanExecuteChangedFor(nameof(CheckNowCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _bannerStatus; // "Downloading... 45%", "Restarting...", ...

    [ObservableProperty]
    private string _statusText;

    public UpdateViewModel(Func<string> hubAddress)
    {
        _hubAddress = hubAddress;
        _statusText = UpdateService.IsSupported ? "Not checked yet" : "Updates are only offered to the published app";
    }

    public string CurrentVersion => UpdateService.CurrentVersion;
    public bool IsSupported => UpdateService.IsSupported;
    public string BannerText => Offer is null ? "" : $"Windows Monitor {Offer.Version} is available (you have {CurrentVersion}).";

    public void Start()
    {
        if (!UpdateService.IsSupported)
        {
            return;
        }

        _ = UpdateService.CleanUpAsync();
        // The callback runs on a thread-pool thread, which is why CheckAsync posts every property
        // change through OnUi. Ticks continue until Dispose.
        _timer = new Timer(async _ => await CheckAsync(manual: false), null, FirstCheck, CheckInterval);
    }

    private bool CanCheck() => !IsBusy && UpdateService.IsSupported;

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private Task CheckNowAsync() => CheckAsync(manual: true);

    private async Task CheckAsync(bool manual)
    {
        var hub = _hubAddress();
        if (string.IsNullOrWhiteSpace(hub))
        {
            if (manual)
            {
                await OnUi(() => StatusText = "Set the API endpoint first");
            }
            return;
        }

        // Exchange returns the previous value, so only the caller that changed 0 to 1 continues; a
        // manual check that loses this race returns without updating StatusText.
        if (Interlocked.Exchange(ref _checking, 1) == 1)
        {
            return; // a check is already in flight
        }

        try
        {
            if (manual)
            {
                await OnUi(() => StatusText = "Checking...");
            }

            var offer = await _updateService.CheckAsync(hub);
            await OnUi(() =>
            {
                Offer = offer;
                StatusText = offer is null
                    ? $"Up to date (checked {DateTime.Now:t})"
                    : $"Version {offer.Version} is available";

                // With "1.2.0" dismissed, a timer check offering 1.2.0 leaves the banner hidden
                // and one offering 1.3.0 shows it. A manual check always shows it, and an install
                // in progress keeps it as it is.
                if (offer is not null && !IsBusy
                    && (manual || _dismissedVersion is null || UpdateService.IsNewer(offer.Version, _dismissedVersion)))
                {
                    IsBannerVisible = true;
                }
                if (offer is null && !IsBusy)
                {
                    IsBannerVisible = false;
                }
            });
        }
        catch (Exception ex)
        {
            // Timer-driven failures are swallowed; only a manual check reports the error.
            if (manual)
            {
                await OnUi(() => StatusText = $"Check failed: {ex.Message}");
            }
        }
        finally
        {
            // Reached only by the caller that set the flag, so it never clears another check's
            // claim.
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    [RelayCommand]
    private void Later()
    {
        _dismissedVersion = Offer?.Version;
        IsBannerVisible = false;
        BannerStatus = null;
    }

    private bool CanUpdateNow() => !IsBusy && Offer is not null;

    [RelayCommand(CanExecute = nameof(CanUpdateNow))]
    private async Task UpdateNowAsync()
    {
        // Snapshot, so a timer check that replaces Offer mid-install cannot change the version
        // being downloaded.
        var offer = Offer;
        var hub = _hubAddress();
        var exe = UpdateService.ExecutablePath;
        if (offer is null || string.IsNullOrWhiteSpace(hub) || exe is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var dir = Path.GetDirectoryName(exe)!;
            if (!UpdateService.CanReplaceExecutable(exe))
            {
                // The finally below still clears IsBusy on this early return.
                BannerStatus = $"Can't replace the program in {dir}; download it from {hub.TrimEnd('/')}/download";
                return;
            }

            BannerStatus = "Downloading...";
            // Progress<T> posts reports to the synchronization context current when it is created,
            // so percentages reach BannerStatus there rather than on the download thread.
            var progress = new Progress<int>(percent => BannerStatus = $"Downloading... {percent}%");
            var staged = await Task.Run(() => _updateService.DownloadAsync(hub, offer, progress));

            BannerStatus = "Restarting...";
            UpdateService.InstallAndStart(staged, exe);
            (Avalonia.Application.Current as App)?.ExitApplication();
        }
        catch (Exception ex)
        {
            // The banner stays up with the error, and the command becomes available again for a
            // retry.
            BannerStatus = $"Update failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// InvokeAsync returns a DispatcherOperation; GetTask turns it into a Task callers can await.
    /// </summary>
    private static Task OnUi(Action action) => Dispatcher.UIThread.InvokeAsync(action).GetTask();

    public void Dispose()
    {
        // Stops further timer ticks before the service they use is disposed.
        _timer?.Dispose();
        _updateService.Dispose();
        GC.SuppressFinalize(this);
    }
}
