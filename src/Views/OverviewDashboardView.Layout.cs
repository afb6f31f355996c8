/*
 * Builds the dashboard's whole control tree in code: two button styles, then a scrolling stack of
 * header, error banners, a Sites panel, a loading indicator, an empty-state card and the server
 * list. All changing values arrive through bindings to the DataContext, so the view keeps no state
 * of its own. Bound flags or collection counts decide which sections show. Item templates come
 * from builder methods called once per item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.ViewModels;

namespace WindowsMonitor.Desktop.Views;

public partial class OverviewDashboardView : UserControl
{
    /// <summary>
    /// The hover style reaches into the template's ContentPresenter, which paints the button
    /// background. A count of 0 hides the server list, and "!ServerSummaries.Count" negates it, so
    /// exactly one of the list and the empty card shows.
    /// </summary>
    private void InitializeComponent()
    {
        Styles.Add(new Style(x => x.OfType<Button>().Class("server-panel-button"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundChromeMediumLowBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseHighBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(16)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 16)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("server-panel-button").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SystemControlHighlightListLowBrush")),
            }
        });

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(0, 0, 0, 20),
                        Children =
                        {
                            new StackPanel
                            {
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Text = "Dashboard",
                                        FontSize = 28,
                                        FontWeight = FontWeight.Bold,
                                    },
                                    new TextBlock
                                    {
                                        Text = "Overview of all monitored servers",
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"),
                                    },
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    new ComboBox
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("AvailableTags"),
                                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedTag"),
                                        MinWidth = 140,
                                        [!Visual.IsVisibleProperty] = new Binding("HasTagFilter"),
                                        [ToolTip.TipProperty] = "Show only servers with this tag",
                                    },
                                    new Button
                                    {
                                        [!Button.CommandProperty] = new Binding("RefreshAllServersCommand"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        [ToolTip.TipProperty] = "Refresh all servers",
                                        Content = new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    Text = "\uE72C",
                                                    FontFamily = SymbolFontFamily(),
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    Margin = new Thickness(0, 0, 8, 0),
                                                },
                                                new TextBlock
                                                {
                                                    Text = "Refresh",
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                },
                                            }
                                        }
                                    },
                                }
                            },
                        }
                    },
                    new Border
                    {
                        [!Visual.IsVisibleProperty] = new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty },
                        Background = Brush.Parse("#44FF0000"),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(12),
                        Margin = new Thickness(0, 0, 0, 16),
                        Child = new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                            Foreground = Brushes.White,
                        }
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("ProfileErrors"),
                        Margin = new Thickness(0, 0, 0, 16),
                        [!Visual.IsVisibleProperty] = new Binding("ProfileErrors.Count"),
                        ItemTemplate = new FuncDataTemplate<ProfileError>((_, _) => BuildProfileErrorItem()),
                    },
                    new Button
                    {
                        Classes = { "server-panel-button" },
                        [!Visual.IsVisibleProperty] = new Binding("HasSites"),
                        [!Button.CommandProperty] = new Binding("NavigateToSitesCommand"),
                        [ToolTip.TipProperty] = "Open Sites",
                        Content = new StackPanel
                        {
                            Children =
                            {
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            Text = "\uE909",
                                            FontFamily = SymbolFontFamily(),
                                            FontSize = 20,
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Margin = new Thickness(0, 0, 12, 0),
                                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"),
                                        },
                                        new StackPanel
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    Text = "Sites",
                                                    FontSize = 18,
                                                    FontWeight = FontWeight.SemiBold,
                                                },
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("SitesText"),
                                                    FontSize = 12,
                                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"),
                                                },
                                            }
                                        },
                                        new Border
                                        {
                                            [Grid.ColumnProperty] = 2,
                                            Background = Brush.Parse("#E53935"),
                                            CornerRadius = new CornerRadius(3),
                                            Padding = new Thickness(6, 2, 6, 2),
                                            VerticalAlignment = VerticalAlignment.Center,
                                            [!Visual.IsVisibleProperty] = new Binding("HasSitesDown"),
                                            [ToolTip.TipProperty] = "Sites that the hub's last check found down (see Sites)",
                                            Child = new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Binding("SitesDownCount") { StringFormat = "{0} down" },
                                                FontSize = 11,
                                                Foreground = Brushes.White,
                                            }
                                        },
                                    }
                                },
                                new ItemsControl
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("DownSites"),
                                    [!Visual.IsVisibleProperty] = new Binding("HasSitesDown"),
                                    Margin = new Thickness(0, 12, 0, 0),
                                    ItemTemplate = new FuncDataTemplate<SiteStatus>((_, _) => BuildSiteStatusItem()),
                                },
                            }
                        }
                    },
                    new StackPanel
                    {
                        [!Visual.IsVisibleProperty] = new Binding("IsLoading"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 40, 0, 40),
                        Children =
                        {
                            new ProgressBar
                            {
                                IsIndeterminate = true,
                                Width = 200,
                            },
                            new TextBlock
                            {
                                Text = "Loading servers...",
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Margin = new Thickness(0, 12, 0, 0),
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"),
                            },
                        }
                    },
                    new Border
                    {
                        [!Visual.IsVisibleProperty] = new Binding("!ServerSummaries.Count"),
                        Classes = { "card" },
                        Padding = new Thickness(32),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new StackPanel
                        {
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = "\uE774",
                                    FontFamily = SymbolFontFamily(),
                                    FontSize = 48,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    Opacity = 0.5,
                                },
                                new TextBlock
                                {
                                    Text = "No servers found",
                                    FontSize = 18,
                                    FontWeight = FontWeight.SemiBold,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    Margin = new Thickness(0, 12, 0, 4),
                                },
                                new TextBlock
                                {
                                    Text = "Connect a server using the Windows Monitor Service",
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                },
                            }
                        }
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("ServerSummaries"),
                        [!Visual.IsVisibleProperty] = new Binding("ServerSummaries.Count"),
                        ItemTemplate = new FuncDataTemplate<ServerMetricsSummary>((_, _) => BuildServerPanelButton()),
                    },
                }
            }
        };
    }

    /// <summary>
    /// The two fields are joined as "{0}: {1}", so ProfileName "Prod" with Message "timeout" reads
    /// "Prod: timeout".
    /// </summary>
    private static Control BuildProfileErrorItem() => new Border
    {
        Background = Brush.Parse("#44FF0000"),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(12),
        Margin = new Thickness(0, 0, 0, 8),
        Child = new TextBlock
        {
            [!TextBlock.TextProperty] = new MultiBinding
            {
                StringFormat = "{0}: {1}",
                Bindings = { new Binding("ProfileName"), new Binding("Message") }
            },
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
        }
    };

    /// <summary>
    /// Each down site gets a red dot in the Auto column, with name, URL and message stacked beside
    /// it.
    /// </summary>
    private static Control BuildSiteStatusItem() => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        Margin = new Thickness(0, 0, 0, 6),
        Children =
        {
            new Ellipse
            {
                // The dot is top-aligned with a small top margin, so it stays level with the name
                // line when the message wraps.
                Width = 9,
                Height = 9,
                Fill = Brush.Parse("#E53935"),
                Margin = new Thickness(0, 5, 8, 0),
                VerticalAlignment = VerticalAlignment.Top,
            },
            new StackPanel
            {
                [Grid.ColumnProperty] = 1,
                Children =
                {
                    new TextBlock
                    {
                        // Name "Shop" with CustomerDisplayName "North" shows as "Shop (North)".
                        [!TextBlock.TextProperty] = new MultiBinding
                        {
                            StringFormat = "{0} ({1})",
                            Bindings = { new Binding("Name"), new Binding("CustomerDisplayName") }
                        },
                        FontWeight = FontWeight.SemiBold,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Url"),
                        FontSize = 12,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"),
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Message"),
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                    },
                }
            },
        }
    };

    /// <summary>
    /// Looked up each time a control is built. If there is no running application or the resource
    /// isn't a FontFamily, it falls back to the default font.
    /// </summary>
    private static FontFamily SymbolFontFamily() =>
        Application.Current?.FindResource("SymbolThemeFontFamily") as FontFamily ?? FontFamily.Default;
}
