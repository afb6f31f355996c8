/*
 * Builds the text for the uptime view: durations, floored percentages, one line per incident and
 * the tooltip for a history bar. BucketTip composes the others: a time-range header, then a status
 * summary built with Duration and Percent, then one IncidentLine for each incident the bucket
 * refers to by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WindowsMonitor.Desktop.Models;

/// <summary>
/// Text formatting for the uptime view. Bar tooltips list at most six incidents plus an
/// overflow line.
/// </summary>
public static class UptimeFormat
{
    private const int MaxTipIncidents = 6;

    public static string Duration(int seconds)
    {
        // Shows the largest unit and at most one smaller unit, both truncated: 3725 s gives "1 h 2
        // min", 90061 s gives "1 d 1 h", and 3659 s gives only "1 h".
        return seconds switch
        {
            < 60 => $"{seconds} s",
            < 3600 => $"{seconds / 60} min",
            < 86400 => $"{seconds / 3600} h" + (seconds % 3600 >= 60 ? $" {seconds % 3600 / 60} min" : ""),
            _ => $"{seconds / 86400} d" + (seconds % 86400 >= 3600 ? $" {seconds % 86400 / 3600} h" : "")
        };
    }

    /// <summary>
    /// Floors the share; a third digit only from 99.99 % up.
    /// </summary>
    public static string Percent(double? percent)
    {
        if (percent is not { } p)
        {
            return "–";
        }

        if (p >= 100)
        {
            return "100 %";
        }

        // Flooring keeps a share below 100 from reading as 100: 99.987 shows 99.98, and 99.9999
        // shows 99.999 with the third digit.
        var d = p >= 99.99 ? 3 : 2;
        var scale = Math.Pow(10, d);
        var floored = Math.Floor(p * scale) / scale;
        return floored.ToString("F" + d, System.Globalization.CultureInfo.InvariantCulture) + " %";
    }

    public static string IncidentLine(UptimeIncident i)
    {
        var start = i.Start.ToLocalTime();
        string range;
        if (i.End is { } end)
        {
            var endLocal = end.ToLocalTime();
            range = $"{start:d MMM HH:mm}–" +
                    (endLocal.Date == start.Date
                        ? endLocal.ToString("HH:mm")
                        : endLocal.ToString("d MMM HH:mm")) +
                    $" ({Duration(i.DurationSeconds)})";
        }
        else
        {
            // An incident with no end is still open, so its duration is the time that has passed
            // so far.
            range = $"since {start:d MMM HH:mm}, {Duration(i.DurationSeconds)} so far";
        }

        var s = new StringBuilder($"{i.Title}, {range}");
        if (i.InMaintenance)
        {
            s.Append(", in maintenance");
        }

        if (i.HasDetails)
        {
            s.Append(": ").Append(i.Details);
        }

        foreach (var a in i.Alerts)
        {
            s.Append(" · Alert: ").Append(a);
        }

        return s.ToString();
    }

    public static string BucketTip(UptimeBucket b, UptimeItem item, int bucketSeconds)
    {
        var from = b.Start.ToLocalTime();
        var to = b.Start.AddSeconds(bucketSeconds).ToLocalTime();
        // A longer bucket's end date is judged by its last second, so a bucket ending at midnight
        // shows only "00:00" as its end.
        var lines = new List<string>
        {
            bucketSeconds <= 60
                ? $"{from:d MMM HH:mm}"
                : $"{from:d MMM HH:mm}–" + (to.AddSeconds(-1).Date == from.Date
                    ? to.ToString("HH:mm")
                    : to.ToString("d MMM HH:mm"))
        };

        var parts = new List<string>();
        if (b.DownSeconds > 0) parts.Add("Down " + Duration(b.DownSeconds));
        if (b.UnreachableSeconds > 0) parts.Add("Unreachable " + Duration(b.UnreachableSeconds));
        if (b.MaintenanceSeconds > 0) parts.Add("Maintenance " + Duration(b.MaintenanceSeconds) + " (not counted)");

        string summary;
        // "none" uses the row's own untracked text, "up" needs no breakdown, and any other status
        // lists the nonzero parts.
        switch (b.Status)
        {
            case "none":
                summary = item.UntrackedTip;
                break;
            case "up":
                summary = "Up · 100 % uptime";
                break;
            case "maintenance":
                summary = string.Join(" · ", parts) + ", no downtime";
                break;
            default:
                summary = string.Join(" · ", parts) + " · " + Percent(b.UptimePercent) + " uptime";
                break;
        }

        lines.Add(summary);
        // Entries are indexes into the row's incident list, and out-of-range ones are dropped.
        // Only the first six are tried, and the overflow line counts the rest.
        foreach (var idx in b.Incidents.Take(MaxTipIncidents))
        {
            if (idx >= 0 && idx < item.Incidents.Count)
            {
                lines.Add("• " + IncidentLine(item.Incidents[idx]));
            }
        }

        if (b.Incidents.Count > MaxTipIncidents)
        {
            lines.Add($"… and {b.Incidents.Count - MaxTipIncidents} more");
        }

        return string.Join("\n", lines);
    }
}
