using Avalonia.Controls;

namespace WindowsMonitor.Desktop.Views;

/// <summary>
/// Detailed metrics of the selected server (the Metrics page).
/// </summary>
public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeLayout();
}
