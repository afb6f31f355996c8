/*
 * Checks the services and updates pages, whose view models load the servers of the profiles saved
 * in settings from the in-process hub and merge them into one list. The first test checks status
 * counts and that running services which are not configured stay hidden until
 * ShowRunningAutomaticServices is set. The second checks severity counts, the exact order and the
 * message for a rejected key. The third makes single server paths answer 500 and expects each
 * failing server to be named in ErrorMessage while the others still load.
 */
using Avalonia.Headless.XUnit;
using WindowsMonitor.Desktop.Services;
using WindowsMonitor.Desktop.ViewModels;
using Xunit;

namespace WindowsMonitor.Desktop.Tests;

public class ServicesAndUpdatesTests
{
    [AvaloniaFact]
    public async Task Services_page_counts_every_servers_services_and_hides_running_unconfigured_ones_until_asked()
    {
        using var config = new TempConfig();
        await using var hub = await TestHub.StartAsync();
        var api = await hub.ConnectAsync(new() { Name = "Contoso", ApiKey = "contoso-key" }, new() { Name = "Fabrikam", ApiKey = "fabrikam-key" },
            new() { Name = "Off", ApiKey = "fabrikam-key", IsEnabled = false });
        var vm = new ServicesViewModel(api, new SettingsService());

        await vm.RefreshCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        // Running, stopped and other are counted over all services, hidden ones included: 6 + 4 =
        // 10, which is the length of the list once nothing is hidden.
        Assert.Equal((6, 4, 0), (vm.RunningCount, vm.StoppedCount, vm.OtherCount));
        // WAS and SQLBrowser run without being configured: hidden, the stopped ones first.
        Assert.Equal(2, vm.HiddenCount);
        // The asserted sequence must match exactly, so any change to the sort order fails here.
        Assert.Equal(["SQLSERVERAGENT", "ContosoWorker", "Spooler", "DFSR", "BatchRunner", "MSSQLSERVER", "W3SVC", "LanmanServer"],
            vm.Services.Select(s => s.ServiceName));
        var agent = vm.Services[0];
        // Title joins the display name and the service name in parentheses; ServerDisplayName
        // joins the machine name and its description with a middle dot.
        Assert.Equal(("CON-SQL01 · Database", "Contoso", "SQL Server Agent (MSSQLSERVER) (SQLSERVERAGENT)", "Automatic"),
            (agent.ServerDisplayName, agent.CustomerName, agent.Title, agent.StartType));

        vm.ShowRunningAutomaticServices = true;
        Assert.Equal(0, vm.HiddenCount);
        Assert.Equal(10, vm.Services.Count);
        Assert.Contains(vm.Services, s => s.ServiceName == "SQLBrowser");

        vm.ShowRunningAutomaticServices = false;
        // Turning the switch back off filters the already loaded list again with no refresh: 10 −
        // 2 hidden = 8.
        Assert.Equal(8, vm.Services.Count);
    }

    [AvaloniaFact]
    public async Task Updates_page_counts_pending_updates_by_severity_in_order_and_names_a_failing_customer()
    {
        using var config = new TempConfig();
        await using var hub = await TestHub.StartAsync();
        var api = await hub.ConnectAsync(new() { Name = "Fabrikam", ApiKey = "fabrikam-key" }, new() { Name = "Contoso", ApiKey = "contoso-key" },
            new() { Name = "Old key", ApiKey = "revoked-key" });
        var vm = new UpdatesViewModel(api, new SettingsService());

        await vm.RefreshCommand.ExecuteAsync(null);

        // 3 critical + 2 important + 4 other = 9 in total.
        Assert.Equal((3, 2, 4, 9), (vm.CriticalCount, vm.ImportantCount, vm.OtherCount, vm.TotalCount));
        // Critical updates come first, then important, then the rest; a KB appears twice when two
        // servers both need it.
        Assert.Equal(["5048661", "5046617", "5049617", "5001716", "5048654", "890830", "5049617", "5050009", "5050187"],
            vm.Updates.Select(u => u.KbArticleId));
        Assert.Equal(("CON-APP02 · Batch jobs", "Contoso", "Critical", "KB5048661"),
            (vm.Updates[0].ServerDisplayName, vm.Updates[0].CustomerName, vm.Updates[0].Severity, vm.Updates[0].KbDisplay));
        Assert.Equal("Could not load updates for some customers: Old key: API key invalid (401 Unauthorized). "
            + "Paused for this key until it is changed or tested in Settings.", vm.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task A_server_whose_services_or_updates_cannot_be_read_is_named_not_dropped()
    {
        using var config = new TempConfig();
        // Server 2's services and server 4's updates answer 500, and each failure is named by
        // profile and machine name on its page.
        await using var hub = await TestHub.StartFailingAsync(config, "/api/servers/2/services", "/api/servers/4/updates");
        var api = await hub.ConnectAsync(new() { Name = "Contoso", ApiKey = "contoso-key" }, new() { Name = "Fabrikam", ApiKey = "fabrikam-key" });
        var services = new ServicesViewModel(api, new SettingsService());
        var updates = new UpdatesViewModel(api, new SettingsService());

        await services.RefreshCommand.ExecuteAsync(null);
        await updates.RefreshCommand.ExecuteAsync(null);

        Assert.Equal("Could not load services for some customers: Contoso (CON-SQL01): This section could not be read (500 Internal Server Error)", services.ErrorMessage);
        // No entry for server 2 is listed.
        Assert.DoesNotContain(services.Services, s => s.ServerId == 2);
        Assert.Equal("Could not load updates for some customers: Fabrikam (FAB-FS01): This section could not be read (500 Internal Server Error)", updates.ErrorMessage);
        // 7 updates remain, against 9 when every server answers.
        Assert.Equal(7, updates.TotalCount);
    }
}
