/*
 * Holds one Windows update record read from JSON with camelCase keys, plus computed properties the
 * UI reads for severity flags and the KB label.
 */
using System;
using System.Text.Json.Serialization;

namespace WindowsMonitor.Desktop.Models;

public class WindowsUpdate
{
    [JsonPropertyName("kbArticleId")]
    public string KbArticleId { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("severity")]
    public string Severity { get; set; } = string.Empty;

    [JsonPropertyName("firstSeenAt")]
    public DateTime FirstSeenAt { get; set; }

    [JsonPropertyName("lastSeenAt")]
    public DateTime LastSeenAt { get; set; }

    /// <summary>
    /// The comparisons ignore case, so "critical" from JSON still counts, and an empty Severity
    /// makes both flags false.
    /// </summary>
    public bool IsCritical => Severity.Equals("Critical", StringComparison.OrdinalIgnoreCase);
    public bool IsImportant => Severity.Equals("Important", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prefixes the bare id, so "123" displays as "KB123", while an empty or null id shows "N/A".
    /// </summary>
    public string KbDisplay => !string.IsNullOrEmpty(KbArticleId) ? $"KB{KbArticleId}" : "N/A";
}
