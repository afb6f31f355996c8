using System;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WindowsMonitor.Desktop.Models;

/// <summary>
/// Current state of one HTTP check (a site or an endpoint), with the row's selection state.
/// </summary>
public partial class HttpCheckStatus : ObservableObject
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a check whose JSON omits isEnabled counts as enabled.
    /// </summary>
    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; set; } = true;

    [JsonPropertyName("responseMs")]
    public double? ResponseMs { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("lastCheckedAt")]
    public DateTime? LastCheckedAt { get; set; }

    [JsonPropertyName("customerName")]
    public string? CustomerName { get; set; }

    [JsonIgnore]
    public string CustomerProfileId { get; set; } = string.Empty;

    [JsonIgnore]
    public string CustomerDisplayName { get; set; } = string.Empty;

    /// <summary>
    /// The generated IsSelected raises change notifications, and the property-targeted JsonIgnore
    /// keeps it out of serialization.
    /// </summary>
    [ObservableProperty]
    [property: JsonIgnore]
    private bool _isSelected;

    /// <summary>
    /// Exact, case-sensitive match on "Down".
    /// </summary>
    [JsonIgnore]
    public bool IsDown => Status == "Down";

    /// <summary>
    /// Null for plain checks; EndpointStatus overrides it to add the server.
    /// </summary>
    [JsonIgnore]
    public virtual string? ServerDisplayName => null;

    /// <summary>
    /// E.g. "Acme · WEB01 · frontend", or just the customer name when there is no server.
    /// </summary>
    [JsonIgnore]
    public string Note => ServerDisplayName is { } server ? $"{CustomerDisplayName} · {server}" : CustomerDisplayName;

    [JsonIgnore]
    public bool HasNote => !string.IsNullOrEmpty(Note);

    [JsonIgnore]
    public string LastCheckedText => LastCheckedAt is { } at ? $"checked {at.ToLocalTime():HH:mm:ss}" : "not checked yet";

    [JsonIgnore]
    public string ResponseTimeText => ResponseMs is { } ms ? $"{ms:0} ms" : "–";

    /// <summary>
    /// Disabled takes precedence over any status; an empty status shows as "Unknown".
    /// </summary>
    [JsonIgnore]
    public string StatusText => !IsEnabled ? "Disabled" : string.IsNullOrEmpty(Status) ? "Unknown" : Status;

    [JsonIgnore]
    public string Timestamp => LastCheckedAt?.ToLocalTime().ToString("g") ?? string.Empty;
}

/// <summary>
/// Current state of one HTTP endpoint checked from a monitored server.
/// </summary>
public class EndpointStatus : HttpCheckStatus
{
    [JsonPropertyName("serverId")]
    public int? ServerId { get; set; }

    [JsonPropertyName("machineName")]
    public string? MachineName { get; set; }

    [JsonPropertyName("serverAlias")]
    public string? ServerAlias { get; set; }

    /// <summary>
    /// A null MachineName gives null, so the Note omits the server part.
    /// </summary>
    [JsonIgnore]
    public override string? ServerDisplayName => MachineName is null ? null : ServerInfo.FormatName(MachineName, ServerAlias);
}
