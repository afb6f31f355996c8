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

/// <summary>
/// One set of credentials for the hub: an API key for one customer, or a user account
/// whose token sees the customers it was given.
/// </summary>
public class CustomerProfile
{
    /// <summary>
    /// A fresh GUID string per new profile. AlertService keys its alert, rule and error state by
    /// this id, so changing it on a saved profile detaches that state.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public ProfileAuthType AuthType { get; set; }
    public string ApiKey { get; set; } = string.Empty;
    public string? Username { get; set; }
    /// <summary>
    /// Read only when AuthType is User. A missing token becomes an empty credential, which
    /// MultiCustomerApiClient refuses as Unauthorized before sending anything.
    /// </summary>
    public string? Token { get; set; }
    public DateTime? TokenExpiresAt { get; set; }
    public List<string>? Customers { get; set; }
    public bool IsEnabled { get; set; } = true;
    public string? Color { get; set; }
    public DateTime? LastTestedAt { get; set; }
    public bool? LastTestSuccess { get; set; }

    /// <summary>The secret sent with each request: the API key, or the token marked as one.</summary>
    [JsonIgnore]
    public string Credential => AuthType == ProfileAuthType.User
        ? Services.ApiCredential.ForToken(Token ?? string.Empty)
        : ApiKey;

    /// <summary>
    /// The customer an item belongs to: the hub's name for an account that sees several,
    /// the profile's own name for an API key (one customer).
    /// </summary>
    public string CustomerNameFor(string? hubName)
        => AuthType == ProfileAuthType.User && !string.IsNullOrEmpty(hubName) ? hubName : Name;
}

/// <summary>
/// A server together with the profile it was read through.
/// </summary>
public class CustomerServerInfo
{
    public ServerInfo Server { get; set; } = new();
    /// <summary>
    /// This forwards the server's own id, so two profiles can give rows with the same Id.
    /// CustomerProfileId tells them apart.
    /// </summary>
    public int Id => Server.Id;
    public string CustomerProfileId { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string? CustomerColor { get; set; }
    public string Credential { get; set; } = string.Empty;
}
