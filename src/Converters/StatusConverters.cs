/*
 * Maps status and severity strings to brushes for Avalonia bindings, with three independent
 * one-way converters. Severity matching ignores case, while uptime tones and endpoint statuses
 * must match exactly. Any unrecognised string or non-string value gets a neutral fallback brush
 * instead of an error.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using WindowsMonitor.Desktop.Models;

namespace WindowsMonitor.Desktop.Converters;

public class SeverityToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-string values, including null, skip the switch and fall through to gray.
        if (value is string severity)
        {
            // Lowercasing makes the match case-insensitive, so "Critical" and "CRITICAL" both give
            // red; one table serves both monitor-style names ("warning", "info") and update-style
            // names ("important", "moderate", "low"), with warning and important sharing orange.
            return severity.ToLowerInvariant() switch
            {
                "critical" => Brushes.Red,
                "warning" => Brushes.Orange,
                "info" => Brushes.DodgerBlue,
                "important" => Brushes.Orange,
                "moderate" => Brushes.Gold,
                "low" => Brushes.DodgerBlue,
                _ => Brushes.Gray
            };
        }

        return Brushes.Gray;
    }

    /// <summary>
    /// Bindings using this converter must be one-way, since writing back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

public class UptimeStatusToBrushConverter : IValueConverter
{
    /// <summary>
    /// Brushes are built once and shared by every conversion instead of being allocated per call.
    /// </summary>
    private static readonly IBrush Up = new SolidColorBrush(Color.Parse("#4CAF50"));
    private static readonly IBrush Minor = new SolidColorBrush(Color.Parse("#C0CA33"));
    private static readonly IBrush Partial = new SolidColorBrush(Color.Parse("#FB8C00"));
    private static readonly IBrush Major = new SolidColorBrush(Color.Parse("#E53935"));
    private static readonly IBrush Maintenance = new SolidColorBrush(Color.Parse("#4FC3F7"));
    private static readonly IBrush None = new SolidColorBrush(Color.Parse("#59808080"));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string tone)
        {
            // The match is exact and case-sensitive, so "Up" or "nottracked" fall to None; several
            // tones reuse a brush, with "down" and "lost" shown as major and "unreachable" as
            // partial.
            return tone switch
            {
                "up" => Up,
                "minor" => Minor,
                "partial" => Partial,
                "major" => Major,
                "maintenance" => Maintenance,
                "down" or "lost" => Major,
                "unreachable" => Partial,
                "planned" => Brushes.Gray,
                "notTracked" => Brushes.Gray,
                _ => None
            };
        }

        return None;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

public class EndpointStatusToBrushConverter : IValueConverter
{
    private static readonly IBrush Up = new SolidColorBrush(Color.Parse("#4CAF50"));
    private static readonly IBrush Down = new SolidColorBrush(Color.Parse("#E53935"));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string status)
        {
            // Only the exact capitalised forms match, so "up" in lowercase yields gray.
            return status switch
            {
                "Up" => Up,
                "Down" => Down,
                _ => Brushes.Gray
            };
        }

        return Brushes.Gray;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
