/*
 * Builds the whole dashboard's visual tree in C# instead of markup. InitializeLayout creates each
 * section as a local control, then stacks them in a fixed order inside one scrolling panel, which
 * becomes the view's Content. Almost every displayed value comes from a binding by property name,
 * so the controls hold no data and update from whatever object is the DataContext. Rows for
 * servers, adapters, checks, processes, events, disks and certificates come from small builder
 * methods, which FuncDataTemplate calls whenever a template is applied. Converters and brushes are
 * looked up by key through FindStaticResource and SecondaryForeground, so they depend on resources
 * defined on the view or the application.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LiveChartsCore.SkiaSharpView.Avalonia;
using WindowsMonitor.Desktop.Models;

namespace WindowsMonitor.Desktop.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Every section is built before any of them is attached, and one ScrollViewer is assigned to
    /// Content at the end, so calling this again replaces the entire tree with new controls and new
    /// bindings. Throughout, the indexer form [!Property] = binding attaches a binding, while
    /// [Property] = value sets a plain or attached property once. For example, Grid.ColumnProperty
    /// is set this way to place a child in a column.
    /// </summary>
    private void InitializeLayout()
    {
        // The glyph string only looks like an icon when it is drawn in a symbol font. The
        // TextBlock is created ahead of the header so its font can be set conditionally before it
        // becomes the refresh button's content.
        var refreshIcon = new TextBlock { Text = "\uE72C" };
        // The pattern match both finds the resource and checks its type. If the key is missing
        // from both the view and the application, or maps to something other than a FontFamily,
        // the TextBlock keeps its inherited font.
        if (FindStaticResource("SymbolThemeFontFamily") is FontFamily symbolFont)
            refreshIcon.FontFamily = symbolFont;

        // Column 0 is star-sized, so the title block takes whatever width is left over. Column 1
        // is Auto, so the server picker and refresh button keep their natural width at the right
        // edge. The bottom margin of 20 separates the header from the error banner or summary
        // cards below it.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 20),
            Children =
            {
                new StackPanel
                {
                    // The stack holds the title, the subtitle and an optional host row. The host
                    // row's visibility is bound to HostSummary through IsNotNullOrEmpty. Because
                    // both badges are children of that row, they disappear with it when
                    // HostSummary is null or empty, even if IsRebootPending is true or
                    // ShutdownNoticeText has text.
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Metrics",
                            FontSize = 28,
                            FontWeight = FontWeight.Bold
                        },
                        new TextBlock
                        {
                            Text = "Detailed metrics for selected server",
                            [!TextBlock.ForegroundProperty] = SecondaryForeground()
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Margin = new Thickness(0, 6, 0, 0),
                            [!Visual.IsVisibleProperty] = new Binding("HostSummary") { Converter = StringConverters.IsNotNullOrEmpty },
                            Children =
                            {
                                new TextBlock
                                {
                                    // Each badge also has its own visibility rule. The first
                                    // follows the IsRebootPending boolean directly and carries a
                                    // fixed tooltip string. The second shows only when
                                    // ShutdownNoticeText is non-empty, and its tooltip is bound to
                                    // ShutdownNoticeTip, so that text can change with the data.
                                    [!TextBlock.TextProperty] = new Binding("HostSummary"),
                                    FontSize = 12,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    [!TextBlock.ForegroundProperty] = SecondaryForeground()
                                },
                                new Border
                                {
                                    Background = new ImmutableSolidColorBrush(0xFFFFB300),
                                    CornerRadius = new CornerRadius(3),
                                    Padding = new Thickness(6, 1, 6, 1),
                                    [!Visual.IsVisibleProperty] = new Binding("IsRebootPending"),
                                    [ToolTip.TipProperty] = "Windows is waiting for a restart to finish installing updates",
                                    Child = new TextBlock
                                    {
                                        Text = "Reboot pending",
                                        FontSize = 11,
                                        Foreground = new ImmutableSolidColorBrush(0xFF000000)
                                    }
                                },
                                new Border
                                {
                                    Background = new ImmutableSolidColorBrush(0xFF4FC3F7),
                                    CornerRadius = new CornerRadius(3),
                                    Padding = new Thickness(6, 1, 6, 1),
                                    [!Visual.IsVisibleProperty] = new Binding("ShutdownNoticeText") { Converter = StringConverters.IsNotNullOrEmpty },
                                    [!ToolTip.TipProperty] = new Binding("ShutdownNoticeTip"),
                                    Child = new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("ShutdownNoticeText"),
                                        FontSize = 11,
                                        Foreground = new ImmutableSolidColorBrush(0xFF000000)
                                    }
                                }
                            }
                        }
                    }
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            // Both ItemsSource and SelectedItem are bound on the picker. Avalonia
                            // registers SelectedItem as two-way by default, so choosing an entry
                            // writes back to SelectedServer, and every card that binds through
                            // SelectedServer follows the choice. The refresh button has no handler
                            // of its own; it only executes whatever RefreshDataCommand the
                            // DataContext exposes.
                            Text = "Server:",
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 8, 0)
                        },
                        new ComboBox
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Servers"),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedServer"),
                            MinWidth = 200,
                            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildServerItem())
                        },
                        new Button
                        {
                            [!Button.CommandProperty] = new Binding("RefreshDataCommand"),
                            Margin = new Thickness(8, 0, 0, 0),
                            [ToolTip.TipProperty] = "Refresh",
                            Content = refreshIcon
                        }
                    }
                }
            }
        };

        // The banner is visible only while ErrorMessage is non-empty; clearing the string to null
        // or empty hides it again. Its place in the final stack puts it between the header and the
        // summary cards, so it pushes the rest of the page down while shown.
        var errorBanner = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty },
            Background = new ImmutableSolidColorBrush(0x44FF0000),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 16),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
            }
        };

        // Three uniform columns give every card the same slot width. The margins 0,0,8,0 then
        // 4,0,4,0 then 8,0,0,0 take 8 units from each card, so content widths stay equal. Each gap
        // between cards is 8+4 = 12, and the outer edges stay flush with the header.
        var summary = new UniformGrid
        {
            Columns = 3,
            Margin = new Thickness(0, 0, 0, 20),
            Children =
            {
                new Border
                {
                    // Cards get their appearance only from styles matching the class names card,
                    // metric-label and metric-value. Without such styles, these Borders and
                    // TextBlocks render with default looks.
                    Classes = { "card" },
                    Margin = new Thickness(0, 0, 8, 0),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = "CPU Usage", Classes = { "metric-label" } },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Margin = new Thickness(0, 8, 0, 0),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // {0:F1} always shows one decimal place: 37.46 becomes
                                        // 37.5 and 5 becomes 5.0. The same CurrentCpuPercent value
                                        // feeds the colour converter and the progress bar below
                                        // (range 0 to 100), so number, colour and bar reflect one
                                        // reading. If PercentToColorConverter is not found, the
                                        // cast yields null and the Foreground binding gets no
                                        // converter.
                                        [!TextBlock.TextProperty] = new Binding("CurrentCpuPercent") { StringFormat = "{0:F1}" },
                                        Classes = { "metric-value" },
                                        [!TextBlock.ForegroundProperty] = new Binding("CurrentCpuPercent")
                                        {
                                            Converter = FindStaticResource("PercentToColorConverter") as IValueConverter
                                        }
                                    },
                                    new TextBlock
                                    {
                                        Text = "%",
                                        FontSize = 20,
                                        VerticalAlignment = VerticalAlignment.Bottom,
                                        Margin = new Thickness(4, 0, 0, 6)
                                    }
                                }
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("CurrentCpuPeakPercent") { StringFormat = "Peak {0:F1}%" },
                                FontSize = 12,
                                Margin = new Thickness(0, 4, 0, 0),
                                [!TextBlock.ForegroundProperty] = SecondaryForeground()
                            },
                            new ProgressBar
                            {
                                [!RangeBase.ValueProperty] = new Binding("CurrentCpuPercent"),
                                Maximum = 100,
                                Height = 6,
                                Margin = new Thickness(0, 12, 0, 0),
                                HorizontalAlignment = HorizontalAlignment.Stretch
                            }
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    Margin = new Thickness(4, 0, 4, 0),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = "Memory Usage", Classes = { "metric-label" } },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Margin = new Thickness(0, 8, 0, 0),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The memory card mirrors the CPU card and adds a
                                        // MultiBinding. It inserts CurrentMemoryUsed and
                                        // CurrentMemoryTotal into "{0} of {1}". The format adds no
                                        // unit, so whatever text those properties produce is shown
                                        // as is. The peak line formats a value such as 91.26 as
                                        // "Peak 91.3%".
                                        [!TextBlock.TextProperty] = new Binding("CurrentMemoryPercent") { StringFormat = "{0:F1}" },
                                        Classes = { "metric-value" },
                                        [!TextBlock.ForegroundProperty] = new Binding("CurrentMemoryPercent")
                                        {
                                            Converter = FindStaticResource("PercentToColorConverter") as IValueConverter
                                        }
                                    },
                                    new TextBlock
                                    {
                                        Text = "%",
                                        FontSize = 20,
                                        VerticalAlignment = VerticalAlignment.Bottom,
                                        Margin = new Thickness(4, 0, 0, 6)
                                    }
                                }
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new MultiBinding
                                {
                                    StringFormat = "{0} of {1}",
                                    Bindings = { new Binding("CurrentMemoryUsed"), new Binding("CurrentMemoryTotal") }
                                },
                                FontSize = 12,
                                Margin = new Thickness(0, 4, 0, 0),
                                [!TextBlock.ForegroundProperty] = SecondaryForeground()
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("CurrentMemoryPeakPercent") { StringFormat = "Peak {0:F1}%" },
                                FontSize = 12,
                                Margin = new Thickness(0, 2, 0, 0),
                                [!TextBlock.ForegroundProperty] = SecondaryForeground()
                            },
                            new ProgressBar
                            {
                                [!RangeBase.ValueProperty] = new Binding("CurrentMemoryPercent"),
                                Maximum = 100,
                                Height = 6,
                                Margin = new Thickness(0, 8, 0, 0),
                                HorizontalAlignment = HorizontalAlignment.Stretch
                            }
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    Margin = new Thickness(8, 0, 0, 0),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = "Server", Classes = { "metric-label" } },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("SelectedServer.Server.DisplayName") { FallbackValue = "No server" },
                                FontSize = 18,
                                FontWeight = FontWeight.SemiBold,
                                Margin = new Thickness(0, 8, 0, 0)
                            },
                            new Border
                            {
                                [!Border.BackgroundProperty] = new DynamicResourceExtension("SystemControlHighlightAccentBrush"),
                                CornerRadius = new CornerRadius(3),
                                Padding = new Thickness(8, 2, 8, 2),
                                Margin = new Thickness(0, 4, 0, 0),
                                HorizontalAlignment = HorizontalAlignment.Left,
                                [!Visual.IsVisibleProperty] = new Binding("SelectedServer.Server.HasTags") { FallbackValue = "False" },
                                Child = new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("SelectedServer.Server.TagsText"),
                                    FontSize = 14,
                                    FontWeight = FontWeight.SemiBold,
                                    Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                    TextTrimming = TextTrimming.CharacterEllipsis
                                }
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("SelectedServer.Server.Description"),
                                FontSize = 12,
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 4, 0, 0),
                                [!Visual.IsVisibleProperty] = new Binding("SelectedServer.Server.HasDescription") { FallbackValue = "False" },
                                [!TextBlock.ForegroundProperty] = SecondaryForeground()
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Margin = new Thickness(0, 8, 0, 0),
                                Children =
                                {
                                    new Ellipse
                                    {
                                        // A 10-unit dot is coloured from IsActive by
                                        // BoolToColorConverter, next to a label from
                                        // BoolToStatusConverter. When no server is selected, paths
                                        // through SelectedServer cannot resolve and fallbacks
                                        // apply: the label shows Unknown and the name shows No
                                        // server. The tag and description rows also use their
                                        // FallbackValue for visibility in that case.
                                        Width = 10,
                                        Height = 10,
                                        [!Shape.FillProperty] = new Binding("SelectedServer.Server.IsActive")
                                        {
                                            Converter = FindStaticResource("BoolToColorConverter") as IValueConverter
                                        },
                                        Margin = new Thickness(0, 0, 8, 0)
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("SelectedServer.Server.IsActive")
                                        {
                                            Converter = FindStaticResource("BoolToStatusConverter") as IValueConverter,
                                            FallbackValue = "Unknown"
                                        },
                                        FontSize = 14
                                    }
                                }
                            }
                        }
                    }
                }
            }
        };

        // The chart binds its series and both axes by property name. The CPU and memory charts
        // bind the same TimeAxis and PercentAxis properties, so they show the same time and
        // percent scales and differ only in which series they draw.
        var cpuChartCard = new Border
        {
            Classes = { "card" },
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "CPU Usage Over Time",
                        FontWeight = FontWeight.SemiBold,
                        Margin = new Thickness(0, 0, 0, 12)
                    },
                    new CartesianChart
                    {
                        Height = 200,
                        [!CartesianChart.SeriesProperty] = new Binding("CpuSeries"),
                        [!CartesianChart.XAxesProperty] = new Binding("TimeAxis"),
                        [!CartesianChart.YAxesProperty] = new Binding("PercentAxis")
                    }
                }
            }
        };

        // This card matches the CPU chart card and differs only in binding MemorySeries.
        var memoryChartCard = new Border
        {
            Classes = { "card" },
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "Memory Usage Over Time",
                        FontWeight = FontWeight.SemiBold,
                        Margin = new Thickness(0, 0, 0, 12)
                    },
                    new CartesianChart
                    {
                        Height = 200,
                        [!CartesianChart.SeriesProperty] = new Binding("MemorySeries"),
                        [!CartesianChart.XAxesProperty] = new Binding("TimeAxis"),
                        [!CartesianChart.YAxesProperty] = new Binding("PercentAxis")
                    }
                }
            }
        };

        // The "!" in a binding path converts the value to a boolean and negates it, and "!!"
        // negates it back. With 3 adapters, !3 is false and !!3 is true, so the chart shows and
        // the empty message hides. With 0 adapters the reverse happens. The adapter list still
        // renders but is simply empty.
        var networkCard = new Border
        {
            Classes = { "card" },
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "Network Throughput",
                        FontWeight = FontWeight.SemiBold,
                        Margin = new Thickness(0, 0, 0, 12)
                    },
                    new CartesianChart
                    {
                        Height = 200,
                        [!Visual.IsVisibleProperty] = new Binding("!!NetworkAdapters.Count"),
                        [!CartesianChart.SeriesProperty] = new Binding("NetworkSeries"),
                        [!CartesianChart.XAxesProperty] = new Binding("TimeAxis"),
                        [!CartesianChart.YAxesProperty] = new Binding("ThroughputAxis")
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("NetworkAdapters"),
                        Margin = new Thickness(0, 12, 0, 0),
                        ItemTemplate = new FuncDataTemplate<NetworkUsage>((_, _) => BuildNetworkUsageItem())
                    },
                    new TextBlock
                    {
                        Text = "No network data (the agent may be older than version 1.5)",
                        [!Visual.IsVisibleProperty] = new Binding("!NetworkAdapters.Count"),
                        [!TextBlock.ForegroundProperty] = SecondaryForeground(),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            }
        };

        // Unlike the network card, which shows a message when it has no data, this whole card is
        // hidden by "!!Checks.Count" when Checks is empty. A count of 0 makes the card invisible.
        var checksCard = new Border
        {
            Classes = { "card" },
            [!Visual.IsVisibleProperty] = new Binding("!!Checks.Count"),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "Checks",
                        FontWeight = FontWeight.SemiBold,
                        Margin = new Thickness(0, 0, 0, 12)
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Checks"),
                        ItemTemplate = new FuncDataTemplate<CheckInfo>((_, _) => BuildCheckItem())
                    }
                }
            }
        };

        // Two star columns split the width equally between processes and events. The margins
        // 0,0,8,0 and 8,0,0,0 leave a 16-unit gap between the two cards and keep their outer edges
        // flush.
        var processesAndEvents = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Children =
            {
                new Border
                {
                    // The left card lists TopProcesses with one row per item. The empty message
                    // below it shows only when "!TopProcesses.Count" is true, which means a count
                    // of 0.
                    Classes = { "card" },
                    Margin = new Thickness(0, 0, 8, 0),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new StackPanel
                            {
                                // The title and the bound ProcessesCaption sit on one line, 8
                                // units apart. The caption is vertically centred because its font
                                // is smaller than the title's.
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Margin = new Thickness(0, 0, 0, 12),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Text = "Top Processes",
                                        FontWeight = FontWeight.SemiBold
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("ProcessesCaption"),
                                        FontSize = 12,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        [!TextBlock.ForegroundProperty] = SecondaryForeground()
                                    }
                                }
                            },
                            new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("TopProcesses"),
                                ItemTemplate = new FuncDataTemplate<ProcessUsage>((_, _) => BuildProcessItem())
                            },
                            new TextBlock
                            {
                                Text = "No process data (agent 1.6 or later)",
                                [!Visual.IsVisibleProperty] = new Binding("!TopProcesses.Count"),
                                [!TextBlock.ForegroundProperty] = SecondaryForeground()
                            }
                        }
                    }
                },
                new Border
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "card" },
                    Margin = new Thickness(8, 0, 0, 0),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                // MaxHeight 260 makes a long event list scroll inside its own card
                                // rather than stretching the page. This inner ScrollViewer is
                                // nested inside the page-level one. The empty-state text appears
                                // only when RecentEvents has a count of 0.
                                Text = "Recent Event Log Errors",
                                FontWeight = FontWeight.SemiBold,
                                Margin = new Thickness(0, 0, 0, 12)
                            },
                            new ScrollViewer
                            {
                                MaxHeight = 260,
                                Content = new ItemsControl
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("RecentEvents"),
                                    ItemTemplate = new FuncDataTemplate<EventLogEntry>((_, _) => BuildEventLogItem())
                                }
                            },
                            new TextBlock
                            {
                                Text = "No Critical or Error events in the last 7 days",
                                [!Visual.IsVisibleProperty] = new Binding("!RecentEvents.Count"),
                                [!TextBlock.ForegroundProperty] = SecondaryForeground()
                            }
                        }
                    }
                }
            }
        };

        // Visibility is bound straight to HasDiskIo rather than to a count. The card shows only
        // when that property is true, and it uses its own LatencyAxis with a slightly shorter
        // chart height of 180.
        var diskLatencyCard = new Border
        {
            Classes = { "card" },
            [!Visual.IsVisibleProperty] = new Binding("HasDiskIo"),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "Disk Latency",
                        FontWeight = FontWeight.SemiBold,
                        Margin = new Thickness(0, 0, 0, 12)
                    },
                    new CartesianChart
                    {
                        Height = 180,
                        [!CartesianChart.SeriesProperty] = new Binding("DiskLatencySeries"),
                        [!CartesianChart.XAxesProperty] = new Binding("TimeAxis"),
                        [!CartesianChart.YAxesProperty] = new Binding("LatencyAxis")
                    }
                }
            }
        };

        // This card always stays visible. It lists one item per DiskMetrics entry, and the centred
        // message appears only when that collection's count is 0.
        var diskUsageCard = new Border
        {
            Classes = { "card" },
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "Disk Usage",
                        FontWeight = FontWeight.SemiBold,
                        Margin = new Thickness(0, 0, 0, 12)
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("DiskMetrics"),
                        ItemTemplate = new FuncDataTemplate<DiskUsage>((_, _) => BuildDiskUsageItem())
                    },
                    new TextBlock
                    {
                        Text = "No disk metrics available",
                        [!Visual.IsVisibleProperty] = new Binding("!DiskMetrics.Count"),
                        [!TextBlock.ForegroundProperty] = SecondaryForeground(),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            }
        };

        // Like the checks card, this whole card is hidden when Certificates is empty. !!0 is
        // false, and any positive count makes it visible.
        var certificatesCard = new Border
        {
            Classes = { "card" },
            [!Visual.IsVisibleProperty] = new Binding("!!Certificates.Count"),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "Certificates",
                        FontWeight = FontWeight.SemiBold,
                        Margin = new Thickness(0, 0, 0, 12)
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Certificates"),
                        ItemTemplate = new FuncDataTemplate<CertificateInfo>((_, _) => BuildCertificateItem())
                    }
                }
            }
        };

        // The order of this list is the top-to-bottom order of the page. The outer ScrollViewer
        // lets the whole stack scroll when it is taller than the view.
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Children =
                {
                    header,
                    errorBanner,
                    summary,
                    cpuChartCard,
                    memoryChartCard,
                    networkCard,
                    checksCard,
                    processesAndEvents,
                    diskLatencyCard,
                    diskUsageCard,
                    certificatesCard
                }
            }
        };
    }

    /// <summary>
    /// The template ignores its item and namescope arguments and builds new controls each time. The
    /// ComboBox sets each item as the DataContext, so Server.DisplayName and CustomerName resolve
    /// against that entry. The method is static because it needs no resource lookups.
    /// </summary>
    private static Control BuildServerItem() => new StackPanel
    {
        Children =
        {
            new TextBlock { [!TextBlock.TextProperty] = new Binding("Server.DisplayName") },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("CustomerName"),
                FontSize = 11,
                [!TextBlock.ForegroundProperty] = SecondaryForeground()
            }
        }
    };

    /// <summary>
    /// Each adapter row binds to a NetworkUsage item. It shows the name and Summary on one line, a
    /// 4-unit bar for UtilizationPercent on a 0 to 100 scale, and the Details text below it.
    /// </summary>
    private static Control BuildNetworkUsageItem() => new StackPanel
    {
        Margin = new Thickness(0, 0, 0, 10),
        Children =
        {
            new Grid
            {
                // A star column for the adapter name and an Auto column for Summary push the
                // summary text to the right edge.
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("AdapterName"), FontWeight = FontWeight.SemiBold },
                    new TextBlock { [Grid.ColumnProperty] = 1, [!TextBlock.TextProperty] = new Binding("Summary") }
                }
            },
            new ProgressBar
            {
                [!RangeBase.ValueProperty] = new Binding("UtilizationPercent"),
                Maximum = 100,
                Height = 4,
                Margin = new Thickness(0, 4, 0, 0)
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Details"),
                FontSize = 11,
                [!TextBlock.ForegroundProperty] = SecondaryForeground()
            }
        }
    };

    /// <summary>
    /// This builder is an instance method, not static, because it calls FindStaticResource, which
    /// searches this view's resources. Its columns are: dot and name at natural width, the message
    /// taking the remaining width and wrapping, and the check time at the right.
    /// </summary>
    private Control BuildCheckItem() => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
        Margin = new Thickness(0, 0, 0, 6),
        Children =
        {
            new Ellipse
            {
                // The dot colour comes from Status through SeverityToColorConverter. The time
                // column's "{0:HH:mm}" shows a 24-hour clock, so 2:05 PM appears as 14:05.
                Width = 9,
                Height = 9,
                Margin = new Thickness(0, 0, 8, 0),
                [!Shape.FillProperty] = new Binding("Status") { Converter = FindStaticResource("SeverityToColorConverter") as IValueConverter }
            },
            new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                [!TextBlock.TextProperty] = new Binding("Name"),
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 0, 12, 0)
            },
            new TextBlock
            {
                [Grid.ColumnProperty] = 2,
                [!TextBlock.TextProperty] = new Binding("Message"),
                TextWrapping = TextWrapping.Wrap,
                [!TextBlock.ForegroundProperty] = SecondaryForeground()
            },
            new TextBlock
            {
                [Grid.ColumnProperty] = 3,
                [!TextBlock.TextProperty] = new Binding("CheckedAt") { StringFormat = "{0:HH:mm}" },
                FontSize = 11,
                [!TextBlock.ForegroundProperty] = SecondaryForeground()
            }
        }
    };

    /// <summary>
    /// The first column is star-sized and trims its text with an ellipsis, so a long process name
    /// shrinks first. The CPU and Memory columns keep their full width at the right.
    /// </summary>
    private static Control BuildProcessItem() => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
        Margin = new Thickness(0, 0, 0, 4),
        Children =
        {
            new TextBlock
            {
                // The MultiBinding joins Name and ProcessId into one label. A process named svc
                // with ID 1234 reads "svc (1234)".
                [!TextBlock.TextProperty] = new MultiBinding
                {
                    StringFormat = "{0} ({1})",
                    Bindings = { new Binding("Name"), new Binding("ProcessId") }
                },
                TextTrimming = TextTrimming.CharacterEllipsis
            },
            new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                [!TextBlock.TextProperty] = new Binding("CpuPercent") { StringFormat = "{0:F1}%" },
                Margin = new Thickness(12, 0, 12, 0)
            },
            new TextBlock
            {
                [Grid.ColumnProperty] = 2,
                [!TextBlock.TextProperty] = new Binding("Memory"),
                [!TextBlock.ForegroundProperty] = SecondaryForeground()
            }
        }
    };

    /// <summary>
    /// This is an instance method because the Level colour needs a resource lookup. Level is bound
    /// twice: once as text and once through SeverityToColorConverter as the text colour. "{0:g}" on
    /// TimeCreated prints the current culture's short date and short time. MaxLines 3 caps each
    /// wrapped message at three lines.
    /// </summary>
    private Control BuildEventLogItem() => new StackPanel
    {
        Margin = new Thickness(0, 0, 0, 8),
        Children =
        {
            new StackPanel
            {
                // Level, Source, event number and time sit on one line, 8 units apart. "Event {0}"
                // turns an EventId of 7 into "Event 7".
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Level"),
                        FontWeight = FontWeight.SemiBold,
                        [!TextBlock.ForegroundProperty] = new Binding("Level") { Converter = FindStaticResource("SeverityToColorConverter") as IValueConverter }
                    },
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("Source") },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("EventId") { StringFormat = "Event {0}" },
                        [!TextBlock.ForegroundProperty] = SecondaryForeground()
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("TimeCreated") { StringFormat = "{0:g}" },
                        [!TextBlock.ForegroundProperty] = SecondaryForeground()
                    }
                }
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Message"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 3
            }
        }
    };

    /// <summary>
    /// This is an instance method for the same lookup reason. UsagePercent drives four things: the
    /// percentage text, its colour, the bar value and the bar's Foreground. The bar therefore takes
    /// the same colour as the number. Forecast shows only when non-empty, and IoSummary shows only
    /// when HasIo is true.
    /// </summary>
    private Control BuildDiskUsageItem() => new StackPanel
    {
        Margin = new Thickness(0, 0, 0, 12),
        Children =
        {
            new Grid
            {
                // The drive name sits in the star column and the percentage in the Auto column.
                // "{0:F1}%" turns 72.04 into 72.0%.
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("DriveName"), FontWeight = FontWeight.SemiBold },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        [!TextBlock.TextProperty] = new Binding("UsagePercent") { StringFormat = "{0:F1}%" },
                        [!TextBlock.ForegroundProperty] = new Binding("UsagePercent") { Converter = FindStaticResource("PercentToColorConverter") as IValueConverter }
                    }
                }
            },
            new ProgressBar
            {
                [!RangeBase.ValueProperty] = new Binding("UsagePercent"),
                [!TemplatedControl.ForegroundProperty] = new Binding("UsagePercent") { Converter = FindStaticResource("PercentToColorConverter") as IValueConverter },
                Maximum = 100,
                Height = 6,
                Margin = new Thickness(0, 4, 0, 4)
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new MultiBinding
                {
                    StringFormat = "{0} used of {1} ({2} free)",
                    Bindings = { new Binding("FormattedUsed"), new Binding("FormattedTotal"), new Binding("FormattedFree") }
                },
                FontSize = 12,
                [!TextBlock.ForegroundProperty] = SecondaryForeground()
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Forecast"),
                [!Visual.IsVisibleProperty] = new Binding("Forecast") { Converter = StringConverters.IsNotNullOrEmpty },
                FontSize = 12
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("IoSummary"),
                [!Visual.IsVisibleProperty] = new Binding("HasIo"),
                FontSize = 12,
                [!TextBlock.ForegroundProperty] = SecondaryForeground()
            }
        }
    };

    /// <summary>
    /// Subject and Usage stack in the star column, with Subject trimmed by an ellipsis when space
    /// runs out. Expiry sits vertically centred in the Auto column at the right.
    /// </summary>
    private static Control BuildCertificateItem() => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        Margin = new Thickness(0, 0, 0, 8),
        Children =
        {
            new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Subject"),
                        FontWeight = FontWeight.SemiBold,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Usage"),
                        FontSize = 12,
                        [!TextBlock.ForegroundProperty] = SecondaryForeground()
                    }
                }
            },
            new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                [!TextBlock.TextProperty] = new Binding("Expiry"),
                VerticalAlignment = VerticalAlignment.Center
            }
        }
    };

    /// <summary>
    /// Each call returns a new DynamicResourceExtension, so every control gets its own binding.
    /// Because it is a dynamic resource, the brush is looked up on the target control and updates
    /// if the resource changes, for example when the theme switches.
    /// </summary>
    private static IBinding SecondaryForeground() =>
        new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush");

    /// <summary>
    /// This method resolves a resource once, at the moment the layout is built. It returns null
    /// when the key is found nowhere, which callers handle with type patterns or "as" casts.
    /// </summary>
    private object? FindStaticResource(string key)
    {
        // The search starts from this view, so resources on the view and its logical ancestors
        // take priority.
        if (this.TryFindResource(key, out var value))
            return value;
        // The application's resources are searched next. This matters when the view is not yet
        // attached to a tree, because the first lookup then has no ancestors to search.
        if (Application.Current is { } application && application.TryFindResource(key, out value))
            return value;
        // A missing key yields null rather than throwing. Converters then become null, and the
        // symbol font is left unset.
        return null;
    }
}
