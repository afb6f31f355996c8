using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WindowsMonitor.Desktop.Converters;
using WindowsMonitor.Desktop.Models;

namespace WindowsMonitor.Desktop.Views;

/// <summary>
/// The pop-up shown in the screen's corner when an alert starts firing.
/// </summary>
public class AlertPopupWindow : Window
{
    /// <summary>
    /// Raised with the alert that built this window, before the window closes, so handlers run
    /// while it is still open.
    /// </summary>
    public event EventHandler<AlertEvent>? ViewClicked;

    public AlertPopupWindow(AlertEvent alert)
    {
        Width = 360;
        Height = 160;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        SystemDecorations = SystemDecorations.BorderOnly;
        // Manual means the window does not centre itself; whoever shows it has to set Position.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Title = alert.Title;

        var view = new Button { Content = "View", Classes = { "accent" } };
        view.Click += (_, _) =>
        {
            // The event must fire before Close so subscribers are notified first.
            ViewClicked?.Invoke(this, alert);
            Close();
        };
        var dismiss = new Button { Content = "Dismiss" };
        dismiss.Click += (_, _) => Close();

        // The converter is called directly, so a result that is not an IBrush throws on this cast;
        // a null result leaves the border uncoloured.
        Content = new Border
        {
            Padding = new Thickness(16),
            BorderThickness = new Thickness(0, 0, 0, 4),
            BorderBrush = (IBrush)new SeverityToColorConverter().Convert(alert.Severity, typeof(IBrush), null!, null!),
            Child = new DockPanel
            {
                Children =
                {
                    new StackPanel
                    {
                        // The buttons come first because a DockPanel stretches its last child,
                        // which here is the text stack, over the remaining space.
                        [DockPanel.DockProperty] = Dock.Bottom,
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { dismiss, view }
                    },
                    new StackPanel
                    {
                        Spacing = 4,
                        Children =
                        {
                            new TextBlock { Text = alert.Title, FontSize = 16, FontWeight = FontWeight.Bold },
                            new TextBlock
                            {
                                Text = string.Join(" · ", new[] { alert.RuleName, alert.SourceDisplayName, alert.Severity }.Where(s => !string.IsNullOrEmpty(s))),
                                Opacity = 0.7,
                                TextTrimming = TextTrimming.CharacterEllipsis
                            },
                            new TextBlock { Text = alert.Message, TextWrapping = TextWrapping.Wrap, MaxLines = 3 }
                        }
                    }
                }
            }
        };
    }
}
