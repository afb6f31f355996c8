using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WindowsMonitor.Desktop.Views;

public partial class UptimeView : UserControl
{
    public UptimeView()
    {
        InitializeComponent();
    }
}
