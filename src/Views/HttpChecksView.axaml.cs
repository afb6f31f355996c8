using Avalonia.Controls;

namespace WindowsMonitor.Desktop.Views;

/// <summary>
/// Endpoint list, period selector and response-time chart.
/// </summary>
public partial class HttpChecksView : UserControl
{
    public HttpChecksView()
    {
        InitializeComponent();
    }
}
