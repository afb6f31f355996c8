/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace WindowsMonitor.Desktop.Views;

public partial class UpdatesView : UserControl
{
    public UpdatesView()
    {
        // Builds the controls declared in the matching markup.
        InitializeComponent();
    }
}
