using System.Text.Json.Serialization;

namespace WindowsMonitor.Desktop.Models;

/// <summary>
/// Authentication type for a server profile
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ProfileAuthType>))]
public enum ProfileAuthType
{
    /// <summary>
    /// API key authentication (single key for all endpoints)
    /// </summary>
    ApiKey,

    /// <summary>
    /// User-based authentication with username and password
    /// </summary>
    User
}
