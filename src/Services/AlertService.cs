using System.Net.Http;
using System.Text.Json;
using WindowsMonitor.Desktop.Models;

namespace WindowsMonitor.Desktop.Services;

/// <summary>
/// Polls every enabled customer server for alerts and alert rules. Alerts from
/// all customers merge into one stream; for rule ids (and server ids) that exist
/// on more than one customer server, each alert/rule is attributed to the
/// server's own customer, so identical-looking alerts stay distinguishable.
/// State is per customer server and survives the user switching between them.
/// Fires AlertTriggered when a customer server starts firing new alerts.
/// </summary>
public class AlertService
{
    /// <summary>
    /// Above this many newly-firing alerts, a single summary event is raised
    /// instead of one event per alert.
    /// </summary>
    private const int MaxIndividualPopups = 3;

    /// <summary>
    /// Guards the three collections and the Errors swap. _hasPolled and event raising happen
    /// outside it.
    /// </summary>
    private readonly object _lock = new();
    private Dictionary<string, List<AlertEvent>> _alertsByProfile = new();
    private Dictionary<string, List<ServerAlertRule>> _rulesByProfile = new();
    /// <summary>
    /// Keys of the alerts that were firing after the last pass. An alert counts as newly firing
    /// only if its key is missing here.
    /// </summary>
    private HashSet<string> _knownFiring = new();
    private bool _hasPolled;

    public event EventHandler<AlertEvent>? AlertTriggered;
    public event EventHandler? AlertsUpdated;

    /// <summary>Profile id → error message for customers whose fetch failed on the last pass.</summary>
    public IReadOnlyDictionary<string, string> Errors { get; private set; } = new Dictionary<string, string>();

    public IReadOnlyList<AlertEvent> Alerts
    {
        // Returns a snapshot, firing alerts first and then newest first. Callers can enumerate it
        // without holding the lock.
        get { lock (_lock) return _alertsByProfile.Values.SelectMany(a => a).OrderByDescending(a => a.IsFiring).ThenByDescending(a => a.Timestamp).ToList(); }
    }

    public IReadOnlyList<ServerAlertRule> Rules
    {
        get { lock (_lock) return _rulesByProfile.Values.SelectMany(r => r).OrderBy(r => r.ProfileName).ThenBy(r => r.Name).ToList(); }
    }

    /// <summary>Firing alerts for one customer server, for its drill-in screen.</summary>
    public IReadOnlyList<AlertEvent> FiringFor(string profileId, int serverId)
    {
        lock (_lock)
        {
            return _alertsByProfile.TryGetValue(profileId, out var a)
                ? a.Where(x => x.IsFiring && !x.IsSiteAlert && x.ServerId == serverId).ToList()
                : new List<AlertEvent>();
        }
    }

    public async Task RefreshAsync(MultiCustomerApiClient apiClient, IEnumerable<CustomerProfile> profiles)
    {
        // With no base URL, nothing is fetched, the state stays as it is and no event fires.
        if (!apiClient.IsConfigured) return;

        var enabled = profiles.Where(p => p.IsEnabled).ToList();
        // All customers rebuild their alerts/rules and are attributed to their
        // own customer here, so identical rules on different customers' servers
        // can never be attributed to the wrong one downstream.
        var fetches = await Task.WhenAll(enabled.Select(async profile =>
        {
            try
            {
                var alerts = await apiClient.GetAlertsAsync(profile.Credential);
                // Alerts are stamped with their profile before merging. Identical alerts from
                // different profiles then keep separate owners and keys.
                foreach (var a in alerts) { a.ProfileId = profile.Id; a.ProfileName = profile.CustomerNameFor(a.CustomerName); }

                // A rules failure is recorded as an error but does not discard the alerts fetched
                // just before it.
                List<ServerAlertRule>? rules;
                string? error = null;
                try
                {
                    rules = await apiClient.GetAlertRulesAsync(profile.Credential);
                    foreach (var r in rules) r.ProfileName = profile.CustomerNameFor(r.CustomerName);
                }
                catch (HttpRequestException ex) { rules = null; error = "Alert rules: " + ex.Message; } // the known rules stay

                return (profile.Id, alerts, rules, Error: error);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                // Both lists are null, so the merge below keeps this profile's previous alerts and
                // rules and only records the error.
                return (profile.Id, (List<AlertEvent>?)null, (List<ServerAlertRule>?)null, ex.Message);
            }
        }));

        List<AlertEvent> newlyFiring;
        lock (_lock)
        {
            // Customers switched off, or removed with their server pruned away,
            // drop out instead of lingering.
            var enabledIds = enabled.Select(p => p.Id).ToHashSet();
            var alertsByProfile = _alertsByProfile.Where(kv => enabledIds.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
            var rulesByProfile = _rulesByProfile.Where(kv => enabledIds.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value);

            var errors = new Dictionary<string, string>();
            // A fetched list replaces the profile's old one. A null list leaves the old one in
            // place, and each pass rebuilds Errors from scratch.
            foreach (var (profileId, alerts, rules, error) in fetches)
            {
                if (error != null) errors[profileId] = error;
                if (alerts != null) alertsByProfile[profileId] = alerts;
                if (rules != null) rulesByProfile[profileId] = rules;
            }
            _alertsByProfile = alertsByProfile;
            _rulesByProfile = rulesByProfile;
            Errors = errors;

            var firing = _alertsByProfile.Values.SelectMany(a => a).Where(a => a.IsFiring).ToList();
            // Acknowledged alerts are never announced. They still go into _knownFiring, so they
            // are not announced later while they keep firing.
            newlyFiring = firing.Where(a => !_knownFiring.Contains(a.Key) && !a.IsAcknowledged).ToList();
            _knownFiring = firing.Select(a => a.Key).ToHashSet();
        }

        // Raised outside the lock, so handlers can read Alerts and Rules without running while the
        // lock is held.
        AlertsUpdated?.Invoke(this, EventArgs.Empty);

        // On the first pass everything already firing is "new". It is always reported as one
        // summary, e.g. 5 firing alerts give "5 alerts already firing", never as separate popups.
        if (!_hasPolled)
        {
            _hasPolled = true;
            if (newlyFiring.Count > 0)
                AlertTriggered?.Invoke(this, Summary(newlyFiring, "already firing"));
        }
        else if (newlyFiring.Count > MaxIndividualPopups)
            AlertTriggered?.Invoke(this, Summary(newlyFiring, "started firing"));
        else
            foreach (var alert in newlyFiring)
                AlertTriggered?.Invoke(this, alert);
    }

    public async Task AcknowledgeAsync(MultiCustomerApiClient apiClient, CustomerProfile profile, AlertEvent alert, string? note)
        => await apiClient.AcknowledgeAlertAsync(profile.Credential, alert.Id, note, Environment.UserName);

    /// <summary>Drop alert state so the next refresh re-announces everything as newly firing.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _alertsByProfile = new();
            _rulesByProfile = new();
            _knownFiring = new();
            Errors = new Dictionary<string, string>();
        }
        // The next pass then counts as a first pass again and summarizes whatever is firing.
        _hasPolled = false;
        AlertsUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The summary is Critical if any alert in it is Critical. Its message lists the first three
    /// messages and adds "..." when more were left out.
    /// </summary>
    private static AlertEvent Summary(List<AlertEvent> alerts, string what) => new()
    {
        RuleName = $"{alerts.Count} alerts {what}",
        Severity = alerts.Any(a => a.Severity == "Critical") ? "Critical" : "Warning",
        Status = "firing",
        TriggeredAt = DateTime.UtcNow,
        Message = string.Join("\n", alerts.Take(MaxIndividualPopups).Select(a => a.Message)) + (alerts.Count > MaxIndividualPopups ? "\n..." : "")
    };
}
