/*
 * Describes one missing update on a server along with that server's name fields, and derives
 * display text for the KB number plus flags for two named severity levels.
 */
using System;

namespace WindowsMonitor.Desktop.Models;

/// <summary>
/// One missing Windows Update on a monitored server.
/// </summary>
public class ServerWindowsUpdate
{
    public int ServerId { get; set; }
    public string ServerAlias { get; set; }
    public string MachineName { get; set; } = string.Empty;

    public bool HasServerAlias => !string.IsNullOrWhiteSpace(ServerAlias);

    public string ServerDisplayName => ServerInfo.FormatName(MachineName, ServerAlias);

    public string KbArticleId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public DateTime FirstSeenAt { get; set; }
    public DateTime LastSeenAt { get; set; }

    // Customer info
    public string CustomerProfileId { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;

    /// <summary>
    /// An empty id shows "N/A"; otherwise the id gets a KB prefix, so 123456 shows as KB123456.
    /// </summary>
    public string KbDisplay => string.IsNullOrEmpty(KbArticleId) ? "N/A" : $"KB{KbArticleId}";

    /// <summary>
    /// The match ignores case, so "critical" also counts.
    /// </summary>
    public bool IsCritical => Severity.Equals("Critical", StringComparison.OrdinalIgnoreCase);

    public bool IsImportant => Severity.Equals("Important", StringComparison.OrdinalIgnoreCase);
}
