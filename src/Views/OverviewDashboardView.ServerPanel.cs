/*
 * Builds in code the visual tree for one server entry of the overview dashboard. Each entry is a
 * clickable button that stacks a header, a two-by-two metrics grid and a fallback card. Every
 * element binds by path to the item's data context. Paths beginning with "Server." reach into a
 * nested object, while others such as HasData, Health and InMaintenance sit on the item itself, so
 * one built tree serves any item. BuildServerPanelButton is the entry point: it calls the header,
 * metrics and no-metrics builders, which use the small helpers at the end for badges, bars,
 * bindings and resource lookups. Converters and the symbol font are looked up through this
 * control's resources while the tree is built, so a key that cannot be found at that moment leaves
 * the binding without a converter or keeps the default font.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace WindowsMonitor.Desktop.Views;

public partial class OverviewDashboardView : UserControl
{
    // Item template of the server list: one clickable panel per monitored server.
    private Button BuildServerPanelButton()
    {
        var button = new Button();
        button.Classes.Add("server-panel-button");
        // The button's own DataContext is the list item, so the command is read from the ancestor
        // ItemsControl's DataContext, where the navigation command lives.
        button.Bind(Button.CommandProperty, new Binding("DataContext.NavigateToServerCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty Binding yields the current DataContext, so the command receives the whole item
        // as its parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // Both the metrics grid and the no-metrics card are always added; their IsVisible bindings
        // to HasData and !HasData make only one of them show at a time.
        var root = new StackPanel();
        root.Children.Add(BuildServerHeader());
        root.Children.Add(BuildMetricsGrid());
        root.Children.Add(BuildNoMetricsCard());
        button.Content = root;
        return button;
    }

    private Grid BuildServerHeader()
    {
        // Identity stays in column 0 by default, the star column takes the leftover width, and
        // BuildServerStatus places itself in column 2 so the status sits at the right edge.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 0, 0, 16)
        };

        var identity = new StackPanel { Orientation = Orientation.Horizontal };

        var icon = new TextBlock
        {
            Text = "\uE7F4",
            FontSize = 20,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        // The glyph text relies on the symbol font; when that resource is missing the TextBlock
        // keeps its inherited font.
        ApplySymbolFont(icon);
        BindResource(icon, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        identity.Children.Add(icon);

        var details = new StackPanel();

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var name = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindPath(name, TextBlock.TextProperty, "Server.DisplayName");
        titleRow.Children.Add(name);

        // Trimming at 320 pixels stops a long tag string from widening the header; the full text
        // is cut with an ellipsis.
        var labelText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 320
        };
        BindPath(labelText, TextBlock.TextProperty, "Server.TagsText");
        var labelBadge = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = labelText
        };
        BindResource(labelBadge, Border.BackgroundProperty, "SystemControlHighlightAccentBrush");
        // The badge's visibility comes from a separate flag, so an empty badge with only its
        // accent background is hidden rather than shown.
        BindPath(labelBadge, IsVisibleProperty, "Server.HasTags");
        titleRow.Children.Add(labelBadge);
        details.Children.Add(titleRow);

        var description = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
            Margin = new Thickness(0, 2, 0, 2)
        };
        BindPath(description, TextBlock.TextProperty, "Server.Description");
        BindPath(description, IsVisibleProperty, "Server.HasDescription");
        details.Children.Add(description);

        var notes = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420
        };
        BindPath(notes, TextBlock.TextProperty, "Server.Notes");
        BindPath(notes, IsVisibleProperty, "Server.HasNotes");
        BindResource(notes, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        details.Children.Add(notes);

        var address = new TextBlock { FontSize = 11 };
        BindPath(address, TextBlock.TextProperty, "Server.Address");
        BindPath(address, IsVisibleProperty, "Server.HasAddress");
        BindResource(address, TextBlock.ForegroundProperty, "SystemControlHighlightAccentBrush");
        details.Children.Add(address);

        var versionText = new TextBlock { FontSize = 11, Foreground = Brushes.White };
        BindPath(versionText, TextBlock.TextProperty, "Server.AgentVersion");
        // The uint is an ARGB value with alpha 0xFF, so the badge background is fully opaque.
        var versionBadge = CreateBadge(0xFF555555, versionText);
        versionBadge.Margin = new Thickness(0, 4, 0, 0);
        versionBadge.HorizontalAlignment = HorizontalAlignment.Left;
        // Visibility is derived from the version string itself: null or empty hides the badge, so
        // no separate Has flag is needed.
        BindPath(versionBadge, IsVisibleProperty, "Server.AgentVersion", StringConverters.IsNotNullOrEmpty);
        details.Children.Add(versionBadge);

        identity.Children.Add(details);
        header.Children.Add(identity);

        header.Children.Add(BuildServerStatus());
        return header;
    }

    private StackPanel BuildServerStatus()
    {
        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(status, 2);

        var dot = new Ellipse
        {
            Width = 10,
            Height = 10,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // The dot colour and the status text both come from the same Server.IsActive flag, each
        // through its own converter looked up by key.
        BindPath(dot, Shape.FillProperty, "Server.IsActive", FindConverter("BoolToColorConverter"));
        status.Children.Add(dot);

        var statusText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0)
        };
        BindPath(statusText, TextBlock.TextProperty, "Server.IsActive", FindConverter("BoolToStatusConverter"));
        status.Children.Add(statusText);

        var maintenance = CreateStatusBadge(0xFFFFB300,
            new TextBlock { Text = "In maintenance", FontSize = 11, Foreground = Brushes.Black });
        // InMaintenance is read from the item rather than from Server, unlike the neighbouring
        // badges.
        BindPath(maintenance, IsVisibleProperty, "InMaintenance");
        ToolTip.SetTip(maintenance, "A maintenance window is active: alerts are paused for this server");
        status.Children.Add(maintenance);

        var reboot = CreateStatusBadge(0xFFFFB300,
            new TextBlock { Text = "Reboot pending", FontSize = 11, Foreground = Brushes.Black });
        BindPath(reboot, IsVisibleProperty, "Server.IsRebootPending");
        ToolTip.SetTip(reboot, "Windows is waiting for a restart to finish installing updates");
        status.Children.Add(reboot);

        var endpointsText = new TextBlock { FontSize = 11, Foreground = Brushes.White };
        BindPath(endpointsText, TextBlock.TextProperty, "Server.EndpointsDownText");
        var endpoints = CreateStatusBadge(0xFFE53935, endpointsText);
        BindPath(endpoints, IsVisibleProperty, "Server.HasEndpointsDown");
        ToolTip.SetTip(endpoints, "HTTP(S) endpoints of this server that the hub's last check found down (see Endpoints)");
        status.Children.Add(endpoints);

        var updatesText = new TextBlock { FontSize = 11, Foreground = Brushes.Black };
        BindPath(updatesText, TextBlock.TextProperty, "Server.PendingUpdatesText");
        var updates = CreateStatusBadge(0xFF4FC3F7, updatesText);
        BindPath(updates, IsVisibleProperty, "Server.HasPendingUpdates");
        // Unlike the fixed tooltips on the other badges, this one is bound, so its text follows
        // the item's data.
        BindPath(updates, ToolTip.TipProperty, "Server.PendingUpdatesTooltip");
        status.Children.Add(updates);

        var lastSeen = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BindPath(lastSeen, TextBlock.TextProperty, "LastSeenFormatted");
        BindResource(lastSeen, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        status.Children.Add(lastSeen);

        return status;
    }

    private Grid BuildMetricsGrid()
    {
        // The 16-pixel middle column and row act only as gaps, so cards go in indices 0 and 2. For
        // example, row 2 column 0 is the bottom-left cell.
        var metrics = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,*"),
            RowDefinitions = new RowDefinitions("Auto,16,Auto")
        };
        // The whole grid is hidden when the item has no data, leaving BuildNoMetricsCard's message
        // in its place.
        BindPath(metrics, IsVisibleProperty, "HasData");

        // AddMetricCard returns the card's inner StackPanel, which already holds the label; the
        // value row and bar are appended beneath it.
        var cpu = AddMetricCard(metrics, 0, 0, "CPU");
        cpu.Children.Add(CreatePercentRow("CpuPercent"));
        cpu.Children.Add(CreateUsageBar("CpuPercent", new Thickness(0, 8, 0, 0)));

        var memory = AddMetricCard(metrics, 0, 2, "Memory");
        memory.Children.Add(CreatePercentRow("MemoryPercent"));
        var memoryDetails = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0)
        };
        BindPath(memoryDetails, TextBlock.TextProperty, "MemoryUsedFormatted");
        BindResource(memoryDetails, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        memory.Children.Add(memoryDetails);
        memory.Children.Add(CreateUsageBar("MemoryPercent", new Thickness(0, 4, 0, 0)));

        var disk = AddMetricCard(metrics, 2, 0, "Disk");
        var diskSummary = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        BindPath(diskSummary, TextBlock.TextProperty, "DiskSummary");
        disk.Children.Add(diskSummary);

        var health = AddMetricCard(metrics, 2, 2, "Health");
        var healthRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var healthIcon = new TextBlock
        {
            FontSize = 20,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Text and foreground both come from Health through two different converters, so the glyph
        // and its colour change together.
        BindPath(healthIcon, TextBlock.TextProperty, "Health", FindConverter("HealthStatusToIconConverter"));
        ApplySymbolFont(healthIcon);
        BindPath(healthIcon, TextBlock.ForegroundProperty, "Health", FindConverter("HealthStatusToColorConverter"));
        healthRow.Children.Add(healthIcon);

        var alerts = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        // With AlertCount 3 the format gives "3 alerts"; the word is appended whatever the count.
        BindPath(alerts, TextBlock.TextProperty, "AlertCount", stringFormat: "{0} alerts");
        healthRow.Children.Add(alerts);
        health.Children.Add(healthRow);

        return metrics;
    }

    private Border BuildNoMetricsCard()
    {
        var message = new TextBlock
        {
            Text = "No metrics data available",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(message, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");

        var card = new Border
        {
            Padding = new Thickness(24),
            Child = message
        };
        // The leading "!" is Avalonia's binding negation, making this card the exact complement of
        // the metrics grid.
        BindPath(card, IsVisibleProperty, "!HasData");
        card.Classes.Add("metric-card");
        return card;
    }

    /// <summary>
    /// Wraps a labelled StackPanel in a Border styled by the "metric-card" class and places it in
    /// the given grid cell. The caller fills the returned panel.
    /// </summary>
    private static StackPanel AddMetricCard(Grid grid, int row, int column, string label)
    {
        var labelText = new TextBlock { Text = label };
        labelText.Classes.Add("metric-label");

        var content = new StackPanel();
        content.Children.Add(labelText);

        var card = new Border { Child = content };
        Grid.SetRow(card, row);
        Grid.SetColumn(card, column);
        card.Classes.Add("metric-card");
        grid.Children.Add(card);
        return content;
    }

    private StackPanel CreatePercentRow(string path)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0)
        };

        var value = new TextBlock
        {
            FontSize = 24,
            FontWeight = FontWeight.Bold
        };
        // F1 rounds to one decimal place, so 42.37 shows as "42.4". The "%" sign is a separate,
        // smaller TextBlock, so it is not part of the format.
        BindPath(value, TextBlock.TextProperty, path, stringFormat: "{0:F1}");
        // The same percent path also drives the number's colour through the converter.
        BindPath(value, TextBlock.ForegroundProperty, path, FindConverter("PercentToColorConverter"));
        row.Children.Add(value);

        row.Children.Add(new TextBlock
        {
            Text = "%",
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(2, 0, 0, 4)
        });
        return row;
    }

    /// <summary>
    /// Maximum 100 matches the 0–100 percent values bound to Value, so the bar fill equals the
    /// percentage shown beside it.
    /// </summary>
    private static ProgressBar CreateUsageBar(string path, Thickness margin)
    {
        var bar = new ProgressBar
        {
            Maximum = 100,
            Height = 4,
            Margin = margin
        };
        BindPath(bar, ProgressBar.ValueProperty, path);
        return bar;
    }

    /// <summary>
    /// The background is an ARGB uint turned into an immutable brush; each call creates its own
    /// brush.
    /// </summary>
    private static Border CreateBadge(uint background, Control child)
    {
        return new Border
        {
            Background = new ImmutableSolidColorBrush(background),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 2, 6, 2),
            Child = child
        };
    }

    private static Border CreateStatusBadge(uint background, Control child)
    {
        var badge = CreateBadge(background, child);
        // The right margin of 16 spaces adjacent status badges and keeps the same gap before the
        // last-seen text.
        badge.Margin = new Thickness(0, 0, 16, 0);
        badge.VerticalAlignment = VerticalAlignment.Center;
        return badge;
    }

    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path,
        IValueConverter? converter = null, string? stringFormat = null)
    {
        // Leaving converter and stringFormat null gives a plain path binding against the target's
        // DataContext.
        target.Bind(property, new Binding(path) { Converter = converter, StringFormat = stringFormat });
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // GetResourceObservable keeps re-resolving the key, so the property follows later resource
        // changes, such as a theme switch, instead of keeping the first value.
        target.Bind(property, target.GetResourceObservable(key));
    }

    private IValueConverter? FindConverter(string key)
    {
        // Returns null when the key is missing or the resource is not a converter; callers then
        // bind the raw value.
        return this.FindResource(key) as IValueConverter;
    }

    private void ApplySymbolFont(TextBlock target)
    {
        // The font is assigned only when the resource resolves to a FontFamily; otherwise the
        // target is left untouched.
        if (this.FindResource("SymbolThemeFontFamily") is FontFamily symbolFont)
        {
            target.FontFamily = symbolFont;
        }
    }
}
