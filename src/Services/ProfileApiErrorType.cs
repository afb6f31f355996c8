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
