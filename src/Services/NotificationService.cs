/*
 * Shows each alert as one popup in the lower right of the primary screen, replacing any popup
 * still open. ShowAlertAsync moves the work onto the UI thread. The popup's view click is
 * re-raised as NotificationClicked, and its Closed handler detaches both handlers and clears the
 * current reference under the shared lock.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using WindowsMonitor.Desktop.Views;
using WindowsMonitor.Desktop.Models;

namespace WindowsMonitor.Desktop.Services;

public class NotificationService
{
    private AlertPopupWindow? _currentPopup;
    private readonly object _popupLock = new();

    public event EventHandler<AlertEvent>? NotificationClicked;

    public void Initialize()
    {
    }

    public async Task ShowAlertAsync(AlertEvent alert)
    {
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            ShowPopupWindow(alert);
        });
    }

    private void ShowPopupWindow(AlertEvent alert)
    {
        lock (_popupLock)
        {
            // Closing the previous popup before replacing the reference keeps at most one popup on
            // screen.
            _currentPopup?.Close();

            _currentPopup = new AlertPopupWindow(alert);
            _currentPopup.ViewClicked += OnPopupViewClicked;
            _currentPopup.Closed += OnPopupClosed;
            PositionPopupWindow(_currentPopup);
            _currentPopup.Show();
        }
    }

    private void PositionPopupWindow(Window popup)
    {
        // Without a desktop lifetime and a main window there are no screens to measure, so the
        // popup keeps its default position.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } mainWindow })
            return;

        var screens = mainWindow.Screens;
        var screen = screens.Primary ?? screens.All.FirstOrDefault();
        if (screen is null)
            return;

        var area = screen.WorkingArea;
        var scaling = screen.Scaling;
        // The working area is in pixels, so the size plus a 20 margin is scaled: right 1920, width
        // 300, scaling 1.5 gives x = 1920 - 480 = 1440.
        var x = area.Right - (int)((popup.Width + 20) * scaling);
        var y = area.Bottom - (int)((popup.Height + 20) * scaling);

        popup.Position = new PixelPoint(x, y);
    }

    private void OnPopupViewClicked(object? sender, AlertEvent alert)
    {
        NotificationClicked?.Invoke(this, alert);
    }

    private void OnPopupClosed(object? sender, EventArgs e)
    {
        if (sender is AlertPopupWindow popup)
        {
            popup.ViewClicked -= OnPopupViewClicked;
            popup.Closed -= OnPopupClosed;
            lock (_popupLock)
            {
                // A popup closed after being replaced must not clear the reference to the newer
                // one.
                if (_currentPopup == popup)
                    _currentPopup = null;
            }
        }
    }

    public void ClosePopup()
    {
        lock (_popupLock)
        {
            _currentPopup?.Close();
            _currentPopup = null;
        }
    }
}
