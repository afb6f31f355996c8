/*
 * Avalonia user control whose constructor just loads its markup layout.
 */
using Avalonia.Controls;

namespace WindowsMonitor.Desktop.Views;

public partial class OverviewDashboardView : UserControl
{
    public OverviewDashboardView()
    {
        // Builds the controls declared in this view's XAML.
        InitializeComponent();
    }
}
