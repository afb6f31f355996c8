using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace WindowsMonitor.Desktop.Views;

/// <summary>
/// Recent run history shown as a sequence of coloured bars.
/// </summary>
public partial class UptimeView : UserControl
{
    private static ITemplate<Panel?> CreateBarsPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });
    }

    private IDataTemplate CreateBarTemplate()
    {
        return new FuncDataTemplate<object>((item, scope) =>
        {
            var bar = new Border();
            bar.Classes.Add("bar");

            var backgroundBinding = new Binding("Status")
            {
                Converter = this.FindResource("UptimeStatusToBrushConverter") as IValueConverter
            };
            bar.Bind(Border.BackgroundProperty, backgroundBinding);
            bar.Bind(ToolTip.TipProperty, new Binding("ToolTip"));

            return bar;
        });
    }
}
