/*
 * Fills in the site-specific parts of the HttpChecksViewModel base class: the screen's title,
 * description, empty-list text and noun, and the two ApiClient calls that load current site
 * statuses and one site's result history for a credential.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;

namespace WindowsMonitor.Desktop.ViewModels;

/// <summary>
/// Shows the monitored websites and their current state, response time and TLS status.
/// </summary>
public class SitesViewModel : HttpChecksViewModel
{
    public SitesViewModel(MultiCustomerApiClient apiClient, SettingsService settingsService)
        : base(apiClient, settingsService) { }

    public override string Title => "Sites";

    public override string Description =>
        "Websites of your customers that the hub checks on a schedule, also without a monitored server. " +
        "Add and change them in the hub's admin pages (Sites).";

    public override string EmptyText =>
        "No sites. Add websites to check to a customer in the hub's admin pages.";

    protected override string Noun => "sites";

    /// <summary>
    /// The await lets the client's result be returned as an IEnumerable of statuses, the return
    /// type the override must have.
    /// </summary>
    protected override async Task<IEnumerable<HttpCheckStatus>> FetchItemsAsync(string credential) =>
        await ApiClient.GetSitesAsync(credential);

    /// <summary>
    /// No await is needed because the client's task already has the exact return type.
    /// </summary>
    protected override Task<List<EndpointResult>> FetchHistoryAsync(string credential, int id, DateTime from) =>
        ApiClient.GetSiteHistoryAsync(credential, id, from);
}
