/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace WindowsMonitor.Desktop.Views;

public partial class AlertsView : UserControl
{
    public AlertsView()
    {
        InitializeComponent();
    }
}
