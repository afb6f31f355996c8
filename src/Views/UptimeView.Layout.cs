/*
 * Builds the uptime view's entire visual tree in code, without markup. InitializeComponent
 * registers styles and a shared item template, then stacks header, error banner, metric cards,
 * legend and loading bar along the top of a DockPanel and lets the scrollable body fill what is
 * left. Nearly every displayed value comes from bindings to DataContext paths named in strings, so
 * the view keeps no state beyond its styles and resources. Theme colors are looked up dynamically
 * by key, while the item template and converter are fetched once through FindStaticResource, so
 * the template must be registered before the body is built.
 */
namespace WindowsMonitor.Desktop.Views
{
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Presenters;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using Avalonia.Styling;
    using WindowsMonitor.Desktop.Models;

    public partial class UptimeView : UserControl
    {
        /// <summary>
        /// Theme brush key for secondary text; it is bound as a dynamic resource, so the color
        /// follows theme changes at run time.
        /// </summary>
        private const string MutedBrushKey = "SystemControlForegroundBaseMediumBrush";
        /// <summary>
        /// Accent brush key shared by the selected range button, its hover state and the border of
        /// a selected server entry.
        /// </summary>
        private const string AccentBrushKey = "SystemControlHighlightAccentBrush";

        /// <summary>
        /// Order matters here: the template goes into Resources before CreateBody runs, because
        /// CreateBody fetches it by key through FindStaticResource and would otherwise get null.
        /// The DockPanel docks its Top children in the order they are added and gives the remaining
        /// space to the last child, which is the undocked body.
        /// </summary>
        private void InitializeComponent()
        {
            AddStyles();
            Resources.Add("UptimeItemTemplate", CreateUptimeItemTemplate());

            var root = new DockPanel();
            root.Children.Add(CreateHeader());
            root.Children.Add(CreateErrorBanner());
            root.Children.Add(CreateMetrics());
            root.Children.Add(CreateLegend());
            root.Children.Add(CreateLoadingBar());
            root.Children.Add(CreateBody());
            Content = root;
        }

        /// <summary>
        /// Registers view-level styles; each selector matches controls by the style classes that
        /// the Create methods below add to them.
        /// </summary>
        private void AddStyles()
        {
            // Base look for range buttons, with a fully transparent background (alpha byte 00), so
            // only a selected button shows a fill.
            Styles.Add(new Style(x => x.OfType<Button>().Class("range"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 6, 14, 6)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                },
            });

            // Added after the base range style and matching one more class, so its background and
            // foreground take effect whenever a range button also carries the selected class.
            Styles.Add(new Style(x => x.OfType<Button>().Class("range").Class("selected"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension(AccentBrushKey)),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                },
            });

            // Reaches into the button's template and sets the ContentPresenter directly, so a
            // selected range button still shows the accent fill and white text on its presenter
            // while the pointer is over it.
            Styles.Add(new Style(x => x.OfType<Button>().Class("range").Class("selected").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension(AccentBrushKey)),
                    new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                },
            });

            // Card look for each server or site entry. The 1-unit border is transparent until the
            // selected class swaps in the accent brush, so selecting an entry changes only its
            // color, never its size.
            Styles.Add(new Style(x => x.OfType<Button>().Class("uptime-server"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundChromeMediumLowBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseHighBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 12, 16, 12)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 10)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                },
            });

            // Hover highlight set on the template's presenter rather than on the button itself, in
            // the same way as for the range buttons.
            Styles.Add(new Style(x => x.OfType<Button>().Class("uptime-server").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SystemControlHighlightListLowBrush")),
                },
            });

            Styles.Add(new Style(x => x.OfType<Button>().Class("uptime-server").Class("selected"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension(AccentBrushKey)),
                },
            });

            // Each bar is 30 units high with 1 unit of margin on each side, so neighbouring bars
            // sit 2 units apart; a bar's tooltip opens after 80 ms.
            Styles.Add(new Style(x => x.OfType<Border>().Class("bar"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 30d),
                    new Setter(Layoutable.MarginProperty, new Thickness(1, 0, 1, 0)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(2)),
                    new Setter(ToolTip.ShowDelayProperty, 80),
                },
            });

            // Dims the hovered bar to 70 % opacity so it stands out from its neighbours.
            Styles.Add(new Style(x => x.OfType<Border>().Class("bar").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.7),
                },
            });

            // Shared heading style for the Servers and Sites titles; a local Margin set on a
            // TextBlock takes precedence over the margin given here.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 16d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 4, 0, 8)),
                },
            });
        }

        /// <summary>
        /// Header grid: title and bound subtitle sit in the star column, the toolbar in the Auto
        /// column sized to its content, so a long subtitle wraps instead of pushing the toolbar
        /// aside.
        /// </summary>
        private Control CreateHeader()
        {
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 16),
            };
            DockPanel.SetDock(header, Dock.Top);

            var subtitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            SetMutedForeground(subtitle);

            header.Children.Add(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "Uptime", FontSize = 28, FontWeight = FontWeight.Bold },
                    subtitle,
                },
            });

            var toolbar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0),
            };
            Grid.SetColumn(toolbar, 1);

            // Four range buttons inside a rounded pill; each passes its short range code as the
            // command parameter.
            var ranges = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(3),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2,
                    Children =
                    {
                        CreateRangeButton("Last hour", "1h"),
                        CreateRangeButton("24 hours", "24h"),
                        CreateRangeButton("7 days", "7d"),
                        CreateRangeButton("30 days", "30d"),
                    },
                },
            };
            ranges.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundBaseLowBrush"));
            toolbar.Children.Add(ranges);

            var updated = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            // StringFormat wraps the bound value, so a LastUpdated shown as 10:42 reads Updated
            // 10:42.
            updated.Bind(TextBlock.TextProperty, new Binding("LastUpdated") { StringFormat = "Updated {0}" });
            SetMutedForeground(updated);
            toolbar.Children.Add(updated);

            var refreshIcon = new TextBlock { Text = "\uE72C" };
            // The glyph is meant for the symbol font; if that key is not found, the TextBlock
            // keeps its default font.
            if (FindStaticResource("SymbolThemeFontFamily") is FontFamily symbolFont)
            {
                refreshIcon.FontFamily = symbolFont;
            }

            var refresh = new Button { Content = refreshIcon };
            refresh.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
            ToolTip.SetTip(refresh, "Refresh");
            toolbar.Children.Add(refresh);

            header.Children.Add(toolbar);
            return header;
        }

        /// <summary>
        /// All range buttons share one SelectRangeCommand and are told apart by the range string in
        /// CommandParameter. The selected class is bound through the converter found under
        /// StringEqualsConverter, with this button's range as parameter, so the class is on exactly
        /// when that converter returns true for the current SelectedRange.
        /// </summary>
        private Button CreateRangeButton(string text, string range)
        {
            var button = new Button { Content = text };
            button.Bind(Button.CommandProperty, new Binding("SelectRangeCommand"));
            button.CommandParameter = range;
            button.Classes.Add("range");
            button.BindClass("selected", new Binding("SelectedRange")
            {
                Converter = FindStaticResource("StringEqualsConverter") as IValueConverter,
                ConverterParameter = range,
            }, null);
            return button;
        }

        /// <summary>
        /// Red-tinted banner with a 0x44 alpha over the background. It shows only when ErrorMessage
        /// is non-null and non-empty, so an empty string hides it just as null does.
        /// </summary>
        private Control CreateErrorBanner()
        {
            var message = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                TextWrapping = TextWrapping.Wrap,
            };
            message.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));

            var banner = new Border
            {
                Background = new ImmutableSolidColorBrush(0x44FF0000),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 16),
                Child = message,
            };
            DockPanel.SetDock(banner, Dock.Top);
            banner.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });
            return banner;
        }

        private Control CreateMetrics()
        {
            // Seven columns: cards go in 0, 2, 4 and 6, with fixed 12-unit gutters in 1, 3 and 5.
            // The star columns share the rest equally; at 660 units wide, 660 minus 36 leaves 624,
            // so each card gets 156.
            var metrics = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*,12,*"),
                Margin = new Thickness(0, 0, 0, 12),
            };
            DockPanel.SetDock(metrics, Dock.Top);

            metrics.Children.Add(CreateMetricCard(0, "Average uptime", "AverageUptime"));
            metrics.Children.Add(CreateMetricCard(2, "Down now", "DownNow"));
            metrics.Children.Add(CreateMetricCard(4, "Outages", "OutageCount"));
            metrics.Children.Add(CreateMetricCard(6, "Total downtime", "TotalDowntime"));
            return metrics;
        }

        /// <summary>
        /// column must be an even index so the card lands in a star column of the metrics grid.
        /// Only the value text is bound; the caption is fixed text, and the card's look comes from
        /// its card class rather than from local properties.
        /// </summary>
        private static Control CreateMetricCard(int column, string label, string valuePath)
        {
            var caption = new TextBlock { Text = label };
            caption.Classes.Add("metric-label");

            var value = new TextBlock { FontSize = 26, FontWeight = FontWeight.Bold };
            value.Bind(TextBlock.TextProperty, new Binding(valuePath));

            var card = new Border
            {
                Margin = new Thickness(0),
                Child = new StackPanel { Children = { caption, value } },
            };
            card.Classes.Add("card");
            Grid.SetColumn(card, column);
            return card;
        }

        private Control CreateLegend()
        {
            var legend = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 16,
                Margin = new Thickness(2, 0, 0, 10),
            };
            DockPanel.SetDock(legend, Dock.Top);

            // These styles go into the legend panel's own Styles, so they reach only the swatches
            // and labels inside the legend.
            legend.Styles.Add(new Style(x => x.OfType<Border>().Class("key"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 8d),
                    new Setter(Layoutable.HeightProperty, 13d),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(2)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 0)),
                },
            });
            legend.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("key"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 12d),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(MutedBrushKey)),
                },
            });

            // Colors are ARGB; every swatch is opaque except Not tracked, whose lower alpha makes
            // it translucent.
            legend.Children.Add(CreateLegendItem(0xFF4CAF50, "Up"));
            legend.Children.Add(CreateLegendItem(0xFFC0CA33, "Lost ≤ 5 %"));
            legend.Children.Add(CreateLegendItem(0xFFFB8C00, "Lost ≤ 25 %"));
            legend.Children.Add(CreateLegendItem(0xFFE53935, "Lost > 25 %"));
            legend.Children.Add(CreateLegendItem(0xFF4FC3F7, "Maintenance"));
            legend.Children.Add(CreateLegendItem(0x59808080, "Not tracked"));
            return legend;
        }

        /// <summary>
        /// color is packed ARGB, highest byte alpha; swatch size and label font come from the key
        /// styles on the legend panel.
        /// </summary>
        private static Control CreateLegendItem(uint color, string text)
        {
            var swatch = new Border { Background = new ImmutableSolidColorBrush(color) };
            swatch.Classes.Add("key");

            var label = new TextBlock { Text = text };
            label.Classes.Add("key");

            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { swatch, label },
            };
        }

        /// <summary>
        /// Indeterminate bar that is shown only while IsLoading is true and takes no layout space
        /// otherwise.
        /// </summary>
        private static Control CreateLoadingBar()
        {
            var progress = new ProgressBar
            {
                IsIndeterminate = true,
                Margin = new Thickness(0, 0, 0, 8),
            };
            DockPanel.SetDock(progress, Dock.Top);
            progress.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
            return progress;
        }

        /// <summary>
        /// Both lists share the one UptimeItemTemplate resource. The ScrollViewer wraps only this
        /// body, so the rows docked above stay put while the lists scroll.
        /// </summary>
        private Control CreateBody()
        {
            var content = new StackPanel();

            var serversHeader = new TextBlock { Text = "Servers" };
            serversHeader.Classes.Add("section");
            serversHeader.Bind(Visual.IsVisibleProperty, new Binding("HasSites"));
            content.Children.Add(serversHeader);

            var servers = new ItemsControl();
            servers.Bind(ItemsControl.ItemsSourceProperty, new Binding("Servers"));
            servers.ItemTemplate = FindStaticResource("UptimeItemTemplate") as IDataTemplate;
            content.Children.Add(servers);

            var noServers = new TextBlock
            {
                Text = "No monitored servers.",
                Margin = new Thickness(0, 8, 0, 8),
            };
            // The leading ! converts the count to a boolean and negates it: a Count of 0 gives
            // true and shows the message, a Count of 3 gives false and hides it.
            noServers.Bind(Visual.IsVisibleProperty, new Binding("!Servers.Count"));
            SetMutedForeground(noServers);
            content.Children.Add(noServers);

            var sitesHeader = new TextBlock { Text = "Sites", Margin = new Thickness(0, 12, 0, 8) };
            sitesHeader.Classes.Add("section");
            sitesHeader.Bind(Visual.IsVisibleProperty, new Binding("HasSites"));
            content.Children.Add(sitesHeader);

            var sites = new ItemsControl();
            sites.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sites"));
            sites.ItemTemplate = FindStaticResource("UptimeItemTemplate") as IDataTemplate;
            // The Sites heading and list both follow HasSites, so they appear and disappear
            // together.
            sites.Bind(Visual.IsVisibleProperty, new Binding("HasSites"));
            content.Children.Add(sites);

            content.Children.Add(CreateIncidentsCard());

            return new ScrollViewer { Content = content };
        }

        /// <summary>
        /// Detail card for the selected entry, shown only while HasSelectedItem is true; its title,
        /// description and incident list are all bound to view-model paths.
        /// </summary>
        private Control CreateIncidentsCard()
        {
            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 0, 0, 4),
            };
            title.Bind(TextBlock.TextProperty, new Binding("IncidentsTitle"));

            var description = new TextBlock
            {
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 12),
            };
            // When SelectedItem is null the path cannot resolve, and FallbackValue then shows an
            // empty line.
            description.Bind(TextBlock.TextProperty, new Binding("SelectedItem.LostText") { FallbackValue = "" });
            SetMutedForeground(description);

            var noIncidents = new TextBlock { Text = "No downtime or maintenance in this period." };
            // The empty-state text has its own HasNoIncidents flag instead of a count check, so
            // the view model decides when it shows.
            noIncidents.Bind(Visual.IsVisibleProperty, new Binding("HasNoIncidents"));
            SetMutedForeground(noIncidents);

            var incidents = new ItemsControl();
            incidents.Bind(ItemsControl.ItemsSourceProperty, new Binding("Incidents"));
            // The template matches only UptimeIncident items and ignores both of its arguments;
            // each item gets a fresh control from CreateIncidentItem.
            incidents.ItemTemplate = new FuncDataTemplate<UptimeIncident>((_, _) => CreateIncidentItem());

            var card = new Border
            {
                Margin = new Thickness(0, 6, 0, 0),
                Child = new StackPanel
                {
                    Children = { title, description, noIncidents, incidents },
                },
            };
            card.Classes.Add("card");
            card.Bind(Visual.IsVisibleProperty, new Binding("HasSelectedItem"));
            return card;
        }

        /// <summary>
        /// Binding the theme brush dynamically rather than assigning it once lets muted text follow
        /// a theme switch.
        /// </summary>
        private static void SetMutedForeground(TextBlock textBlock)
        {
            textBlock.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(MutedBrushKey));
        }

        /// <summary>
        /// Searches this control and its ancestors' resources first, then the application's;
        /// returns null if neither has the key or there is no current Application. Callers cast
        /// with as, so a missing or wrongly typed resource becomes null.
        /// </summary>
        private object? FindStaticResource(string key)
        {
            return this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);
        }
    }
}
