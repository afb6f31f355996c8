/*
 * Holds certificate and disk-forecast records read from JSON under the listed property names, and
 * adds read-only text and score properties computed from those fields for display.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WindowsMonitor.Desktop.Models;

public class CertificateInfo
{
    [JsonPropertyName("thumbprint")]
    public string Thumbprint { get; set; } = string.Empty;

    [JsonPropertyName("store")]
    public string Store { get; set; } = string.Empty;

    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    [JsonPropertyName("notAfter")]
    public DateTime NotAfter { get; set; }

    [JsonPropertyName("daysUntilExpiry")]
    public int DaysUntilExpiry { get; set; }

    [JsonPropertyName("bindings")]
    public List<string> Bindings { get; set; } = new();

    /// <summary>
    /// A negative day count means the certificate has already expired, so -3 gives "Expired 3 days
    /// ago"; zero or more shows the local date of NotAfter.
    /// </summary>
    public string Expiry => DaysUntilExpiry < 0
        ? $"Expired {-DaysUntilExpiry} days ago"
        : $"Expires {NotAfter.ToLocalTime():d} ({DaysUntilExpiry} days)";

    public string Usage => Bindings.Count > 0 ? string.Join(", ", Bindings) : $"Store {Store}, not bound";

    /// <summary>
    /// Rises linearly over a 30-day window: 30 or more days gives 0, 15 gives 50, and zero or
    /// negative days gives 100.
    /// </summary>
    public double Urgency => DaysUntilExpiry > 0
        ? Math.Max(0, 100 - DaysUntilExpiry * 100.0 / 30)
        : 100;
}

public class DiskForecastInfo
{
    [JsonPropertyName("driveName")]
    public string DriveName { get; set; } = string.Empty;

    [JsonPropertyName("growthBytesPerDay")]
    public double GrowthBytesPerDay { get; set; }

    [JsonPropertyName("daysUntilFull")]
    public double? DaysUntilFull { get; set; }
}
