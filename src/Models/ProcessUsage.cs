/*
 * Maps one process entry from the agent report's JSON and adds a Memory text for display.
 */
using System.Text.Json.Serialization;

namespace WindowsMonitor.Desktop.Models;

/// <summary>
/// One entry from a report agent's top-processes list.
/// </summary>
public class ProcessUsage
{
    [JsonPropertyName("processId")]
    public int ProcessId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("cpuPercent")]
    public double CpuPercent { get; set; }

    [JsonPropertyName("workingSetBytes")]
    public long WorkingSetBytes { get; set; }

    /// <summary>
    /// From 1 GiB up this shows gigabytes with one decimal; below that it shows whole megabytes by
    /// shifting out 20 bits.
    /// </summary>
    public string Memory => WorkingSetBytes >= 1024L * 1024 * 1024
        ? $"{WorkingSetBytes / 1073741824.0:0.0} GB"
        : $"{WorkingSetBytes >> 20} MB";
}
