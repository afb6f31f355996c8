using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;
using WindowsMonitor.Desktop.ViewModels;
using Xunit;

namespace WindowsMonitor.Desktop.Tests;

public class AlertsTests
{
    [AvaloniaFact]
    public async Task Alerts_page_lists_firing_resolved_and_rules_and_acknowledges_with_a_note()
    {
        using var config = new TempConfig();
        await using var hub = await TestHub.StartAsync();
        var api = await hub.ConnectAsync(new() { Name = "Contoso", ApiKey = "contoso-key" }, new() { Name = "Fabrikam", ApiKey = "fabrikam-key" });
        var settings = new SettingsService();
        var service = new AlertService();
        // As MainWindowViewModel wires it: Refresh polls the alert service at once.
        var vm = new AlertsViewModel(service, api, settings) { RefreshRequested = async () => await service.RefreshAsync(api, (await settings.LoadAsync()).CustomerProfiles) };

        await vm.RefreshCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        Assert.Null(vm.ErrorMessage);
        Assert.Equal([3L, 7, 1, 2, 6, 8], vm.FiringAlerts.Select(a => a.Id));
        Assert.Equal([4L, 10, 5, 9], vm.ResolvedAlerts.Select(a => a.Id));
        Assert.Equal(["3 min", "25 min", "20 min", "19 min"], vm.ResolvedAlerts.Select(a => a.DurationText));
        Assert.Equal(10, vm.Rules.Count);
        var rules = vm.Rules.ToDictionary(r => r.Name, r => (r.Condition, r.Scope));
        Assert.Equal(("Memory peak > 90% over 10 min", "Fabrikam - servers tagged files - Warning"), rules["Memory high"]);
        Assert.Equal(("Service SQLSERVERAGENT not running", "Contoso - CON-SQL01 · Database - Critical"), rules["SQL Agent stopped"]);
        Assert.Equal(("Critical+ update pending more than 14 days", "Fabrikam - all servers - Warning (disabled)"), rules["Critical updates pending"]);

        var shop = vm.FiringAlerts[0];
        shop.AckNoteDraft = "  Restarting the shop ";
        await vm.AcknowledgeCommand.ExecuteAsync(shop);
        Dispatcher.UIThread.RunJobs();

        var acked = vm.FiringAlerts.Single(a => a.Id == 3);
        Assert.False(acked.CanAcknowledge);
        Assert.Matches($"^Acknowledged by {Regex.Escape(Environment.UserName)} at .+: Restarting the shop$", acked.AcknowledgedText);
        Assert.Null(vm.ErrorMessage);

        // A read-only key cannot acknowledge: the hub's reason is shown.
        await settings.SaveAsync(new AppSettings { ApiEndpoint = hub.Url, CustomerProfiles = [new() { Name = "Contoso", ApiKey = "contoso-readonly-key" }] });
        await vm.RefreshCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        var open = vm.FiringAlerts.First(a => a.CanAcknowledge);
        await vm.AcknowledgeCommand.ExecuteAsync(open);
        Assert.Equal("Could not acknowledge the alert: This API key is read-only: it cannot acknowledge alerts (403 Forbidden)", vm.ErrorMessage);
        Assert.False(open.IsAcknowledged);
    }

    [Fact]
    public async Task AlertService_announces_a_first_poll_summary_then_up_to_three_singly_and_no_acknowledged_ones()
    {
        await using var hub = await TestHub.StartAsync();
        var api = new MultiCustomerApiClient();
        api.SetBaseUrl(hub.Url);
        var service = new AlertService();
        var announced = new List<AlertEvent>();
        service.AlertTriggered += (_, e) => announced.Add(e);
        // The stand-in's alerts are fixed; a further profile makes its alerts start firing anew.
        CustomerProfile a = new() { Name = "Contoso", ApiKey = "contoso-key" }, b = new() { Name = "Contoso RO", ApiKey = "contoso-readonly-key" },
            c = new() { Name = "Contoso again", ApiKey = "contoso-key" };

        await service.RefreshAsync(api, [a]);
        var first = Assert.Single(announced);
        Assert.Equal(("6 alerts already firing", "Critical"), (first.RuleName, first.Severity));
        Assert.Equal("Contoso shop is down: Timed out after 30 s\nReporting service down for 3 checks: 500 Internal Server Error\n"
            + "CON-APP02 has not reported for 5 minutes\n...", first.Message);

        announced.Clear();
        await service.RefreshAsync(api, [a, b]);
        Assert.Equal("6 alerts started firing", Assert.Single(announced).RuleName);

        announced.Clear();
        await service.RefreshAsync(api, [a, b]);
        Assert.Empty(announced);

        foreach (var id in new long[] { 1, 2, 6 })
            await api.AcknowledgeAlertAsync("contoso-key", id, null, "ops");
        await service.RefreshAsync(api, [a, b, c]);
        Assert.Equal([3L, 7, 8], announced.Select(e => e.Id));
        Assert.All(announced, e => Assert.Equal(c.Id, e.ProfileId));
    }

    [Fact]
    public async Task Rules_that_cannot_be_read_are_reported_while_the_alerts_still_show()
    {
        using var config = new TempConfig();
        await using var hub = await TestHub.StartFailingAsync(config, "/api/alert-rules");
        var api = new MultiCustomerApiClient();
        api.SetBaseUrl(hub.Url);
        var service = new AlertService();

        await service.RefreshAsync(api, [new() { Name = "Contoso", ApiKey = "contoso-key" }]);

        Assert.Equal(6, service.Alerts.Count(a => a.IsFiring));
        Assert.Equal("Alert rules: This section could not be read (500 Internal Server Error)", Assert.Single(service.Errors).Value);
    }
}
