/*
 * Checks the uptime page view model on the in-process hub data: servers and sites from two
 * profiles, the summary figures, per-row text, the bars of each row and the incident list of the
 * selected row. Changing the range must reload the rows but keep the same row selected, found
 * again by its key. A hub path without the uptime report must give one message per profile and no
 * rows. The second test checks UptimeFormat's wording of durations, percents and bar tooltips
 * directly.
 */
using Avalonia.Headless.XUnit;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;
using WindowsMonitor.Desktop.ViewModels;
using Xunit;

namespace WindowsMonitor.Desktop.Tests;

public class UptimeTests
{
    [AvaloniaFact]
    public async Task Uptime_lists_servers_and_sites_down_first_and_keeps_the_selection_across_ranges()
    {
        using var config = new TempConfig();
        await using var hub = await TestHub.StartAsync();
        var api = await hub.ConnectAsync(new() { Name = "Contoso", ApiKey = "contoso-key" }, new() { Name = "Fabrikam", ApiKey = "fabrikam-key" });
        var vm = new UptimeViewModel(api, new SettingsService());

        await vm.RefreshCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        Assert.Equal(["CON-APP02", "CON-SQL01", "CON-WEB01", "FAB-FS01"], vm.Servers.Select(s => s.Title));
        Assert.Equal(["Contoso shop", "Contoso website", "Fabrikam portal"], vm.Sites.Select(s => s.Title));
        // Servers and sites together are the rows that AverageUptime is computed over.
        var all = vm.Servers.Cast<UptimeItem>().Concat(vm.Sites).ToList();
        Assert.Equal(2, vm.DownNow);
        Assert.Equal(4, vm.OutageCount);
        Assert.Equal("1 h", vm.TotalDowntime); // 40 min + a few s (CON-APP02), 3 min, 5 min, 12 min
        // The average is a plain mean over all seven rows, formatted through UptimeFormat.Percent.
        Assert.Equal(UptimeFormat.Percent(all.Average(i => i.UptimePercent)), vm.AverageUptime);

        // The indexes follow the order asserted above: CON-SQL01, FAB-FS01 and Contoso shop.
        var (sql, fs, shop) = (vm.Servers[1], vm.Servers[3], vm.Sites[0]);
        Assert.Equal(("Database", "Contoso", "Operational", "99.79 % uptime", "unreachable 3 min"),
            (sql.Badge, sql.CustomerDisplayName, sql.StateText, sql.UptimeText, sql.LostText));
        // Maintenance time is shown but not subtracted, so FAB-FS01 stays at 100 %.
        Assert.Equal(("Fabrikam", "100 % uptime", "maintenance 45 min (not counted)"), (fs.CustomerDisplayName, fs.UptimeText, fs.LostText));
        Assert.Equal(("https://shop.contoso.com", "Down for 12 min", "down 12 min"), (shop.Detail, shop.StateText, shop.LostText));
        // Each row has at least 96 bars, all with distinct tooltips.
        Assert.All(all, i => Assert.Equal(96, i.Buckets.Select(b => b.ToolTip).Distinct().Count()));

        // The first row with an outage is selected; a row without incidents says so.
        Assert.Same(vm.Servers[0], vm.SelectedItem);
        Assert.Equal(["Stopped reporting"], vm.Incidents.Select(i => i.Title));
        var portal = vm.Sites[2];
        // Selecting a row marks it selected and loads its incidents; this site has none in the
        // default range.
        vm.SelectItemCommand.Execute(portal);
        Assert.True(portal.IsSelected);
        Assert.True(vm.HasNoIncidents);

        // The range change reloads every row, so the selected object is a new one, found again by
        // its Key.
        await vm.SelectRangeCommand.ExecuteAsync("7d");

        Assert.Equal("7d", vm.SelectedRange);
        Assert.NotSame(portal, vm.SelectedItem);
        Assert.Equal("site:3", vm.SelectedItem!.Key);
        Assert.True(vm.SelectedItem.IsSelected);
        Assert.Equal("Fabrikam portal: downtime and maintenance in the last 7 days", vm.IncidentsTitle);
        Assert.Equal(["DNS failure"], vm.Incidents.Select(i => i.Title));
        // Seven days give 56 bars, eight per day.
        Assert.Equal(56, vm.SelectedItem.Buckets.Count);

        // A hub without the uptime report answers 404: each profile says so.
        var old = new MultiCustomerApiClient();
        old.SetBaseUrl(hub.Url + "/old");
        var oldVm = new UptimeViewModel(old, new SettingsService());
        // Each profile's 404 is worded the same and joined with semicolons, and no servers are
        // listed.
        await oldVm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("Could not load uptime for some profiles: Contoso: the hub has no uptime history yet (update the hub); "
            + "Fabrikam: the hub has no uptime history yet (update the hub)", oldVm.ErrorMessage);
        Assert.Empty(oldVm.Servers);
    }

    [Fact]
    public void UptimeFormat_words_durations_floors_percents_and_caps_bar_tips()
    {
        // Durations use up to two units: 3660 s is 1 h 1 min and 90000 s is 1 d 1 h, while
        // anything under a minute is shown in seconds.
        Assert.Equal(["59 s", "1 min", "1 h", "1 h 1 min", "1 d", "1 d 1 h"],
            new[] { 59, 60, 3600, 3660, 86400, 90000 }.Select(UptimeFormat.Duration));
        // Percents are floored, not rounded: 99.9999 shows as 99.999 and 99.9899 as 99.98; null
        // shows a dash.
        Assert.Equal(["–", "100 %", "99.999 %", "99.98 %", "98.56 %"],
            new double?[] { null, 100, 99.9999, 99.9899, 98.5666 }.Select(UptimeFormat.Percent));

        var server = new ServerUptime
        {
            MachineName = "CON-WEB01",
            Incidents = Enumerable.Range(1, 8).Select(i => new UptimeIncident
            { Kind = "down", Title = $"Outage {i}", Start = new DateTime(2025, 1, 1, 10, i, 0, DateTimeKind.Utc), End = new DateTime(2025, 1, 1, 10, i, 30, DateTimeKind.Utc), DurationSeconds = 30, CountedSeconds = 30 }).ToList(),
        };
        // The bucket refers to incidents by their index in the server's list, here all eight.
        var bucket = new UptimeBucket { Start = new DateTime(2025, 1, 1, 10, 0, 0, DateTimeKind.Utc), Status = "major", UptimePercent = 93.3333, DownSeconds = 240, Incidents = [0, 1, 2, 3, 4, 5, 6, 7] };
        // The tip has a heading line, then downtime and uptime, then at most six incidents and a
        // count of the rest: 1 + 1 + 6 + 1 = 9 lines.
        var lines = UptimeFormat.BucketTip(bucket, server, 3600).Split('\n');

        // 240 s down prints as 4 min, and 93.3333 is floored to 93.33.
        Assert.Equal("Down 4 min · 93.33 % uptime", lines[1]);
        // Only the first ten characters of each incident line are compared, leaving its time part
        // free.
        Assert.Equal(Enumerable.Range(1, 6).Select(i => $"• Outage {i}"), lines[2..8].Select(l => l[..10]));
        Assert.Equal("… and 2 more", lines[8]);
        Assert.Equal(9, lines.Length);
    }
}
