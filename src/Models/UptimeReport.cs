using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WindowsMonitor.Desktop.Models;

/// <summary>
/// Uptime history of the monitored servers for the uptime view.
/// </summary>
public class UptimeReport
{
    /// <summary>
    /// Stays "24h" when the hub leaves the field out.
    /// </summary>
    [JsonPropertyName("range")]
    public string Range { get; set; } = "24h";

    [JsonPropertyName("from")]
    public DateTime From { get; set; }

    [JsonPropertyName("to")]
    public DateTime To { get; set; }

    /// <summary>
    /// Every row's PrepareBars receives this value for its bar tooltips.
    /// </summary>
    [JsonPropertyName("bucketSeconds")]
    public int BucketSeconds { get; set; }

    [JsonPropertyName("offlineAfterMinutes")]
    public int OfflineAfterMinutes { get; set; }

    [JsonPropertyName("servers")]
    public List<ServerUptime> Servers { get; set; } = new();
}

/// <summary>
/// Uptime history of the monitored sites. Same shape as the server report.
/// </summary>
public class SiteUptimeReport
{
    [JsonPropertyName("range")]
    public string Range { get; set; } = "24h";

    [JsonPropertyName("from")]
    public DateTime From { get; set; }

    [JsonPropertyName("to")]
    public DateTime To { get; set; }

    [JsonPropertyName("bucketSeconds")]
    public int BucketSeconds { get; set; }

    [JsonPropertyName("sites")]
    public List<SiteUptime> Sites { get; set; } = new();
}

/// <summary>
/// One row in the uptime view: what server and site rows have in common, plus the row's
/// selection state.
/// </summary>
public abstract partial class UptimeItem : ObservableObject
{
    /// <summary>
    /// Identity of the row: server:{id} or site:{id}.
    /// </summary>
    [JsonIgnore]
    public abstract string Key { get; }

    /// <summary>
    /// The bold primary label: the PC name, or the site name.
    /// </summary>
    [JsonIgnore]
    public abstract string Title { get; }

    /// <summary>
    /// The row's display name: the server name with its alias, or the site name.
    /// </summary>
    [JsonIgnore]
    public abstract string DisplayName { get; }

    /// <summary>
    /// The tooltip given to bars that carry no history because that stretch was not tracked.
    /// </summary>
    [JsonIgnore]
    public abstract string UntrackedTip { get; }

    [JsonPropertyName("customerId")]
    public int CustomerId { get; set; }

    [JsonPropertyName("customerName")]
    public string CustomerName { get; set; }

    /// <summary>
    /// Only "down", "maintenance" and "notTracked" change StateText. Any other value, including a
    /// missing field, reads as Operational.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "up";

    [JsonPropertyName("statusTitle")]
    public string StatusTitle { get; set; } = string.Empty;

    [JsonPropertyName("buckets")]
    public List<UptimeBucket> Buckets { get; set; } = new();

    [JsonPropertyName("incidents")]
    public List<UptimeIncident> Incidents { get; set; } = new();

    /// <summary>
    /// Read only while Status is "down". A down row without it shows a plain "Down".
    /// </summary>
    [JsonPropertyName("downSince")]
    public DateTime? DownSince { get; set; }

    [JsonPropertyName("trackedSince")]
    public DateTime TrackedSince { get; set; }

    [JsonPropertyName("uptimePercent")]
    public double? UptimePercent { get; set; }

    [JsonPropertyName("downSeconds")]
    public int DownSeconds { get; set; }

    [JsonPropertyName("unreachableSeconds")]
    public int UnreachableSeconds { get; set; }

    [JsonPropertyName("maintenanceSeconds")]
    public int MaintenanceSeconds { get; set; }

    [JsonPropertyName("outageCount")]
    public int OutageCount { get; set; }

    /// <summary>
    /// JsonIgnore keeps the hub's JSON from ever setting this and the next property. They stay
    /// empty until code sets them after deserializing.
    /// </summary>
    [JsonIgnore]
    public string CustomerProfileId { get; set; } = string.Empty;

    [JsonIgnore]
    public string CustomerDisplayName { get; set; } = string.Empty;

    /// <summary>
    /// The toolkit generates IsSelected with change notification from this field. The property:
    /// target puts JsonIgnore on that generated property, not on the field.
    /// </summary>
    [ObservableProperty]
    [property: JsonIgnore]
    private bool _isSelected;

    /// <summary>
    /// The gray pill next to the name: the server alias, or nothing for sites.
    /// </summary>
    [JsonIgnore]
    public virtual string Badge => null;

    /// <summary>
    /// Badge is null on the base class, so this is false for every site row. Whitespace-only
    /// aliases count as no badge.
    /// </summary>
    [JsonIgnore]
    public bool HasBadge => !string.IsNullOrWhiteSpace(Badge);

    /// <summary>
    /// The smaller gray line under the name: a site's URL, or nothing for servers.
    /// </summary>
    [JsonIgnore]
    public virtual string Detail => null;

    [JsonIgnore]
    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);

    /// <summary>
    /// An exact, case-sensitive match: "Down" would not count.
    /// </summary>
    [JsonIgnore]
    public bool IsDown => Status == "down";

    /// <summary>
    /// Shown next to the name whether or not the history has bars behind it.
    /// </summary>
    [JsonIgnore]
    public string UptimeText => UptimeFormat.Percent(UptimePercent) + " uptime";

    [JsonIgnore]
    protected virtual string NotTrackedText => "Not tracked yet";

    [JsonIgnore]
    public string StateText
    {
        get
        {
            switch (Status)
            {
                case "down":
                    // Math.Max clamps to zero, so a DownSince slightly ahead of this machine's
                    // clock reads "Down for" zero rather than a negative span. Converting to UTC
                    // first makes a local DownSince subtract correctly from UtcNow.
                    return DownSince.HasValue
                        ? "Down for " + UptimeFormat.Duration((int)Math.Max(
                            0,
                            (DateTime.UtcNow - DownSince.Value.ToUniversalTime()).TotalSeconds))
                        : "Down";
                case "maintenance":
                    return "In maintenance";
                case "notTracked":
                    return NotTrackedText;
                default:
                    return "Operational";
            }
        }
    }

    /// <summary>
    /// The same picture as the colored strip, in words: how long the row was down, how long it
    /// was unreachable, and the maintenance that was not counted.
    /// </summary>
    [JsonIgnore]
    public string LostText
    {
        get
        {
            // Zero amounts are left out. For example, DownSeconds 120 with MaintenanceSeconds 600
            // gives two parts joined by " · ", with no unreachable part. If all three are zero,
            // the result is "No downtime".
            var parts = new List<string>();
            if (DownSeconds > 0)
            {
                parts.Add("down " + UptimeFormat.Duration(DownSeconds));
            }

            if (UnreachableSeconds > 0)
            {
                parts.Add("unreachable " + UptimeFormat.Duration(UnreachableSeconds));
            }

            if (MaintenanceSeconds > 0)
            {
                parts.Add("maintenance " + UptimeFormat.Duration(MaintenanceSeconds) + " (not counted)");
            }

            return parts.Count > 0 ? string.Join(" · ", parts) : "No downtime";
        }
    }

    /// <summary>
    /// Gives every bar its own tooltip.
    /// </summary>
    public void PrepareBars(int bucketSeconds)
    {
        // Run this after Buckets is filled. ToolTip defaults to empty, so bars from a newly
        // assigned Buckets list have no tooltip until this runs again.
        foreach (var b in Buckets)
        {
            b.ToolTip = UptimeFormat.BucketTip(b, this, bucketSeconds);
        }
    }
}

/// <summary>
/// One server's row in the uptime report.
/// </summary>
public class ServerUptime : UptimeItem
{
    [JsonPropertyName("serverId")]
    public int ServerId { get; set; }

    [JsonPropertyName("machineName")]
    public string MachineName { get; set; } = string.Empty;

    [JsonPropertyName("alias")]
    public string Alias { get; set; }

    [JsonIgnore]
    public bool HasAlias => !string.IsNullOrWhiteSpace(Alias);

    /// <summary>
    /// Identity is the server id, not the alias that an edit can change.
    /// </summary>
    [JsonIgnore]
    public override string Key => $"server:{ServerId}";

    [JsonIgnore]
    public override string Title => MachineName;

    [JsonIgnore]
    public override string Badge => Alias;

    [JsonIgnore]
    public override string DisplayName => ServerInfo.FormatName(MachineName, Alias);

    [JsonIgnore]
    public override string UntrackedTip =>
        "Not tracked: before this server's uptime history starts";
}

/// <summary>
/// One site's row in the uptime report. A site has no machine behind it: its title is the only
/// name it has, and its check address is shown in the row's detail line.
/// </summary>
public class SiteUptime : UptimeItem
{
    [JsonPropertyName("siteId")]
    public int SiteId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; set; }

    [JsonIgnore]
    public override string Key => $"site:{SiteId}";

    [JsonIgnore]
    public override string Title => Name;

    [JsonIgnore]
    public override string Detail => Url;

    [JsonIgnore]
    public override string DisplayName => Name;

    [JsonIgnore]
    public override string UntrackedTip =>
        "Not checked: before the first check, while disabled or while the background jobs did not run";

    /// <summary>
    /// A never-checked site shows its status title, or "not checked" rather than "not tracked".
    /// </summary>
    [JsonIgnore]
    protected override string NotTrackedText => StatusTitle is { Length: > 0 } t ? t : "Not checked yet";
}

/// <summary>
/// One bar in a row's strip. Its tooltip is built by the row's PrepareBars, not read from the hub.
/// </summary>
public class UptimeBucket
{
    [JsonPropertyName("start")]
    public DateTime Start { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "up";

    [JsonPropertyName("uptimePercent")]
    public double? UptimePercent { get; set; }

    [JsonPropertyName("downSeconds")]
    public int DownSeconds { get; set; }

    [JsonPropertyName("unreachableSeconds")]
    public int UnreachableSeconds { get; set; }

    [JsonPropertyName("maintenanceSeconds")]
    public int MaintenanceSeconds { get; set; }

    [JsonPropertyName("untrackedSeconds")]
    public int UntrackedSeconds { get; set; }

    [JsonPropertyName("incidents")]
    public List<int> Incidents { get; set; } = new();

    /// <summary>
    /// Filled in for the display by the row's PrepareBars.
    /// </summary>
    public string ToolTip { get; set; } = string.Empty;
}

public class UptimeIncident
{
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("start")]
    public DateTime Start { get; set; }

    [JsonPropertyName("end")]
    public DateTime? End { get; set; }

    [JsonPropertyName("ongoing")]
    public bool Ongoing { get; set; }

    [JsonPropertyName("durationSeconds")]
    public int DurationSeconds { get; set; }

    [JsonPropertyName("countedSeconds")]
    public int CountedSeconds { get; set; }

    [JsonPropertyName("details")]
    public string Details { get; set; } = string.Empty;

    /// <summary>
    /// The alerts that fired during the incident.
    /// </summary>
    [JsonPropertyName("alerts")]
    public List<string> Alerts { get; set; } = new();

    public bool HasDetails => !string.IsNullOrEmpty(Details);

    /// <summary>
    /// True only for an incident that is not itself of kind "maintenance" and had none of its
    /// seconds counted. A "maintenance" incident is always false here.
    /// </summary>
    public bool InMaintenance => Kind != "maintenance" && CountedSeconds == 0;

    public string Severity
    {
        get
        {
            // Unrecognized or empty kinds fall through to "planned".
            switch (Kind)
            {
                case "down":
                case "crash":
                case "powerLoss":
                    return "lost";
                case "unreachable":
                case "agentStopped":
                    return "unreachable";
                case "maintenance":
                    return "maintenance";
                default:
                    return "planned";
            }
        }
    }

    /// <summary>
    /// Shown in local time, in the user's culture: day without a leading zero, short month name,
    /// 24-hour clock.
    /// </summary>
    public string StartText =>
        Start.ToLocalTime().ToString("d MMM HH:mm", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// " so far" marks a duration that is still growing.
    /// </summary>
    public string DurationText => UptimeFormat.Duration(DurationSeconds) + (Ongoing ? " so far" : "");

    public bool HasAlerts => Alerts.Count > 0;

    /// <summary>
    /// Each alert gets its own "Alert: " line. An empty list gives an empty string, which is why
    /// HasAlerts exists.
    /// </summary>
    public string AlertsText => string.Join("\n", Alerts.Select(a => "Alert: " + a));
}
