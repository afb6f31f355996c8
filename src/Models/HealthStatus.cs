namespace WindowsMonitor.Desktop.Models;

/// <summary>
/// Health status indicator for system metrics
/// </summary>
public enum HealthStatus
{
    /// <summary>
    /// First member, so default and unset fields read as Good, not Unknown.
    /// </summary>
    Good,
    Warning,
    Critical,
    Unknown
}
