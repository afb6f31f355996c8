/*
 * Shapes for the monitoring service's JSON replies, which System.Text.Json fills by matching each
 * JsonPropertyName to a property. Beside the stored fields, read-only computed properties turn raw
 * numbers, states and timestamps into display text such as rates, byte sizes, durations, titles
 * and rule conditions. Settable JsonIgnore properties like ProfileId, ProfileName, Forecast,
 * ForecastUrgency and AckNoteDraft are never read from JSON and must be filled in by client code
 * after deserializing. ServerInfo.FormatName is the shared "name · alias" formatter that
 * AlertEvent and ServerAlertRule also call, so changing it changes the names shown for servers,
 * alerts and rules alike.
 */
using System.Text.Json.Serialization;

namespace WindowsMonitor.Desktop.Models;

/// <summary>
/// Outcome of a single endpoint check: whether it succeeded, the optional HTTP-style status code
/// and response time, and any message.
/// </summary>
public class EndpointResult
{
    [JsonPropertyName("checkedAt")]
    public DateTime CheckedAt { get; set; }

    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("statusCode")]
    public int? StatusCode { get; set; }

    [JsonPropertyName("responseMs")]
    public double? ResponseMs { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    /// <summary>
    /// DateTime.ToLocalTime treats a value of Unspecified kind as UTC, and the "g" pattern gives
    /// the current culture's short date plus short time.
    /// </summary>
    [JsonIgnore]
    public string TimeText => CheckedAt.ToLocalTime().ToString("g");
}

/// <summary>
/// One metrics sample for one server, with per-drive and per-adapter lists nested inside it.
/// </summary>
public class MetricsData
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("serverId")]
    public int ServerId { get; set; }

    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; }

    [JsonPropertyName("cpuPercent")]
    public double CpuPercent { get; set; }

    [JsonPropertyName("memoryUsed")]
    public long MemoryUsed { get; set; }

    [JsonPropertyName("memoryTotal")]
    public long MemoryTotal { get; set; }

    [JsonPropertyName("memoryPercent")]
    public double MemoryPercent { get; set; }

    // The highest values over the last collection interval (null when not reported).
    [JsonPropertyName("cpuPercentPeak")]
    public double? CpuPercentPeak { get; set; }

    [JsonPropertyName("memoryPercentPeak")]
    public double? MemoryPercentPeak { get; set; }

    /// <summary>
    /// Falls back to the average when no peak was reported, so a sample with CpuPercentPeak null
    /// and CpuPercent 42 yields 42.
    /// </summary>
    [JsonIgnore]
    public double CpuPeakOrAverage => CpuPercentPeak ?? CpuPercent;

    [JsonIgnore]
    public double MemoryPeakOrAverage => MemoryPercentPeak ?? MemoryPercent;

    /// <summary>
    /// Starts as an empty list, so a reply that omits the field leaves an empty list rather than
    /// null.
    /// </summary>
    [JsonPropertyName("diskMetrics")]
    public List<DiskUsage> DiskMetrics { get; set; } = new();

    [JsonPropertyName("networkMetrics")]
    public List<NetworkUsage> NetworkMetrics { get; set; } = new();
}

public class NetworkUsage
{
    [JsonPropertyName("adapterName")]
    public string AdapterName { get; set; } = string.Empty;

    [JsonPropertyName("bytesReceivedPerSecond")]
    public double BytesReceivedPerSecond { get; set; }

    [JsonPropertyName("bytesSentPerSecond")]
    public double BytesSentPerSecond { get; set; }

    [JsonPropertyName("bytesReceivedPerSecondPeak")]
    public double BytesReceivedPerSecondPeak { get; set; }

    [JsonPropertyName("bytesSentPerSecondPeak")]
    public double BytesSentPerSecondPeak { get; set; }

    [JsonPropertyName("linkSpeedBitsPerSecond")]
    public long? LinkSpeedBitsPerSecond { get; set; }

    [JsonPropertyName("errors")]
    public long? Errors { get; set; }

    [JsonPropertyName("discards")]
    public long? Discards { get; set; }

    /// <summary>
    /// Decimal megabits: 1,250,000 bytes per second × 8 / 1,000,000 = 10 Mbps.
    /// </summary>
    public double ReceivedMbps => BytesReceivedPerSecond * 8 / 1_000_000;

    public double SentMbps => BytesSentPerSecond * 8 / 1_000_000;

    // Busiest direction as a percentage of the link's rated speed — 0 when the speed is unknown.
    public double UtilizationPercent =>
        LinkSpeedBitsPerSecond is > 0
            ? Math.Min(100, Math.Max(BytesReceivedPerSecond, BytesSentPerSecond) * 8 / LinkSpeedBitsPerSecond.Value * 100)
            : 0;

    /// <summary>
    /// Each rate goes through FormatRate, so 1,250,000 bytes per second inbound reads "In 10
    /// Mbit/s".
    /// </summary>
    public string Summary =>
        $"In {FormatRate(BytesReceivedPerSecond)} (peak {FormatRate(BytesReceivedPerSecondPeak)})  ·  " +
        $"Out {FormatRate(BytesSentPerSecond)} (peak {FormatRate(BytesSentPerSecondPeak)})";

    /// <summary>
    /// The "is &gt; 0" pattern is false for null, so a missing or zero link speed both read "Link
    /// speed unknown". Null errors or discards count as 0, and the suffix is added only when their
    /// sum is positive, e.g. Errors 3 and Discards null gives "3 errors, 0 discards".
    /// </summary>
    public string Details =>
        (LinkSpeedBitsPerSecond is > 0 ? "Link " + FormatBits(LinkSpeedBitsPerSecond.Value) : "Link speed unknown")
        + (Errors.GetValueOrDefault() + Discards.GetValueOrDefault() > 0
            ? $"  ·  {Errors.GetValueOrDefault()} errors, {Discards.GetValueOrDefault()} discards"
            : "");

    /// <summary>
    /// Converts bytes to bits before scaling, so units are bit based, not byte based.
    /// </summary>
    private static string FormatRate(double bytesPerSecond) => FormatBits(bytesPerSecond * 8) + "/s";

    /// <summary>
    /// Uses 1000-based steps with the first matching threshold winning: 1,500 bits gives "1.5
    /// kbit", 999 gives "999 bit", and 1,000,000,000 gives "1 Gbit". The "#" digits drop trailing
    /// zeros.
    /// </summary>
    private static string FormatBits(double bits) =>
        bits >= 1_000_000_000 ? $"{bits / 1_000_000_000:0.##} Gbit" :
        bits >= 1_000_000 ? $"{bits / 1_000_000:0.##} Mbit" :
        bits >= 1_000 ? $"{bits / 1_000:0.#} kbit" :
        $"{bits:0} bit";
}

/// <summary>
/// Space and I/O figures for one drive within a metrics sample. All I/O fields are nullable and may
/// be absent together.
/// </summary>
public class DiskUsage
{
    [JsonPropertyName("driveName")]
    public string DriveName { get; set; } = string.Empty;

    [JsonPropertyName("usedBytes")]
    public long UsedBytes { get; set; }

    [JsonPropertyName("totalBytes")]
    public long TotalBytes { get; set; }

    [JsonPropertyName("usagePercent")]
    public double UsagePercent { get; set; }

    [JsonPropertyName("readLatencyMs")]
    public double? ReadLatencyMs { get; set; }

    [JsonPropertyName("writeLatencyMs")]
    public double? WriteLatencyMs { get; set; }

    [JsonPropertyName("readLatencyMsPeak")]
    public double? ReadLatencyMsPeak { get; set; }

    [JsonPropertyName("writeLatencyMsPeak")]
    public double? WriteLatencyMsPeak { get; set; }

    [JsonPropertyName("queueLength")]
    public double? QueueLength { get; set; }

    [JsonPropertyName("readBytesPerSecond")]
    public double? ReadBytesPerSecond { get; set; }

    [JsonPropertyName("writeBytesPerSecond")]
    public double? WriteBytesPerSecond { get; set; }

    [JsonPropertyName("busyPercent")]
    public double? BusyPercent { get; set; }

    /// <summary>
    /// Not read from JSON. It starts empty until client code assigns it.
    /// </summary>
    [JsonIgnore]
    public string Forecast { get; set; } = string.Empty;

    /// <summary>
    /// Presence of I/O data is judged only by ReadLatencyMs, so a reply carrying other I/O fields
    /// but no read latency shows no I/O summary.
    /// </summary>
    public bool HasIo => ReadLatencyMs is not null;

    /// <summary>
    /// Not part of the JSON. It stays 0 unless client code sets it.
    /// </summary>
    [JsonIgnore]
    public double ForecastUrgency { get; set; }

    /// <summary>
    /// The worse of read and write latency, with a missing side counted as 0: read 4.2 and write
    /// null gives 4.2.
    /// </summary>
    public double LatencyMs => Math.Max(ReadLatencyMs ?? 0, WriteLatencyMs ?? 0);

    /// <summary>
    /// Empty when HasIo is false. The peak shown is the larger of both peaks with nulls as 0,
    /// rounded to whole milliseconds, and the byte rates are cast to long, which drops fractions,
    /// before FormatBytes.
    /// </summary>
    public string IoSummary => HasIo
        ? $"Latency read {ReadLatencyMs:0.#} ms / write {WriteLatencyMs:0.#} ms " +
          $"(peak {Math.Max(ReadLatencyMsPeak ?? 0, WriteLatencyMsPeak ?? 0):0} ms)  ·  " +
          $"Queue {QueueLength:0.#}  ·  Read {FormatBytes((long)(ReadBytesPerSecond ?? 0))}/s  ·  " +
          $"Write {FormatBytes((long)(WriteBytesPerSecond ?? 0))}/s  ·  Busy {BusyPercent:0}%"
        : string.Empty;

    public string FormattedUsed => FormatBytes(UsedBytes);
    public string FormattedTotal => FormatBytes(TotalBytes);
    /// <summary>
    /// Free space is derived as total minus used rather than read from the reply: total 500 GiB and
    /// used 320 GiB reads "180 GB".
    /// </summary>
    public string FormattedFree => FormatBytes(TotalBytes - UsedBytes);

    /// <summary>
    /// Divides by 1024 until under 1024 or the largest suffix is reached: 1,536 gives "1.5 KB", and
    /// anything past terabytes stays in TB, such as "5120 TB". A negative count never enters the
    /// loop and prints in B.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        // The suffix order must match the number of divisions made in the loop below.
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        int order = 0;
        while (size >= 1024 && order < suffixes.Length - 1) { order++; size /= 1024; }
        return $"{size:0.##} {suffixes[order]}";
    }
}

/// <summary>
/// One alert occurrence raised by a rule against a server or a site, including its acknowledgement
/// state.
/// </summary>
public class AlertEvent
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("ruleId")]
    public int RuleId { get; set; }

    [JsonPropertyName("ruleName")]
    public string RuleName { get; set; } = string.Empty;

    [JsonPropertyName("customerName")]
    public string? CustomerName { get; set; }

    [JsonPropertyName("severity")]
    public string Severity { get; set; } = string.Empty;

    [JsonPropertyName("metricType")]
    public string MetricType { get; set; } = string.Empty;

    [JsonPropertyName("serverId")]
    public int ServerId { get; set; }

    [JsonPropertyName("machineName")]
    public string MachineName { get; set; } = string.Empty;

    [JsonPropertyName("serverAlias")]
    public string? ServerAlias { get; set; }

    [JsonPropertyName("siteId")]
    public int? SiteId { get; set; }

    [JsonPropertyName("siteName")]
    public string? SiteName { get; set; }

    [JsonPropertyName("target")]
    public string? Target { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("currentValue")]
    public double? CurrentValue { get; set; }

    [JsonPropertyName("triggeredAt")]
    public DateTime TriggeredAt { get; set; }

    [JsonPropertyName("resolvedAt")]
    public DateTime? ResolvedAt { get; set; }

    [JsonPropertyName("acknowledgedAt")]
    public DateTime? AcknowledgedAt { get; set; }

    [JsonPropertyName("acknowledgedBy")]
    public string? AcknowledgedBy { get; set; }

    [JsonPropertyName("ackNote")]
    public string? AckNote { get; set; }

    /// <summary>
    /// Not serialized and kept apart from AckNote, so editing it does not change the stored note.
    /// </summary>
    [JsonIgnore]
    public string? AckNoteDraft { get; set; }

    /// <summary>
    /// An exact, case-sensitive comparison, so any other status text counts as not firing.
    /// </summary>
    [JsonIgnore]
    public bool IsFiring => Status == "firing";

    [JsonIgnore]
    public bool IsAcknowledged => AcknowledgedAt.HasValue;

    /// <summary>
    /// Only a firing alert that has no acknowledgement time yet can be acknowledged.
    /// </summary>
    [JsonIgnore]
    public bool CanAcknowledge => IsFiring && !IsAcknowledged;

    /// <summary>
    /// Either a site id or the "site" metric type marks a site alert, and that switches the naming
    /// in ServerDisplayName and SourceDisplayName.
    /// </summary>
    [JsonIgnore]
    public bool IsSiteAlert => SiteId.HasValue || MetricType == "site";

    // Ids are only unique within one profile.
    [JsonIgnore]
    public string Key => $"{ProfileId}:{Id}";

    /// <summary>
    /// A resolved alert sorts and displays by its resolution time, and an open one by its trigger
    /// time.
    /// </summary>
    [JsonIgnore]
    public DateTime Timestamp => ResolvedAt ?? TriggeredAt;

    /// <summary>
    /// "network" and "network_errors" share one title, and any metric type not listed shows the
    /// plain "Alert".
    /// </summary>
    [JsonIgnore]
    public string Title => MetricType switch
    {
        "cpu" => "CPU Alert",
        "memory" => "Memory Alert",
        "disk" => "Disk Alert",
        "service" => "Service Alert",
        "offline" => "Server Offline",
        "reboot_pending" => "Reboot Pending",
        "unexpected_reboot" => "Unexpected Reboot",
        "network" or "network_errors" => "Network Alert",
        "disk_latency" => "Disk Latency",
        "eventlog" => "Event Log Errors",
        "certificate" => "Certificate Expiry",
        "check" => "Check Failed",
        "site" => "Site Down",
        "updates" => "Pending Updates",
        "disk_forecast" => "Disk Filling Up",
        "endpoint" => "Endpoint Down",
        _ => "Alert"
    };

    /// <summary>
    /// Open alerts are measured against the current UTC clock, so the text grows on each read.
    /// DateTime subtraction ignores Kind, and the cast keeps whole seconds only.
    /// </summary>
    [JsonIgnore]
    public string DurationText => UptimeFormat.Duration((int)((ResolvedAt ?? DateTime.UtcNow) - TriggeredAt).TotalSeconds);

    /// <summary>
    /// Empty unless AcknowledgedAt has a value. The note is appended after a colon only when it is
    /// non-empty.
    /// </summary>
    [JsonIgnore]
    public string AcknowledgedText => AcknowledgedAt is not { } at
        ? string.Empty
        : $"Acknowledged by {AcknowledgedBy} at {at.ToLocalTime():g}" +
            (string.IsNullOrEmpty(AckNote) ? "" : $": {AckNote}");

    /// <summary>
    /// Site alerts prefer SiteName and fall back to MachineName when it is null or empty. Server
    /// alerts use the shared "name · alias" form.
    /// </summary>
    [JsonIgnore]
    public string ServerDisplayName => IsSiteAlert
        ? (!string.IsNullOrEmpty(SiteName) ? SiteName : MachineName)
        : ServerInfo.FormatName(MachineName, ServerAlias);

    /// <summary>
    /// Prefixes "Site " only for site alerts, giving for example "Site Shop".
    /// </summary>
    [JsonIgnore]
    public string SourceDisplayName => IsSiteAlert ? $"Site {ServerDisplayName}" : ServerDisplayName;

    /// <summary>
    /// Forms half of Key, so it must be assigned before alerts from several profiles are matched or
    /// deduplicated by Key.
    /// </summary>
    [JsonIgnore]
    public string ProfileId { get; set; } = string.Empty;

    [JsonIgnore]
    public string ProfileName { get; set; } = string.Empty;

    /// <summary>
    /// Combines the source, profile, severity and local trigger time, e.g. "SRV01 · web (Main) -
    /// critical - since" followed by the short date and time.
    /// </summary>
    [JsonIgnore]
    public string Subtitle => $"{SourceDisplayName} ({ProfileName}) - {Severity} - since {TriggeredAt.ToLocalTime():g}";
}

/// <summary>
/// An alert rule definition. The meaning of Threshold, Target, DurationMinutes and Aggregation
/// depends on MetricType, as Condition shows.
/// </summary>
public class ServerAlertRule
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("customerName")]
    public string? CustomerName { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("serverName")]
    public string? ServerName { get; set; }

    [JsonPropertyName("serverAlias")]
    public string? ServerAlias { get; set; }

    [JsonPropertyName("metricType")]
    public string MetricType { get; set; } = string.Empty;

    [JsonPropertyName("threshold")]
    public double Threshold { get; set; }

    [JsonPropertyName("target")]
    public string? Target { get; set; }

    [JsonPropertyName("durationMinutes")]
    public int DurationMinutes { get; set; }

    [JsonPropertyName("aggregation")]
    public string? Aggregation { get; set; }

    [JsonPropertyName("severity")]
    public string Severity { get; set; } = string.Empty;

    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; set; }

    [JsonPropertyName("tag")]
    public string? Tag { get; set; }

    /// <summary>
    /// Builds a readable condition per metric type. For cpu with Aggregation "peak", Threshold 90
    /// and DurationMinutes 5 it gives "CPU peak &gt; 90% over 5 min", and any other aggregation,
    /// null included, shows "avg". The disk_forecast window is minutes / 1440, so 10080 gives "7
    /// days". A check threshold of 2 or more means Critical only. Endpoint and site rules add "for
    /// N checks in a row" only above 1. Unknown types show MetricType unchanged.
    /// </summary>
    [JsonIgnore]
    public string Condition => MetricType switch
    {
        "cpu" or "memory" => $"{(MetricType == "cpu" ? "CPU" : "Memory")} " +
            $"{(Aggregation == "peak" ? "peak" : "avg")} > {Threshold:0.#}% over {DurationMinutes} min",
        "disk" => $"Disk {Target ?? "(any)"} > {Threshold:0.#}% over {DurationMinutes} min",
        "service" => $"Service {Target ?? "(any monitored)"} not running",
        "offline" => $"No report for {Threshold:0} min",
        "reboot_pending" => $"Reboot pending for {Threshold:0.#} h or more",
        "unexpected_reboot" => "Rebooted outside a maintenance window",
        "network" => $"Network {Target ?? "(any adapter)"} " +
            $"{(Aggregation == "peak" ? "peak" : "avg")} > {Threshold:0.#}% of link speed over {DurationMinutes} min",
        "network_errors" => $"Network {Target ?? "(any adapter)"} errors + discards > {Threshold:0} in {DurationMinutes} min",
        "disk_latency" => $"Disk {Target ?? "(any)"} {(Aggregation == "peak" ? "peak" : "avg")} latency > {Threshold:0.#} ms over {DurationMinutes} min",
        "eventlog" => $"More than {Threshold:0} {(Target is null ? "Critical/Error events" : $"events matching {Target}")} in {DurationMinutes} min",
        "certificate" => $"Certificate {Target ?? "(any)"} expires within {Threshold:0} days",
        "check" => $"Check {Target ?? "(any)"} is {(Threshold >= 2 ? "Critical" : "Warning or Critical")}",
        "updates" => $"{(Target is null ? "Any" : $"{Target}+")} update pending more than {Threshold:0.#} days",
        "disk_forecast" => $"Disk {Target ?? "(any)"} full within {Threshold:0} days (trend over {DurationMinutes / 1440.0:0.#} days)",
        "endpoint" => $"Endpoint {Target ?? "(any)"} down{(Threshold > 1 ? $" for {Threshold:0} checks in a row" : "")}",
        "site" => $"Site {Target ?? "(any)"} down{(Threshold > 1 ? $" for {Threshold:0} checks in a row" : "")}",
        _ => MetricType
    };

    /// <summary>
    /// The "(disabled)" suffix appears only when IsEnabled is false.
    /// </summary>
    [JsonIgnore]
    public string Scope => $"{ProfileName} - {AppliesTo} - {Severity}{(IsEnabled ? "" : " (disabled)")}";

    /// <summary>
    /// Site rules are described by Target alone. For other rules, a Tag takes precedence over
    /// ServerName, and a rule with neither applies to all servers.
    /// </summary>
    [JsonIgnore]
    public string AppliesTo => MetricType == "site"
        ? Target is null ? "all sites" : $"site {Target}"
        : Tag is not null ? $"servers tagged {Tag}"
        : ServerName is null ? "all servers"
        : ServerInfo.FormatName(ServerName, ServerAlias);

    /// <summary>
    /// Not in the JSON. Client code sets it, and Scope reads it.
    /// </summary>
    [JsonIgnore]
    public string ProfileName { get; set; } = string.Empty;
}

/// <summary>
/// One monitored server with its host details, tags, endpoint and update counts, and shutdown
/// notice.
/// </summary>
public class ServerInfo
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("machineName")]
    public string MachineName { get; set; } = string.Empty;

    [JsonPropertyName("customerId")]
    public int CustomerId { get; set; }

    [JsonPropertyName("customerName")]
    public string? CustomerName { get; set; }

    [JsonPropertyName("alias")]
    public string? Alias { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonIgnore]
    public bool HasAlias => !string.IsNullOrWhiteSpace(Alias);

    [JsonIgnore]
    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

    /// <summary>
    /// Whitespace-only aliases are ignored by FormatName, so such a server shows just its machine
    /// name.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => FormatName(MachineName, Alias);

    // Single home for the "Name · alias" convention.
    public static string FormatName(string machineName, string? alias) =>
        string.IsNullOrWhiteSpace(alias) ? machineName : $"{machineName} · {alias}";

    [JsonPropertyName("firstSeen")]
    public DateTime FirstSeen { get; set; }

    [JsonPropertyName("lastSeen")]
    public DateTime LastSeen { get; set; }

    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; }

    [JsonPropertyName("inMaintenance")]
    public bool InMaintenance { get; set; }

    [JsonPropertyName("osName")]
    public string? OsName { get; set; }

    [JsonPropertyName("osVersion")]
    public string? OsVersion { get; set; }

    [JsonPropertyName("osBuild")]
    public string? OsBuild { get; set; }

    [JsonPropertyName("lastBootAt")]
    public DateTime? LastBootAt { get; set; }

    [JsonPropertyName("rebootPending")]
    public bool? RebootPending { get; set; }

    [JsonPropertyName("rebootPendingSince")]
    public DateTime? RebootPendingSince { get; set; }

    [JsonPropertyName("agentVersion")]
    public string? AgentVersion { get; set; }

    [JsonPropertyName("cpuModel")]
    public string? CpuModel { get; set; }

    [JsonPropertyName("logicalProcessors")]
    public int? LogicalProcessors { get; set; }

    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = new();

    [JsonIgnore]
    public bool HasTags => Tags.Count > 0;

    /// <summary>
    /// Each tag gets a "#" prefix and tags are separated by two spaces: ["web","prod"] gives "#web
    /// #prod".
    /// </summary>
    [JsonIgnore]
    public string TagsText => string.Join("  ", Tags.Select(t => $"#{t}"));

    [JsonPropertyName("endpointCount")]
    public int EndpointCount { get; set; }

    [JsonPropertyName("endpointsDown")]
    public int EndpointsDown { get; set; }

    [JsonIgnore]
    public bool HasEndpointsDown => EndpointsDown > 0;

    /// <summary>
    /// Only exactly 1 takes the singular, so 0 reads "0 endpoints down".
    /// </summary>
    [JsonIgnore]
    public string EndpointsDownText => EndpointsDown == 1 ? "1 endpoint down" : $"{EndpointsDown} endpoints down";

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonIgnore]
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);

    [JsonPropertyName("address")]
    public string? Address { get; set; }

    [JsonIgnore]
    public bool HasAddress => !string.IsNullOrWhiteSpace(Address);

    [JsonPropertyName("pendingUpdates")]
    public int PendingUpdates { get; set; }

    [JsonIgnore]
    public bool HasPendingUpdates => PendingUpdates > 0;

    [JsonIgnore]
    public string PendingUpdatesText => PendingUpdates == 1 ? "1 update" : $"{PendingUpdates} updates";

    [JsonIgnore]
    public string PendingUpdatesTooltip => PendingUpdates == 1 ? "1 Windows update is pending" : $"{PendingUpdates} Windows updates are pending";

    /// <summary>
    /// Only OsName or AgentVersion opens HostSummary. Boot time or processor count alone still
    /// produces an empty summary.
    /// </summary>
    [JsonIgnore]
    public bool HasHostInfo => OsName is not null || AgentVersion is not null;

    /// <summary>
    /// A null RebootPending, meaning not reported, counts as not pending.
    /// </summary>
    [JsonIgnore]
    public bool IsRebootPending => RebootPending == true;

    // "Restart" / "PowerOff" / "Shutdown" / "ServiceStop" when the server announced it
    // was going down — a deliberate exit, not an outage; null when it went away without
    // saying so.
    [JsonPropertyName("shutdownNotice")]
    public string? ShutdownNotice { get; set; }

    [JsonPropertyName("shutdownNoticeAt")]
    public DateTime? ShutdownNoticeAt { get; set; }

    [JsonIgnore]
    public bool HasShutdownNotice => !string.IsNullOrEmpty(ShutdownNotice);

    /// <summary>
    /// Known notice codes get friendly wording. An unrecognised code is shown as-is.
    /// </summary>
    [JsonIgnore]
    public string ShutdownNoticeText => ShutdownNotice switch
    {
        "" or null => string.Empty,
        "Restart" => "Restarting",
        "PowerOff" => "Powered off",
        "Shutdown" => "Shutting down",
        "ServiceStop" => "Agent stopped",
        _ => ShutdownNotice
    };

    /// <summary>
    /// ServiceStop gets its own wording because only the agent stopped. Every other non-empty
    /// notice shares the going-down text.
    /// </summary>
    [JsonIgnore]
    public string ShutdownNoticeTip => ShutdownNotice switch
    {
        "" or null => string.Empty,
        "ServiceStop" => $"The monitoring agent was stopped{Since}; the server itself may still be running",
        _ => $"The agent reported that the server is going down{Since}; it will show as offline if it doesn't come back"
    };

    /// <summary>
    /// Adds " at" plus the local short time only when the notice time is known, and nothing
    /// otherwise.
    /// </summary>
    private string Since => ShutdownNoticeAt is { } at ? $" at {at.ToLocalTime():g}" : "";

    [JsonIgnore]
    public string HostSummary
    {
        get
        {
            if (!HasHostInfo)
                return string.Empty;

            var parts = new List<string>();
            if (OsName is not null)
                parts.Add(OsName + (OsVersion is not null ? " " + OsVersion : "") + (OsBuild is not null ? " (build " + OsBuild + ")" : ""));
            if (LastBootAt is { } boot)
            {
                // ToUniversalTime treats an Unspecified-kind value as local time before
                // subtracting from the UTC clock.
                var uptime = DateTime.UtcNow - boot.ToUniversalTime();
                // Whole days plus the leftover hours, with minutes dropped: 3 days 5 hours 40
                // minutes reads "up 3d 5h".
                parts.Add($"up {(int)uptime.TotalDays}d {uptime.Hours}h");
            }
            if (LogicalProcessors is not null)
                parts.Add($"{LogicalProcessors} CPUs");
            if (AgentVersion is not null)
                parts.Add("agent " + AgentVersion);

            // Only the parts that have data are joined, so there are no empty separators.
            return string.Join("  ·  ", parts);
        }
    }
}

/// <summary>
/// Process list captured at one moment. Timestamp is null when the reply has none.
/// </summary>
public class ProcessSnapshot
{
    [JsonPropertyName("timestamp")]
    public DateTime? Timestamp { get; set; }

    [JsonPropertyName("processes")]
    public List<ProcessUsage> Processes { get; set; } = new();
}

/// <summary>
/// Last known state of one Windows service on a server, with when it changed and when it was last
/// seen.
/// </summary>
public class ServiceStatus
{
    [JsonPropertyName("serviceName")]
    public string ServiceName { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("startType")]
    public string? StartType { get; set; }

    /// <summary>
    /// Nullable, so a reply without the flag leaves it unknown rather than false.
    /// </summary>
    [JsonPropertyName("isConfigured")]
    public bool? IsConfigured { get; set; }

    [JsonPropertyName("changedAt")]
    public DateTime ChangedAt { get; set; }

    [JsonPropertyName("lastSeenAt")]
    public DateTime LastSeenAt { get; set; }
}

/// <summary>
/// A single Windows event log record as returned for a server.
/// </summary>
public class EventLogEntry
{
    [JsonPropertyName("timeCreated")]
    public DateTime TimeCreated { get; set; }

    [JsonPropertyName("level")]
    public string Level { get; set; } = string.Empty;

    [JsonPropertyName("source")]
    public string Source { get; set; } = string.Empty;

    [JsonPropertyName("eventId")]
    public int EventId { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Result of one named check on a server, with an optional message.
/// </summary>
public class CheckInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    // "OK", "Warning" or "Critical"
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("checkedAt")]
    public DateTime CheckedAt { get; set; }
}

/// <summary>
/// Summary over a span of samples: average and maximum CPU and memory percentages, plus how many
/// samples were combined.
/// </summary>
public class AggregateData
{
    [JsonPropertyName("avgCpuPercent")]
    public double AvgCpuPercent { get; set; }

    [JsonPropertyName("maxCpuPercent")]
    public double MaxCpuPercent { get; set; }

    [JsonPropertyName("avgMemoryPercent")]
    public double AvgMemoryPercent { get; set; }

    [JsonPropertyName("maxMemoryPercent")]
    public double MaxMemoryPercent { get; set; }

    [JsonPropertyName("sampleCount")]
    public int SampleCount { get; set; }
}
