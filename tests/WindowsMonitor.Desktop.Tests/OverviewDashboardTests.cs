/*
 * Checks the overview dashboard view model against a hub started in-process from its data file.
 * Servers of working profiles are listed with health and alert counts, a rejected key becomes a
 * per-profile error instead of a page error, and the site and tag figures are filled in. Each test
 * first points the settings at a temporary folder, because the view models read profiles through
 * SettingsService. The alert service is refreshed before the view model is built, so firing alerts
 * are already known when the first load runs. The last test calls the private static
 * CalculateHealth by reflection to pin its thresholds.
 */
using System.Reflection;
using Avalonia.Headless.XUnit;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;
using WindowsMonitor.Desktop.ViewModels;
using Xunit;

namespace WindowsMonitor.Desktop.Tests;

public class OverviewDashboardTests
{
    [AvaloniaFact]
    public async Task Dashboard_shows_the_good_profiles_servers_the_bad_profiles_error_and_the_sites()
    {
        using var config = new TempConfig();
        await using var hub = await TestHub.StartAsync();
        // Fabrikam gets a key the hub rejects, so one profile succeeds and one fails in the same
        // load.
        var client = await hub.ConnectAsync(new() { Name = "Contoso", ApiKey = "contoso-key" }, new() { Name = "Fabrikam", ApiKey = "wrong-key" });
        var alerts = new AlertService();
        // Alerts are fetched with the profiles that ConnectAsync has just saved, so the view model
        // starts with firing alerts to count.
        await alerts.RefreshAsync(client, (await new SettingsService().LoadAsync()).CustomerProfiles);
        var vm = new OverviewDashboardViewModel(client, alerts, new SettingsService());
        CustomerServerInfo? opened = null;
        vm.OnNavigateToServer = s => opened = s;

        await vm.InitializeAsync();
        // Stopping the timer right after the first load keeps a background refresh from changing
        // the collections while the asserts read them.
        vm.StopAutoRefresh();

        // Contoso's servers by name; health from usage and firing alerts (hub-data.json).
        Assert.Equal(
            [("CON-APP02", "Contoso", HealthStatus.Critical, 1), ("CON-SQL01", "Contoso", HealthStatus.Critical, 3), ("CON-WEB01", "Contoso", HealthStatus.Warning, 1)],
            vm.ServerSummaries.Select(s => (s.Server.MachineName, s.CustomerName, s.Health, s.AlertCount)));
        Assert.All(vm.ServerSummaries, s => Assert.True(s.HasData));
        // Summaries are sorted by machine name, so index 2 is CON-WEB01.
        var web = vm.ServerSummaries[2];
        Assert.Equal(("C: 59% | D: 62%", true, "#web  #production"), (web.DiskSummary, web.Server.IsActive, web.Server.TagsText));
        Assert.False(vm.ServerSummaries[0].Server.IsActive);

        var error = Assert.Single(vm.ProfileErrors);
        Assert.Equal("Fabrikam", error.ProfileName);
        Assert.StartsWith("API key invalid (401", error.Message);
        // The failing profile is reported only in ProfileErrors; the page-wide ErrorMessage stays
        // null while another profile loaded.
        Assert.Null(vm.ErrorMessage);

        Assert.Equal("2 sites checked · 1 down", vm.SitesText);
        Assert.Equal(["Contoso shop"], vm.DownSites.Select(s => s.Name));

        // AllTags heads the list, followed by the distinct tags of all servers in alphabetical
        // order.
        Assert.Equal([OverviewDashboardViewModel.AllTags, "batch", "production", "sql", "web"], vm.AvailableTags);
        vm.SelectedTag = "production";
        // A refresh must keep the chosen tag and apply it to the new data, which leaves only the
        // two production servers.
        await vm.RefreshAllServersCommand.ExecuteAsync(null);
        Assert.Equal("production", vm.SelectedTag);
        Assert.Equal(["CON-SQL01", "CON-WEB01"], vm.ServerSummaries.Select(s => s.Server.MachineName));

        // Clicking a panel reads the profile's key from the settings on the UI thread without a deadlock.
        vm.NavigateToServerCommand.Execute(web);
        // The server handed to OnNavigateToServer carries the profile's key as its credential and
        // the profile's customer name.
        Assert.Equal((1, "contoso-key", "Contoso"), (opened!.Id, opened.Credential, opened.CustomerName));
    }

    [AvaloniaFact]
    public async Task Sites_that_cannot_be_read_are_reported_not_shown_as_all_up()
    {
        using var config = new TempConfig();
        // Only /api/sites answers 500, so all three servers still load while the sites failure
        // shows up as a Contoso profile error prefixed with "Sites:".
        await using var hub = await TestHub.StartFailingAsync(config, "/api/sites");
        var client = await hub.ConnectAsync(new CustomerProfile { Name = "Contoso", ApiKey = "contoso-key" });
        var vm = new OverviewDashboardViewModel(client, new AlertService(), new SettingsService());

        await vm.InitializeAsync();
        vm.StopAutoRefresh();

        Assert.Equal(3, vm.ServerSummaries.Count);
        var error = Assert.Single(vm.ProfileErrors);
        Assert.Equal(("Contoso", "Sites: This section could not be read (500 Internal Server Error)"), (error.ProfileName, error.Message));
    }

    [Fact]
    public void Health_comes_from_the_highest_usage_and_is_raised_by_firing_alerts()
    {
        // CalculateHealth is private and static, so it is found by name and invoked with a null
        // target; renaming it or changing its parameters breaks this test at run time, not at
        // build time.
        var calculate = typeof(OverviewDashboardViewModel).GetMethod("CalculateHealth", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Builds metrics with a single disk and one firing alert per given severity, matching the
        // two arguments the method takes.
        HealthStatus Health(double cpu, double memory, double disk, params string[] alertSeverities) => (HealthStatus)calculate.Invoke(null,
        [
            new MetricsData { CpuPercent = cpu, MemoryPercent = memory, DiskMetrics = [new DiskUsage { UsagePercent = disk }] },
            alertSeverities.Select(s => new AlertEvent { Severity = s, Status = "firing" }).ToList()
        ])!;

        // Traced thresholds: CPU 74.9 stays Good and 75 turns Warning, memory 89.9 is still
        // Warning, and disk 90 is Critical; the highest of the three values decides.
        Assert.Equal(HealthStatus.Good, Health(74.9, 10, 10));
        Assert.Equal(HealthStatus.Warning, Health(75, 10, 10));
        Assert.Equal(HealthStatus.Warning, Health(10, 89.9, 10));
        Assert.Equal(HealthStatus.Critical, Health(10, 10, 90));
        // A firing Warning alert lifts Good usage to Warning but does not push 80 % past Warning;
        // a Critical alert among several makes the result Critical.
        Assert.Equal(HealthStatus.Warning, Health(10, 10, 10, "Warning"));
        Assert.Equal(HealthStatus.Warning, Health(80, 10, 10, "Warning"));
        Assert.Equal(HealthStatus.Critical, Health(10, 10, 10, "Warning", "Critical"));
    }
}
