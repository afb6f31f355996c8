/*
 * Avalonia user control whose constructor only loads its XAML-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace WindowsMonitor.Desktop.Views;

public partial class UptimeView : UserControl
{
    public UptimeView()
    {
        InitializeComponent();
    }
}
