using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text.Json;
using WindowsMonitor.Desktop.Models;

namespace WindowsMonitor.Desktop.Services;

/// <summary>
/// API error types for detailed error reporting
/// </summary>
public enum ProfileApiErrorType
{
    None,
    ConnectionFailed,
    AuthenticationFailed,
    ServerError,
    Timeout,
    Unknown
}
