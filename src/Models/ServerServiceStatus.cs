using System;

namespace WindowsMonitor.Desktop.Models;

/// <summary>
/// Current state of a Windows service on one server, from the agent report.
/// </summary>
public class ServerServiceStatus
{
    public int ServerId { get; set; }
    public string ServerAlias { get; set; }
    public string MachineName { get; set; } = string.Empty;

    /// <summary>
    /// A whitespace-only alias counts as no alias.
    /// </summary>
    public bool HasServerAlias => !string.IsNullOrWhiteSpace(ServerAlias);

    public string ServerDisplayName => ServerInfo.FormatName(MachineName, ServerAlias);

    public string ServiceName { get; set; } = string.Empty;
    public string DisplayName { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime ChangedAt { get; set; }
    public DateTime LastSeenAt { get; set; }
    public string StartType { get; set; }
    public bool? IsConfigured { get; set; }

    // Customer info
    public string CustomerProfileId { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;

    /// <summary>
    /// The friendly name with the service name in brackets when the two differ.
    /// </summary>
    public string Title => !string.IsNullOrEmpty(DisplayName) && DisplayName != ServiceName
        ? $"{DisplayName} ({ServiceName})"
        : ServiceName;

    /// <summary>
    /// The match ignores case. Status must not be null, or Equals throws.
    /// </summary>
    public bool IsRunning => Status.Equals("Running", StringComparison.OrdinalIgnoreCase);

    public bool IsStopped => Status.Equals("Stopped", StringComparison.OrdinalIgnoreCase);
}
