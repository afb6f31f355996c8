using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using WindowsMonitor.Desktop.Models;

namespace WindowsMonitor.Desktop.Converters;

/// <summary>
/// The brushes are static and shared by every conversion.
/// </summary>
public class BoolToColorConverter : IValueConverter
{
    private static readonly IBrush On = new SolidColorBrush(Color.Parse("#FF32CD32"));
    private static readonly IBrush Off = new SolidColorBrush(Color.Parse("#FFE53935"));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true yields On; false, null and non-bool values all yield Off.
        return value is true ? On : Off;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

public class BoolToStatusConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? "Online" : "Offline";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

public class StringEqualsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Ordinal and case-sensitive. A null value and a null parameter both become null strings,
        // which compare equal, so the result is true.
        return string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

public class PercentToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is double percent)
        {
            // Below 75 is green, 75 up to 90 is orange, and 90 or more is red, so 89.9 is orange.
            // NaN fails both comparisons and is red. Non-double values, including int, are gray.
            return percent < 75 ? Brushes.LimeGreen : percent < 90 ? Brushes.Orange : Brushes.Red;
        }

        return Brushes.Gray;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

public class ServiceStatusToColorConverter : IValueConverter
{
    private static readonly IBrush Running = new SolidColorBrush(Color.Parse("#FF32CD32"));
    private static readonly IBrush Stopped = new SolidColorBrush(Color.Parse("#FFFF0000"));
    private static readonly IBrush Other = new SolidColorBrush(Color.Parse("#FFFFA500"));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Exact, case-sensitive match on strings; any other value or type gets Other.
        return value switch
        {
            "Running" => Running,
            "Stopped" => Stopped,
            _ => Other
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

public class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // null and non-bool values convert to true.
        return value is not true;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Same negation as Convert, so a round trip restores a bool.
        return value is not true;
    }
}

public class HealthStatusToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value switch
        {
            HealthStatus.Good => Brushes.LimeGreen,
            HealthStatus.Warning => Brushes.Orange,
            HealthStatus.Critical => Brushes.Red,
            _ => Brushes.Gray
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

public class HealthStatusToIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The values are private-use code points and show only in a font that defines them.
        return value switch
        {
            HealthStatus.Good => "\uE73E",
            HealthStatus.Warning => "\uE7BA",
            HealthStatus.Critical => "\uEA39",
            _ => "\uE9CE"
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
