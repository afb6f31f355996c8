/*
 * Supplies the item layout for uptime bars: a one-row uniform grid holding one Border per item,
 * coloured from the item's Status through a converter resource and showing the item's ToolTip.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace WindowsMonitor.Desktop.Views;

/// <summary>
/// The uptime of each period of the selected range, one coloured bar per bucket.
/// </summary>
public partial class UptimeView : UserControl
{
    private static ITemplate<Panel?> CreateBarsPanelTemplate()
    {
        // A single row makes every bar an equal share of the width.
        return new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });
    }

    private IDataTemplate CreateBarTemplate()
    {
        return new FuncDataTemplate<object>((item, scope) =>
        {
            var bar = new Border();
            bar.Classes.Add("bar");

            // The converter is looked up when each bar is built; if the resource is missing, the
            // cast yields null and Status binds unconverted.
            bar.Bind(Border.BackgroundProperty, new Binding("Status")
            {
                Converter = this.FindResource("UptimeStatusToBrushConverter") as IValueConverter
            });
            bar.Bind(ToolTip.TipProperty, new Binding("ToolTip"));

            return bar;
        });
    }
}
