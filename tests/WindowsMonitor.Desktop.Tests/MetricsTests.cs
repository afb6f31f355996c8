using Avalonia.Headless.XUnit;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;
using WindowsMonitor.Desktop.ViewModels;
using Xunit;

namespace WindowsMonitor.Desktop.Tests;

public class MetricsTests
{
    private static async Task<DashboardViewModel> StartAsync(string hubUrl, int selectedServerId, params CustomerProfile[] profiles)
    {
        await new SettingsService().SaveAsync(new AppSettings { ApiEndpoint = hubUrl, SelectedServerId = selectedServerId, CustomerProfiles = [.. profiles] });
        var client = new MultiCustomerApiClient();
        client.SetBaseUrl(hubUrl);
        var vm = new DashboardViewModel(client, new SettingsService());
        await vm.InitializeAsync();
        vm.StopAutoRefresh();
        return vm;
    }

    [AvaloniaFact]
    public async Task Metrics_lists_every_customers_servers_and_fills_the_remembered_one()
    {
        using var config = new TempConfig();
        await using var hub = await TestHub.StartAsync();
        var vm = await StartAsync(hub.Url, 1,
            new CustomerProfile { Name = "Fabrikam", ApiKey = "fabrikam-key" }, new CustomerProfile { Name = "Contoso", ApiKey = "contoso-key" },
            new CustomerProfile { Name = "Old key", ApiKey = "revoked-key" });

        Assert.Equal(
            [("FAB-FS01 · File server", "Fabrikam"), ("CON-WEB01 · Web front end", "Contoso"), ("CON-SQL01 · Database", "Contoso"), ("CON-APP02 · Batch jobs", "Contoso")],
            vm.Servers.Select(s => (s.Server.DisplayName, s.CustomerName)));
        Assert.Equal(1, vm.SelectedServer!.Id);
        // The refresh after the servers load keeps the customer that failed on screen.
        Assert.StartsWith("Could not load servers for some customers: Old key: API key invalid (401", vm.ErrorMessage);

        // CON-WEB01 in hub-data.json: CPU 35 ± 15 %, memory 62 ± 2 % of 16 GB, booted 310 h ago, a reboot pending.
        Assert.InRange(vm.CurrentCpuPercent, 20, 50);
        Assert.InRange(vm.CurrentCpuPeakPercent, vm.CurrentCpuPercent, 100);
        Assert.InRange(vm.CurrentMemoryPercent, 60, 64);
        Assert.InRange(vm.CurrentMemoryPeakPercent, vm.CurrentMemoryPercent, 100);
        Assert.Equal("16 GB", vm.CurrentMemoryTotal);
        Assert.EndsWith(" GB", vm.CurrentMemoryUsed);
        Assert.Equal("Windows Server 2022 Standard 21H2 (build 20348.2849)  ·  up 12d 22h  ·  8 CPUs  ·  agent 2.4.1", vm.HostSummary);
        Assert.True(vm.IsRebootPending);

        // One sample a minute over the last hour, on every chart.
        Assert.All(new[] { vm.CpuDataPoints, vm.CpuPeakDataPoints, vm.MemoryDataPoints, vm.NetworkReceivedPoints, vm.DiskLatencyPoints }, points => Assert.Equal(60, points.Count));
        Assert.Equal(["Ethernet0"], vm.NetworkAdapters.Select(n => n.AdapterName));

        Assert.Equal(["C:", "D:"], vm.DiskMetrics.Select(d => d.DriveName));
        Assert.Equal("Full in ~95 days at the current growth", vm.DiskMetrics[1].Forecast);
        Assert.True(vm.HasDiskIo);
        Assert.Equal([("w3wp", "1.4 GB"), ("MsMpEng", "310 MB"), ("svchost", "95 MB"), ("WindowsMonitor.Agent", "60 MB")], vm.TopProcesses.Select(p => (p.Name, p.Memory)));
        Assert.Equal(["ASP.NET 4.0.30319.0"], vm.RecentEvents.Select(e => e.Source));
        Assert.Equal([("CN=legacy.contoso.com", "Expired 5 days ago"), ("CN=www.contoso.com", null), ("CN=intranet.contoso.local", null)],
            vm.Certificates.Select(c => (c.Subject, c.DaysUntilExpiry < 0 ? c.Expiry : null)));
        Assert.Equal([("IIS application pools", "OK"), ("Free space C:", "Warning")], vm.Checks.Select(c => (c.Name, c.Status)));

        // Choosing another server shows it and is remembered for the next start.
        vm.SelectedServer = vm.Servers[0];
        for (var i = 0; i < 200 && vm.Certificates.FirstOrDefault()?.Subject != "CN=fab-fs01.fabrikam.local"; i++) await Task.Delay(10);
        Assert.Equal(["Shadow copies"], vm.Checks.Select(c => c.Name));
        Assert.Equal(4, (await new SettingsService().LoadAsync()).SelectedServerId);

        // A second choice while the first still loads is shown whole: CON-APP02's summary with its 8 GB, not CON-SQL01's 64 GB.
        vm.SelectedServer = vm.Servers[2];
        vm.SelectedServer = vm.Servers[3];
        for (var i = 0; i < 200 && !vm.HostSummary.StartsWith("Windows Server 2019"); i++) await Task.Delay(10);
        Assert.Equal("8 GB", vm.CurrentMemoryTotal);
        Assert.Equal(["C:"], vm.DiskMetrics.Select(d => d.DriveName));
    }

    [AvaloniaFact]
    public async Task A_section_the_hub_fails_stays_empty_while_the_others_show()
    {
        using var config = new TempConfig();
        // CON-APP02's processes, CON-WEB01's summary and FAB-FS01's metrics answer 500.
        await using var hub = await TestHub.StartFailingAsync(config, "/api/servers/3/processes", "/api/servers/1", "/api/servers/4/metrics");
        var vm = await StartAsync(hub.Url, 3, new CustomerProfile { Name = "Contoso", ApiKey = "contoso-key" }, new CustomerProfile { Name = "Fabrikam", ApiKey = "fabrikam-key" });

        Assert.Equal(3, vm.SelectedServer!.Id);
        Assert.Empty(vm.TopProcesses);
        Assert.Null(vm.ErrorMessage);
        Assert.NotEmpty(vm.CpuDataPoints);
        Assert.Equal(["C:"], vm.DiskMetrics.Select(d => d.DriveName));
        Assert.Equal("Not growing", vm.DiskMetrics[0].Forecast);
        Assert.StartsWith("Windows Server 2019 Standard", vm.HostSummary);

        // CON-WEB01 shows without a summary, not with CON-APP02's.
        vm.SelectedServer = vm.Servers.Single(s => s.Id == 1);
        for (var i = 0; i < 200 && vm.Checks.FirstOrDefault()?.Name != "IIS application pools"; i++) await Task.Delay(10);
        Assert.Equal("16 GB", vm.CurrentMemoryTotal);
        Assert.Equal("", vm.HostSummary);

        // FAB-FS01 shows the failure and nothing of CON-WEB01.
        vm.SelectedServer = vm.Servers.Single(s => s.Id == 4);
        for (var i = 0; i < 200 && vm.ErrorMessage == null; i++) await Task.Delay(10);
        Assert.StartsWith("Failed to refresh data: This section could not be read", vm.ErrorMessage);
        Assert.Equal(("0 GB", 0, 0, 0), (vm.CurrentMemoryTotal, vm.CpuDataPoints.Count, vm.Checks.Count, vm.DiskMetrics.Count));
    }
}
