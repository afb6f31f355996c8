/*
 * Builds the settings control, loading its XAML-defined layout when constructed.
 */
using Avalonia.Controls;

namespace WindowsMonitor.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
