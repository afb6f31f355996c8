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
    private void InitializeLayout()
    {
        var refreshIcon = new TextBlock { Text = "\uE72C" };
        if (FindStaticResource("SymbolThemeFontFamily") is FontFamily symbolFont)
            refreshIcon.FontFamily = symbolFont;

        var header = new Grid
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
                            [!Visual.IsVisibleProperty] = new Binding("StatusText") { Converter = StringConverters.IsNotNullOrEmpty },
                            Children =
                            {
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("StatusText"),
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
                                    [!Visual.IsVisibleProperty] = new Binding("InfoBadgeText") { Converter = StringConverters.IsNotNullOrEmpty },
                                    [!ToolTip.TipProperty] = new Binding("InfoBadgeToolTip"),
                                    Child = new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("InfoBadgeText"),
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
                            [!Button.CommandProperty] = new Binding("RefreshCommand"),
                            Margin = new Thickness(8, 0, 0, 0),
                            [ToolTip.TipProperty] = "Refresh",
                            Content = refreshIcon
                        }
                    }
                }
            }
        };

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

        var summary = new UniformGrid
        {
            Columns = 3,
            Margin = new Thickness(0, 0, 0, 20),
            Children =
            {
                new Border
                {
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
                                        [!TextBlock.TextProperty] = new Binding("CpuUsage") { StringFormat = "{0:F1}" },
                                        Classes = { "metric-value" },
                                        [!TextBlock.ForegroundProperty] = new Binding("CpuUsage")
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
                                [!TextBlock.TextProperty] = new Binding("CpuPeak") { StringFormat = "Peak {0:F1}%" },
                                FontSize = 12,
                                Margin = new Thickness(0, 4, 0, 0),
                                [!TextBlock.ForegroundProperty] = SecondaryForeground()
                            },
                            new ProgressBar
                            {
                                [!RangeBase.ValueProperty] = new Binding("CpuUsage"),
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
                                        [!TextBlock.TextProperty] = new Binding("MemoryUsage") { StringFormat = "{0:F1}" },
                                        Classes = { "metric-value" },
                                        [!TextBlock.ForegroundProperty] = new Binding("MemoryUsage")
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
                                [!TextBlock.TextProperty] = new Binding("MemoryDetails"),
                                FontSize = 12,
                                Margin = new Thickness(0, 4, 0, 0),
                                [!TextBlock.ForegroundProperty] = SecondaryForeground()
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("MemoryPeak") { StringFormat = "Peak {0:F1}%" },
                                FontSize = 12,
                                Margin = new Thickness(0, 2, 0, 0),
                                [!TextBlock.ForegroundProperty] = SecondaryForeground()
                            },
                            new ProgressBar
                            {
                                [!RangeBase.ValueProperty] = new Binding("MemoryUsage"),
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
                                [!TextBlock.TextProperty] = new Binding("SelectedServer.Name") { FallbackValue = "No server" },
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
                                [!Visual.IsVisibleProperty] = new Binding("SelectedServer.HasTag") { FallbackValue = "False" },
                                Child = new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("SelectedServer.Tag"),
                                    FontSize = 14,
                                    FontWeight = FontWeight.SemiBold,
                                    Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                    TextTrimming = TextTrimming.CharacterEllipsis
                                }
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("SelectedServer.Description"),
                                FontSize = 12,
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 4, 0, 0),
                                [!Visual.IsVisibleProperty] = new Binding("SelectedServer.HasDescription") { FallbackValue = "False" },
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
                                        Width = 10,
                                        Height = 10,
                                        [!Shape.FillProperty] = new Binding("SelectedServer.IsOnline")
                                        {
                                            Converter = FindStaticResource("BoolToColorConverter") as IValueConverter
                                        },
                                        Margin = new Thickness(0, 0, 8, 0)
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("SelectedServer.IsOnline")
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
                        [!CartesianChart.XAxesProperty] = new Binding("XAxes"),
                        [!CartesianChart.YAxesProperty] = new Binding("PercentYAxes")
                    }
                }
            }
        };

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
                        [!CartesianChart.XAxesProperty] = new Binding("XAxes"),
                        [!CartesianChart.YAxesProperty] = new Binding("PercentYAxes")
                    }
                }
            }
        };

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
                        [!Visual.IsVisibleProperty] = new Binding("!!NetworkUsages.Count"),
                        [!CartesianChart.SeriesProperty] = new Binding("NetworkSeries"),
                        [!CartesianChart.XAxesProperty] = new Binding("XAxes"),
                        [!CartesianChart.YAxesProperty] = new Binding("NetworkYAxes")
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("NetworkUsages"),
                        Margin = new Thickness(0, 12, 0, 0),
                        ItemTemplate = new FuncDataTemplate<NetworkUsage>((_, _) => BuildNetworkUsageItem())
                    },
                    new TextBlock
                    {
                        Text = "No network data (the agent may be older than version 1.5)",
                        [!Visual.IsVisibleProperty] = new Binding("!NetworkUsages.Count"),
                        [!TextBlock.ForegroundProperty] = SecondaryForeground(),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            }
        };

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

        var processesAndEvents = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Children =
            {
                new Border
                {
                    Classes = { "card" },
                    Margin = new Thickness(0, 0, 8, 0),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new StackPanel
                            {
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
                                        [!TextBlock.TextProperty] = new Binding("ProcessSummary"),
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
                                Text = "Recent Event Log Errors",
                                FontWeight = FontWeight.SemiBold,
                                Margin = new Thickness(0, 0, 0, 12)
                            },
                            new ScrollViewer
                            {
                                MaxHeight = 260,
                                Content = new ItemsControl
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("EventLogErrors"),
                                    ItemTemplate = new FuncDataTemplate<EventLogEntry>((_, _) => BuildEventLogItem())
                                }
                            },
                            new TextBlock
                            {
                                Text = "No Critical or Error events in the last 7 days",
                                [!Visual.IsVisibleProperty] = new Binding("!EventLogErrors.Count"),
                                [!TextBlock.ForegroundProperty] = SecondaryForeground()
                            }
                        }
                    }
                }
            }
        };

        var diskLatencyCard = new Border
        {
            Classes = { "card" },
            [!Visual.IsVisibleProperty] = new Binding("HasDiskLatency"),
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
                        [!CartesianChart.XAxesProperty] = new Binding("XAxes"),
                        [!CartesianChart.YAxesProperty] = new Binding("DiskLatencyYAxes")
                    }
                }
            }
        };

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
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Disks"),
                        ItemTemplate = new FuncDataTemplate<DiskUsage>((_, _) => BuildDiskUsageItem())
                    },
                    new TextBlock
                    {
                        Text = "No disk metrics available",
                        [!Visual.IsVisibleProperty] = new Binding("!Disks.Count"),
                        [!TextBlock.ForegroundProperty] = SecondaryForeground(),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            }
        };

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

    private static IBinding SecondaryForeground() =>
        new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush");

    private object? FindStaticResource(string key)
    {
        if (this.TryFindResource(key, out var value))
            return value;
        if (Application.Current is { } application && application.TryFindResource(key, out value))
            return value;
        return null;
    }
}
