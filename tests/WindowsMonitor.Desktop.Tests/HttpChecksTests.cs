using Avalonia.Headless.XUnit;
using WindowsMonitor.Desktop.Services;
using WindowsMonitor.Desktop.ViewModels;
using Xunit;

namespace WindowsMonitor.Desktop.Tests;

public class HttpChecksTests
{
    [AvaloniaFact]
    public async Task Endpoints_page_lists_checks_down_first_with_the_selected_history_and_a_failing_key_error()
    {
        using var config = new TempConfig();
        await using var hub = await TestHub.StartAsync();
        var api = await hub.ConnectAsync(new() { Name = "Contoso", ApiKey = "contoso-key" },
            new() { Name = "Fabrikam", ApiKey = "fabrikam-key" }, new() { Name = "Old key", ApiKey = "revoked-key" });
        var vm = new EndpointsViewModel(api, new SettingsService());

        await vm.RefreshCommand.ExecuteAsync(null);

        Assert.Equal(["Reporting service", "Health", "WebDAV"], vm.Items.Select(i => i.Name));
        Assert.Equal(["Down", "Up", "Up"], vm.Items.Select(i => i.StatusText));
        Assert.Equal(["Contoso · CON-SQL01 · Database", "Contoso · CON-WEB01 · Web front end", "Fabrikam · FAB-FS01 · File server"], vm.Items.Select(i => i.Note));
        Assert.Equal("500 Internal Server Error", vm.Items[0].Message);
        Assert.Equal((3, 1), (vm.TotalCount, vm.DownCount));
        Assert.Equal($"{vm.Items.Skip(1).Average(i => i.ResponseMs):0} ms", vm.AverageResponse);
        Assert.Equal("Could not load endpoints for some profiles: Old key: API key invalid (401 Unauthorized). "
            + "Paused for this key until it is changed or tested in Settings.", vm.ErrorMessage);

        // Down for the last 30 of the stand-in's 60 one-minute checks.
        Assert.Same(vm.Items[0], vm.SelectedItem);
        Assert.Equal("60 checks, 30 failed (50.00 % passed)", vm.SelectedSummary);
        Assert.Equal((30, 30, 20), (vm.ResponsePoints.Count, vm.FailurePoints.Count, vm.Failures.Count));
        Assert.All(vm.Failures, f => Assert.Equal("500 Internal Server Error", f.Message));

        await vm.SelectRangeCommand.ExecuteAsync("7d");

        Assert.Equal("7d", vm.SelectedRange);
        Assert.Equal(TimeSpan.FromDays(1).Ticks, vm.TimeAxis[0].UnitWidth);
        Assert.Equal("60 checks, 30 failed (50.00 % passed)", vm.SelectedSummary);
    }

    [AvaloniaFact]
    public async Task Sites_page_lists_sites_down_first_and_shows_a_selected_sites_failures()
    {
        using var config = new TempConfig();
        await using var hub = await TestHub.StartAsync();
        var api = await hub.ConnectAsync(new() { Name = "Contoso", ApiKey = "contoso-key" }, new() { Name = "Fabrikam", ApiKey = "fabrikam-key" });
        var vm = new SitesViewModel(api, new SettingsService());

        await vm.RefreshCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        Assert.Equal(["Contoso shop", "Contoso website", "Fabrikam portal"], vm.Items.Select(i => i.Name));
        Assert.Equal(("Timed out after 30 s", "–", "Contoso"), (vm.Items[0].Message, vm.Items[0].ResponseTimeText, vm.Items[0].Note));
        Assert.Equal((3, 1), (vm.TotalCount, vm.DownCount));

        // The website returned 503 for five minutes, 26 to 21 minutes ago.
        await vm.SelectItemCommand.ExecuteAsync(vm.Items[1]);
        Assert.True(vm.Items[1].IsSelected && !vm.Items[0].IsSelected);
        Assert.Equal("60 checks, 5 failed (91.66 % passed)", vm.SelectedSummary);
        Assert.Equal(Enumerable.Repeat("503 Service Unavailable", 5), vm.Failures.Select(f => f.Message));

        await vm.SelectItemCommand.ExecuteAsync(vm.Items[2]);
        Assert.True(vm.HasNoFailures);

        await vm.SelectRangeCommand.ExecuteAsync("7d");
        Assert.Equal(TimeSpan.FromDays(1).Ticks, vm.TimeAxis[0].UnitWidth);
        Assert.Equal("60 checks, 0 failed (100 % passed)", vm.SelectedSummary);
    }
}
