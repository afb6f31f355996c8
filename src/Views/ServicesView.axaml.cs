/*
 * Avalonia user control whose content comes from its paired markup file.
 */
using Avalonia.Controls;

namespace WindowsMonitor.Desktop.Views;

public partial class ServicesView : UserControl
{
    public ServicesView()
    {
        // Builds the controls defined in that markup.
        InitializeComponent();
    }
}
