using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WindowsMonitor.Desktop.ViewModels;
using WindowsMonitor.Desktop.Views;
using Xunit;

namespace WindowsMonitor.Desktop.Tests;

public class MainWindowTests
{
    private sealed class BindingErrors : ILogSink
    {
        public List<string> Messages { get; } = new();
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

        // A path through a selection that is empty yet ("SelectedItem.Name") is not a wrong binding.
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Log(level, area, source, messageTemplate, []);
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            if (IsEnabled(level, area) && !propertyValues.Contains("Value is null."))
                Messages.Add($"{source}: {messageTemplate} {string.Join(", ", propertyValues)}");
        }
    }

    [AvaloniaFact]
    public async Task Each_navigation_button_shows_its_page()
    {
        using var config = new TempConfig();
        var errors = new BindingErrors();
        Logger.Sink = errors;

        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        await vm.InitializeAsync();

        var pages = new (string Name, Type View)[]
        {
            ("Metrics", typeof(DashboardView)), ("Uptime", typeof(UptimeView)), ("Endpoints", typeof(HttpChecksView)),
            ("Sites", typeof(HttpChecksView)), ("Services", typeof(ServicesView)), ("Updates", typeof(UpdatesView)),
            ("Alerts", typeof(AlertsView)), ("Settings", typeof(SettingsView)), ("Dashboard", typeof(OverviewDashboardView)),
        };
        var buttons = window.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("nav-button")).ToList();
        Assert.Equal(pages.Length, buttons.Count);

        foreach (var (name, view) in pages)
        {
            var button = buttons.Single(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == name));
            var center = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
            window.MouseDown(center, MouseButton.Left);
            window.MouseUp(center, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();

            Assert.Equal(name, vm.CurrentViewName);
            Assert.IsType(view, window.GetVisualDescendants().OfType<ContentControl>().Single(c => c.Content == vm.CurrentView).Presenter!.Child);
            Assert.Equal(new[] { button }, buttons.Where(b => b.Classes.Contains("selected")));
        }

        Assert.DoesNotContain(window.GetVisualDescendants().OfType<Button>(), b => b.IsEffectivelyVisible && b.Content as string == "Later");
        Logger.Sink = null;
        Assert.Empty(errors.Messages);
        window.Close();
    }
}
