/*
 * Builds, in code, the Avalonia controls that show uptime rows and incident entries for
 * UptimeView. CreateUptimeItemTemplate returns a template that creates a fresh control tree for
 * each UptimeItem. CreateIncidentItem returns a single tree. Every value in both trees comes from
 * bindings by property name against the DataContext the controls receive. Both use
 * SetMutedForeground for secondary text and FindStaticResource to look up the status-to-brush
 * converter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using WindowsMonitor.Desktop.Models;

namespace WindowsMonitor.Desktop.Views;

public partial class UptimeView : UserControl
{
    // One row per server or site: name, state, uptime and its bars; a click selects it.
    private IDataTemplate CreateUptimeItemTemplate()
    {
        // The two ignored lambda arguments are the item and the name scope. Nothing reads the item
        // directly, so every displayed value arrives through bindings on the DataContext.
        return new FuncDataTemplate<UptimeItem>((_, _) =>
        {
            var button = new Button();
            button.Classes.Add("uptime-server");
            // BindClass adds or removes the "selected" style class as IsSelected changes, so
            // selection styling follows the model.
            button.BindClass("selected", new Binding("IsSelected"), null);
            // The button's DataContext is the UptimeItem, so the command is found by walking up to
            // the enclosing UptimeView and reading SelectItemCommand from that view's DataContext.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectItemCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UptimeView) }
            });
            // An empty Binding passes the whole DataContext, so the command receives the clicked
            // UptimeItem itself.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var title = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));

            var badgeText = new TextBlock { FontSize = 11, Foreground = Brushes.White };
            badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
            var badge = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#555555")),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 1, 6, 1),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = badgeText,
            };
            // Visibility comes from HasBadge, not from Badge's text, so the grey pill shows or
            // hides purely on that flag.
            badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));

            var customer = new TextBlock { FontSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            customer.Bind(TextBlock.TextProperty, new Binding("CustomerDisplayName"));
            SetMutedForeground(customer);

            var state = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            state.Bind(TextBlock.TextProperty, new Binding("StateText"));
            // If the resource is missing or is not an IValueConverter, the as-cast yields null and
            // Status is bound with no conversion.
            state.Bind(TextBlock.ForegroundProperty, new Binding("Status")
            {
                Converter = FindStaticResource("UptimeStatusToBrushConverter") as IValueConverter
            });

            var uptime = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            uptime.Bind(TextBlock.TextProperty, new Binding("UptimeText"));

            var nameRow = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                Children = { title, badge, customer },
            };
            var stateRow = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 12,
                Children = { state, uptime },
            };
            // Column 1 is the Auto column of the grid assembled below. The state row hugs the
            // right edge, and nameRow, left at the default column 0, takes the remaining star
            // width.
            Grid.SetColumn(stateRow, 1);

            var detail = new TextBlock { FontSize = 12, Margin = new Thickness(0, 2, 0, 0) };
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
            SetMutedForeground(detail);

            var bars = new ItemsControl
            {
                ItemsPanel = CreateBarsPanelTemplate(),
                ItemTemplate = CreateBarTemplate(),
                Margin = new Thickness(0, 8, 0, 4),
            };
            // Each bucket in Buckets becomes one bar, laid out by the panel template and drawn by
            // the bar template set just above.
            bars.Bind(ItemsControl.ItemsSourceProperty, new Binding("Buckets"));

            var lost = new TextBlock { FontSize = 12 };
            lost.Bind(TextBlock.TextProperty, new Binding("LostText"));
            SetMutedForeground(lost);

            // Stacks the header grid, detail line, bars and lost-time text top to bottom in this
            // order.
            button.Content = new StackPanel
            {
                Children =
                {
                    new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { nameRow, stateRow } },
                    detail,
                    bars,
                    lost,
                },
            };
            return button;
        });
    }

    // One downtime or maintenance stretch of the selected row.
    private Control CreateIncidentItem()
    {
        var dot = new Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 4, 10, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
        // Severity goes through the same converter as the row's Status, so a dot is coloured the
        // same way as a state.
        dot.Bind(Shape.FillProperty, new Binding("Severity")
        {
            Converter = FindStaticResource("UptimeStatusToBrushConverter") as IValueConverter
        });

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var when = new TextBlock { FontSize = 12 };
        // StringFormat joins the two values. For example, StartText "08:00" and DurationText "5
        // min" display as "08:00 · 5 min".
        when.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0} · {1}",
            Bindings = { new Binding("StartText"), new Binding("DurationText") },
        });
        SetMutedForeground(when);

        var maintenance = new TextBlock { Text = "During maintenance: not counted", FontSize = 12 };
        // The text is fixed; only its visibility depends on the item, through InMaintenance.
        maintenance.Bind(Visual.IsVisibleProperty, new Binding("InMaintenance"));
        SetMutedForeground(maintenance);

        var details = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        details.Bind(TextBlock.TextProperty, new Binding("Details"));
        details.Bind(Visual.IsVisibleProperty, new Binding("HasDetails"));

        var alerts = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        alerts.Bind(TextBlock.TextProperty, new Binding("AlertsText"));
        alerts.Bind(Visual.IsVisibleProperty, new Binding("HasAlerts"));
        SetMutedForeground(alerts);

        var body = new StackPanel { Children = { title, when, maintenance, details, alerts } };
        Grid.SetColumn(body, 1);

        // The Auto column fits the 10-pixel dot plus its margin. The star column gives the
        // wrapping text the rest of the width, and the bottom margin of 10 separates consecutive
        // incidents.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 0, 10),
            Children = { dot, body },
        };
    }
}
