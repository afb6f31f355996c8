/*
 * Sets up the desktop app. On framework startup it creates the notification service, the main view
 * model and the window, and hooks up shutdown and notification-click events. It then awaits the
 * view model's async initialization before applying the selected theme. The _isExiting flag is set
 * both on a lifetime shutdown request and by ExitApplication. The tray and menu handlers route to
 * ShowMainWindow or ExitApplication.
 */
namespace WindowsMonitor.Desktop;

using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;
using WindowsMonitor.Desktop.ViewModels;
using WindowsMonitor.Desktop.Views;

public class App : Application
{
    private MainWindow? _mainWindow;
    private MainWindowViewModel? _mainWindowViewModel;
    private bool _isExiting = false;
    private NotificationService? _notificationService;

    public NotificationService? NotificationService => _notificationService;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Because the method awaits, the theme and the base call run only after InitializeAsync
    /// finishes in desktop mode. Otherwise the base call runs at once.
    /// </summary>
    public override async void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            DisableAvaloniaDataAnnotationValidation();

            // Initialize notification service
            _notificationService = new NotificationService();
            _notificationService.Initialize();
            _notificationService.NotificationClicked += OnNotificationClicked;

            _mainWindowViewModel = new MainWindowViewModel();
            // The service is handed over before InitializeAsync runs, so initialization can
            // already use it.
            _mainWindowViewModel.SetNotificationService(_notificationService);

            _mainWindow = new MainWindow
            {
                DataContext = _mainWindowViewModel,
            };

            desktop.MainWindow = _mainWindow;
            desktop.ShutdownRequested += Desktop_ShutdownRequested;

            // Initialize view model asynchronously
            await _mainWindowViewModel.InitializeAsync();

            // Apply the selected theme
            SettingsViewModel.ApplyTheme(_mainWindowViewModel.SettingsViewModel.SelectedTheme);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void OnNotificationClicked(object? sender, AlertEvent e)
    {
        // Show main window and navigate to alerts
        ShowMainWindow();
        // If startup never ran under a desktop lifetime, the view model is null and no navigation
        // happens.
        _mainWindowViewModel?.NavigateToAlertsCommand.Execute(null);
    }

    /// <summary>
    /// The array snapshot is needed because removing items while enumerating DataValidators
    /// directly would invalidate the enumeration.
    /// </summary>
    private void DisableAvaloniaDataAnnotationValidation()
    {
        // Get an array of plugins to remove
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        // remove each entry found
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }

    private void Desktop_ShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        _isExiting = true;
    }

    private void TrayIcon_Clicked(object? sender, EventArgs e)
    {
        ShowMainWindow();
    }

    private void ShowWindow_Click(object? sender, EventArgs e)
    {
        ShowMainWindow();
    }

    private void Exit_Click(object? sender, EventArgs e)
    {
        ExitApplication();
    }

    public void ShowMainWindow()
    {
        // Before startup creates the window this does nothing. Otherwise it shows the window,
        // restores it from minimized or maximized to Normal, then activates it.
        if (_mainWindow != null)
        {
            _mainWindow.Show();
            _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Activate();
        }
    }

    public void ExitApplication()
    {
        // The flag is set before Shutdown, so code reacting during shutdown already sees IsExiting
        // as true.
        _isExiting = true;
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }

    public bool IsExiting => _isExiting;
    public static bool MinimizeToTray { get; set; } = true;
}
