using Avalonia.Controls;

namespace WindowsMonitor.Desktop.Views;

/// <summary>
/// The main dashboard view.
/// </summary>
public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeLayout();
}
