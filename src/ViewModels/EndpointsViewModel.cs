/*
 * Fills in the shared HTTP-check page for endpoints: the base class gets the constructor's client
 * and settings, and this subclass supplies the page text plus the calls that fetch current
 * statuses and per-item history with the caller's credential.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;

namespace WindowsMonitor.Desktop.ViewModels
{
    /// <summary>
    /// Web endpoint checks, as evaluated by the hub. Endpoints are configured in the hub's admin pages
    /// (Endpoints); this page is status only.
    /// </summary>
    public class EndpointsViewModel : HttpChecksViewModel
    {
        public EndpointsViewModel(MultiCustomerApiClient apiClient, SettingsService settingsService) : base(apiClient, settingsService) { }

        public override string Title => "Endpoints";
        public override string Description => "Web pages, APIs and health checks the hub requests on a schedule. Add and change them in the hub's admin pages (Endpoints).";
        public override string EmptyText => "No endpoints. Add web pages, APIs or health checks to a server in the hub's admin pages.";
        protected override string Noun => "endpoints";

        /// <summary>
        /// Awaiting lets the client return any type convertible to
        /// IEnumerable&lt;HttpCheckStatus&gt;, since Task&lt;T&gt; itself isn't covariant.
        /// </summary>
        protected override async Task<IEnumerable<HttpCheckStatus>> FetchItemsAsync(string credential) => await ApiClient.GetEndpointsAsync(credential);
        /// <summary>
        /// The client's task is returned as-is because its type already matches, and the
        /// credential, id and from are passed through unchanged.
        /// </summary>
        protected override Task<List<EndpointResult>> FetchHistoryAsync(string credential, int id, System.DateTime from) => ApiClient.GetEndpointHistoryAsync(credential, id, from);
    }
}
