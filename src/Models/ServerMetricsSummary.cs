/*
 * Gathers one server's latest metrics, health and customer fields for a server-list row. The
 * maintenance flag is read through the required Server object, and LastSeenFormatted turns the
 * last-seen time into relative text.
 */
using System;
using System.Collections.Generic;

namespace WindowsMonitor.Desktop.Models;

/// <summary>
/// Summary of a server's current status for the server list.
/// </summary>
public class ServerMetricsSummary
{
    public required ServerInfo Server { get; set; }
    public double CpuPercent { get; set; }
    public double MemoryPercent { get; set; }
    public string MemoryUsedFormatted { get; set; } = string.Empty;
    public string DiskSummary { get; set; } = string.Empty;
    public List<DiskUsage> DiskMetrics { get; set; } = [];
    public int AlertCount { get; set; }
    public DateTime? LastSeen { get; set; }
    public HealthStatus Health { get; set; } = HealthStatus.Unknown;
    public bool HasData { get; set; }
    public bool InMaintenance => Server.InMaintenance;
    public string CustomerColor { get; set; }

    // Customer info
    public string CustomerProfileId { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;

    public string LastSeenFormatted
    {
        get
        {
            if (!LastSeen.HasValue) return "Never";
            // LastSeen is treated as UTC because it is subtracted from DateTime.UtcNow. Each band
            // truncates, so 90 minutes shows "1 hr ago", and 7 days or more falls back to a local
            // month-and-day date.
            var diff = DateTime.UtcNow - LastSeen.Value;
            if (diff.TotalSeconds < 60) return "Just now";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes} min ago";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours} hr ago";
            if (diff.TotalDays < 7) return $"{(int)diff.TotalDays} days ago";
            return LastSeen.Value.ToLocalTime().ToString("MMM d");
        }
    }
}
