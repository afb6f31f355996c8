namespace WindowsMonitor.Desktop.Models;

/// <summary>
/// Current state of one monitored site.
/// </summary>
public class SiteStatus : HttpCheckStatus
{
}
