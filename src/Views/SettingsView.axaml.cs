using Avalonia.Controls;
using WindowsMonitor.Desktop.ViewModels;

namespace WindowsMonitor.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
